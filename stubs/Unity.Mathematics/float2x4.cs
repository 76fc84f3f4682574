// Stand-in for Unity.Mathematics.float2x4: 2-row, 4-column float matrix stored as columns, component-wise (only the members the game uses).
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float2x4 : IEquatable<float2x4>
    {
        public float2 c0;
        public float2 c1;
        public float2 c2;
        public float2 c3;

        public float2x4(float2 c0, float2 c1, float2 c2, float2 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }
        public static readonly float2x4 zero;
        public static float2x4 operator *(float2x4 a, float b) => new float2x4(a.c0 * b, a.c1 * b, a.c2 * b, a.c3 * b);
        public static float2x4 operator /(float2x4 a, float b) => new float2x4(a.c0 / b, a.c1 / b, a.c2 / b, a.c3 / b);
        /// <summary>
        /// Returns a copy of the column and has a setter, where Unity returns the column by ref, so
        /// code such as m[1].x = v does not compile against this stub.
        /// </summary>
        public float2 this[int index]
        {
            get { switch (index) { case 0: return c0; case 1: return c1; case 2: return c2; case 3: return c3; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: c0 = value; return; case 1: c1 = value; return; case 2: c2 = value; return; case 3: c3 = value; return; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }

        public bool Equals(float2x4 rhs) => c0.Equals(rhs.c0) && c1.Equals(rhs.c1) && c2.Equals(rhs.c2) && c3.Equals(rhs.c3);
        public override bool Equals(object o) => o is float2x4 v && Equals(v);
        /// <summary>
        /// The result mixes the column hashes, so it differs from Unity, which hashes the whole
        /// matrix with math.hash.
        /// </summary>
        public override int GetHashCode() => c0.GetHashCode() * 31 ^ c1.GetHashCode() * 33 ^ c2.GetHashCode() * 35 ^ c3.GetHashCode() * 37;
        public override string ToString() => $"float2x4({c0}, {c1}, {c2}, {c3})";
    }
}
