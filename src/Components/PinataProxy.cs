/*
 * Adds a default-valued PinataComponent to the converted entity. The proxy has no fields, so all
 * pinatas convert alike.
 */
using System;
using Unity.Entities;
using Components;
using UnityEngine;
using Attributes;

namespace Components
{
    public class PinataProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<PinataComponent>(entity);
        }
    }
}
