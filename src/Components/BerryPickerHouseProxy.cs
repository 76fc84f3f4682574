/*
 * Converts a berry picker house into an entity with its house tag, a default ConstructionTime, and
 * a berry gathering time shared through a blob asset.
 */
using Attributes;
using Components.RawComponents;
using Unity.Entities;
using UnityEngine;
using Utility;

namespace Components
{
    /// <summary>
    /// RequireComponent keeps a WorkRadiusProxy on the same GameObject in the editor.
    /// </summary>
    [RequireComponent(typeof(WorkRadiusProxy))]
    [DisallowMultipleComponent]
    public class BerryPickerHouseProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [SerializeField] private float berryGatheringTime;
        
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<BerryPickerHouse>(entity);
            dstManager.AddComponent<ConstructionTime>(entity);
            
            dstManager.AddComponentData(entity,new ResourceGatheringTime{
                gatheringTime = BlobConstructor.ConstructSharedImmutableData(berryGatheringTime)
            });
        }
    }
}
