/*
 * Authoring component whose conversion adds an Airship component with its default value and
 * nothing else.
 */
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    public class AirshipProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [Attributes.ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<Airship>(entity);
        }
    }
}
