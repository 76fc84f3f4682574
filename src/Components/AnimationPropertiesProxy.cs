/*
 * Two per-entity components whose Value fields DOTS rendering binds to the named float shader
 * properties. They feed each entity's animation time and animation type to its material.
 */
using System;
using Unity.Entities;
using Unity.Rendering;
using Utility.EnumsStorage;

namespace Components
{
    /// <summary>
    /// Properties for Unity DOTS shaders
    /// </summary>
    [Serializable]
    [MaterialProperty("_MMAnimationProperty_Time", MaterialPropertyFormat.Float)]
    public struct MmAnimationPropertyTime : IComponentData
    {
        public float Value;

        public MmAnimationPropertyTime(float time)
        {
            Value = time;
        }
    }

    /// <summary>
    /// Properties for Unity DOTS shaders
    /// </summary>
    [Serializable]
    [MaterialProperty("_MMAnimationProperty_Type", MaterialPropertyFormat.Float)]
    public struct MmAnimationPropertyType : IComponentData
    {
        public float Value;

        public MmAnimationPropertyType(AnimationType type)
        {
            // The enum is stored as its integer value converted to float, because the shader
            // property is a single float. For example, a member whose value is 2 becomes 2.0f.
            Value = (int) type;
        }
    }
}
