// Stand-in for Unity.Mathematics.uint2: a 2-component uint vector, component-wise (only the members the game uses).
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct uint2 : IEquatable<uint2>
    {
        public uint x;
        public uint y;

        public uint2(uint x, uint y) { this.x = x; this.y = y; }

        public bool Equals(uint2 rhs) => x == rhs.x && y == rhs.y;
        public override bool Equals(object o) => o is uint2 v && Equals(v);
        public override int GetHashCode() => (int)math.hash(this);
        public override string ToString() => $"uint2({x}, {y})";
    }
}
