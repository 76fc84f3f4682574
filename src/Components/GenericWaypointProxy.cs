/*
 * Copies a waypoint's group id, its index and its patrol radius into a GenericWaypoint component.
 */
using Attributes;
using Unity.Entities;

namespace Components
{
    public class GenericWaypointProxy : UnityEngine.MonoBehaviour, IConvertGameObjectToEntity
    {
            
        public int groupId;
        public int index;
        public float patrolRadius;
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new GenericWaypoint
            {
                groupId = groupId,
                index = index,
                patrolRadius = patrolRadius
            });
        }
    }
}
