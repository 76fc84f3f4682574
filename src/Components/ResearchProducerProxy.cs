/*
 * Adds a default-valued ResearchProducerData component to the converted entity; this proxy has no
 * inspector settings.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    public class ResearchProducerProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData<ResearchProducerData>(entity, default);
        }
    }
}
