/*
 * Gives the converted unit a MoveHeading with speed 0 and currentModify -1, and a UnitSizeBase
 * that wraps the authored size data as shared immutable data.
 */
using Components.RawComponents;
using Components.Structs;
using Unity.Entities;
using UnityEngine;
using Utility;

namespace Components
{
    [DisallowMultipleComponent]
    public class UnitSizeProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public UnitSizeBaseData baseData;
        
        [Attributes.ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager,
                            GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new MoveHeading
            {
                speed = 0f,
                currentModify = -1f
            });

            dstManager.AddComponentData(entity, new UnitSizeBase
            {
                value = baseData.ConstructSharedImmutableData()
            });
        }
    }
}
