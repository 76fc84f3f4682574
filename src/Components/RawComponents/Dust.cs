/*
 * Two per-entity float components bound to shader properties through MaterialProperty. This feeds
 * each entity's dust density and end time to its material as _Density and _EndTime.
 */
using System;
using Unity.Entities;
using Unity.Rendering;
using Unity.Mathematics;
using Utility;
using Utility.EnumsStorage;

namespace Components.RawComponents
{
    [Serializable]
    [MaterialProperty("_Density", MaterialPropertyFormat.Float)]
    public struct DustDensity : IComponentData
    {
        public float Value;
        public DustDensity(float value)
        {
            Value = value;
        }
    }

    [Serializable]
    [MaterialProperty("_EndTime", MaterialPropertyFormat.Float)]
    public struct DustEndTime : IComponentData
    {
        public float Value;
        public DustEndTime(float value)
        {
            Value = value;
        }
    }
}
