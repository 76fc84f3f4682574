// Stand-in for Unity.Mathematics.bool4: a 4-component bool vector, component-wise (only the members the game uses).
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct bool4 : IEquatable<bool4>
    {
        public bool x;
        public bool y;
        public bool z;
        public bool w;

        public bool4(bool x, bool y, bool z, bool w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public bool4(bool2 xy, bool2 zw) { this.x = xy.x; this.y = xy.y; this.z = zw.x; this.w = zw.y; }
        public bool4(bool v) { this.x = v; this.y = v; this.z = v; this.w = v; }
        public bool4 xzyw { get => new bool4(x, z, y, w); set { x = value.x; z = value.y; y = value.z; w = value.w; } }
        /// <summary>
        /// An index outside 0 to 3 always throws ArgumentOutOfRangeException in this stub, while
        /// Unity checks only with its collections safety checks enabled and then throws
        /// ArgumentException.
        /// </summary>
        public bool this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; return; case 1: y = value; return; case 2: z = value; return; case 3: w = value; return; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }

        public bool Equals(bool4 rhs) => x == rhs.x && y == rhs.y && z == rhs.z && w == rhs.w;
        public override bool Equals(object o) => o is bool4 v && Equals(v);
        public override int GetHashCode() => (int)math.hash(this);
        public override string ToString() => $"bool4({x}, {y}, {z}, {w})";
    }
}
