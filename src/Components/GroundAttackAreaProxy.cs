/*
 * Adds a GroundAttackArea whose Visual is the entity converted from the assigned visual
 * GameObject.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    public class GroundAttackAreaProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public GameObject visual;

        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new GroundAttackArea
            {
                Visual = conversionSystem.GetPrimaryEntity(visual)
            });
        }
    }
}
