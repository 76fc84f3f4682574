/*
 * Marks a converted entity as detectable by adding the DetectableObject tag, taking no data from
 * the GameObject.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    public class DetectableObjectProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<DetectableObject>(entity);
        }
    }
}
