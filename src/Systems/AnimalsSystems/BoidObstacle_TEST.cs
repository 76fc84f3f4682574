/*
 * Component giving an obstacle a size and whether it is circular.
 */
using Unity.Entities;
using UnityEngine;

namespace Systems.AnimalsSystems
{
    public struct BoidObstacle_TEST : IComponentData
    {
        public float size;
        public bool isCircle;
    }
}
