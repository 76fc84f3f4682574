namespace Utility.NativeContainers.UniformContainers
{
    /// <summary>
    /// Default sizes of temporary native collections.
    /// </summary>
    public static class CollectionityConstants
    {
        public const int LIST_DEFAULT_CAPACITY = 8;
    }
}
