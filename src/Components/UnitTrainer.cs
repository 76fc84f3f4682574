/*
 * Unit trainer data: a blob reference to its trainer type and a 2D flag point.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Components
{
    [Serializable]
    public struct UnitTrainer : IComponentData
    {
        public BlobAssetReference<UnitTrainerType> Type;
        public float2 FlagPoint;
    }
}
