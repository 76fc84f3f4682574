// Stand-in for Unity.Mathematics.bool3: a 3-component bool vector, component-wise (only the members the game uses).
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct bool3 : IEquatable<bool3>
    {
        public bool x;
        public bool y;
        public bool z;

        public bool3(bool x, bool y, bool z) { this.x = x; this.y = y; this.z = z; }
        public bool3(bool v) { this.x = v; this.y = v; this.z = v; }
        public static implicit operator bool3(bool v) => new bool3(v);

        public bool Equals(bool3 rhs) => x == rhs.x && y == rhs.y && z == rhs.z;
        public override bool Equals(object o) => o is bool3 v && Equals(v);
        public override int GetHashCode() => (int)math.hash(this);
        public override string ToString() => $"bool3({x}, {y}, {z})";
    }
}
