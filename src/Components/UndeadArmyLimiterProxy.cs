/*
 * Copies the inspector capacity into an UndeadArmyLimiter component on the converted entity, with
 * no range check, so zero or negative values pass through.
 */
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [System.Serializable]
    public class UndeadArmyLimiterProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public int capacity;

        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new UndeadArmyLimiter { capacity = capacity });
        }
    }
}
