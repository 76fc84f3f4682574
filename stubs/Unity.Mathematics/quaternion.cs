// Stand-in for Unity.Mathematics.quaternion: a rotation stored as float4 (x, y, z, w), with its constructors.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct quaternion : IEquatable<quaternion>
    {
        public float4 value;

        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);

        public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
        public quaternion(float4 value) { this.value = value; }

        // The rotation of a matrix's upper 3x3 part; its columns are normalized first, so a scale is ignored.
        public quaternion(float4x4 m)
        {
            // Unity's own constructor does not normalize the columns; it expects an orthonormal
            // matrix. For a matrix that carries a scale, this stub and Unity can therefore give
            // different quaternions.
            this = FromColumns(math.normalize(m.c0.xyz), math.normalize(m.c1.xyz), math.normalize(m.c2.xyz));
        }

        // Rotation part of a matrix given by its three (orthonormal) columns.
        internal static quaternion FromColumns(float3 c0, float3 c1, float3 c2)
        {
            float trace = c0.x + c1.y + c2.z;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                return new quaternion((c1.z - c2.y) / s, (c2.x - c0.z) / s, (c0.y - c1.x) / s, 0.25f * s);
            }
            if (c0.x > c1.y && c0.x > c2.z)
            {
                float s = MathF.Sqrt(1f + c0.x - c1.y - c2.z) * 2f;
                return new quaternion(0.25f * s, (c1.x + c0.y) / s, (c2.x + c0.z) / s, (c1.z - c2.y) / s);
            }
            if (c1.y > c2.z)
            {
                float s = MathF.Sqrt(1f + c1.y - c0.x - c2.z) * 2f;
                return new quaternion((c1.x + c0.y) / s, 0.25f * s, (c2.y + c1.z) / s, (c2.x - c0.z) / s);
            }
            float t = MathF.Sqrt(1f + c2.z - c0.x - c1.y) * 2f;
            return new quaternion((c2.x + c0.z) / t, (c2.y + c1.z) / t, 0.25f * t, (c0.y - c1.x) / t);
        }

        public static implicit operator quaternion(float4 v) => new quaternion(v);
        public static implicit operator quaternion(UnityEngine.Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);
        public static implicit operator UnityEngine.Quaternion(quaternion q) => new UnityEngine.Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);

        public static quaternion AxisAngle(float3 axis, float angle)
        {
            float s = MathF.Sin(0.5f * angle);
            return new quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(0.5f * angle));
        }

        public static quaternion RotateX(float angle) => new quaternion(MathF.Sin(0.5f * angle), 0f, 0f, MathF.Cos(0.5f * angle));
        public static quaternion RotateY(float angle) => new quaternion(0f, MathF.Sin(0.5f * angle), 0f, MathF.Cos(0.5f * angle));
        public static quaternion RotateZ(float angle) => new quaternion(0f, 0f, MathF.Sin(0.5f * angle), MathF.Cos(0.5f * angle));

        // Euler angles in radians; the order names the axes in the order the rotations are applied (extrinsic).
        public static quaternion EulerXYZ(float3 xyz) => math.mul(RotateZ(xyz.z), math.mul(RotateY(xyz.y), RotateX(xyz.x)));
        public static quaternion EulerXZY(float3 xyz) => math.mul(RotateY(xyz.y), math.mul(RotateZ(xyz.z), RotateX(xyz.x)));
        public static quaternion EulerYXZ(float3 xyz) => math.mul(RotateZ(xyz.z), math.mul(RotateX(xyz.x), RotateY(xyz.y)));
        public static quaternion EulerYZX(float3 xyz) => math.mul(RotateX(xyz.x), math.mul(RotateZ(xyz.z), RotateY(xyz.y)));
        public static quaternion EulerZXY(float3 xyz) => math.mul(RotateY(xyz.y), math.mul(RotateX(xyz.x), RotateZ(xyz.z)));
        public static quaternion EulerZYX(float3 xyz) => math.mul(RotateX(xyz.x), math.mul(RotateY(xyz.y), RotateZ(xyz.z)));
        public static quaternion EulerXYZ(float x, float y, float z) => EulerXYZ(new float3(x, y, z));
        public static quaternion EulerZXY(float x, float y, float z) => EulerZXY(new float3(x, y, z));

        public static quaternion Euler(float3 xyz, math.RotationOrder order = math.RotationOrder.ZXY)
        {
            switch (order)
            {
                case math.RotationOrder.XYZ: return EulerXYZ(xyz);
                case math.RotationOrder.XZY: return EulerXZY(xyz);
                case math.RotationOrder.YXZ: return EulerYXZ(xyz);
                case math.RotationOrder.YZX: return EulerYZX(xyz);
                case math.RotationOrder.ZXY: return EulerZXY(xyz);
                case math.RotationOrder.ZYX: return EulerZYX(xyz);
                default: return identity;
            }
        }

        public static quaternion Euler(float x, float y, float z, math.RotationOrder order = math.RotationOrder.Default) => Euler(new float3(x, y, z), order);

        // forward and up are taken to be unit length and not collinear.
        public static quaternion LookRotation(float3 forward, float3 up)
        {
            float3 right = math.normalize(math.cross(up, forward));
            return FromColumns(right, math.cross(forward, right), forward);
        }

        // As LookRotation, but normalizes its inputs and gives identity where they are degenerate or collinear.
        public static quaternion LookRotationSafe(float3 forward, float3 up)
        {
            float forwardLengthSq = math.dot(forward, forward);
            float upLengthSq = math.dot(up, up);
            if (!(forwardLengthSq > 1e-35f && forwardLengthSq < 1e35f && upLengthSq > 1e-35f && upLengthSq < 1e35f))
                return identity;
            forward *= 1f / MathF.Sqrt(forwardLengthSq);
            float3 right = math.cross(up, forward);
            float rightLengthSq = math.dot(right, right);
            if (!(rightLengthSq > 1e-35f * upLengthSq))
                return identity;
            right *= 1f / MathF.Sqrt(rightLengthSq);
            return FromColumns(right, math.cross(forward, right), forward);
        }

        public bool Equals(quaternion rhs) => value.Equals(rhs.value);
        public override bool Equals(object o) => o is quaternion q && Equals(q);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => $"quaternion({value.x}f, {value.y}f, {value.z}f, {value.w}f)";
    }
}
