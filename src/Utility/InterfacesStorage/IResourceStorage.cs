namespace Utility.InterfacesStorage
{
    /// <summary>
    /// Amount of a resource kept in a storage building.
    /// </summary>
    public interface IResourceStorage
    {
        public int CurrentAmount();
        public void IncreaseAmount(int value);
        public void DecreaseAmount(int value);
    }
}
