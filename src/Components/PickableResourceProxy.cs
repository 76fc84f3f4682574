/*
 * Defines a custom-value pickable component and a proxy that bakes pickable settings into a blob.
 * The proxy copies its inspector fields into a PickableResourceBase, builds a blob from it and
 * attaches that blob as PickableResource. PickableResourceCustomValue can be cast to an int3 or to
 * a PriceBaseData that holds its count under its resource type.
 */
using System;
using Unity.Entities;
using Components;
using Components.Structs;
using Systems;
using UnityEngine;
using Utility;
using Attributes;
using Unity.Mathematics;
using EnumsStorage = Utility.EnumsStorage;

namespace Components
{
    /// <summary>
    /// Describes a pickable by resource type, amount, and a flag for pickables that are not
    /// resources. The casts below turn it into other forms.
    /// </summary>
    [Serializable]
    public struct PickableResourceCustomValue : IComponentData
    {
        public EnumsStorage.ResourceType type;
        public bool isNonResourcePickable;
        public int count;
        
        /// <summary>
        /// Packs the value as (type cast to byte, count, 1 or 0 for isNonResourcePickable). For
        /// example, count 5 with the flag set gives (type, 5, 1).
        /// </summary>
        public static explicit operator int3(PickableResourceCustomValue current) => new int3((byte)current.type, current.count, current.isNonResourcePickable ? 1 : 0);

        /// <summary>
        /// Returns a price with only the field that matches type set to count, and every other
        /// field left at its default. For example, Stone with count 3 gives stonePrice 3 and
        /// nothing else.
        /// </summary>
        public static explicit operator PriceBaseData(PickableResourceCustomValue current)
        {
            PriceBaseData data = new PriceBaseData();

            switch (current.type)
            {
                case EnumsStorage.ResourceType.Food:
                    data.foodPrice = current.count;
                    break;
                
                case EnumsStorage.ResourceType.Wood:
                    data.woodPrice = current.count;
                    break;
            
                case EnumsStorage.ResourceType.Stone:
                    data.stonePrice = current.count;
                    break;
            
                case EnumsStorage.ResourceType.Iron:
                    data.ironPrice = current.count;
                    break;
            
                case EnumsStorage.ResourceType.Money:
                    data.moneyPrice = current.count;
                    break;
            
                case EnumsStorage.ResourceType.Spirit:
                    data.spiritPrice = current.count;
                    break;
            
                case EnumsStorage.ResourceType.Bones:
                    data.bonesPrice = current.count;
                    break;
            
                // Any type without a case above throws, so only the seven listed resource types
                // can become a price.
                default:
                    throw new Exception("Not supported resource type for custom pickable!");
            }

            return data;
        }
    }
    
    [DisallowMultipleComponent]
    public class PickableResourceProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public float collisionRadius;
        public float postEffectTime;
        public float pickupTime;
        [UniqueIdentifierReference(false)]
        public int postEffectPrefabId;
        public bool sendPickupEffectSpawnTime;
        public bool allowOnlyForcePickup;
        public float postEffectYOffset;
        
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // Copies every inspector field as it is, without range checks, so the blob holds
            // exactly the authored values.
            var pickableResourceBase = new PickableResourceBase
            {
                postEffectPrefabId = postEffectPrefabId,
                CollisionRadius = collisionRadius,
                postEffectTime = postEffectTime,
                pickupTime = pickupTime,
                sendPickupEffectSpawnTime = sendPickupEffectSpawnTime,
                allowOnlyForcePickup = allowOnlyForcePickup,
                postEffectYOffset = postEffectYOffset
            };

            dstManager.AddComponentData(entity, new PickableResource
            {
                Blob = BlobConstructor.ConstructSharedImmutableData(pickableResourceBase)
            });
        }
    }
}
