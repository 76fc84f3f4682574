// Stand-in for Unity.Mathematics.float3x2: 3-row, 2-column float matrix stored as columns, component-wise operators.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float3x2 : IEquatable<float3x2>
    {
        public float3 c0;
        public float3 c1;

        public float3x2(float3 c0, float3 c1) { this.c0 = c0; this.c1 = c1; }
        public float3x2(float v) { c0 = v; c1 = v; }
        public static readonly float3x2 zero;
        public static implicit operator float3x2(float v) => new float3x2(v);
        public static float3x2 operator +(float3x2 a, float3x2 b) => new float3x2(a.c0 + b.c0, a.c1 + b.c1);
        public static float3x2 operator +(float3x2 a, float b) => new float3x2(a.c0 + b, a.c1 + b);
        public static float3x2 operator +(float a, float3x2 b) => new float3x2(a + b.c0, a + b.c1);
        public static float3x2 operator -(float3x2 a, float3x2 b) => new float3x2(a.c0 - b.c0, a.c1 - b.c1);
        public static float3x2 operator -(float3x2 a, float b) => new float3x2(a.c0 - b, a.c1 - b);
        public static float3x2 operator -(float a, float3x2 b) => new float3x2(a - b.c0, a - b.c1);
        public static float3x2 operator *(float3x2 a, float3x2 b) => new float3x2(a.c0 * b.c0, a.c1 * b.c1);
        public static float3x2 operator *(float3x2 a, float b) => new float3x2(a.c0 * b, a.c1 * b);
        public static float3x2 operator *(float a, float3x2 b) => new float3x2(a * b.c0, a * b.c1);
        public static float3x2 operator /(float3x2 a, float3x2 b) => new float3x2(a.c0 / b.c0, a.c1 / b.c1);
        public static float3x2 operator /(float3x2 a, float b) => new float3x2(a.c0 / b, a.c1 / b);
        public static float3x2 operator /(float a, float3x2 b) => new float3x2(a / b.c0, a / b.c1);
        public static float3x2 operator %(float3x2 a, float3x2 b) => new float3x2(a.c0 % b.c0, a.c1 % b.c1);
        public static float3x2 operator %(float3x2 a, float b) => new float3x2(a.c0 % b, a.c1 % b);
        public static float3x2 operator %(float a, float3x2 b) => new float3x2(a % b.c0, a % b.c1);
        public static float3x2 operator -(float3x2 v) => new float3x2(-v.c0, -v.c1);
        public float3 this[int index]
        {
            get { switch (index) { case 0: return c0; case 1: return c1; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: c0 = value; return; case 1: c1 = value; return; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }

        public bool Equals(float3x2 rhs) => c0.Equals(rhs.c0) && c1.Equals(rhs.c1);
        public override bool Equals(object o) => o is float3x2 v && Equals(v);
        public override int GetHashCode() => c0.GetHashCode() * 31 ^ c1.GetHashCode() * 33;
        public override string ToString() => $"float3x2({c0}, {c1})";
    }
}
