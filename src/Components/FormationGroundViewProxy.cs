/*
 * Sets up a formation ground view entity with default view parameters, fixed draw parameters, an
 * alpha multiplier of 1 and a unit scale.
 */
using Attributes;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    [ExcludeFromDocs]
    public class FormationGroundViewProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new FormationViewParameters());
            
            dstManager.AddComponentData(entity, new FormationDrawParameters
            {
                Value = new float4(0.5f, 1, 0.05f, 1f)
            });

            dstManager.AddComponentData(entity, new FormationViewAlphaMul
            {
                Value = 1.0f
            });

            // The single float converts to a float3 scale of (1, 1, 1).
            dstManager.AddComponentData(entity, new NonUniformScale
            {
                Value = 1.0f
            });
        }
    }
}
