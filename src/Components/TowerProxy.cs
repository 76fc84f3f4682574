/*
 * Marks a converted entity as a tower by adding a TowerData left at its default value and a
 * ConstructionTime component.
 */
using Components.RawComponents;
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    public class TowerProxy : MonoBehaviour, IConvertGameObjectToEntity
    {

        [Attributes.ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, default(TowerData));
            dstManager.AddComponent<ConstructionTime>(entity);
        }
    }
}
