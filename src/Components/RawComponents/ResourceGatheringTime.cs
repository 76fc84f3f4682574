/*
 * Gathering time kept as a blob reference to a single immutable float.
 */
using Unity.Entities;
using UnityEngine;

namespace Components.RawComponents
{
    [System.Serializable]
    public struct ResourceGatheringTime : IComponentData
    {
        public BlobAssetReference<float> gatheringTime;
    }
}
