/*
 * Converts a unique prefab's placement settings into a UniquePrefab component. It also asks
 * conversion to build a linked entity group for each direct child. The settings are copied one to
 * one. cellsOffsetFromOtherObstacles defaults to 1, and the Min attribute holds it at 1 or more in
 * the inspector.
 */
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    public class UniquePrefabProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [Tooltip("Use this flag for mark unique objects for properly process them in sandbox")]
        public UniquePrefabType type;

        public int2 cellsSize;

        public bool randomizeWrapperRotation;
        
        [Tooltip("Use this flag for spawning this unique prefab only in constructable area")]
        public bool allowPlacementOnlyInConstructableArea;
        
        [Tooltip("How many cells should be between any obstacle inside unique prefab and other obstacles on map")]
        [Min(1)]
        public int cellsOffsetFromOtherObstacles = 1; 

        [Attributes.ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager,
                            GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new UniquePrefab
            {
                type = type,
                cellsOffsetFromOtherObstacles = cellsOffsetFromOtherObstacles,
                randomizeWrapperRotation = randomizeWrapperRotation,
                allowPlacementOnlyInConstructableArea = allowPlacementOnlyInConstructableArea,
                cellsSize = cellsSize
            });

            // Only direct children are visited. DeclareLinkedEntityGroup gives each child's entity
            // a LinkedEntityGroup that covers that child's own hierarchy, so that hierarchy is
            // instantiated and destroyed as one.
            for (var i = 0; i < transform.childCount; i++)
            {
                var child = transform.GetChild(i);

                conversionSystem.DeclareLinkedEntityGroup(child.gameObject);
            }
        }
    }
}
