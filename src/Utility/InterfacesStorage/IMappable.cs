namespace Utility.InterfacesStorage
{
    /// <summary>
    /// A key made of two ids, so per-thread maps can index it by the first and the second id.
    /// </summary>
    public interface IMappable
    {
        public int GetMappingID();
        public int GetMappingSecondID();
    }
}
