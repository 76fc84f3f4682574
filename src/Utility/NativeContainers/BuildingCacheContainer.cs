/*
 * Bundles a UniformSpace with an entity cache and a bound layout that share one capacity, so
 * building lookups use one space. The constructor allocates both containers with the persistent
 * allocator, and Dispose releases them; the space itself is only a value here.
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
    public struct BuildingCacheContainer : IDisposable
    {
        public readonly UniformSpace Space;
        public NativeIndexedList<Entity> Cache;
        public NativeUniformBoundLayout BoundLayout;
        
        public BuildingCacheContainer(int capacity, int spaceSize, int ceilSize)
        {
            Space = UniformSpace.Create(spaceSize, spaceSize / 2, ceilSize);
            Cache = new NativeIndexedList<Entity>(capacity, Allocator.Persistent);
            BoundLayout = new(capacity, Space, Allocator.Persistent);
        }

        public void Dispose()
        {
            Cache.Dispose();
            BoundLayout.Dispose();
        }
    }
}
