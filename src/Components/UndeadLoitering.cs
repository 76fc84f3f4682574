/*
 * UndeadLoitering holds per-entity loitering state and a blob reference to UndeadLoiteringData,
 * which stores a float2 loitering time range and a radius.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components
{
    [Serializable]
    public struct UndeadLoitering : IComponentData
    {
        public BlobAssetReference<UndeadLoiteringData> value;
        public Entity loiteringReference;
        public float loiteringCooldown;
        public float2 loiteringRelativeAnchor;
    }

    [Serializable]
    public struct UndeadLoiteringData
    {
        public float2 loiteringTimeRange;
        public float loiteringRadius;
    }
}
