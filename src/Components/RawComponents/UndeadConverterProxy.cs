/*
 * During GameObject-to-entity conversion, adds an UndeadConverterBase whose value is a blob built
 * by BlobConstructor from this object's inspector type and count, both read once at that moment.
 */
using Unity.Entities;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;

namespace Components.RawComponents
{
    public class UndeadConverterProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public ResourceType type;
        public int count;
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData( entity, new UndeadConverterBase()
            {
                value = BlobConstructor.ConstructSharedImmutableData(new UndeadConverterBaseData()
                {
                    count = this.count,
                    type = this.type
                })
            });
        }
    }
}
