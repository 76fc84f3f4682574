/*
 * Adds a default-valued MissionPickable component to the converted entity during conversion. There
 * are no settings, so every converted object receives identical data.
 */
using System;
using Unity.Entities;
using Components;
using UnityEngine;
using Attributes;

namespace Components
{
    [DisallowMultipleComponent]
    public class MissionPickableProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<MissionPickable>(entity);
        }
    }
}
