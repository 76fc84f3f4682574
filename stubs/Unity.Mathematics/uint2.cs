// Stand-in for Unity.Mathematics.uint2: 2-component uint vector, component-wise operators and swizzles.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct uint2 : IEquatable<uint2>
    {
        public uint x;
        public uint y;

        public uint2(uint x, uint y) { this.x = x; this.y = y; }
        public uint2(uint2 xy) { this.x = xy.x; this.y = xy.y; }
        public uint2(uint v) { this.x = v; this.y = v; }
        public static readonly uint2 zero;
        public static implicit operator uint2(uint v) => new uint2(v);
        public static explicit operator uint2(int v) => new uint2((uint)v);
        public static explicit operator uint2(int2 v) => new uint2((uint)v.x, (uint)v.y);
        public static explicit operator uint2(float2 v) => new uint2((uint)v.x, (uint)v.y);
        public static uint2 operator +(uint2 a, uint2 b) => new uint2(a.x + b.x, a.y + b.y);
        public static uint2 operator +(uint2 a, uint b) => new uint2(a.x + b, a.y + b);
        public static uint2 operator +(uint a, uint2 b) => new uint2(a + b.x, a + b.y);
        public static uint2 operator -(uint2 a, uint2 b) => new uint2(a.x - b.x, a.y - b.y);
        public static uint2 operator -(uint2 a, uint b) => new uint2(a.x - b, a.y - b);
        public static uint2 operator -(uint a, uint2 b) => new uint2(a - b.x, a - b.y);
        public static uint2 operator *(uint2 a, uint2 b) => new uint2(a.x * b.x, a.y * b.y);
        public static uint2 operator *(uint2 a, uint b) => new uint2(a.x * b, a.y * b);
        public static uint2 operator *(uint a, uint2 b) => new uint2(a * b.x, a * b.y);
        public static uint2 operator /(uint2 a, uint2 b) => new uint2(a.x / b.x, a.y / b.y);
        public static uint2 operator /(uint2 a, uint b) => new uint2(a.x / b, a.y / b);
        public static uint2 operator /(uint a, uint2 b) => new uint2(a / b.x, a / b.y);
        public static uint2 operator %(uint2 a, uint2 b) => new uint2(a.x % b.x, a.y % b.y);
        public static uint2 operator %(uint2 a, uint b) => new uint2(a.x % b, a.y % b);
        public static uint2 operator %(uint a, uint2 b) => new uint2(a % b.x, a % b.y);
        public static bool2 operator <(uint2 a, uint2 b) => new bool2(a.x < b.x, a.y < b.y);
        public static bool2 operator <(uint2 a, uint b) => new bool2(a.x < b, a.y < b);
        public static bool2 operator <(uint a, uint2 b) => new bool2(a < b.x, a < b.y);
        public static bool2 operator <=(uint2 a, uint2 b) => new bool2(a.x <= b.x, a.y <= b.y);
        public static bool2 operator <=(uint2 a, uint b) => new bool2(a.x <= b, a.y <= b);
        public static bool2 operator <=(uint a, uint2 b) => new bool2(a <= b.x, a <= b.y);
        public static bool2 operator >(uint2 a, uint2 b) => new bool2(a.x > b.x, a.y > b.y);
        public static bool2 operator >(uint2 a, uint b) => new bool2(a.x > b, a.y > b);
        public static bool2 operator >(uint a, uint2 b) => new bool2(a > b.x, a > b.y);
        public static bool2 operator >=(uint2 a, uint2 b) => new bool2(a.x >= b.x, a.y >= b.y);
        public static bool2 operator >=(uint2 a, uint b) => new bool2(a.x >= b, a.y >= b);
        public static bool2 operator >=(uint a, uint2 b) => new bool2(a >= b.x, a >= b.y);
        public static bool2 operator ==(uint2 a, uint2 b) => new bool2(a.x == b.x, a.y == b.y);
        public static bool2 operator ==(uint2 a, uint b) => new bool2(a.x == b, a.y == b);
        public static bool2 operator ==(uint a, uint2 b) => new bool2(a == b.x, a == b.y);
        public static bool2 operator !=(uint2 a, uint2 b) => new bool2(a.x != b.x, a.y != b.y);
        public static bool2 operator !=(uint2 a, uint b) => new bool2(a.x != b, a.y != b);
        public static bool2 operator !=(uint a, uint2 b) => new bool2(a != b.x, a != b.y);
        public static uint2 operator +(uint2 v) => v;
        public static uint2 operator ++(uint2 v) => new uint2(v.x + 1, v.y + 1);
        public static uint2 operator --(uint2 v) => new uint2(v.x - 1, v.y - 1);
        public static uint2 operator &(uint2 a, uint2 b) => new uint2(a.x & b.x, a.y & b.y);
        public static uint2 operator &(uint2 a, uint b) => new uint2(a.x & b, a.y & b);
        public static uint2 operator &(uint a, uint2 b) => new uint2(a & b.x, a & b.y);
        public static uint2 operator |(uint2 a, uint2 b) => new uint2(a.x | b.x, a.y | b.y);
        public static uint2 operator |(uint2 a, uint b) => new uint2(a.x | b, a.y | b);
        public static uint2 operator |(uint a, uint2 b) => new uint2(a | b.x, a | b.y);
        public static uint2 operator ^(uint2 a, uint2 b) => new uint2(a.x ^ b.x, a.y ^ b.y);
        public static uint2 operator ^(uint2 a, uint b) => new uint2(a.x ^ b, a.y ^ b);
        public static uint2 operator ^(uint a, uint2 b) => new uint2(a ^ b.x, a ^ b.y);
        public static uint2 operator ~(uint2 v) => new uint2(~v.x, ~v.y);
        public static uint2 operator <<(uint2 v, int n) => new uint2(v.x << n, v.y << n);
        public static uint2 operator >>(uint2 v, int n) => new uint2(v.x >> n, v.y >> n);
        public uint2 xy { get => new uint2(x, y); set { x = value.x; y = value.y; } }
        public uint2 yx { get => new uint2(y, x); set { y = value.x; x = value.y; } }
        public uint this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; return; case 1: y = value; return; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }

        public bool Equals(uint2 rhs) => x == rhs.x && y == rhs.y;
        public override bool Equals(object o) => o is uint2 v && Equals(v);
        public override int GetHashCode() => (int)math.hash(this);
        public override string ToString() => $"uint2({x}, {y})";
    }
}
