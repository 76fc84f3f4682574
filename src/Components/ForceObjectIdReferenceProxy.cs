/*
 * Adds an ObjectId holding a referenced prefab id, but only to objects that have a parent
 * transform.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    public class ForceObjectIdReferenceProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [UniqueIdentifierReference(false)]
        public int referencePrefab;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // Objects without a parent get no ObjectId component from this proxy.
            if(transform.parent != null) // if it don't have parent - it is prefab!
            {
                dstManager.AddComponentData(entity, new RawComponents.ObjectId { value = referencePrefab});
            }
        }
    }
}
