/*
 * Stores the authored baseData in a blob as NavigationObstacleBase on the converted entity. It
 * also adds an Enemy component when the obstacle sits under an object carrying EnemyProxy.
 */
using System;
using Unity.Entities;
using Components;
using Components.Structs;
using UnityEngine;
using Systems;
using Attributes;
using Utility;

namespace Components
{
    [DisallowMultipleComponent]
    public class NavigationObstacleProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public NavigationObstacleBaseData baseData;
        
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // GetComponentInParent also checks this object itself, and passing true includes
            // inactive objects. The parent check skips root objects, so an EnemyProxy on a root
            // obstacle alone adds no Enemy.
            if (gameObject.transform.parent != null && gameObject.GetComponentInParent(typeof(EnemyProxy), true) != null)
            {
                dstManager.AddComponent<Enemy>(entity);
            }
            
            dstManager.AddComponentData(entity, new NavigationObstacleBase
            {
                value = BlobConstructor.ConstructSharedImmutableData(baseData)
            });
        }
    }
}
