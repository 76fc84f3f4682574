/*
 * Holds the parameters of an animated camera move as ECS component data: the target and start
 * positions, a duration, start rotation, slope and distance, and six curves.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Utility;
using Utility.BlittableAnimationCurve;

namespace Components.Commands
{
    [Serializable]
    public struct CameraMoveCommandData : IComponentData
    {
        public float3 position;

        public float toPositionDuration;

        public float startRotation;
        public float startSlope;
        public float startDistance;
        
        public float3 startPosition;

        /// <summary>
        /// AnimationCurve resolves through the Utility namespaces here, not UnityEngine, which this
        /// file does not import.
        /// </summary>
        public AnimationCurve toPositionCurve;
        public AnimationCurve heightCurve;
        public AnimationCurve rotationCurve;
        public AnimationCurve distanceCurve;
        public AnimationCurve slopeCurve;
        public AnimationCurve fowCurve;
    }
}
