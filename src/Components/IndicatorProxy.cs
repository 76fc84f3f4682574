/*
 * Adds a default-valued Indicator component to the converted entity. The proxy has no settings, so
 * every converted indicator gets identical data.
 */
using System;
using Unity.Entities;
using Components;
using Systems;
using UnityEngine;
using Attributes;
using Utility;

namespace Components
{
    [DisallowMultipleComponent]
    public class IndicatorProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<Indicator>(entity);
        }
    }
}
