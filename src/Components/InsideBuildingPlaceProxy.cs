/*
 * Adds an InsideBuildingPlace dynamic buffer to the converted entity. Nothing is appended here, so
 * the buffer starts with zero elements.
 */
using System;
using Unity.Entities;
using Components;
using UnityEngine;
using Attributes;

namespace Components
{
    [DisallowMultipleComponent]
    public class InsideBuildingPlaceProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddBuffer<InsideBuildingPlace>(entity);
        }
    }
}
