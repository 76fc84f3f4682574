/*
 * Converts a forester house into a ForesterHouse tag, a default ConstructionTime and a blob
 * holding the tree planting time as its gathering time. When any tree prefab ids are listed, it
 * also adds a blob array of those ids to plant. The WorkRadiusProxy requirement keeps a work
 * radius authoring component on the same object.
 */
using System.Collections.Generic;
using Attributes;
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [RequireComponent(typeof(WorkRadiusProxy))]
    [DisallowMultipleComponent]
    public class ForesterHouseProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [SerializeField] private float treePlantingTime;
        [UniqueIdentifierReference(false)]
        [SerializeField] private List<int> treePrefabsToSpawn;
        
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new ForesterHouse());
            dstManager.AddComponent<RawComponents.ConstructionTime>(entity);
            dstManager.AddComponentData(entity,new RawComponents.ResourceGatheringTime()
            {
                gatheringTime = Utility.BlobConstructor.ConstructSharedImmutableData(treePlantingTime)
            });
            // An empty list adds no ResourcePlantPrefabs component, rather than an empty blob
            // array.
            if (treePrefabsToSpawn.Count > 0)
            {
                dstManager.AddComponentData(entity,new RawComponents.ResourcePlantPrefabs()
                {
                    prefabs = Utility.BlobConstructor.ConstructSharedImmutableArrayData(treePrefabsToSpawn,treePrefabsToSpawn.Count)
                });
            }
            
            
        }
    }
}
