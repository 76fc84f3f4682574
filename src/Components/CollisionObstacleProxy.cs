/*
 * Converts a collision obstacle by storing its inspector base data in a blob asset referenced from
 * the CollisionObstacleBase component on the entity.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;
using Utility;

namespace Components
{
    [DisallowMultipleComponent]
    public class CollisionObstacleProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public Structs.CollisionObstacleBaseData baseData;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new CollisionObstacleBase
            {
                value = BlobConstructor.ConstructSharedImmutableData(baseData)
            }); 
        }
    }
}
