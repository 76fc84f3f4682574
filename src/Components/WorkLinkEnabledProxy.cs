/*
 * Converts the authoring GameObject into an entity by adding a WorkLinkEnabled component, with one
 * such proxy allowed per GameObject.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    public class WorkLinkEnabledProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<WorkLinkEnabled>(entity);
        }
    }
}
