// Stand-in for Unity.Mathematics.Random: a 32-bit xorshift generator whose whole state is one non-zero uint.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct Random
    {
        public uint state;

        public Random(uint seed)
        {
            state = seed;
            InitState(seed);
        }

        // A generator seeded from a hash of index, so that neighbouring indices give unrelated sequences.
        public static Random CreateFromIndex(uint index)
        {
            uint h = index * 0x9E3779B9u + 0x7F4A7C15u;
            h ^= h >> 16;
            h *= 0x7FEB352Du;
            h ^= h >> 15;
            h *= 0x846CA68Bu;
            h ^= h >> 16;
            return new Random(h == 0u ? 0x6E624EB7u : h);
        }

        public void InitState(uint seed = 0x6E624EB7u)
        {
            if (seed == 0u)
                throw new ArgumentException("Seed must be non-zero", nameof(seed));
            state = seed;
            NextState();
        }

        // Marsaglia's xorshift32 (shifts 13, 17, 5): returns the next state of the sequence.
        uint NextState()
        {
            uint x = state;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            state = x;
            return x;
        }

        public bool NextBool() => (NextState() & 0x10000u) != 0u;

        // An int in [0, max).
        public int NextInt(int max) => NextInt(0, max);

        // An int in [min, max): min inclusive, max exclusive.
        public int NextInt(int min, int max) => min + (int)((NextState() * (ulong)(uint)(max - min)) >> 32);

        // A float in [0, 1): 23 random mantissa bits under the exponent of 1.0, minus one.
        public float NextFloat() => BitConverter.Int32BitsToSingle((int)(0x3F800000u | (NextState() >> 9))) - 1f;

        public float NextFloat(float max) => NextFloat() * max;

        public float NextFloat(float min, float max) => min + NextFloat() * (max - min);

        public float2 NextFloat2() => new float2(NextFloat(), NextFloat());

        public float2 NextFloat2(float2 min, float2 max) => min + NextFloat2() * (max - min);

        public float3 NextFloat3() => new float3(NextFloat(), NextFloat(), NextFloat());

        public float3 NextFloat3(float3 min, float3 max) => min + NextFloat3() * (max - min);

        // A rotation drawn uniformly over all rotations (Shoemake's method).
        public quaternion NextQuaternionRotation()
        {
            float u1 = NextFloat(), a = NextFloat() * 2f * math.PI, b = NextFloat() * 2f * math.PI;
            float s1 = MathF.Sqrt(1f - u1), s2 = MathF.Sqrt(u1);
            return new quaternion(s1 * MathF.Sin(a), s1 * MathF.Cos(a), s2 * MathF.Sin(b), s2 * MathF.Cos(b));
        }
    }
}
