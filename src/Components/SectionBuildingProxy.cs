/*
 * At conversion, packs the four wall object ids into a SectionBuildingData blob. It then stores
 * that blob together with the view's primary entity in a SectionBuilding component.
 */
using System;
using Attributes;
using Unity.Entities;
using UnityEngine;
using Utility;

namespace Components
{
    [Serializable]
    [DisallowMultipleComponent]
    public class SectionBuildingProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public GameObject view;
        
        [UniqueIdentifierReference]
        public int wallObjectId;
        
        [UniqueIdentifierReference]
        public int wallGObjectId;
        
        [UniqueIdentifierReference]
        public int wallTObjectId;
        
        [UniqueIdentifierReference]
        public int wallXObjectId;

        public void Convert(Entity entity,
            EntityManager dstManager,
            GameObjectConversionSystem conversionSystem)
        {
            // The G id fills skinL, the plain wall id fills skinI, and the T and X ids map to
            // their matching letters.
            var data = new SectionBuildingData
            {
                skinI = wallObjectId,
                skinL = wallGObjectId,
                skinT = wallTObjectId,
                skinX = wallXObjectId
            };

            dstManager.AddComponentData(entity, new SectionBuilding
            {
                viewEntity = conversionSystem.GetPrimaryEntity(view),
                Blob = BlobConstructor.ConstructSharedImmutableData(data)
            });
        }
    }
}
