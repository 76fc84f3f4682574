/*
 * Bakes an animated mesh renderer's starting animation state into ECS components during GameObject
 * conversion, and defines two per-instance shader property components. The Hybrid Renderer copies
 * each component's Value into the named material property, so writing these components on an
 * entity drives its shader. Convert always adds the type, time and loop values. Only objects that
 * also carry UnitProxy get an attack speed modifier, and of those, only the ones whose SkillsProxy
 * has the Berserk bit set get an emission component.
 */
using System;
using Attributes;
using Unity.Entities;
using Unity.Rendering;
using UnityEngine;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components
{
    [Serializable]
    [MaterialProperty("_MMAnimationProperty_AttackSpeedModifier", MaterialPropertyFormat.Float)]
    public struct MmAnimationPropertyAttackSpeedModifier : IComponentData
    {
        public float Value;

        public MmAnimationPropertyAttackSpeedModifier(float value)
        {
            Value = value;
        }
    }

    [Serializable]
    [MaterialProperty("_MMAnimationProperty_Emission", MaterialPropertyFormat.Float)]
    public struct MmAnimationPropertyEmission : IComponentData
    {
        public float Value;

        public static MmAnimationPropertyEmission Enable()
        {
            return new MmAnimationPropertyEmission {Value = 1f};
        }

        public static MmAnimationPropertyEmission Disable()
        {
            return new MmAnimationPropertyEmission {Value = 0f};
        }
    }

    [ExecuteInEditMode, DisallowMultipleComponent]
    public class AnimatorMeshRendererProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public float startTime;
        public EnumsStorage.AnimationType initialType;
        public bool initialAnimationLooped;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // The enum is stored as its integer value so the shader property can hold it; the loop
            // flag likewise becomes 1 or 0.
            dstManager.AddComponentData(entity, new MmAnimationPropertyType {Value = (int) initialType});
            dstManager.AddComponentData(entity, new MmAnimationPropertyTime {Value = startTime});
            dstManager.AddComponentData(entity, new MmAnimationPropertyLoop{Value = initialAnimationLooped ? 1 : 0});

            if (gameObject.GetComponent<UnitProxy>() != null)
            {
                dstManager.AddComponentData(entity, new MmAnimationPropertyAttackSpeedModifier(1));

                var skillsProxy = gameObject.GetComponent<Skills.SkillsProxy>();
                // The emission component exists only on Berserk-capable units and starts disabled
                // at 0; Enable() would write 1.
                if (skillsProxy != null && skillsProxy.allSkillsForUnit.IsAllBitSet(EnumsStorage.UnitSkillType.Berserk))
                {
                    dstManager.AddComponentData(entity, MmAnimationPropertyEmission.Disable());
                }
            }
        }
    }
}
