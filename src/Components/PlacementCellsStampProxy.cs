/*
 * Stores an authored prefab identifier as a plain int in a PlacementCellsStamp component on the
 * converted entity. The value is copied unchanged at conversion time.
 */
using System;
using Unity.Entities;
using Components;
using UnityEngine;
using Attributes;
using Components.SingletonComponents;
using Unity.Burst.Intrinsics;

namespace Components
{
    public class PlacementCellsStampProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [UniqueIdentifierReference(false)]
        public int prefab;
        
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new PlacementCellsStamp()
            {
                prefab = prefab,
            });
        }
    }
}
