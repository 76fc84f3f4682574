// Stand-in for UnityEngine.Random: the engine's global random numbers.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random _random = new System.Random();

        // A float in [0, 1], both ends included.
        public static float value => (float)(_random.Next(0, 0x1000001) / (double)0x1000000);

        // Both ends included.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // max is excluded; when max <= min, min is returned.
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);

        // A point drawn uniformly inside the unit circle.
        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = (float)(_random.NextDouble() * 2.0 * Math.PI);
                float radius = MathF.Sqrt((float)_random.NextDouble());
                return new Vector2(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius);
            }
        }
    }
}
