// Stand-in for Unity.Mathematics.float4x4: a column-major 4x4 float matrix with its transform constructors.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float4x4 : IEquatable<float4x4>
    {
        public float4 c0;
        public float4 c1;
        public float4 c2;
        public float4 c3;

        public static readonly float4x4 identity = new float4x4(new float4(1f, 0f, 0f, 0f), new float4(0f, 1f, 0f, 0f), new float4(0f, 0f, 1f, 0f), new float4(0f, 0f, 0f, 1f));

        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }

        // The columns of the rotation matrix of a unit quaternion.
        internal static void RotationColumns(quaternion q, out float3 x, out float3 y, out float3 z)
        {
            float4 v = q.value;
            float xx = v.x * v.x, yy = v.y * v.y, zz = v.z * v.z;
            float xy = v.x * v.y, xz = v.x * v.z, yz = v.y * v.z;
            float wx = v.w * v.x, wy = v.w * v.y, wz = v.w * v.z;
            x = new float3(1f - 2f * (yy + zz), 2f * (xy + wz), 2f * (xz - wy));
            y = new float3(2f * (xy - wz), 1f - 2f * (xx + zz), 2f * (yz + wx));
            z = new float3(2f * (xz + wy), 2f * (yz - wx), 1f - 2f * (xx + yy));
        }

        public static float4x4 TRS(float3 translation, quaternion rotation, float3 scale)
        {
            RotationColumns(rotation, out var x, out var y, out var z);
            return new float4x4(new float4(x * scale.x, 0f), new float4(y * scale.y, 0f), new float4(z * scale.z, 0f), new float4(translation, 1f));
        }

        public static float4x4 Translate(float3 vector) => new float4x4(new float4(1f, 0f, 0f, 0f), new float4(0f, 1f, 0f, 0f), new float4(0f, 0f, 1f, 0f), new float4(vector, 1f));

        public static implicit operator UnityEngine.Matrix4x4(float4x4 m) => new UnityEngine.Matrix4x4(m.c0, m.c1, m.c2, m.c3);
        public static implicit operator float4x4(UnityEngine.Matrix4x4 m) => new float4x4(m.GetColumn(0), m.GetColumn(1), m.GetColumn(2), m.GetColumn(3));

        public bool Equals(float4x4 rhs) => c0.Equals(rhs.c0) && c1.Equals(rhs.c1) && c2.Equals(rhs.c2) && c3.Equals(rhs.c3);
        public override bool Equals(object o) => o is float4x4 m && Equals(m);
        /// <summary>
        /// The result mixes the column hashes, so it differs from Unity, which hashes the whole
        /// matrix with math.hash.
        /// </summary>
        public override int GetHashCode() => c0.GetHashCode() ^ c1.GetHashCode() * 31 ^ c2.GetHashCode() * 37 ^ c3.GetHashCode() * 41;
        public override string ToString() => $"float4x4({c0}, {c1}, {c2}, {c3})";
    }
}
