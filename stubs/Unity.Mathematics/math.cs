// Stand-in for Unity.Mathematics.math: the static maths functions, component-wise on vectors.
using System;

namespace Unity.Mathematics
{
    public static partial class math
    {
        public const float PI = 3.14159265358979323846f;
        public const float FLT_MIN_NORMAL = 1.175494351e-38f;
        public const float EPSILON = 1.1920928955078125e-7f;
        public static float abs(float x) => MathF.Abs(x);
        public static float2 abs(float2 x) => new float2(abs(x.x), abs(x.y));
        public static float3 abs(float3 x) => new float3(abs(x.x), abs(x.y), abs(x.z));
        public static int abs(int x) => x < 0 ? -x : x;
        public static int2 abs(int2 x) => new int2(abs(x.x), abs(x.y));
        public static float floor(float x) => MathF.Floor(x);
        public static float2 floor(float2 x) => new float2(floor(x.x), floor(x.y));
        public static float4 floor(float4 x) => new float4(floor(x.x), floor(x.y), floor(x.z), floor(x.w));
        public static float ceil(float x) => MathF.Ceiling(x);
        public static float2 ceil(float2 x) => new float2(ceil(x.x), ceil(x.y));
        public static double ceil(double x) => Math.Ceiling(x);
        public static float round(float x) => MathF.Round(x);
        public static float2 round(float2 x) => new float2(round(x.x), round(x.y));
        public static float4 round(float4 x) => new float4(round(x.x), round(x.y), round(x.z), round(x.w));
        public static float trunc(float x) => MathF.Truncate(x);
        public static float frac(float x) => x - MathF.Floor(x);
        public static float sqrt(float x) => MathF.Sqrt(x);
        public static float sin(float x) => MathF.Sin(x);
        public static float cos(float x) => MathF.Cos(x);
        public static float tan(float x) => MathF.Tan(x);
        public static float acos(float x) => MathF.Acos(x);
        public static float radians(float x) => x * 0.0174532925199432957692f;
        public static float3 radians(float3 x) => new float3(radians(x.x), radians(x.y), radians(x.z));
        public static float degrees(float x) => x * 57.295779513082320876798f;
        public static float saturate(float x) => clamp(x, 0f, 1f);
        public static float sign(float x) => (x > 0f ? 1f : 0f) - (x < 0f ? 1f : 0f);
        public static float2 sign(float2 x) => new float2(sign(x.x), sign(x.y));
        public static bool isnan(float x) => float.IsNaN(x);
        public static float atan2(float y, float x) => MathF.Atan2(y, x);
        public static float pow(float x, float y) => MathF.Pow(x, y);
        public static float min(float x, float y) => float.IsNaN(y) || x < y ? x : y;
        public static float2 min(float2 x, float2 y) => new float2(min(x.x, y.x), min(x.y, y.y));
        public static float3 min(float3 x, float3 y) => new float3(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z));
        public static float max(float x, float y) => float.IsNaN(y) || x > y ? x : y;
        public static float2 max(float2 x, float2 y) => new float2(max(x.x, y.x), max(x.y, y.y));
        public static float3 max(float3 x, float3 y) => new float3(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z));
        public static int min(int x, int y) => x < y ? x : y;
        public static int2 min(int2 x, int2 y) => new int2(min(x.x, y.x), min(x.y, y.y));
        public static int max(int x, int y) => x > y ? x : y;
        public static int2 max(int2 x, int2 y) => new int2(max(x.x, y.x), max(x.y, y.y));
        public static uint min(uint x, uint y) => x < y ? x : y;
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static float2 clamp(float2 x, float2 a, float2 b) => new float2(clamp(x.x, a.x, b.x), clamp(x.y, a.y, b.y));
        public static float3 clamp(float3 x, float3 a, float3 b) => new float3(clamp(x.x, a.x, b.x), clamp(x.y, a.y, b.y), clamp(x.z, a.z, b.z));
        public static float4 clamp(float4 x, float4 a, float4 b) => new float4(clamp(x.x, a.x, b.x), clamp(x.y, a.y, b.y), clamp(x.z, a.z, b.z), clamp(x.w, a.w, b.w));
        public static int clamp(int x, int a, int b) => max(a, min(b, x));
        public static int2 clamp(int2 x, int2 a, int2 b) => new int2(clamp(x.x, a.x, b.x), clamp(x.y, a.y, b.y));
        public static float mad(float a, float b, float c) => a * b + c;
        public static float2 mad(float2 a, float2 b, float2 c) => new float2(mad(a.x, b.x, c.x), mad(a.y, b.y, c.y));
        public static int mad(int a, int b, int c) => a * b + c;
        public static int2 mad(int2 a, int2 b, int2 c) => new int2(mad(a.x, b.x, c.x), mad(a.y, b.y, c.y));
        public static float lerp(float x, float y, float s) => x + s * (y - x);
        public static float3 lerp(float3 x, float3 y, float s) => x + s * (y - x);
        public static float4 lerp(float4 x, float4 y, float s) => x + s * (y - x);
        public static float select(float a, float b, bool c) => c ? b : a;
        public static float2 select(float2 a, float2 b, bool c) => c ? b : a;
        public static float3 select(float3 a, float3 b, bool c) => c ? b : a;
        public static float4 select(float4 a, float4 b, bool4 c) => new float4(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z, c.w ? b.w : a.w);
        public static int select(int a, int b, bool c) => c ? b : a;
        public static bool any(bool2 x) => x.x || x.y;
        public static bool all(bool2 x) => x.x && x.y;
        public static bool any(bool3 x) => x.x || x.y || x.z;
        public static bool any(bool4 x) => x.x || x.y || x.z || x.w;
        public static bool all(bool4 x) => x.x && x.y && x.z && x.w;
        public static bool any(int2 x) => x.x != 0 || x.y != 0;
        public static bool all(int2 x) => x.x != 0 && x.y != 0;
        public static bool any(float2 x) => x.x != 0 || x.y != 0;
        public static bool any(float4 x) => x.x != 0 || x.y != 0 || x.z != 0 || x.w != 0;
        public static int csum(int2 x) => x.x + x.y;
        public static float dot(float2 x, float2 y) => x.x * y.x + x.y * y.y;
        public static float lengthsq(float2 x) => dot(x, x);
        public static float length(float2 x) => MathF.Sqrt(dot(x, x));
        public static float distancesq(float2 x, float2 y) => lengthsq(y - x);
        public static float distance(float2 x, float2 y) => length(y - x);
        public static float2 normalize(float2 x) => x * (1f / MathF.Sqrt(dot(x, x)));
        public static float2 normalizesafe(float2 x, float2 defaultvalue = new float2())
        {
            float len = dot(x, x);
            return len > FLT_MIN_NORMAL ? x * (1f / MathF.Sqrt(len)) : defaultvalue;
        }

        public static float dot(float3 x, float3 y) => x.x * y.x + x.y * y.y + x.z * y.z;
        public static float lengthsq(float3 x) => dot(x, x);
        public static float length(float3 x) => MathF.Sqrt(dot(x, x));
        public static float distancesq(float3 x, float3 y) => lengthsq(y - x);
        public static float distance(float3 x, float3 y) => length(y - x);
        public static float3 normalize(float3 x) => x * (1f / MathF.Sqrt(dot(x, x)));
        public static float3 normalizesafe(float3 x, float3 defaultvalue = new float3())
        {
            float len = dot(x, x);
            return len > FLT_MIN_NORMAL ? x * (1f / MathF.Sqrt(len)) : defaultvalue;
        }

        public static float dot(float4 x, float4 y) => x.x * y.x + x.y * y.y + x.z * y.z + x.w * y.w;
        public static float4 normalize(float4 x) => x * (1f / MathF.Sqrt(dot(x, x)));

        public static float3 cross(float3 x, float3 y) => new float3(x.y * y.z - x.z * y.y, x.z * y.x - x.x * y.z, x.x * y.y - x.y * y.x);
        public static float3 up() => new float3(0f, 1f, 0f);
        public static float3 down() => new float3(0f, -1f, 0f);
        public static float3 forward() => new float3(0f, 0f, 1f);
        public static int ceilpow2(int x)
        {
            x -= 1;
            x |= x >> 1;
            x |= x >> 2;
            x |= x >> 4;
            x |= x >> 8;
            x |= x >> 16;
            return x + 1;
        }

        public static int tzcnt(uint x) => System.Numerics.BitOperations.TrailingZeroCount(x);
        public static int2 int2(int x, int y) => new int2(x, y);
        public static int2 int2(int v) => new int2(v);
        public static int2 int2(float2 v) => new int2(v);
        public static uint asuint(float x) => (uint)BitConverter.SingleToInt32Bits(x);
        static uint mix(uint h)
        {
            h ^= h >> 16;
            h *= 0x7FEB352Du;
            h ^= h >> 15;
            h *= 0x846CA68Bu;
            h ^= h >> 16;
            return h;
        }

        /// <summary>
        /// These hashes differ from Unity.Mathematics' math.hash for the same input, because the
        /// library uses other multipliers and no final mixing step. Don't compare or store them
        /// alongside hashes made by the library.
        /// </summary>
        public static uint hash(float2 v) => mix(asuint(v.x) * 0x9E3779B1u + asuint(v.y) * 0x85EBCA77u + 0x165667B1u);
        public static uint hash(float3 v) => mix(asuint(v.x) * 0x9E3779B1u + asuint(v.y) * 0x85EBCA77u + asuint(v.z) * 0xC2B2AE3Du + 0x165667B1u);
        public static uint hash(float4 v) => mix(asuint(v.x) * 0x9E3779B1u + asuint(v.y) * 0x85EBCA77u + asuint(v.z) * 0xC2B2AE3Du + asuint(v.w) * 0x27D4EB2Fu + 0x165667B1u);
        public static uint hash(int2 v) => mix((uint)v.x * 0x9E3779B1u + (uint)v.y * 0x85EBCA77u + 0x165667B1u);
        public static uint hash(int3 v) => mix((uint)v.x * 0x9E3779B1u + (uint)v.y * 0x85EBCA77u + (uint)v.z * 0xC2B2AE3Du + 0x165667B1u);
        public static uint hash(int4 v) => mix((uint)v.x * 0x9E3779B1u + (uint)v.y * 0x85EBCA77u + (uint)v.z * 0xC2B2AE3Du + (uint)v.w * 0x27D4EB2Fu + 0x165667B1u);
        public static uint hash(uint2 v) => mix(v.x * 0x9E3779B1u + v.y * 0x85EBCA77u + 0x165667B1u);
        public static uint hash(bool2 v) => mix((v.x ? 1u : 0u) * 0x9E3779B1u + (v.y ? 1u : 0u) * 0x85EBCA77u + 0x165667B1u);
        public static uint hash(bool3 v) => mix((v.x ? 1u : 0u) * 0x9E3779B1u + (v.y ? 1u : 0u) * 0x85EBCA77u + (v.z ? 1u : 0u) * 0xC2B2AE3Du + 0x165667B1u);
        public static uint hash(bool4 v) => mix((v.x ? 1u : 0u) * 0x9E3779B1u + (v.y ? 1u : 0u) * 0x85EBCA77u + (v.z ? 1u : 0u) * 0xC2B2AE3Du + (v.w ? 1u : 0u) * 0x27D4EB2Fu + 0x165667B1u);
    }
}
