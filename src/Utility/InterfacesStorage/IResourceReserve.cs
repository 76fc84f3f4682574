namespace Utility.InterfacesStorage
{
    /// <summary>
    /// Amount of a resource that workers have reserved on an entity.
    /// </summary>
    public interface IResourceReserve
    {
        public int CurrentReserve();
        public void IncreaseReserve(int value);
        public void DecreaseReserve(int value);
    }
}
