/*
 * ActiveIndicator is a float4 component that the Unity.Rendering MaterialProperty attribute binds
 * to the material property "_Active_Indicator". The proxy adds it, zero-initialized, to the
 * converted entity.
 */
using System;
using Unity.Entities;
using Components;
using Systems;
using UnityEngine;
using Attributes;
using Utility;
using Unity.Mathematics;
using Unity.Rendering;

namespace Components
{
    [Serializable]
    [MaterialProperty("_Active_Indicator", MaterialPropertyFormat.Float4)]
    public struct ActiveIndicator : IComponentData
    {
        public float4 Value;
        
        /// <summary>
        /// Writes only z, so x, y and w are kept: for example, (1,2,0,4) with offset 0.5 becomes
        /// (1,2,0.5,4). Because ActiveIndicator is a struct, the change is lost unless it is called
        /// on the stored value or written back.
        /// </summary>
        public void SetHorizontalOffset(float offset)
        {
            Value.z = offset;
        }
    }

    
    [DisallowMultipleComponent]
    public class IndicatorViewProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<ActiveIndicator>(entity);
        }
    }
}
