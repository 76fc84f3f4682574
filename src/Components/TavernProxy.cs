/*
 * Adds the Tavern tag component to the converted entity; this proxy has no inspector settings.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    public class TavernProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<Tavern>(entity);
        }
    }
}
