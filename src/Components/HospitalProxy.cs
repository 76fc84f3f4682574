/*
 * Turns the inspector-set baseData into a blob asset and attaches it to the converted entity as a
 * HospitalBase component. Runtime code then reads the hospital settings through the blob reference
 * rather than from this MonoBehaviour.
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
    public class HospitalProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public HospitalBaseData baseData;
        
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new HospitalBase
            {
                value = BlobConstructor.ConstructSharedImmutableData(baseData)
            });
        }
    }
}
