// Stand-in for Unity.Mathematics.int3: 3-component int vector, component-wise operators and swizzles.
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
        public int3(int x, int2 yz) { this.x = x; this.y = yz.x; this.z = yz.y; }
        public int3(int2 xy, int z) { this.x = xy.x; this.y = xy.y; this.z = z; }
        public int3(int3 xyz) { this.x = xyz.x; this.y = xyz.y; this.z = xyz.z; }
        public int3(int v) { this.x = v; this.y = v; this.z = v; }
        public int3(float3 v) { this.x = (int)v.x; this.y = (int)v.y; this.z = (int)v.z; }
        public static readonly int3 zero;
        public static implicit operator int3(int v) => new int3(v);
        public static explicit operator int3(float v) => new int3((int)v);
        public static explicit operator int3(float3 v) => new int3((int)v.x, (int)v.y, (int)v.z);
        public static explicit operator int3(bool3 v) => new int3(v.x ? 1 : 0, v.y ? 1 : 0, v.z ? 1 : 0);
        public static int3 operator +(int3 a, int3 b) => new int3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static int3 operator +(int3 a, int b) => new int3(a.x + b, a.y + b, a.z + b);
        public static int3 operator +(int a, int3 b) => new int3(a + b.x, a + b.y, a + b.z);
        public static int3 operator -(int3 a, int3 b) => new int3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static int3 operator -(int3 a, int b) => new int3(a.x - b, a.y - b, a.z - b);
        public static int3 operator -(int a, int3 b) => new int3(a - b.x, a - b.y, a - b.z);
        public static int3 operator *(int3 a, int3 b) => new int3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static int3 operator *(int3 a, int b) => new int3(a.x * b, a.y * b, a.z * b);
        public static int3 operator *(int a, int3 b) => new int3(a * b.x, a * b.y, a * b.z);
        public static int3 operator /(int3 a, int3 b) => new int3(a.x / b.x, a.y / b.y, a.z / b.z);
        public static int3 operator /(int3 a, int b) => new int3(a.x / b, a.y / b, a.z / b);
        public static int3 operator /(int a, int3 b) => new int3(a / b.x, a / b.y, a / b.z);
        public static int3 operator %(int3 a, int3 b) => new int3(a.x % b.x, a.y % b.y, a.z % b.z);
        public static int3 operator %(int3 a, int b) => new int3(a.x % b, a.y % b, a.z % b);
        public static int3 operator %(int a, int3 b) => new int3(a % b.x, a % b.y, a % b.z);
        public static bool3 operator <(int3 a, int3 b) => new bool3(a.x < b.x, a.y < b.y, a.z < b.z);
        public static bool3 operator <(int3 a, int b) => new bool3(a.x < b, a.y < b, a.z < b);
        public static bool3 operator <(int a, int3 b) => new bool3(a < b.x, a < b.y, a < b.z);
        public static bool3 operator <=(int3 a, int3 b) => new bool3(a.x <= b.x, a.y <= b.y, a.z <= b.z);
        public static bool3 operator <=(int3 a, int b) => new bool3(a.x <= b, a.y <= b, a.z <= b);
        public static bool3 operator <=(int a, int3 b) => new bool3(a <= b.x, a <= b.y, a <= b.z);
        public static bool3 operator >(int3 a, int3 b) => new bool3(a.x > b.x, a.y > b.y, a.z > b.z);
        public static bool3 operator >(int3 a, int b) => new bool3(a.x > b, a.y > b, a.z > b);
        public static bool3 operator >(int a, int3 b) => new bool3(a > b.x, a > b.y, a > b.z);
        public static bool3 operator >=(int3 a, int3 b) => new bool3(a.x >= b.x, a.y >= b.y, a.z >= b.z);
        public static bool3 operator >=(int3 a, int b) => new bool3(a.x >= b, a.y >= b, a.z >= b);
        public static bool3 operator >=(int a, int3 b) => new bool3(a >= b.x, a >= b.y, a >= b.z);
        public static bool3 operator ==(int3 a, int3 b) => new bool3(a.x == b.x, a.y == b.y, a.z == b.z);
        public static bool3 operator ==(int3 a, int b) => new bool3(a.x == b, a.y == b, a.z == b);
        public static bool3 operator ==(int a, int3 b) => new bool3(a == b.x, a == b.y, a == b.z);
        public static bool3 operator !=(int3 a, int3 b) => new bool3(a.x != b.x, a.y != b.y, a.z != b.z);
        public static bool3 operator !=(int3 a, int b) => new bool3(a.x != b, a.y != b, a.z != b);
        public static bool3 operator !=(int a, int3 b) => new bool3(a != b.x, a != b.y, a != b.z);
        public static int3 operator -(int3 v) => new int3(-v.x, -v.y, -v.z);
        public static int3 operator +(int3 v) => v;
        public static int3 operator ++(int3 v) => new int3(v.x + 1, v.y + 1, v.z + 1);
        public static int3 operator --(int3 v) => new int3(v.x - 1, v.y - 1, v.z - 1);
        public static int3 operator &(int3 a, int3 b) => new int3(a.x & b.x, a.y & b.y, a.z & b.z);
        public static int3 operator &(int3 a, int b) => new int3(a.x & b, a.y & b, a.z & b);
        public static int3 operator &(int a, int3 b) => new int3(a & b.x, a & b.y, a & b.z);
        public static int3 operator |(int3 a, int3 b) => new int3(a.x | b.x, a.y | b.y, a.z | b.z);
        public static int3 operator |(int3 a, int b) => new int3(a.x | b, a.y | b, a.z | b);
        public static int3 operator |(int a, int3 b) => new int3(a | b.x, a | b.y, a | b.z);
        public static int3 operator ^(int3 a, int3 b) => new int3(a.x ^ b.x, a.y ^ b.y, a.z ^ b.z);
        public static int3 operator ^(int3 a, int b) => new int3(a.x ^ b, a.y ^ b, a.z ^ b);
        public static int3 operator ^(int a, int3 b) => new int3(a ^ b.x, a ^ b.y, a ^ b.z);
        public static int3 operator ~(int3 v) => new int3(~v.x, ~v.y, ~v.z);
        public static int3 operator <<(int3 v, int n) => new int3(v.x << n, v.y << n, v.z << n);
        public static int3 operator >>(int3 v, int n) => new int3(v.x >> n, v.y >> n, v.z >> n);
        public int2 xz { get => new int2(x, z); set { x = value.x; z = value.y; } }
        public int2 xy { get => new int2(x, y); set { x = value.x; y = value.y; } }
        public int3 xyz { get => new int3(x, y, z); set { x = value.x; y = value.y; z = value.z; } }
        public int2 zy { get => new int2(z, y); set { z = value.x; y = value.y; } }
        public int2 zx { get => new int2(z, x); set { z = value.x; x = value.y; } }
        public int2 yx { get => new int2(y, x); set { y = value.x; x = value.y; } }
        public int4 xyxy => new int4(x, y, x, y);
        public int this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; return; case 1: y = value; return; case 2: z = value; return; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }

        public bool Equals(int3 rhs) => x == rhs.x && y == rhs.y && z == rhs.z;
        public override bool Equals(object o) => o is int3 v && Equals(v);
        public override int GetHashCode() => (int)math.hash(this);
        public override string ToString() => $"int3({x}, {y}, {z})";
    }
}
