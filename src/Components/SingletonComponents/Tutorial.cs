/*
 * Tutorial singleton state: current step index, two counters, a 2D CashedPosition and an initial
 * step flag.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.SingletonComponents
{
    [Serializable]
    public struct Tutorial : IComponentData
    {
        public int CurrentStepIndex;
        
        public int Count1;
        public int Count2;
        public float2 CashedPosition;

        public bool InitialStep;
    }
}
