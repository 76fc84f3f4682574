/*
 * Converts a cursed ground spreader by packing its inspector data into a blob asset referenced
 * from the CursedGroundSpreader component.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;
using Utility;

namespace Components
{
    public class CursedGroundSpreaderProxy: MonoBehaviour, IConvertGameObjectToEntity
    {
        public CursedGroundSpreaderData data;
        
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new CursedGroundSpreader
            {
                Value = BlobConstructor.ConstructSharedImmutableData(data)
            });
        }
    }
}
