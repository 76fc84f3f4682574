/*
 * Holds the uniform spaces, entity cache and layouts used for ray obstacle lookups. RaySpaces
 * stores two spaces that differ only in the third argument, 20 and 40, and slot 0 is a copy of
 * RayObstacleSpace. The height map is built over both spaces, while the multi-bound layout uses
 * only RayObstacleSpace. Dispose releases all four allocations.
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
    public struct RayObstacleCacheContainer : IDisposable
    {
        public UniformSpace RayObstacleSpace;
        public NativeIndexedList<Entity> Cache;
        public NativeUniformTypeCounterLayout HeightMap;
        public NativeUniformMultiBoundLayout MultiBoundLayout;

        public NativeArray<UniformSpace> RaySpaces;

        public RayObstacleCacheContainer(int capacity, int spaceSize)
        {
            var halfSpaceSize = spaceSize / 2;

            RayObstacleSpace = UniformSpace.Create(spaceSize, halfSpaceSize, 20);
            RaySpaces = new NativeArray<UniformSpace>(2, Allocator.Persistent)
            {
                [0] = RayObstacleSpace,
                [1] = UniformSpace.Create(spaceSize, halfSpaceSize, 40),
            };

            Cache = new NativeIndexedList<Entity>(capacity, Allocator.Persistent);

            HeightMap = new(3, RaySpaces, Allocator.Persistent);
            MultiBoundLayout = new(capacity, RayObstacleSpace, Allocator.Persistent);
        }

        public void Dispose()
        {
            Cache.Dispose();
            HeightMap.Dispose();
            MultiBoundLayout.Dispose();
            // RaySpaces is released after HeightMap, which was built from it.
            RaySpaces.Dispose();
        }
    }
}
