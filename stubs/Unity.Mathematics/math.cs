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
        public static float4 abs(float4 x) => new float4(abs(x.x), abs(x.y), abs(x.z), abs(x.w));
        public static int abs(int x) => x < 0 ? -x : x;
        public static int2 abs(int2 x) => new int2(abs(x.x), abs(x.y));
        public static int3 abs(int3 x) => new int3(abs(x.x), abs(x.y), abs(x.z));
        public static int4 abs(int4 x) => new int4(abs(x.x), abs(x.y), abs(x.z), abs(x.w));
        public static float floor(float x) => MathF.Floor(x);
        public static float2 floor(float2 x) => new float2(floor(x.x), floor(x.y));
        public static float3 floor(float3 x) => new float3(floor(x.x), floor(x.y), floor(x.z));
        public static float4 floor(float4 x) => new float4(floor(x.x), floor(x.y), floor(x.z), floor(x.w));
        public static float ceil(float x) => MathF.Ceiling(x);
        public static float2 ceil(float2 x) => new float2(ceil(x.x), ceil(x.y));
        public static float3 ceil(float3 x) => new float3(ceil(x.x), ceil(x.y), ceil(x.z));
        public static float4 ceil(float4 x) => new float4(ceil(x.x), ceil(x.y), ceil(x.z), ceil(x.w));
        public static double ceil(double x) => Math.Ceiling(x);
        public static float round(float x) => MathF.Round(x);
        public static float2 round(float2 x) => new float2(round(x.x), round(x.y));
        public static float3 round(float3 x) => new float3(round(x.x), round(x.y), round(x.z));
        public static float4 round(float4 x) => new float4(round(x.x), round(x.y), round(x.z), round(x.w));
        public static float trunc(float x) => MathF.Truncate(x);
        public static float2 trunc(float2 x) => new float2(trunc(x.x), trunc(x.y));
        public static float3 trunc(float3 x) => new float3(trunc(x.x), trunc(x.y), trunc(x.z));
        public static float4 trunc(float4 x) => new float4(trunc(x.x), trunc(x.y), trunc(x.z), trunc(x.w));
        public static float frac(float x) => x - MathF.Floor(x);
        public static float2 frac(float2 x) => new float2(frac(x.x), frac(x.y));
        public static float3 frac(float3 x) => new float3(frac(x.x), frac(x.y), frac(x.z));
        public static float4 frac(float4 x) => new float4(frac(x.x), frac(x.y), frac(x.z), frac(x.w));
        public static float sqrt(float x) => MathF.Sqrt(x);
        public static float2 sqrt(float2 x) => new float2(sqrt(x.x), sqrt(x.y));
        public static float3 sqrt(float3 x) => new float3(sqrt(x.x), sqrt(x.y), sqrt(x.z));
        public static float4 sqrt(float4 x) => new float4(sqrt(x.x), sqrt(x.y), sqrt(x.z), sqrt(x.w));
        public static float rsqrt(float x) => 1f / MathF.Sqrt(x);
        public static float2 rsqrt(float2 x) => new float2(rsqrt(x.x), rsqrt(x.y));
        public static float3 rsqrt(float3 x) => new float3(rsqrt(x.x), rsqrt(x.y), rsqrt(x.z));
        public static float4 rsqrt(float4 x) => new float4(rsqrt(x.x), rsqrt(x.y), rsqrt(x.z), rsqrt(x.w));
        public static float sin(float x) => MathF.Sin(x);
        public static float2 sin(float2 x) => new float2(sin(x.x), sin(x.y));
        public static float3 sin(float3 x) => new float3(sin(x.x), sin(x.y), sin(x.z));
        public static float4 sin(float4 x) => new float4(sin(x.x), sin(x.y), sin(x.z), sin(x.w));
        public static float cos(float x) => MathF.Cos(x);
        public static float2 cos(float2 x) => new float2(cos(x.x), cos(x.y));
        public static float3 cos(float3 x) => new float3(cos(x.x), cos(x.y), cos(x.z));
        public static float4 cos(float4 x) => new float4(cos(x.x), cos(x.y), cos(x.z), cos(x.w));
        public static float tan(float x) => MathF.Tan(x);
        public static float2 tan(float2 x) => new float2(tan(x.x), tan(x.y));
        public static float3 tan(float3 x) => new float3(tan(x.x), tan(x.y), tan(x.z));
        public static float4 tan(float4 x) => new float4(tan(x.x), tan(x.y), tan(x.z), tan(x.w));
        public static float acos(float x) => MathF.Acos(x);
        public static float2 acos(float2 x) => new float2(acos(x.x), acos(x.y));
        public static float3 acos(float3 x) => new float3(acos(x.x), acos(x.y), acos(x.z));
        public static float4 acos(float4 x) => new float4(acos(x.x), acos(x.y), acos(x.z), acos(x.w));
        public static float asin(float x) => MathF.Asin(x);
        public static float2 asin(float2 x) => new float2(asin(x.x), asin(x.y));
        public static float3 asin(float3 x) => new float3(asin(x.x), asin(x.y), asin(x.z));
        public static float4 asin(float4 x) => new float4(asin(x.x), asin(x.y), asin(x.z), asin(x.w));
        public static float atan(float x) => MathF.Atan(x);
        public static float2 atan(float2 x) => new float2(atan(x.x), atan(x.y));
        public static float3 atan(float3 x) => new float3(atan(x.x), atan(x.y), atan(x.z));
        public static float4 atan(float4 x) => new float4(atan(x.x), atan(x.y), atan(x.z), atan(x.w));
        public static float exp(float x) => MathF.Exp(x);
        public static float2 exp(float2 x) => new float2(exp(x.x), exp(x.y));
        public static float3 exp(float3 x) => new float3(exp(x.x), exp(x.y), exp(x.z));
        public static float4 exp(float4 x) => new float4(exp(x.x), exp(x.y), exp(x.z), exp(x.w));
        public static float log(float x) => MathF.Log(x);
        public static float2 log(float2 x) => new float2(log(x.x), log(x.y));
        public static float3 log(float3 x) => new float3(log(x.x), log(x.y), log(x.z));
        public static float4 log(float4 x) => new float4(log(x.x), log(x.y), log(x.z), log(x.w));
        public static float radians(float x) => x * 0.0174532925199432957692f;
        public static float2 radians(float2 x) => new float2(radians(x.x), radians(x.y));
        public static float3 radians(float3 x) => new float3(radians(x.x), radians(x.y), radians(x.z));
        public static float4 radians(float4 x) => new float4(radians(x.x), radians(x.y), radians(x.z), radians(x.w));
        public static float degrees(float x) => x * 57.295779513082320876798f;
        public static float2 degrees(float2 x) => new float2(degrees(x.x), degrees(x.y));
        public static float3 degrees(float3 x) => new float3(degrees(x.x), degrees(x.y), degrees(x.z));
        public static float4 degrees(float4 x) => new float4(degrees(x.x), degrees(x.y), degrees(x.z), degrees(x.w));
        public static float saturate(float x) => clamp(x, 0f, 1f);
        public static float2 saturate(float2 x) => new float2(saturate(x.x), saturate(x.y));
        public static float3 saturate(float3 x) => new float3(saturate(x.x), saturate(x.y), saturate(x.z));
        public static float4 saturate(float4 x) => new float4(saturate(x.x), saturate(x.y), saturate(x.z), saturate(x.w));
        public static float sign(float x) => (x > 0f ? 1f : 0f) - (x < 0f ? 1f : 0f);
        public static float2 sign(float2 x) => new float2(sign(x.x), sign(x.y));
        public static float3 sign(float3 x) => new float3(sign(x.x), sign(x.y), sign(x.z));
        public static float4 sign(float4 x) => new float4(sign(x.x), sign(x.y), sign(x.z), sign(x.w));
        public static int sign(int x) => (x > 0 ? 1 : 0) - (x < 0 ? 1 : 0);
        public static int2 sign(int2 x) => new int2(sign(x.x), sign(x.y));
        public static int3 sign(int3 x) => new int3(sign(x.x), sign(x.y), sign(x.z));
        public static int4 sign(int4 x) => new int4(sign(x.x), sign(x.y), sign(x.z), sign(x.w));
        public static bool isnan(float x) => float.IsNaN(x);
        public static bool2 isnan(float2 x) => new bool2(isnan(x.x), isnan(x.y));
        public static bool3 isnan(float3 x) => new bool3(isnan(x.x), isnan(x.y), isnan(x.z));
        public static bool4 isnan(float4 x) => new bool4(isnan(x.x), isnan(x.y), isnan(x.z), isnan(x.w));
        public static float atan2(float y, float x) => MathF.Atan2(y, x);
        public static float2 atan2(float2 y, float2 x) => new float2(atan2(y.x, x.x), atan2(y.y, x.y));
        public static float3 atan2(float3 y, float3 x) => new float3(atan2(y.x, x.x), atan2(y.y, x.y), atan2(y.z, x.z));
        public static float4 atan2(float4 y, float4 x) => new float4(atan2(y.x, x.x), atan2(y.y, x.y), atan2(y.z, x.z), atan2(y.w, x.w));
        public static float pow(float x, float y) => MathF.Pow(x, y);
        public static float2 pow(float2 x, float2 y) => new float2(pow(x.x, y.x), pow(x.y, y.y));
        public static float3 pow(float3 x, float3 y) => new float3(pow(x.x, y.x), pow(x.y, y.y), pow(x.z, y.z));
        public static float4 pow(float4 x, float4 y) => new float4(pow(x.x, y.x), pow(x.y, y.y), pow(x.z, y.z), pow(x.w, y.w));
        public static float min(float x, float y) => float.IsNaN(y) || x < y ? x : y;
        public static float2 min(float2 x, float2 y) => new float2(min(x.x, y.x), min(x.y, y.y));
        public static float3 min(float3 x, float3 y) => new float3(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z));
        public static float4 min(float4 x, float4 y) => new float4(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z), min(x.w, y.w));
        public static float max(float x, float y) => float.IsNaN(y) || x > y ? x : y;
        public static float2 max(float2 x, float2 y) => new float2(max(x.x, y.x), max(x.y, y.y));
        public static float3 max(float3 x, float3 y) => new float3(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z));
        public static float4 max(float4 x, float4 y) => new float4(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z), max(x.w, y.w));
        public static int min(int x, int y) => x < y ? x : y;
        public static int2 min(int2 x, int2 y) => new int2(min(x.x, y.x), min(x.y, y.y));
        public static int3 min(int3 x, int3 y) => new int3(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z));
        public static int4 min(int4 x, int4 y) => new int4(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z), min(x.w, y.w));
        public static int max(int x, int y) => x > y ? x : y;
        public static int2 max(int2 x, int2 y) => new int2(max(x.x, y.x), max(x.y, y.y));
        public static int3 max(int3 x, int3 y) => new int3(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z));
        public static int4 max(int4 x, int4 y) => new int4(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z), max(x.w, y.w));
        public static uint min(uint x, uint y) => x < y ? x : y;
        public static uint max(uint x, uint y) => x > y ? x : y;
        public static float step(float y, float x) => x >= y ? 1f : 0f;
        public static float2 step(float2 y, float2 x) => new float2(step(y.x, x.x), step(y.y, x.y));
        public static float3 step(float3 y, float3 x) => new float3(step(y.x, x.x), step(y.y, x.y), step(y.z, x.z));
        public static float4 step(float4 y, float4 x) => new float4(step(y.x, x.x), step(y.y, x.y), step(y.z, x.z), step(y.w, x.w));
        public static float fmod(float x, float y) => x % y;
        public static float2 fmod(float2 x, float2 y) => new float2(fmod(x.x, y.x), fmod(x.y, y.y));
        public static float3 fmod(float3 x, float3 y) => new float3(fmod(x.x, y.x), fmod(x.y, y.y), fmod(x.z, y.z));
        public static float4 fmod(float4 x, float4 y) => new float4(fmod(x.x, y.x), fmod(x.y, y.y), fmod(x.z, y.z), fmod(x.w, y.w));
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static float2 clamp(float2 x, float2 a, float2 b) => new float2(clamp(x.x, a.x, b.x), clamp(x.y, a.y, b.y));
        public static float3 clamp(float3 x, float3 a, float3 b) => new float3(clamp(x.x, a.x, b.x), clamp(x.y, a.y, b.y), clamp(x.z, a.z, b.z));
        public static float4 clamp(float4 x, float4 a, float4 b) => new float4(clamp(x.x, a.x, b.x), clamp(x.y, a.y, b.y), clamp(x.z, a.z, b.z), clamp(x.w, a.w, b.w));
        public static int clamp(int x, int a, int b) => max(a, min(b, x));
        public static int2 clamp(int2 x, int2 a, int2 b) => new int2(clamp(x.x, a.x, b.x), clamp(x.y, a.y, b.y));
        public static int3 clamp(int3 x, int3 a, int3 b) => new int3(clamp(x.x, a.x, b.x), clamp(x.y, a.y, b.y), clamp(x.z, a.z, b.z));
        public static int4 clamp(int4 x, int4 a, int4 b) => new int4(clamp(x.x, a.x, b.x), clamp(x.y, a.y, b.y), clamp(x.z, a.z, b.z), clamp(x.w, a.w, b.w));
        public static float mad(float a, float b, float c) => a * b + c;
        public static float2 mad(float2 a, float2 b, float2 c) => new float2(mad(a.x, b.x, c.x), mad(a.y, b.y, c.y));
        public static float3 mad(float3 a, float3 b, float3 c) => new float3(mad(a.x, b.x, c.x), mad(a.y, b.y, c.y), mad(a.z, b.z, c.z));
        public static float4 mad(float4 a, float4 b, float4 c) => new float4(mad(a.x, b.x, c.x), mad(a.y, b.y, c.y), mad(a.z, b.z, c.z), mad(a.w, b.w, c.w));
        public static int mad(int a, int b, int c) => a * b + c;
        public static int2 mad(int2 a, int2 b, int2 c) => new int2(mad(a.x, b.x, c.x), mad(a.y, b.y, c.y));
        public static int3 mad(int3 a, int3 b, int3 c) => new int3(mad(a.x, b.x, c.x), mad(a.y, b.y, c.y), mad(a.z, b.z, c.z));
        public static int4 mad(int4 a, int4 b, int4 c) => new int4(mad(a.x, b.x, c.x), mad(a.y, b.y, c.y), mad(a.z, b.z, c.z), mad(a.w, b.w, c.w));
        public static float lerp(float x, float y, float s) => x + s * (y - x);
        public static float2 lerp(float2 x, float2 y, float2 s) => new float2(lerp(x.x, y.x, s.x), lerp(x.y, y.y, s.y));
        public static float3 lerp(float3 x, float3 y, float3 s) => new float3(lerp(x.x, y.x, s.x), lerp(x.y, y.y, s.y), lerp(x.z, y.z, s.z));
        public static float4 lerp(float4 x, float4 y, float4 s) => new float4(lerp(x.x, y.x, s.x), lerp(x.y, y.y, s.y), lerp(x.z, y.z, s.z), lerp(x.w, y.w, s.w));
        public static float2 lerp(float2 x, float2 y, float s) => x + s * (y - x);
        public static float3 lerp(float3 x, float3 y, float s) => x + s * (y - x);
        public static float4 lerp(float4 x, float4 y, float s) => x + s * (y - x);
        public static float unlerp(float a, float b, float x) => (x - a) / (b - a);
        public static float remap(float a, float b, float c, float d, float x) => lerp(c, d, unlerp(a, b, x));
        public static float smoothstep(float a, float b, float x) { var t = saturate((x - a) / (b - a)); return t * t * (3f - 2f * t); }
        public static float2 unlerp(float2 a, float2 b, float2 x) => (x - a) / (b - a);
        public static float2 remap(float2 a, float2 b, float2 c, float2 d, float2 x) => lerp(c, d, unlerp(a, b, x));
        public static float2 smoothstep(float2 a, float2 b, float2 x) { var t = saturate((x - a) / (b - a)); return t * t * (3f - 2f * t); }
        public static float3 unlerp(float3 a, float3 b, float3 x) => (x - a) / (b - a);
        public static float3 remap(float3 a, float3 b, float3 c, float3 d, float3 x) => lerp(c, d, unlerp(a, b, x));
        public static float3 smoothstep(float3 a, float3 b, float3 x) { var t = saturate((x - a) / (b - a)); return t * t * (3f - 2f * t); }
        public static float4 unlerp(float4 a, float4 b, float4 x) => (x - a) / (b - a);
        public static float4 remap(float4 a, float4 b, float4 c, float4 d, float4 x) => lerp(c, d, unlerp(a, b, x));
        public static float4 smoothstep(float4 a, float4 b, float4 x) { var t = saturate((x - a) / (b - a)); return t * t * (3f - 2f * t); }
        public static float select(float a, float b, bool c) => c ? b : a;
        public static float2 select(float2 a, float2 b, bool c) => c ? b : a;
        public static float2 select(float2 a, float2 b, bool2 c) => new float2(c.x ? b.x : a.x, c.y ? b.y : a.y);
        public static float3 select(float3 a, float3 b, bool c) => c ? b : a;
        public static float3 select(float3 a, float3 b, bool3 c) => new float3(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z);
        public static float4 select(float4 a, float4 b, bool c) => c ? b : a;
        public static float4 select(float4 a, float4 b, bool4 c) => new float4(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z, c.w ? b.w : a.w);
        public static int select(int a, int b, bool c) => c ? b : a;
        public static int2 select(int2 a, int2 b, bool c) => c ? b : a;
        public static int2 select(int2 a, int2 b, bool2 c) => new int2(c.x ? b.x : a.x, c.y ? b.y : a.y);
        public static int3 select(int3 a, int3 b, bool c) => c ? b : a;
        public static int3 select(int3 a, int3 b, bool3 c) => new int3(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z);
        public static int4 select(int4 a, int4 b, bool c) => c ? b : a;
        public static int4 select(int4 a, int4 b, bool4 c) => new int4(c.x ? b.x : a.x, c.y ? b.y : a.y, c.z ? b.z : a.z, c.w ? b.w : a.w);
        public static bool any(bool2 x) => x.x || x.y;
        public static bool all(bool2 x) => x.x && x.y;
        public static bool any(bool3 x) => x.x || x.y || x.z;
        public static bool all(bool3 x) => x.x && x.y && x.z;
        public static bool any(bool4 x) => x.x || x.y || x.z || x.w;
        public static bool all(bool4 x) => x.x && x.y && x.z && x.w;
        public static bool any(int2 x) => x.x != 0 || x.y != 0;
        public static bool all(int2 x) => x.x != 0 && x.y != 0;
        public static bool any(int3 x) => x.x != 0 || x.y != 0 || x.z != 0;
        public static bool all(int3 x) => x.x != 0 && x.y != 0 && x.z != 0;
        public static bool any(int4 x) => x.x != 0 || x.y != 0 || x.z != 0 || x.w != 0;
        public static bool all(int4 x) => x.x != 0 && x.y != 0 && x.z != 0 && x.w != 0;
        public static bool any(float2 x) => x.x != 0 || x.y != 0;
        public static bool all(float2 x) => x.x != 0 && x.y != 0;
        public static bool any(float3 x) => x.x != 0 || x.y != 0 || x.z != 0;
        public static bool all(float3 x) => x.x != 0 && x.y != 0 && x.z != 0;
        public static bool any(float4 x) => x.x != 0 || x.y != 0 || x.z != 0 || x.w != 0;
        public static bool all(float4 x) => x.x != 0 && x.y != 0 && x.z != 0 && x.w != 0;
        public static float csum(float2 x) => x.x + x.y;
        public static float cmin(float2 x) => min(x.x, x.y);
        public static float cmax(float2 x) => max(x.x, x.y);
        public static float csum(float3 x) => x.x + x.y + x.z;
        public static float cmin(float3 x) => min(min(x.x, x.y), x.z);
        public static float cmax(float3 x) => max(max(x.x, x.y), x.z);
        public static float csum(float4 x) => x.x + x.y + x.z + x.w;
        public static float cmin(float4 x) => min(min(min(x.x, x.y), x.z), x.w);
        public static float cmax(float4 x) => max(max(max(x.x, x.y), x.z), x.w);
        public static int csum(int2 x) => x.x + x.y;
        public static int cmin(int2 x) => min(x.x, x.y);
        public static int cmax(int2 x) => max(x.x, x.y);
        public static int csum(int3 x) => x.x + x.y + x.z;
        public static int cmin(int3 x) => min(min(x.x, x.y), x.z);
        public static int cmax(int3 x) => max(max(x.x, x.y), x.z);
        public static int csum(int4 x) => x.x + x.y + x.z + x.w;
        public static int cmin(int4 x) => min(min(min(x.x, x.y), x.z), x.w);
        public static int cmax(int4 x) => max(max(max(x.x, x.y), x.z), x.w);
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
        public static float lengthsq(float4 x) => dot(x, x);
        public static float length(float4 x) => MathF.Sqrt(dot(x, x));
        public static float distancesq(float4 x, float4 y) => lengthsq(y - x);
        public static float distance(float4 x, float4 y) => length(y - x);
        public static float4 normalize(float4 x) => x * (1f / MathF.Sqrt(dot(x, x)));
        public static float4 normalizesafe(float4 x, float4 defaultvalue = new float4())
        {
            float len = dot(x, x);
            return len > FLT_MIN_NORMAL ? x * (1f / MathF.Sqrt(len)) : defaultvalue;
        }

        public static int dot(int2 x, int2 y) => x.x * y.x + x.y * y.y;
        public static int dot(int3 x, int3 y) => x.x * y.x + x.y * y.y + x.z * y.z;
        public static int dot(int4 x, int4 y) => x.x * y.x + x.y * y.y + x.z * y.z + x.w * y.w;
        public static float3 cross(float3 x, float3 y) => new float3(x.y * y.z - x.z * y.y, x.z * y.x - x.x * y.z, x.x * y.y - x.y * y.x);
        public static float3 up() => new float3(0f, 1f, 0f);
        public static float3 down() => new float3(0f, -1f, 0f);
        public static float3 forward() => new float3(0f, 0f, 1f);
        public static float3 back() => new float3(0f, 0f, -1f);
        public static float3 left() => new float3(-1f, 0f, 0f);
        public static float3 right() => new float3(1f, 0f, 0f);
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

        public static uint ceilpow2(uint x)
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
        public static float asfloat(uint x) => BitConverter.Int32BitsToSingle((int)x);
        static uint mix(uint h)
        {
            h ^= h >> 16;
            h *= 0x7FEB352Du;
            h ^= h >> 15;
            h *= 0x846CA68Bu;
            h ^= h >> 16;
            return h;
        }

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
