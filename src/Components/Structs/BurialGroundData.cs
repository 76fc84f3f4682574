/*
 * Burial ground data; its BlobArray of prefab ids is only valid inside a blob asset.
 */
using System;
using Unity.Entities;

namespace Components.Structs
{
    [Serializable]
    public struct BurialGroundData
    {
        public int bornCount;
        public float loiteringRadius;
        public BlobArray<int> prefabs;
    }
}
