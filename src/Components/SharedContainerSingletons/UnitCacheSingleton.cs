/*
 * Shared native handler for the unit cache container, adding only a public capacity field.
 */
using System;
using Utility;
using Utility.NativeContainers;

namespace Components.SharedContainerSingletons
{
    [Serializable]
    public class UnitCacheSingleton : SharedNativeHandler<UnitCacheContainer>
    {
        public int capacity;
    }
}
