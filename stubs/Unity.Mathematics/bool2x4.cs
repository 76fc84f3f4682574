// Stand-in for Unity.Mathematics.bool2x4: 2-row, 4-column bool matrix stored as columns, component-wise operators.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct bool2x4 : IEquatable<bool2x4>
    {
        public bool2 c0;
        public bool2 c1;
        public bool2 c2;
        public bool2 c3;

        public bool2x4(bool2 c0, bool2 c1, bool2 c2, bool2 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }
        public bool2x4(bool v) { c0 = v; c1 = v; c2 = v; c3 = v; }
        public static implicit operator bool2x4(bool v) => new bool2x4(v);
        public static bool2x4 operator ==(bool2x4 a, bool2x4 b) => new bool2x4(a.c0 == b.c0, a.c1 == b.c1, a.c2 == b.c2, a.c3 == b.c3);
        public static bool2x4 operator ==(bool2x4 a, bool b) => new bool2x4(a.c0 == b, a.c1 == b, a.c2 == b, a.c3 == b);
        public static bool2x4 operator ==(bool a, bool2x4 b) => new bool2x4(a == b.c0, a == b.c1, a == b.c2, a == b.c3);
        public static bool2x4 operator !=(bool2x4 a, bool2x4 b) => new bool2x4(a.c0 != b.c0, a.c1 != b.c1, a.c2 != b.c2, a.c3 != b.c3);
        public static bool2x4 operator !=(bool2x4 a, bool b) => new bool2x4(a.c0 != b, a.c1 != b, a.c2 != b, a.c3 != b);
        public static bool2x4 operator !=(bool a, bool2x4 b) => new bool2x4(a != b.c0, a != b.c1, a != b.c2, a != b.c3);
        public static bool2x4 operator &(bool2x4 a, bool2x4 b) => new bool2x4(a.c0 & b.c0, a.c1 & b.c1, a.c2 & b.c2, a.c3 & b.c3);
        public static bool2x4 operator &(bool2x4 a, bool b) => new bool2x4(a.c0 & b, a.c1 & b, a.c2 & b, a.c3 & b);
        public static bool2x4 operator &(bool a, bool2x4 b) => new bool2x4(a & b.c0, a & b.c1, a & b.c2, a & b.c3);
        public static bool2x4 operator |(bool2x4 a, bool2x4 b) => new bool2x4(a.c0 | b.c0, a.c1 | b.c1, a.c2 | b.c2, a.c3 | b.c3);
        public static bool2x4 operator |(bool2x4 a, bool b) => new bool2x4(a.c0 | b, a.c1 | b, a.c2 | b, a.c3 | b);
        public static bool2x4 operator |(bool a, bool2x4 b) => new bool2x4(a | b.c0, a | b.c1, a | b.c2, a | b.c3);
        public static bool2x4 operator ^(bool2x4 a, bool2x4 b) => new bool2x4(a.c0 ^ b.c0, a.c1 ^ b.c1, a.c2 ^ b.c2, a.c3 ^ b.c3);
        public static bool2x4 operator ^(bool2x4 a, bool b) => new bool2x4(a.c0 ^ b, a.c1 ^ b, a.c2 ^ b, a.c3 ^ b);
        public static bool2x4 operator ^(bool a, bool2x4 b) => new bool2x4(a ^ b.c0, a ^ b.c1, a ^ b.c2, a ^ b.c3);
        public static bool2x4 operator !(bool2x4 v) => new bool2x4(!v.c0, !v.c1, !v.c2, !v.c3);
        public bool2 this[int index]
        {
            get { switch (index) { case 0: return c0; case 1: return c1; case 2: return c2; case 3: return c3; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: c0 = value; return; case 1: c1 = value; return; case 2: c2 = value; return; case 3: c3 = value; return; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }

        public bool Equals(bool2x4 rhs) => c0.Equals(rhs.c0) && c1.Equals(rhs.c1) && c2.Equals(rhs.c2) && c3.Equals(rhs.c3);
        public override bool Equals(object o) => o is bool2x4 v && Equals(v);
        public override int GetHashCode() => c0.GetHashCode() * 31 ^ c1.GetHashCode() * 33 ^ c2.GetHashCode() * 35 ^ c3.GetHashCode() * 37;
        public override string ToString() => $"bool2x4({c0}, {c1}, {c2}, {c3})";
    }
}
