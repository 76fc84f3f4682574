/*
 * Tags a granary entity with Granary and a ConstructionTime with default values.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    public class GranaryProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<Granary>(entity);
            dstManager.AddComponent<RawComponents.ConstructionTime>(entity);
        }
    }
}
