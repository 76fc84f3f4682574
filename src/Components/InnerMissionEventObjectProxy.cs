/*
 * Gives the converted entity zero, one or two mission components, chosen by two independent flags.
 * With main set it adds InnerMissionEventObject carrying value, and with additional set it adds
 * InnerMissionEventObjectAdditional carrying additionalValue.
 */
using System;
using Unity.Entities;
using Components;
using UnityEngine;
using Attributes;
using Utility;

namespace Components
{
    [DisallowMultipleComponent]
    public class InnerMissionEventObjectProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public bool main = true;
        public bool additional;
        public float value;
        public float additionalValue;
        
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // With both flags false the entity gets neither component. main defaults to true when
            // the component is first added.
            if(main)
                dstManager.AddComponentData(entity, new InnerMissionEventObject
                {
                    value = value
                });
            
            if(additional)
                dstManager.AddComponentData(entity, new InnerMissionEventObjectAdditional
                {
                    value = additionalValue
                });
        }
    }
}
