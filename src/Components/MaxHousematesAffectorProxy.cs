/*
 * Copies the authored integer affector parameters into a read-only blob asset and attaches it to
 * the converted entity as MaxHousematesAffector.AffectorParameters.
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
    public class MaxHousematesAffectorProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public AffectorParametersInt affectorParameters;
        
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new MaxHousematesAffector
            {
                AffectorParameters = BlobConstructor.ConstructSharedImmutableData(affectorParameters)
            });
        }
    }
}
