/*
 * Gives jobs a random generator for each worker thread. ThreadRandom allocates one padded Random
 * per possible job thread and seeds each from a consecutive value. The job system fills in its
 * thread index, so a job's copy hands each worker its own state by reference. ThreadRandomSystem
 * creates one instance at startup with a random seed and publishes it through a singleton entity
 * that other systems copy into their jobs. It then disables itself so it never updates, and frees
 * the buffer when it is destroyed.
 */
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Systems
{
    [NativeContainer]
    public struct ThreadRandom
    {
        private readonly Allocator allocator;
 
        [NativeDisableUnsafePtrRestriction]
        private unsafe Randoms* buffer;
 
        // Any thread can draw a random number, but as it is with any resource we need to synchronize access
        // between threads. ThreadIndex is not the same as JobsUtility.ThreadIndex. 
        // See https://docs.unity3d.com/Manual/JobSystemNativeContainer.html
        [NativeSetThreadIndex]
        private int threadIndex;
 

        public unsafe ThreadRandom(uint seed, Allocator allocator)
        {
            this.allocator = allocator;

            int safetyStackSize = 0;

            buffer = (Randoms*)UnsafeUtility.MallocTracked(
                UnsafeUtility.SizeOf<Randoms>() * JobsUtility.MaxJobThreadCount,
                UnsafeUtility.AlignOf<Randoms>(),
                allocator,
                safetyStackSize);

            // The clamp keeps seed + i below uint.MaxValue for every thread index, so the
            // consecutive seeds never wrap around to zero.
            seed = math.min(seed, uint.MaxValue - JobsUtility.MaxJobThreadCount - 1);
            for (var i = 0; i < JobsUtility.MaxJobThreadCount; i++)
            {
                buffer[i].Random = Random.CreateFromIndex(seed + (uint)i);
            }

            threadIndex = 0;
        }

        // Return a reference to the random instance specific for this thread
        public unsafe ref Random GetRandomRef() => ref UnsafeUtility.ArrayElementAsRef<Randoms>(buffer, threadIndex).Random;

        public readonly unsafe bool IsCreated => buffer != (void*)0;

        public unsafe void Dispose()
        {
            if (!IsCreated) return;
            
            UnsafeUtility.FreeTracked(buffer, allocator);
            buffer = null;
        }

        /// <summary>
        /// The explicit size of 64 pads each entry, so the generators of neighbouring threads never
        /// share one 64-byte block of memory.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 64)]
        private struct Randoms
        {
            [FieldOffset(0)]
            public Random Random;
        }
    }

    public class ThreadRandomSystem : SystemBase
    {
        private ThreadRandom _threadRandom;
        protected override void OnCreate()
        {
            _threadRandom = new ThreadRandom((uint)UnityEngine.Random.Range(0, int.MaxValue), Allocator.Persistent);
            // The component receives a copy of the struct that holds the same buffer pointer, so
            // state advanced through any copy is visible through all of them.
            EntityManager.AddComponentData(EntityManager.CreateEntity(), new ThreadRandomSingleton {Random = _threadRandom});
            // Disabled right away because all the work happens in OnCreate and OnDestroy.
            Enabled = false;
        }

        protected override void OnDestroy()
        {
            _threadRandom.Dispose();
        }

        protected override void OnUpdate() {}
    }
}
