/*
 * Adds a default-valued Market component to the converted entity. The proxy holds no settings, so
 * all markets convert identically.
 */
using System;
using Unity.Entities;
using Components;
using UnityEngine;
using Attributes;

namespace Components
{
    [DisallowMultipleComponent]
    public class MarketProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<Market>(entity);
        }
    }
}
