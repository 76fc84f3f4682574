// Stand-in for Unity.Mathematics.bool2x4: 2-row, 4-column bool matrix stored as columns, component-wise (only the members the game uses).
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

        public bool2x4(bool v) { c0 = v; c1 = v; c2 = v; c3 = v; }

        public bool Equals(bool2x4 rhs) => c0.Equals(rhs.c0) && c1.Equals(rhs.c1) && c2.Equals(rhs.c2) && c3.Equals(rhs.c3);
        public override bool Equals(object o) => o is bool2x4 v && Equals(v);
        public override int GetHashCode() => c0.GetHashCode() * 31 ^ c1.GetHashCode() * 33 ^ c2.GetHashCode() * 35 ^ c3.GetHashCode() * 37;
        public override string ToString() => $"bool2x4({c0}, {c1}, {c2}, {c3})";
    }
}
