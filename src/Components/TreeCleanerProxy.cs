/*
 * Copies size, the circle flag and radius into a TreeCleaner component unchanged; all three are
 * stored whatever the circle flag is set to.
 */
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    public class TreeCleanerProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public float2 size;

        public bool circle;
        public float radius;

        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new TreeCleaner { circle = circle, radius = radius, size = size });
        }
    }
}
