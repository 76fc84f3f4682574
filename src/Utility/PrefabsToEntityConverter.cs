/*
 * Takes a map from prefab GameObjects to integer ids and, during Entities GameObject conversion,
 * declares every prefab as referenced, then tags each converted prefab entity with an ObjectId
 * holding its id. ProcessPrefabs must be called before conversion runs, since both callbacks read
 * the map, which starts null.
 */
using System.Collections.Generic;
using Components.RawComponents;
using Unity.Entities;
using UnityEngine;

namespace Utility
{
    public class PrefabsToEntityConverter : MonoBehaviour, IDeclareReferencedPrefabs, IConvertGameObjectToEntity
    {
        private Dictionary<GameObject, int> _prefabs = null;
       
        private System.Action _doneCallback = null;

        public void ProcessPrefabs(Dictionary<GameObject, int> prefabs)
        {
            _prefabs = prefabs;
        }

        [Attributes.ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            var keys = _prefabs.Keys;
            foreach (var prefabKey in keys)
            {
                // The prefab was declared earlier in DeclareReferencedPrefabs, which lets the
                // conversion system return its converted entity here.
                var protoEntity = conversionSystem.GetPrimaryEntity(prefabKey);
                dstManager.AddComponentData(protoEntity, new ObjectId
                {
                    value = _prefabs[prefabKey]
                });
            }
            // The converter's own entity is removed once the tagging is done, leaving only the
            // tagged prefab entities.
            dstManager.DestroyEntity(entity);
        }

        [Attributes.ExcludeFromDocs]
        public void DeclareReferencedPrefabs(List<GameObject> referencedPrefabs)
        {
            var keys = _prefabs.Keys;
            foreach (var prefabKey in keys)
            {
                referencedPrefabs.Add(prefabKey);
            }
        }
    }
}
