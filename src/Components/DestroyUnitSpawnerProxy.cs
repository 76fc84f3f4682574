/*
 * Converts a spawner that records which unit id to spawn and how many, stored together in a blob
 * asset.
 */
using System;
using Attributes;
using Unity.Entities;
using UnityEngine;
using Utility;

namespace Components
{
    public class DestroyUnitSpawnerProxy: MonoBehaviour, IConvertGameObjectToEntity
    {
        [UniqueIdentifierReference(false)]
        public int unitToSpawn;
        /// <summary>
        /// The Min attribute keeps the inspector value at 1 or more.
        /// </summary>
        [Min(1)]
        public int countToSpawn;
        
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new DestroyUnitSpawner
            {
                value = BlobConstructor.ConstructSharedImmutableData(new DestroyUnitSpawnerData
                {
                    unitToSpawn = unitToSpawn,
                    countToSpawn = countToSpawn
                })
            });
        }

        /// <summary>
        /// Throws whenever the inspector validates this component on a GameObject without a
        /// BuildingProxy.
        /// </summary>
        private void OnValidate()
        {
            if (GetComponent<BuildingProxy>() == null)
            {
                throw new ArgumentException($"{nameof(DestroyUnitSpawnerProxy)} can only be used on buildings");
            }
        }
    }
}
