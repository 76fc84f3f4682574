/*
 * Converts a house authoring object into an entity with a default-valued House component, an empty
 * Housemate dynamic buffer, and a HouseBase component whose blob holds the inspector-set baseData.
 */
using System;
using Unity.Entities;
using Components;
using UnityEngine;
using Attributes;
using Components.Structs;
using Utility;

namespace Components
{
    [DisallowMultipleComponent]
    public class HouseProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public HouseBaseData baseData;
        
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<House>(entity);
            // No elements are added here, so the Housemate buffer starts with zero entries.
            dstManager.AddBuffer<Housemate>(entity);
            dstManager.AddComponentData(entity, new HouseBase
            {
                value = BlobConstructor.ConstructSharedImmutableData(baseData)
            });
        }
    }
}
