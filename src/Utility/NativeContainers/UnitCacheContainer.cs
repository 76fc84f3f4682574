/*
 * Allocates and owns the persistent containers used by unit systems: an entity cache, uniform grid
 * layouts, a ray height map, collision buffers and mini-map counters. The constructor first builds
 * the unit space on the gameplay cell size and a mini-map space on the caller's cell size, then a
 * chain of ever coarser spaces that is handed to the ray height map. Every container is allocated
 * with Allocator.Persistent, so Dispose must be called to release them.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;

namespace Utility.NativeContainers
{
    /// <summary>
    /// <para>Container of all the containers needed to function vector maps for units.</para>
    /// </summary>
    [Serializable]
    public struct UnitCacheContainer : IDisposable
    {
        /// <summary>
        /// Grid on the gameplay cell size; the layouts and the collision update stack are sized
        /// from it.
        /// </summary>
        public readonly UniformSpace UnitSpace;
        /// <summary>
        /// Grid on the caller's ceilSize, used only to size the two mini-map counters.
        /// </summary>
        public readonly UniformSpace MiniMapSpace;
        
        public NativeIndexedList<Entity> Cache;
        
        public NativeUniformLayout UniformLayout;
        public NativeUniformMultiBoundLayout MultiBoundLayout;
        public NativeUniformTypeCounterLayout RayHeightMap;
        
        public NativeStack<int> CollisionUpdateIndexes;
        
        public NativeUniformCounter FriendlyMiniMapCounter;
        public NativeUniformCounter EnemyUnitMiniMapCounter;
        
        public NativeArray<CollisionHelperData> CollisionHelperData;
        public NativeCollisionBuffer CollisionBuffer;

        public UnitCacheContainer(int capacity, int spaceSize, int ceilSize)
        {
            int halfSpaceSize = spaceSize / 2;
            UnitSpace = UniformSpace.Create(spaceSize, halfSpaceSize, Constants.GAMEPLAY_UNIFORM_CELL_SIZE);
            MiniMapSpace = UniformSpace.Create(spaceSize, halfSpaceSize, ceilSize);
            
            // Holds UnitSpace followed by each coarser level, in order from finest to coarsest,
            // and is passed to RayHeightMap as an array.
            NativeList<UniformSpace> uniformSpaces = new NativeList<UniformSpace>(CollectionityConstants.LIST_DEFAULT_CAPACITY, Allocator.Temp);
            uniformSpaces.Add(UnitSpace);

            // Builds a coarser space for each level until cells per side fall to the allowed
            // maximum. Each level multiplies the previous level's cell size by 4 or 5.
            int baseDensity = Constants.GAMEPLAY_UNIFORM_CELL_SIZE;
            // Example, with illustrative constants of base size 4 and a maximum of 25: a spaceSize
            // of 1600 gives 400 cells, then 100 at density 16, then 25 at density 64, where the
            // loop stops with three spaces listed.
            int cellSize = spaceSize / baseDensity;
            
            while (cellSize > Constants.GAMEPLAY_UNIFORM_MAX_CELLS_PER_UNIT)
            {
                int densityCoefficient = 0;

                // Divisibility by 4 is tested before 5, so a count such as 100 always uses 4.
                if (cellSize % 4 == 0)
                {
                    densityCoefficient = 4;
                }
                else if (cellSize % 5 == 0)
                {
                    densityCoefficient = 5;
                }
                else
                {
                    // Reached when the current cell count divides by neither 4 nor 5, for example
                    // 49, because no coarser level could cover the space exactly.
                    throw new InvalidOperationException($"Extreme size of map size '{spaceSize}'.");
                }

                int density = densityCoefficient * baseDensity;
                baseDensity = density;
                
                var space = UniformSpace.Create(spaceSize, halfSpaceSize, density);
                uniformSpaces.Add(space);
                cellSize = spaceSize / density;
            }
            
            Cache = new NativeIndexedList<Entity>(capacity, Allocator.Persistent);
            UniformLayout = new NativeUniformLayout(capacity, UnitSpace, Allocator.Persistent);
            MultiBoundLayout = new NativeUniformMultiBoundLayout(capacity, UnitSpace, Allocator.Persistent);
            RayHeightMap = new NativeUniformTypeCounterLayout(Constants.GAMEPLAY_UNIFORM_LAYOUTS_COUNT, uniformSpaces.AsArray(), Allocator.Persistent);
            // Sized by the number of cells in UnitSpace, not by unit capacity.
            CollisionUpdateIndexes = new NativeStack<int>(UnitSpace.Length, Allocator.Persistent);
            
            FriendlyMiniMapCounter = new NativeUniformCounter(MiniMapSpace.Length, Allocator.Persistent);
            EnemyUnitMiniMapCounter = new NativeUniformCounter(MiniMapSpace.Length, Allocator.Persistent);
            
            // Cleared so every unit's helper entry starts zeroed.
            CollisionHelperData = new NativeArray<CollisionHelperData>(capacity, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            CollisionBuffer = new NativeCollisionBuffer(capacity, Allocator.Persistent);
        }

        public void Dispose()
        {
            Cache.Dispose();
            
            UniformLayout.Dispose();
            MultiBoundLayout.Dispose();
            RayHeightMap.Dispose();
            CollisionUpdateIndexes.Dispose();
            
            FriendlyMiniMapCounter.Dispose();
            EnemyUnitMiniMapCounter.Dispose();
            
            CollisionHelperData.Dispose();
            CollisionBuffer.Dispose();
        }
    }
}
