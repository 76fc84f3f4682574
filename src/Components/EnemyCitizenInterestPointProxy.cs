/*
 * Converts an interest point for enemy citizens, storing its weight and shelter flag in a blob
 * with spawn group 0. When a positive spawn count is set, it also adds a spawner that holds the
 * count and the prefab ids as a blob array. OnValidate only logs an error when neither a
 * BuildingProxy nor an EnvironmentPrefabValidator is on the object.
 */
using System.Collections.Generic;
using Attributes;
using Unity.Entities;
using UnityEngine;
using Utility;

namespace Components
{
    public class EnemyCitizenInterestPointProxy: MonoBehaviour, IConvertGameObjectToEntity
    {
        /// <summary>
        /// Range limits the inspector weight to 0.01 through 1, so 0 cannot be chosen there.
        /// </summary>
        [Range(0.01f, 1f)]
        public float weight = 0.5f;
        public bool isShelter;

        [MinAttribute(0)]
        public int prefabsSpawnCount;
        
        [UniqueIdentifierReference(false)]
        public List<int> prefabs;

        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new EnemyCitizenInterestPoint()
            {
                spawnGroup = 0,
                data = BlobConstructor.ConstructSharedImmutableData(new EnemyCitizenInterestPointData()
                {
                    weight = weight,
                    isShelter = isShelter,
                })
            });

            // A count of 0 or less leaves the point without a spawner, and the prefab list is then
            // not read.
            if (prefabsSpawnCount <= 0) return;

            dstManager.AddComponentData(entity, new EnemyCitizenSpawner()
            {
                prefabsSpawnCount = prefabsSpawnCount,
                prefabs = BlobConstructor.ConstructSharedImmutableArrayData(prefabs, prefabs.Count),
            });
        }

        private void OnValidate()
        {
            bool hasBuilding = GetComponent<BuildingProxy>() != null;
            // The validator's own == counts an editor fake-null as present; Unity's does not.
            bool hasValidator = (Object)GetComponent<EnvironmentPrefabValidator>() != null;

            if (!hasBuilding && !hasValidator)
            {
                Debug.LogError($"'{nameof(EnemyCitizenInterestPointProxy)}' allowed only on prefabs with '{nameof(BuildingProxy)}' or '{nameof(EnvironmentPrefabValidator)}'! ({gameObject.name})");
            }
        }
    }
}
