/*
 * Blob reference to an immutable array of integer prefab ids for resource plants.
 */
using Unity.Entities;
using UnityEngine;

namespace Components.RawComponents
{
    [System.Serializable]
    public struct ResourcePlantPrefabs : IComponentData
    {
        public BlobAssetReference<BlobArray<int>> prefabs;
    }
}
