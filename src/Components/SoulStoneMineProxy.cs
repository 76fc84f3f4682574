/*
 * Adds the SoulMine tag and a default ConstructionTime component to the converted entity; this
 * proxy has no inspector settings.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;
using RawComponents = Components.RawComponents;

namespace Components
{
    [DisallowMultipleComponent]
    public class SoulStoneMineProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<SoulMine>(entity);
            dstManager.AddComponent<RawComponents.ConstructionTime>(entity);
        }
    }
}
