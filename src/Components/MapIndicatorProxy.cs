/*
 * Stores the GetHashCode result of the authored MapIndicatorData as
 * MapIndicatorReference.mapIndicatorIndex on the converted entity. Objects whose data has no
 * Sprite get no component at all.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Components;
using UnityEngine;
using Utility;
using Attributes;

namespace Components
{
    [DisallowMultipleComponent]
    public class MapIndicatorProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public SingletonComponents.MapIndicatorData MapIndicatorData;
        
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            if(MapIndicatorData.Sprite == null)
                return;

            // The stored index is not a position in any collection built here; it is only the hash
            // code of the data value.
            int mapIndicatorIndex = MapIndicatorData.GetHashCode();
            
            dstManager.AddComponentData(entity, new MapIndicatorReference
            {
                mapIndicatorIndex = mapIndicatorIndex
            });
        }
    }
}
