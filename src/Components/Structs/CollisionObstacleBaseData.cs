/*
 * Serializable obstacle shape: a base width and length, a height, and a separate top width and
 * length.
 */
using System;

namespace Components.Structs
{
    [Serializable]
    public struct CollisionObstacleBaseData
    {
        public float width;
        public float length;

        public float height;
        public float topWidth;
        public float topLength;
    }
}
