/*
 * Adds a RitualCircleTag component to the converted entity; this proxy carries no inspector
 * settings.
 */
using Unity.Entities;
using UnityEngine;
using Utility;

namespace Components
{
    public class RitualCircleProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<RitualCircleTag>(entity);
        }
    }
}
