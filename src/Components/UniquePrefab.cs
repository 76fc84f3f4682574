/*
 * Placement settings for a unique prefab: its UniquePrefabType, cell size, wrapper rotation
 * randomizing, a constructable-area limit and a cell gap from other obstacles.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components
{
    [Serializable]
    public struct UniquePrefab : IComponentData
    {
        public UniquePrefabType type;
        public int2 cellsSize;
        public bool randomizeWrapperRotation;
        public bool allowPlacementOnlyInConstructableArea;
        public int cellsOffsetFromOtherObstacles;
    }

    public enum UniquePrefabType
    {
        Default,
        EnemyPrefab,
        SoulsSource
    }
}
