/*
 * Adds a default-valued Meteorite component to the converted entity during conversion. No authored
 * values are involved, so each converted object is the same.
 */
using System;
using Unity.Entities;
using Components;
using UnityEngine;
using Attributes;

namespace Components
{
    [DisallowMultipleComponent]
    public class MeteoriteProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [UnityEngine.Internal.ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<Meteorite>(entity);
        }
    }
}
