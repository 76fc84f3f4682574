/*
 * Gives the converted entity a DelayedDestroy component whose timeLeft starts at the inspector's
 * timeToDestroy value.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.Internal;
using RawComponents = Components.RawComponents;


namespace Components
{
    [DisallowMultipleComponent]
    public class TemporaryVFXProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public float timeToDestroy;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new RawComponents.DelayedDestroy { timeLeft = timeToDestroy });
        }
    }
}
