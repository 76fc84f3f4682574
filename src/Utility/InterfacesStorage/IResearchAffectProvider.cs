namespace Utility.InterfacesStorage
{
    /// <summary>
    /// A component that carries research-affected data: the base value on the prefab or the
    /// affected copy that research writes.
    /// </summary>
    public interface IResearchAffectProvider<TData> where TData : struct
    {
        public TData GetData();
    }
}
