/*
 * Converts a caravan, storing its route data in a blob and starting it at waypoint index 0 with no
 * switch cooldown.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;
using Utility;

namespace Components
{
    public class CaravanProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public CaravanData data;

        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new Caravan
            {
                data = BlobConstructor.ConstructSharedImmutableData(data),
                currentWaypointIndex = 0,
                currentWaypointSwitchCooldown = 0f
            });
        }
    }
}
