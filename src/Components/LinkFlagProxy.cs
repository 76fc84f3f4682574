/*
 * Adds a default-valued LinkFlag component to the converted entity. There are no authored fields,
 * so every object converts to identical data.
 */
using System;
using Unity.Entities;
using Components;
using UnityEngine;
using Attributes;

namespace Components
{
    [DisallowMultipleComponent]
    public class LinkFlagProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new LinkFlag());
        }
    }
}
