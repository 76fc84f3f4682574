// Stand-in for Unity.Mathematics.bool2: a 2-component bool vector, component-wise (only the members the game uses).
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct bool2 : IEquatable<bool2>
    {
        public bool x;
        public bool y;

        public bool2(bool x, bool y) { this.x = x; this.y = y; }
        public bool2(bool v) { this.x = v; this.y = v; }
        public static implicit operator bool2(bool v) => new bool2(v);
        public static bool2 operator &(bool2 a, bool2 b) => new bool2(a.x & b.x, a.y & b.y);
        public static bool2 operator !(bool2 v) => new bool2(!v.x, !v.y);

        public bool Equals(bool2 rhs) => x == rhs.x && y == rhs.y;
        public override bool Equals(object o) => o is bool2 v && Equals(v);
        public override int GetHashCode() => (int)math.hash(this);
        public override string ToString() => $"bool2({x}, {y})";
    }
}
