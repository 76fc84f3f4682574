// Stand-in for Unity.Mathematics.bool2: 2-component bool vector, component-wise operators and swizzles.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct bool2 : IEquatable<bool2>
    {
        public bool x;
        public bool y;

        public bool2(bool x, bool y) { this.x = x; this.y = y; }
        public bool2(bool2 xy) { this.x = xy.x; this.y = xy.y; }
        public bool2(bool v) { this.x = v; this.y = v; }
        public static implicit operator bool2(bool v) => new bool2(v);
        public static bool2 operator ==(bool2 a, bool2 b) => new bool2(a.x == b.x, a.y == b.y);
        public static bool2 operator ==(bool2 a, bool b) => new bool2(a.x == b, a.y == b);
        public static bool2 operator ==(bool a, bool2 b) => new bool2(a == b.x, a == b.y);
        public static bool2 operator !=(bool2 a, bool2 b) => new bool2(a.x != b.x, a.y != b.y);
        public static bool2 operator !=(bool2 a, bool b) => new bool2(a.x != b, a.y != b);
        public static bool2 operator !=(bool a, bool2 b) => new bool2(a != b.x, a != b.y);
        public static bool2 operator &(bool2 a, bool2 b) => new bool2(a.x & b.x, a.y & b.y);
        public static bool2 operator &(bool2 a, bool b) => new bool2(a.x & b, a.y & b);
        public static bool2 operator &(bool a, bool2 b) => new bool2(a & b.x, a & b.y);
        public static bool2 operator |(bool2 a, bool2 b) => new bool2(a.x | b.x, a.y | b.y);
        public static bool2 operator |(bool2 a, bool b) => new bool2(a.x | b, a.y | b);
        public static bool2 operator |(bool a, bool2 b) => new bool2(a | b.x, a | b.y);
        public static bool2 operator ^(bool2 a, bool2 b) => new bool2(a.x ^ b.x, a.y ^ b.y);
        public static bool2 operator ^(bool2 a, bool b) => new bool2(a.x ^ b, a.y ^ b);
        public static bool2 operator ^(bool a, bool2 b) => new bool2(a ^ b.x, a ^ b.y);
        public static bool2 operator !(bool2 v) => new bool2(!v.x, !v.y);
        public bool2 xy { get => new bool2(x, y); set { x = value.x; y = value.y; } }
        public bool2 yx { get => new bool2(y, x); set { y = value.x; x = value.y; } }
        public bool4 xyxy => new bool4(x, y, x, y);
        public bool this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; return; case 1: y = value; return; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }

        public bool Equals(bool2 rhs) => x == rhs.x && y == rhs.y;
        public override bool Equals(object o) => o is bool2 v && Equals(v);
        public override int GetHashCode() => (int)math.hash(this);
        public override string ToString() => $"bool2({x}, {y})";
    }
}
