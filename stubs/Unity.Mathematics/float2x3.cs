// Stand-in for Unity.Mathematics.float2x3: 2-row, 3-column float matrix stored as columns, component-wise operators.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float2x3 : IEquatable<float2x3>
    {
        public float2 c0;
        public float2 c1;
        public float2 c2;

        public float2x3(float2 c0, float2 c1, float2 c2) { this.c0 = c0; this.c1 = c1; this.c2 = c2; }
        public float2x3(float v) { c0 = v; c1 = v; c2 = v; }
        public static readonly float2x3 zero;
        public static implicit operator float2x3(float v) => new float2x3(v);
        public static float2x3 operator +(float2x3 a, float2x3 b) => new float2x3(a.c0 + b.c0, a.c1 + b.c1, a.c2 + b.c2);
        public static float2x3 operator +(float2x3 a, float b) => new float2x3(a.c0 + b, a.c1 + b, a.c2 + b);
        public static float2x3 operator +(float a, float2x3 b) => new float2x3(a + b.c0, a + b.c1, a + b.c2);
        public static float2x3 operator -(float2x3 a, float2x3 b) => new float2x3(a.c0 - b.c0, a.c1 - b.c1, a.c2 - b.c2);
        public static float2x3 operator -(float2x3 a, float b) => new float2x3(a.c0 - b, a.c1 - b, a.c2 - b);
        public static float2x3 operator -(float a, float2x3 b) => new float2x3(a - b.c0, a - b.c1, a - b.c2);
        public static float2x3 operator *(float2x3 a, float2x3 b) => new float2x3(a.c0 * b.c0, a.c1 * b.c1, a.c2 * b.c2);
        public static float2x3 operator *(float2x3 a, float b) => new float2x3(a.c0 * b, a.c1 * b, a.c2 * b);
        public static float2x3 operator *(float a, float2x3 b) => new float2x3(a * b.c0, a * b.c1, a * b.c2);
        public static float2x3 operator /(float2x3 a, float2x3 b) => new float2x3(a.c0 / b.c0, a.c1 / b.c1, a.c2 / b.c2);
        public static float2x3 operator /(float2x3 a, float b) => new float2x3(a.c0 / b, a.c1 / b, a.c2 / b);
        public static float2x3 operator /(float a, float2x3 b) => new float2x3(a / b.c0, a / b.c1, a / b.c2);
        public static float2x3 operator %(float2x3 a, float2x3 b) => new float2x3(a.c0 % b.c0, a.c1 % b.c1, a.c2 % b.c2);
        public static float2x3 operator %(float2x3 a, float b) => new float2x3(a.c0 % b, a.c1 % b, a.c2 % b);
        public static float2x3 operator %(float a, float2x3 b) => new float2x3(a % b.c0, a % b.c1, a % b.c2);
        public static float2x3 operator -(float2x3 v) => new float2x3(-v.c0, -v.c1, -v.c2);
        public float2 this[int index]
        {
            get { switch (index) { case 0: return c0; case 1: return c1; case 2: return c2; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: c0 = value; return; case 1: c1 = value; return; case 2: c2 = value; return; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }

        public bool Equals(float2x3 rhs) => c0.Equals(rhs.c0) && c1.Equals(rhs.c1) && c2.Equals(rhs.c2);
        public override bool Equals(object o) => o is float2x3 v && Equals(v);
        public override int GetHashCode() => c0.GetHashCode() * 31 ^ c1.GetHashCode() * 33 ^ c2.GetHashCode() * 35;
        public override string ToString() => $"float2x3({c0}, {c1}, {c2})";
    }
}
