/*
 * Authoring component that, during GameObject-to-entity conversion, attaches the inspector's fog
 * data as a blob-backed AffectFogBase and can also mark the entity as a fog revealer.
 */
using Components.Structs;
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    public class AffectFogProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public AffectFogBaseData baseData;

        [Tooltip("Enable only for fog revealing effects")]
        public bool isFogRevealPrefab = false;

        [Attributes.ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager,
            GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new AffectFogBase()
            {
                value = Utility.BlobConstructor.ConstructSharedImmutableData(baseData)
            });
            // Only prefabs flagged in the inspector get FogRevealerTag; every other fog-affecting
            // entity carries AffectFogBase alone.
            if (isFogRevealPrefab == true)
            {
                dstManager.AddComponent<FogRevealerTag>(entity);
            }
        }
    }
}
