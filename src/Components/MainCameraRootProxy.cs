/*
 * Stores, in a MainCameraRoot component on the converted entity, the entity of the first active
 * Camera found on this object or its children.
 */
using System;
using Unity.Entities;
using Components;
using UnityEngine;
using Attributes;

namespace Components
{
    [DisallowMultipleComponent]
    public class MainCameraRootProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // If no active Camera exists on this object or below it, GetComponentInChildren
            // returns null and reading .gameObject throws.
            dstManager.AddComponentData(entity, new MainCameraRoot
            {
                camera = conversionSystem.GetPrimaryEntity(GetComponentInChildren<Camera>().gameObject)
            });
        }
    }
}
