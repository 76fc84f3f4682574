// Stand-in for Unity.Mathematics.float2x3: 2-row, 3-column float matrix stored as columns, component-wise (only the members the game uses).
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float2x3 : IEquatable<float2x3>
    {
        public float2 c0;
        public float2 c1;
        public float2 c2;

        public float2x3(float v) { c0 = v; c1 = v; c2 = v; }

        public bool Equals(float2x3 rhs) => c0.Equals(rhs.c0) && c1.Equals(rhs.c1) && c2.Equals(rhs.c2);
        public override bool Equals(object o) => o is float2x3 v && Equals(v);
        public override int GetHashCode() => c0.GetHashCode() * 31 ^ c1.GetHashCode() * 33 ^ c2.GetHashCode() * 35;
        public override string ToString() => $"float2x3({c0}, {c1}, {c2})";
    }
}
