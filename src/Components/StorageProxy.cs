/*
 * Converts a storage building into an entity. Its capacities go into a StorageBase blob, a
 * ConstructionTime is added, and each positive capacity enables the matching storage components.
 * Food, wood, stone, iron and corpses also get a reserve component, and corpses get a
 * TombstoneTracker as well. Bones and spirit get a storage component only.
 */
using Attributes;
using Components.Structs;
using Unity.Entities;
using UnityEngine;
using Utility;
using RawComponents = Components.RawComponents;

namespace Components
{
    [DisallowMultipleComponent]
    public class StorageProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public StorageBaseData baseData;
        
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new StorageBase
            {
                value = BlobConstructor.ConstructSharedImmutableData(baseData)
            });

            dstManager.AddComponent<RawComponents.ConstructionTime>(entity);

            // A capacity of zero or less adds nothing for that resource.
            if (baseData.foodCapacity > 0)
            {
                dstManager.AddComponent<FoodStorage>(entity);
                dstManager.AddComponent<RawComponents.FoodReserve>(entity);
            }

            // One shared capacity enables wood, stone and iron together; none of them can be
            // enabled alone.
            if (baseData.woodStoneIronCapacity > 0)
            {
                dstManager.AddComponent<WoodStorage>(entity);
                dstManager.AddComponent<RawComponents.WoodReserve>(entity);
                
                dstManager.AddComponent<StoneStorage>(entity);
                dstManager.AddComponent<RawComponents.StoneReserve>(entity);
                
                dstManager.AddComponent<IronStorage>(entity);
                dstManager.AddComponent<RawComponents.IronReserve>(entity);
            }
            
            if (baseData.corpseCapacity > 0)
            {
                dstManager.AddComponent<CorpseStorage>(entity);
                dstManager.AddComponent<RawComponents.CorpseReserve>(entity);
                dstManager.AddComponent<RawComponents.TombstoneTracker>(entity);
            }
            
            if (baseData.bonesCapacity > 0)
            {
                dstManager.AddComponent<BonesStorage>(entity);
            }

            if (baseData.spiritCapacity > 0)
            {
                dstManager.AddComponent<SpiritStorage>(entity);
            }
        }
    }
}
