// Stand-in for Unity.Mathematics.noise: classic (Perlin) gradient noise, about [-1, 1].
using System;

namespace Unity.Mathematics
{
    public static partial class noise
    {
        // Classic gradient noise: a pseudo-random unit gradient at each integer lattice point, the dot products
        // with the offsets to the point blended by the quintic fade curve.
        public static float cnoise(float2 p)
        {
            float2 i = math.floor(p);
            float2 f = p - i;
            int ix = (int)i.x, iy = (int)i.y;
            float n00 = Corner(ix, iy, f.x, f.y);
            float n10 = Corner(ix + 1, iy, f.x - 1f, f.y);
            float n01 = Corner(ix, iy + 1, f.x, f.y - 1f);
            float n11 = Corner(ix + 1, iy + 1, f.x - 1f, f.y - 1f);
            float u = Fade(f.x), v = Fade(f.y);
            float nx0 = n00 + u * (n10 - n00);
            float nx1 = n01 + u * (n11 - n01);
            return 1.41421356f * (nx0 + v * (nx1 - nx0));
        }

        static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        static float Corner(int x, int y, float dx, float dy)
        {
            uint h = (uint)x * 0x8DA6B343u ^ (uint)y * 0xD8163841u;
            h ^= h >> 15;
            h *= 0x2C1B3C6Du;
            h ^= h >> 12;
            float angle = (h & 0xFFFFu) * (2f * math.PI / 65536f);
            return MathF.Cos(angle) * dx + MathF.Sin(angle) * dy;
        }
    }
}
