/*
 * Copies an authored float3 anchor position into a blob asset and stores the reference as
 * IndicatorAnchor.Value on the converted entity.
 */
using System;
using Unity.Entities;
using Components;
using UnityEngine;
using Attributes;
using Utility;
using Unity.Mathematics;

namespace Components
{
    [DisallowMultipleComponent]
    public class IndicatorAnchorProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        /// <summary>
        /// This is copied into the blob unchanged at conversion, so later edits on the GameObject
        /// do not reach the entity.
        /// </summary>
        public float3 anchorPosition;
        [HideInInspector,ExcludeFromDocs]public bool showHandles;
        
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new IndicatorAnchor
            {
                Value = BlobConstructor.ConstructSharedImmutableData(anchorPosition)    
            });

        }
    }
}
