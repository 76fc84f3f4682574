/*
 * Turns the inspector-set baseData into a read-only blob asset and attaches it to the converted
 * entity as a NextLevelBase component, so the settings are read through the blob at runtime.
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
    public class NextLevelProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public NextLevelBaseData baseData;
        
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new NextLevelBase
            {
                value = BlobConstructor.ConstructSharedImmutableData(baseData)
            });
        }
    }
}
