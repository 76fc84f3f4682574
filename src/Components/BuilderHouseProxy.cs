/*
 * Converts a builder house into an entity carrying the BuilderHouse tag and a ConstructionTime
 * component, both added with default values.
 */
using Attributes;
using Components.RawComponents;
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    public class BuilderHouseProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<BuilderHouse>(entity);
            dstManager.AddComponent<ConstructionTime>(entity);
        }
    }
}
