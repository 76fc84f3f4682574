/*
 * Exposes a per-entity fill percentage as the _FillingPercent float material property, so writing
 * Value changes what rendering reads for that entity.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using UnityEngine;
using Utility.InterfacesStorage;

namespace Components
{
    [MaterialProperty("_FillingPercent", MaterialPropertyFormat.Float)]
    [System.Serializable]
    public struct Fillable : IComponentData, IFillable
    {
        public float Value;

        public void SetFillPercent(float fillPercent)
        {
            // Stores the argument as given, with no clamping.
            Value = fillPercent;
        }
    }
    [DisallowMultipleComponent]
    public class FillableProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new Fillable
            {
                Value = 1.0f
            });
        }
    }
}
