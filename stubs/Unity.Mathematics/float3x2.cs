// Stand-in for Unity.Mathematics.float3x2: 3-row, 2-column float matrix stored as columns, component-wise (only the members the game uses).
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float3x2 : IEquatable<float3x2>
    {
        public float3 c0;
        public float3 c1;

        public float3x2(float3 c0, float3 c1) { this.c0 = c0; this.c1 = c1; }

        public bool Equals(float3x2 rhs) => c0.Equals(rhs.c0) && c1.Equals(rhs.c1);
        public override bool Equals(object o) => o is float3x2 v && Equals(v);
        public override int GetHashCode() => c0.GetHashCode() * 31 ^ c1.GetHashCode() * 33;
        public override string ToString() => $"float3x2({c0}, {c1})";
    }
}
