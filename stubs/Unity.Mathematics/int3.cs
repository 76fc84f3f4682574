// Stand-in for Unity.Mathematics.int3: a 3-component int vector, component-wise (only the members the game uses).
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct int3 : IEquatable<int3>
    {
        public int x;
        public int y;
        public int z;

        public int3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static readonly int3 zero;

        public bool Equals(int3 rhs) => x == rhs.x && y == rhs.y && z == rhs.z;
        public override bool Equals(object o) => o is int3 v && Equals(v);
        public override int GetHashCode() => (int)math.hash(this);
        public override string ToString() => $"int3({x}, {y}, {z})";
    }
}
