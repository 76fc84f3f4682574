/*
 * Copies the armor type chosen in the inspector onto the converted entity as ArmorData, so entity
 * systems can read it without the GameObject.
 */
using System;
using Attributes;
using Unity.Entities;
using UnityEngine;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components
{
    [DisallowMultipleComponent]
    public class ArmorProxy: MonoBehaviour, IConvertGameObjectToEntity
    {
        public EnumsStorage.ArmorType type;

        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new ArmorData
            {
                type = type
            });

        }
    }
}
