/*
 * Spike trap component pointing to blob data with a speed slow-down factor limited to 0.01 to 1 in
 * the inspector.
 */
using System;
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [Serializable]
    public struct SpikeTrapBase : IComponentData
    {
        public BlobAssetReference<SpikeTrapData> value;
    }

    [Serializable]
    public struct SpikeTrapData
    {
        [Range(0.01f, 1.0f)] public float speedSlowDown;
    }
}
