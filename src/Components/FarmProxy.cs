/*
 * Holds two authoring converters. One tags a farm field entity with FarmField. The other gives a
 * farm entity a Farm component, which holds the referenced field's object id in a shared immutable
 * blob, plus a default ConstructionTime.
 */
using Attributes;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Utility;

namespace Components
{
    [DisallowMultipleComponent]
    public class FarmFieldProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<FarmField>(entity);
        }
    }
    [DisallowMultipleComponent]
    public class FarmProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        /// <summary>
        /// Holds an object id rather than a direct object reference; the id goes into the blob as
        /// is.
        /// </summary>
        [UniqueIdentifierReference(false)]
        public int farmFieldObjectId;
        
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new Farm
            {
                farmFieldObjectIdValue = BlobConstructor.ConstructSharedImmutableData(farmFieldObjectId)
            });
            // Added with default values.
            dstManager.AddComponent<RawComponents.ConstructionTime>(entity);
        }
    }
}
