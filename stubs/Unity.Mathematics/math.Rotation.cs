// Stand-in for Unity.Mathematics.math's quaternion and 4x4 matrix functions (rotation, product, inverse).
using System;

namespace Unity.Mathematics
{
    public static partial class math
    {
        public enum RotationOrder : byte
        {
            XYZ,
            XZY,
            YXZ,
            YZX,
            ZXY,
            ZYX,
            Default = ZXY
        }

        public static quaternion mul(quaternion a, quaternion b)
        {
            float4 p = a.value, q = b.value;
            return new quaternion(
                p.w * q.x + p.x * q.w + p.y * q.z - p.z * q.y,
                p.w * q.y - p.x * q.z + p.y * q.w + p.z * q.x,
                p.w * q.z + p.x * q.y - p.y * q.x + p.z * q.w,
                p.w * q.w - p.x * q.x - p.y * q.y - p.z * q.z);
        }

        public static float3 mul(quaternion q, float3 v) => rotate(q, v);

        public static float3 rotate(quaternion q, float3 v)
        {
            float3 u = new float3(q.value.x, q.value.y, q.value.z);
            float3 t = 2f * cross(u, v);
            return v + q.value.w * t + cross(u, t);
        }

        public static float dot(quaternion a, quaternion b) => dot(a.value, b.value);

        public static quaternion inverse(quaternion q)
        {
            float4 v = q.value;
            return new quaternion(new float4(-v.x, -v.y, -v.z, v.w) * (1f / dot(v, v)));
        }

        public static quaternion slerp(quaternion q1, quaternion q2, float t)
        {
            float d = dot(q1, q2);
            if (d < 0f)
            {
                d = -d;
                q2.value = -q2.value;
            }
            if (d < 0.9995f)
            {
                float angle = MathF.Acos(d);
                float s = 1f / MathF.Sin(angle);
                float w1 = MathF.Sin(angle * (1f - t)) * s;
                float w2 = MathF.Sin(angle * t) * s;
                return new quaternion(q1.value * w1 + q2.value * w2);
            }
            return new quaternion(normalize(lerp(q1.value, q2.value, t)));
        }

        public static float3 forward(quaternion q) => rotate(q, new float3(0f, 0f, 1f));

        public static float4 mul(float4x4 m, float4 v) => m.c0 * v.x + m.c1 * v.y + m.c2 * v.z + m.c3 * v.w;

        public static float4x4 mul(float4x4 a, float4x4 b) => new float4x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3));

        /// <summary>
        /// When System.Numerics cannot invert the matrix, which happens when the determinant's
        /// magnitude is below float.Epsilon, this stub returns a matrix that is all NaN. Unity has
        /// no such check: it divides by the determinant, so a nearly singular matrix still gives
        /// large finite values.
        /// </summary>
        public static float4x4 inverse(float4x4 m)
        {
            var n = new System.Numerics.Matrix4x4(
                m.c0.x, m.c1.x, m.c2.x, m.c3.x,
                m.c0.y, m.c1.y, m.c2.y, m.c3.y,
                m.c0.z, m.c1.z, m.c2.z, m.c3.z,
                m.c0.w, m.c1.w, m.c2.w, m.c3.w);
            if (!System.Numerics.Matrix4x4.Invert(n, out var r))
                return new float4x4(new float4(float.NaN), new float4(float.NaN), new float4(float.NaN), new float4(float.NaN));
            return new float4x4(
                new float4(r.M11, r.M21, r.M31, r.M41),
                new float4(r.M12, r.M22, r.M32, r.M42),
                new float4(r.M13, r.M23, r.M33, r.M43),
                new float4(r.M14, r.M24, r.M34, r.M44));
        }

        public static float3 transform(float4x4 m, float3 p) => (m.c0 * p.x + m.c1 * p.y + m.c2 * p.z + m.c3).xyz;

        public static float3 rotate(float4x4 m, float3 v) => (m.c0 * v.x + m.c1 * v.y + m.c2 * v.z).xyz;
    }
}
