/*
 * Pairs a UniformSpace for navigation collisions with an entity cache and a multi-bound layout of
 * the same capacity, all allocated with the persistent allocator. The third argument of the space
 * is fixed at 20 here, unlike the building container, where it is passed in. Dispose releases the
 * cache and the layout.
 */
using System;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Entities;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;

namespace Utility.NativeContainers
{
    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct NavObstacleCacheContainer : IDisposable
    {
        public readonly UniformSpace NavCollisionSpace;
        public NativeIndexedList<Entity> Cache;
        public NativeUniformMultiBoundLayout MultiBoundLayout;

        public NavObstacleCacheContainer(int capacity, int spaceSize)
        {
            NavCollisionSpace = UniformSpace.Create(spaceSize, spaceSize / 2, 20);
            Cache = new NativeIndexedList<Entity>(capacity, Allocator.Persistent);
            MultiBoundLayout = new(capacity, NavCollisionSpace, Allocator.Persistent);
        }

        public void Dispose()
        {
            Cache.Dispose();
            MultiBoundLayout.Dispose();
        }
    }
}
