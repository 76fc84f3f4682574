// Stand-in for the Timeline samples' QuaternionUtils helper (Timeline.Samples): sums and normalises quaternions for weighted blending.
using UnityEngine;

namespace Timeline.Samples
{
    public static class QuaternionUtils
    {
        private const float Epsilon = 1e-5f;

        /// <summary>The all-zero quaternion, the start of a weighted sum.</summary>
        public static readonly Quaternion zero = new Quaternion(0f, 0f, 0f, 0f);

        /// <summary>
        /// Adds <paramref name="q2"/> scaled by <paramref name="weight"/> to <paramref name="q1"/>, flipping q2 into
        /// q1's hemisphere so the two do not cancel out.
        /// </summary>
        public static Quaternion Blend(Quaternion q1, Quaternion q2, float weight)
        {
            var dot = q1.x * q2.x + q1.y * q2.y + q1.z * q2.z + q1.w * q2.w;
            var w = dot < 0f ? -weight : weight;
            return new Quaternion(q1.x + q2.x * w, q1.y + q2.y * w, q1.z + q2.z * w, q1.w + q2.w * w);
        }

        /// <summary>The quaternion scaled to unit length, or the identity when it is too short to normalise.</summary>
        public static Quaternion NormalizeSafe(Quaternion q)
        {
            var length = (float)System.Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (length < Epsilon)
            {
                return Quaternion.identity;
            }

            return new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
        }
    }
}
