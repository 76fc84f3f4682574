namespace Utility.InterfacesStorage
{
    /// <summary>
    /// A visual whose fill follows the amount left in its resource.
    /// </summary>
    public interface IFillable
    {
        public void SetFillPercent(float fillPercent);
    }
}
