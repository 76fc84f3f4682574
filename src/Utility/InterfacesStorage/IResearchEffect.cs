namespace Utility.InterfacesStorage
{
    /// <summary>
    /// A research effect; entries for the same object are summed with Aggregate.
    /// </summary>
    public interface IResearchEffect<TEffect> where TEffect : struct
    {
        public void Aggregate(TEffect value);
    }
}
