/*
 * Converts a resource item GameObject into an entity. When the base data has a positive
 * resourceCount, that data goes into a shared ResourceBase blob. The chosen type then adds exactly
 * one tag component: Food, Wood, Stone, Iron or Bone.
 */
using System;
using Attributes;
using Components.Structs;
using Unity.Entities;
using UnityEngine;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components
{
    [DisallowMultipleComponent]
    public class ResourceProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public EnumsStorage.ResourceType type;
        public ResourceBaseData baseData;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // With a count of zero or less, no ResourceBase is added, but the type tag below is
            // still added.
            if (baseData.resourceCount > 0)
            {
                dstManager.AddComponentData(entity, new ResourceBase
                {
                    value = BlobConstructor.ConstructSharedImmutableData(baseData)
                });
            }

            // The Bones type maps to the Bone tag.
            switch (type)
            {
                case EnumsStorage.ResourceType.Food:
                    dstManager.AddComponent<Food>(entity);
                    break;
                case EnumsStorage.ResourceType.Wood:
                    dstManager.AddComponent<Wood>(entity);
                    break;
                case EnumsStorage.ResourceType.Stone:
                    dstManager.AddComponent<Stone>(entity);
                    break;
                case EnumsStorage.ResourceType.Iron:
                    dstManager.AddComponent<Iron>(entity);
                    break;
                case EnumsStorage.ResourceType.Bones:
                    dstManager.AddComponent<Bone>(entity);
                    break;
                // Any other type, such as Money or Souls, makes conversion throw after
                // ResourceBase may already have been added.
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
