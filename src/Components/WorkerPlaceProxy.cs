/*
 * Converts a building into an entity with an empty WorkerPlace buffer and a WorkersEmployment
 * component, both sized by peoplePrice from the required PriceProxy's base data.
 */
using System.Collections.Generic;
using Attributes;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Utility;
using Components.RawComponents;

namespace Components
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PriceProxy))]
    public class WorkerPlaceProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public List<WorkerPoint> workerPointPositions;
    
        [ExcludeFromDocs]
        [HideInInspector]
        public bool showHandles;
    
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            var price = GetComponent<PriceProxy>();
            var peoplePrice = price.baseData.peoplePrice;
            var buffer = dstManager.AddBuffer<WorkerPlace>(entity);
            // Reserves room for one entry per worker allowed by peoplePrice; the buffer itself
            // stays empty here.
            buffer.Capacity = peoplePrice;

            // currentLimit starts at peoplePrice, and the worker point list together with that
            // same count goes to BlobConstructor to build workerPoints.
            dstManager.AddComponentData(entity, new WorkersEmployment()
            {
                currentLimit = peoplePrice,
                workerPoints = BlobConstructor.ConstructSharedImmutableArrayData(workerPointPositions, peoplePrice)
            });
        }
    }
}
