/*
 * Builds a blob array from the authored prefabs list and attaches it as PickableSpawnerOnDestroy.
 * In the editor, OnValidate rejects this component on objects that have neither UnitProxy nor
 * BuildingProxy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Entities;
using Components;
using UnityEngine;
using Attributes;
using Utility;

namespace Components
{
    public class PickableSpawnerOnDestroyProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public List<PickableSpawnerOnDestroyData> prefabs;

        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // prefabs.Count sets the array length, and a null list throws at that read before any
            // blob is built.
            dstManager.AddComponentData(entity, new PickableSpawnerOnDestroy()
            {
                value = BlobConstructor.ConstructSharedImmutableArrayData(prefabs, prefabs.Count)
            });
        }
        
        private void OnValidate()
        {
            // OnValidate runs in the editor when the component loads or changes. The exception is
            // logged there and does not remove the component.
            if(GetComponent<UnitProxy>() == null && GetComponent<BuildingProxy>() == null)
                throw new ArgumentException("PickableSpawnerOnDestroyProxy can only be used on units or buildings");
        }
    }
}
