/*
 * Tags the converted entity with University and nothing more; the proxy has no fields to
 * configure.
 */
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    public class UniversityProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [Attributes.ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<University>(entity);
        }
    }
}
