/*
 * Load request holding a save name in a fixed 128-byte string plus a from-menu flag.
 */
using Unity.Collections;
using Unity.Entities;

namespace Components.RawComponents
{
    [System.Serializable]
    public struct LoadRequest : IComponentData
    {
        public FixedString128Bytes NameToLoad;
        public bool FromMenu;
    }
}
