namespace Utility.InterfacesStorage
{
    /// <summary>
    /// A research entry that targets an object and carries an effect for it.
    /// </summary>
    public interface IObjectResearch<TEffect> where TEffect : struct
    {
        public int GetObjectId();
        public TEffect GetEffect();
    }
}
