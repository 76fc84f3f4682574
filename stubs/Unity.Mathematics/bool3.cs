// Stand-in for Unity.Mathematics.bool3: 3-component bool vector, component-wise operators and swizzles.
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
        public bool3(bool x, bool2 yz) { this.x = x; this.y = yz.x; this.z = yz.y; }
        public bool3(bool2 xy, bool z) { this.x = xy.x; this.y = xy.y; this.z = z; }
        public bool3(bool3 xyz) { this.x = xyz.x; this.y = xyz.y; this.z = xyz.z; }
        public bool3(bool v) { this.x = v; this.y = v; this.z = v; }
        public static implicit operator bool3(bool v) => new bool3(v);
        public static bool3 operator ==(bool3 a, bool3 b) => new bool3(a.x == b.x, a.y == b.y, a.z == b.z);
        public static bool3 operator ==(bool3 a, bool b) => new bool3(a.x == b, a.y == b, a.z == b);
        public static bool3 operator ==(bool a, bool3 b) => new bool3(a == b.x, a == b.y, a == b.z);
        public static bool3 operator !=(bool3 a, bool3 b) => new bool3(a.x != b.x, a.y != b.y, a.z != b.z);
        public static bool3 operator !=(bool3 a, bool b) => new bool3(a.x != b, a.y != b, a.z != b);
        public static bool3 operator !=(bool a, bool3 b) => new bool3(a != b.x, a != b.y, a != b.z);
        public static bool3 operator &(bool3 a, bool3 b) => new bool3(a.x & b.x, a.y & b.y, a.z & b.z);
        public static bool3 operator &(bool3 a, bool b) => new bool3(a.x & b, a.y & b, a.z & b);
        public static bool3 operator &(bool a, bool3 b) => new bool3(a & b.x, a & b.y, a & b.z);
        public static bool3 operator |(bool3 a, bool3 b) => new bool3(a.x | b.x, a.y | b.y, a.z | b.z);
        public static bool3 operator |(bool3 a, bool b) => new bool3(a.x | b, a.y | b, a.z | b);
        public static bool3 operator |(bool a, bool3 b) => new bool3(a | b.x, a | b.y, a | b.z);
        public static bool3 operator ^(bool3 a, bool3 b) => new bool3(a.x ^ b.x, a.y ^ b.y, a.z ^ b.z);
        public static bool3 operator ^(bool3 a, bool b) => new bool3(a.x ^ b, a.y ^ b, a.z ^ b);
        public static bool3 operator ^(bool a, bool3 b) => new bool3(a ^ b.x, a ^ b.y, a ^ b.z);
        public static bool3 operator !(bool3 v) => new bool3(!v.x, !v.y, !v.z);
        public bool2 xz { get => new bool2(x, z); set { x = value.x; z = value.y; } }
        public bool2 xy { get => new bool2(x, y); set { x = value.x; y = value.y; } }
        public bool3 xyz { get => new bool3(x, y, z); set { x = value.x; y = value.y; z = value.z; } }
        public bool2 zy { get => new bool2(z, y); set { z = value.x; y = value.y; } }
        public bool2 zx { get => new bool2(z, x); set { z = value.x; x = value.y; } }
        public bool2 yx { get => new bool2(y, x); set { y = value.x; x = value.y; } }
        public bool4 xyxy => new bool4(x, y, x, y);
        public bool this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; return; case 1: y = value; return; case 2: z = value; return; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }

        public bool Equals(bool3 rhs) => x == rhs.x && y == rhs.y && z == rhs.z;
        public override bool Equals(object o) => o is bool3 v && Equals(v);
        public override int GetHashCode() => (int)math.hash(this);
        public override string ToString() => $"bool3({x}, {y}, {z})";
    }
}
