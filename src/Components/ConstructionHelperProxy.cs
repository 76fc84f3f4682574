/*
 * Converts a construction helper object into an entity tagged by its chosen type: dust, small
 * pillar or scaffold.
 */
using System;
using Attributes;
using Components.RawComponents;
using Unity.Entities;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;

namespace Components
{
    [DisallowMultipleComponent]
    public class ConstructionHelperProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public ConstructionHelperType type;
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // A type with no case here adds nothing to the entity.
            switch (type)
            {
                // Dust is the only type that carries extra state: a density, a shader start time
                // and an end time, all added with default values.
                case ConstructionHelperType.Dust:
                    dstManager.AddComponent<Dust>(entity);
                    dstManager.AddComponent<DustDensity>(entity);
                    dstManager.AddComponent<ShaderStartTime>(entity);
                    dstManager.AddComponent<DustEndTime>(entity);
                    break;
                case ConstructionHelperType.SmallPillar:
                    dstManager.AddComponent<Pillar>(entity);
                    break;
                case ConstructionHelperType.Scaffold:
                    dstManager.AddComponent<Scaffold>(entity);
                    break;
            }
        }
    }
}
