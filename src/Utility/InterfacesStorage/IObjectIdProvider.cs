namespace Utility.InterfacesStorage
{
    /// <summary>
    /// A research entry that targets the object with the given id.
    /// </summary>
    public interface IObjectIdProvider
    {
        public int GetObjectId();
    }
}
