/*
 * Copies the inspector capacity into an UndeadStall component on the converted entity, passing the
 * value through unchanged.
 */
using Unity.Entities;
using UnityEngine;

namespace Components
{
    
    public class UndeadStallProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public int capacity;
        
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new UndeadStall { capacity = capacity });
        }
    }
}
