namespace Utility.InterfacesStorage
{
    /// <summary>
    /// A resource source that workers gather from, such as a tree, a bush or a corpse.
    /// </summary>
    public interface IGatherableResource
    {
        public int MaxAmount();
        public int CurrentAmount();
        public void IncreaseAmount(int value);
        public void DecreaseAmount(int value);
    }
}
