/*
 * State of a death in progress: an animation flag, the time left and a target rotation.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    [Serializable]
    public struct DeadInProgress : IComponentData
    {
        public bool withAnimation;
        public float timeLeft;
        public quaternion targetRotation;
    }
}
