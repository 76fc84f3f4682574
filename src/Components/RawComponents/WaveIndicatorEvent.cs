/*
 * Wave indicator event: wave and wave component ids, the 2D world center of mass and the indicator
 * state.
 */
using ScriptableObjectDefinitions;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Components.RawComponents
{
    public struct WaveIndicatorEvent : IComponentData
    {
        public int WaveId;
        public int WaveComponentId;
        public float2 WorldCenterOfMass;
        public WaveIndicatorState State;
    }
}
