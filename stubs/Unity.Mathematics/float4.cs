// Stand-in for Unity.Mathematics.float4: a 4-component float vector, component-wise (only the members the game uses).
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float4 : IEquatable<float4>
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float4(float2 xy, float z, float w) { this.x = xy.x; this.y = xy.y; this.z = z; this.w = w; }
        public float4(float2 xy, float2 zw) { this.x = xy.x; this.y = xy.y; this.z = zw.x; this.w = zw.y; }
        public float4(float3 xyz, float w) { this.x = xyz.x; this.y = xyz.y; this.z = xyz.z; this.w = w; }
        public float4(float v) { this.x = v; this.y = v; this.z = v; this.w = v; }
        public static readonly float4 zero;
        public static implicit operator float4(float v) => new float4(v);
        public static implicit operator float4(int v) => new float4(v);
        public static implicit operator float4(int4 v) => new float4(v.x, v.y, v.z, v.w);
        public static implicit operator float4(UnityEngine.Vector4 v) => new float4(v.x, v.y, v.z, v.w);
        public static implicit operator UnityEngine.Vector4(float4 v) => new UnityEngine.Vector4(v.x, v.y, v.z, v.w);
        public static float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static float4 operator +(float4 a, float b) => new float4(a.x + b, a.y + b, a.z + b, a.w + b);
        public static float4 operator -(float4 a, float4 b) => new float4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static float4 operator *(float4 a, float b) => new float4(a.x * b, a.y * b, a.z * b, a.w * b);
        public static float4 operator *(float a, float4 b) => new float4(a * b.x, a * b.y, a * b.z, a * b.w);
        public static float4 operator /(float4 a, float b) => new float4(a.x / b, a.y / b, a.z / b, a.w / b);
        public static bool4 operator <(float4 a, float b) => new bool4(a.x < b, a.y < b, a.z < b, a.w < b);
        public static bool4 operator >(float4 a, float b) => new bool4(a.x > b, a.y > b, a.z > b, a.w > b);
        public static float4 operator -(float4 v) => new float4(-v.x, -v.y, -v.z, -v.w);
        public float2 xz { get => new float2(x, z); set { x = value.x; z = value.y; } }
        public float2 xy { get => new float2(x, y); set { x = value.x; y = value.y; } }
        public float2 zw { get => new float2(z, w); set { z = value.x; w = value.y; } }
        public float3 xyz { get => new float3(x, y, z); set { x = value.x; y = value.y; z = value.z; } }
        public float2 zy { get => new float2(z, y); set { z = value.x; y = value.y; } }
        public float2 xw { get => new float2(x, w); set { x = value.x; w = value.y; } }
        public float2 zx { get => new float2(z, x); set { z = value.x; x = value.y; } }
        public float4 yxwz { get => new float4(y, x, w, z); set { y = value.x; x = value.y; w = value.z; z = value.w; } }
        public float4 zwxy { get => new float4(z, w, x, y); set { z = value.x; w = value.y; x = value.z; y = value.w; } }
        public float4 xyzw { get => new float4(x, y, z, w); set { x = value.x; y = value.y; z = value.z; w = value.w; } }
        /// <summary>
        /// An index outside 0 to 3 always throws ArgumentOutOfRangeException in this stub, while
        /// Unity checks only with its collections safety checks enabled and then throws
        /// ArgumentException.
        /// </summary>
        public float this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; return; case 1: y = value; return; case 2: z = value; return; case 3: w = value; return; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }

        public bool Equals(float4 rhs) => x == rhs.x && y == rhs.y && z == rhs.z && w == rhs.w;
        public override bool Equals(object o) => o is float4 v && Equals(v);
        public override int GetHashCode() => (int)math.hash(this);
        public override string ToString() => $"float4({x}f, {y}f, {z}f, {w}f)";
    }
}
