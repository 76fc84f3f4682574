/*
 * Tags a sawmill entity with SawmillHouse and a default ConstructionTime component. It also stores
 * the inspector's tree cutting time in a shared blob as the entity's ResourceGatheringTime.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;
using Utility;
using RawComponents = Components.RawComponents;

namespace Components
{
    [DisallowMultipleComponent]
    public class SawmillProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [SerializeField] private float treeCuttingTime;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<SawmillHouse>(entity);
            dstManager.AddComponent<RawComponents.ConstructionTime>(entity);
            
            dstManager.AddComponentData(entity, new RawComponents.ResourceGatheringTime
            {
                gatheringTime = BlobConstructor.ConstructSharedImmutableData(treeCuttingTime)
            });
        }
    }
}
