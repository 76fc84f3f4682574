// Stand-in for Unity.Mathematics.float3: a 3-component float vector, component-wise (only the members the game uses).
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float3 : IEquatable<float3>
    {
        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float3(float2 xy, float z) { this.x = xy.x; this.y = xy.y; this.z = z; }
        public float3(float3 xyz) { this.x = xyz.x; this.y = xyz.y; this.z = xyz.z; }
        public float3(float v) { this.x = v; this.y = v; this.z = v; }
        public static readonly float3 zero;
        public static implicit operator float3(float v) => new float3(v);
        public static implicit operator float3(int v) => new float3(v);
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);
        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator +(float a, float3 b) => new float3(a + b.x, a + b.y, a + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float a, float3 b) => new float3(a - b.x, a - b.y, a - b.z);
        public static float3 operator *(float3 a, float3 b) => new float3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float a, float3 b) => new float3(a * b.x, a * b.y, a * b.z);
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);
        public static bool3 operator >(float3 a, float b) => new bool3(a.x > b, a.y > b, a.z > b);
        public static bool3 operator <(float3 a, float b) => new bool3(a.x < b, a.y < b, a.z < b);
        public static bool3 operator !=(float3 a, float3 b) => new bool3(a.x != b.x, a.y != b.y, a.z != b.z);
        public static bool3 operator ==(float3 a, float3 b) => new bool3(a.x == b.x, a.y == b.y, a.z == b.z);
        public static float3 operator -(float3 v) => new float3(-v.x, -v.y, -v.z);
        public float2 xz { get => new float2(x, z); set { x = value.x; z = value.y; } }
        public float2 xy { get => new float2(x, y); set { x = value.x; y = value.y; } }
        public float3 xyz { get => new float3(x, y, z); set { x = value.x; y = value.y; z = value.z; } }

        public bool Equals(float3 rhs) => x == rhs.x && y == rhs.y && z == rhs.z;
        public override bool Equals(object o) => o is float3 v && Equals(v);
        public override int GetHashCode() => (int)math.hash(this);
        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }
}
