/*
 * Movement heading state: byte signs and float modifiers in delayed and current pairs, a move
 * group id, speed, a 2D collision force, and the last heading and position.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    [Serializable]
    public struct MoveHeading : IComponentData
    {
        public byte delaySign;
        public byte currentSign;
        public int moveGroupId;
        public float speed;
        public float delayModify;
        public float currentModify;
        public float2 collisionForce;
        public float2 lastHeading;
        public float2 lastPosition;
    }
}
