/*
 * Copies the inspector-chosen orientation into an Orientation component on the converted entity.
 * The using alias pins Orientation to Components.RawComponents.Orientation.
 */
using System;
using Unity.Entities;
using Components;
using UnityEngine;
using Attributes;
using Components.RawComponents;
using Utility;
using Orientation = Components.RawComponents.Orientation;
using EnumsStorage = Utility.EnumsStorage;

namespace Components
{
    public class OrientationEnemyProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public EnumsStorage.OrientationType orientation;

        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new Orientation
            {
                value = orientation
            });
        }
    }
}
