using System.Runtime.CompilerServices;
using Components;
using ScriptableObjectDefinitions.Structs;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.NativeContainers;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems
{
    public partial class GameWorldLoaderSystem : SystemBase
    {
        /// <summary>
        /// Unique-prefab placement: for every spawn circle, each of its prefabs is placed a random
        /// number of times (its countOnMapRange) on random free cells of that circle, as listed by
        /// LambdaJob_0. A placement is kept only when every child of the wrapper fits the map; the
        /// children of the kept placements are collected in processedObjectsOuter.
        /// </summary>
        [BurstCompile]
        private struct GameWorldLoaderSystem_LambdaJob_1_Job : IJob
        {
            private const int MaxPlacementAttempts = 100;

            public NativeParallelHashSet<int> optionalBlockedCells;
            public float cellSize;
            public int playableMapSize;
            public int playableMapHalfSize;
            public int mapSize;
            public int mapHalfSize;
            public int biomeBufferZone;
            public Random random;
            public float cellCenter;
            public float cellCenterOffset;
            public NativeParallelHashMap<int, Entity> factoryHandleMap;
            public GlobalMap globalMap;
            public EntityManager entityManager;
            public NativeParallelHashMap<int, UnsafeParallelHashMap<int, int>> Group_Circle_CellMap;
            public NativeParallelHashMap<int, UnsafeList<UniquePrefabData>> Group_Circle_Prefabs;
            public NativeList<float4> Group_Circle_RangeEndX1Y1X2Y2;
            public NativeParallelHashMap<int, bool> murkyfoots;
            public NativeArray<quaternion> rotations;
            public NativeParallelHashSet<int> optionalBlockedCellsToAdd;
            public NativeList<UniquePrefabSpawnData> processedObjects;
            public NativeList<UniquePrefabSpawnData> processedObjectsOuter;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody()
            {
                for (int circle = 0; circle < Group_Circle_RangeEndX1Y1X2Y2.Length; circle++)
                {
                    if (!Group_Circle_Prefabs.ContainsKey(circle))
                    {
                        continue;
                    }

                    // Keys and values are both the playable map cell index (row * size + col).
                    NativeArray<int> freeCells = Group_Circle_CellMap[circle].GetKeyArray(Allocator.Temp);
                    UnsafeList<UniquePrefabData> prefabs = Group_Circle_Prefabs[circle];

                    for (int p = 0; p < prefabs.Length && freeCells.Length > 0; p++)
                    {
                        UniquePrefabData prefabData = prefabs[p];
                        Entity wrapper = factoryHandleMap[prefabData.prefab];
                        UniquePrefab uniquePrefab = entityManager.GetComponentData<UniquePrefab>(wrapper);
                        int count = random.NextInt(prefabData.countOnMapRange.x, prefabData.countOnMapRange.y + 1);

                        for (int n = 0; n < count; n++)
                        {
                            for (int attempt = 0; attempt < MaxPlacementAttempts; attempt++)
                            {
                                int cell = freeCells[random.NextInt(freeCells.Length)];
                                int row = cell / playableMapSize;
                                int col = cell % playableMapSize;
                                float3 position = new float3(cellCenterOffset + col * cellSize - cellCenter, 0f,
                                    cellCenterOffset + row * cellSize - cellCenter);

                                var orientation = uniquePrefab.randomizeWrapperRotation
                                    ? (EnumsStorage.OrientationType)random.NextInt(4)
                                    : EnumsStorage.OrientationType.Top;

                                globalMap.StickToCellGrid(ref position, uniquePrefab.cellsSize.x, uniquePrefab.cellsSize.y, orientation);

                                LocalToWorld localToWorld = new LocalToWorld
                                {
                                    Value = float4x4.TRS(position, rotations[(int)orientation], new float3(1.0f))
                                };

                                processedObjects.Clear();
                                // Cells taken by kept placements gather in optionalBlockedCellsToAdd,
                                // so later placements do not overlap them.
                                if (ProcessUniquePrefabChilds(ref random, wrapper, localToWorld, orientation, cellSize, rotations, processedObjects,
                                        true, entityManager, uniquePrefab, factoryHandleMap, optionalBlockedCellsToAdd, murkyfoots, optionalBlockedCells,
                                        default, globalMap, playableMapSize, playableMapHalfSize, mapSize, mapHalfSize, biomeBufferZone))
                                {
                                    processedObjectsOuter.AddRange(processedObjects.AsArray());
                                    break;
                                }
                            }
                        }
                    }

                    processedObjects.Clear();
                    freeCells.Dispose();
                }
            }

            public void Execute()
            {
                OriginalLambdaBody();
            }
        }

        /// <summary>
        /// Lists, for each animal spawn entry, the centres of the walkable playable cells whose
        /// distance from the map centre lies between its min and max spawn radius.
        /// </summary>
        private static void AnimalInstantiateJob(ref GlobalMap globalMap, ref NativeArray<AnimalSpawn> animals, ref int cellSize,
            ref float cellSized2, ref int playableCells, ref float playableMapSize, ref NativeParallelHashMap<int, UnsafeList<float2>> pathMap)
        {
            for (int i = 0; i < animals.Length; i++)
            {
                var positions = new UnsafeList<float2>(16, Allocator.TempJob);
                float minRadiusSq = animals[i].minSpawnRadius * animals[i].minSpawnRadius;
                float maxRadiusSq = animals[i].maxSpawnRadius * animals[i].maxSpawnRadius;

                for (int row = 0; row < playableCells; row++)
                {
                    for (int col = 0; col < playableCells; col++)
                    {
                        var position = new float2(cellSized2 + col * cellSize - playableMapSize, cellSized2 + row * cellSize - playableMapSize);
                        float distanceSq = math.lengthsq(position);

                        if (distanceSq < minRadiusSq || distanceSq > maxRadiusSq)
                        {
                            continue;
                        }

                        if (!globalMap.GetFullMapCellValueByPos(position).IsAllBitSet(EnumsStorage.GlobalMapCellFlags.Walkable))
                        {
                            continue;
                        }

                        positions.Add(position);
                    }
                }

                pathMap.Add(i, positions);
            }
        }

        /// <summary>
        /// Instantiates each entry's count of animals on random cells of its list, turned to a
        /// random heading.
        /// </summary>
        private static void AnimalSpawningJob(ref EntityCommandBuffer ecb, ref NativeArray<AnimalSpawn> animals, ref Random rnd,
            ref float playableMapSize, ref NativeParallelHashMap<int, UnsafeList<float2>> pathMap, ref NativeParallelHashMap<int, Entity> prefabsMap)
        {
            for (int i = 0; i < animals.Length; i++)
            {
                var positions = pathMap[i];

                if (positions.Length == 0 || !prefabsMap.ContainsKey(animals[i].prefabId))
                {
                    continue;
                }

                for (int n = 0; n < animals[i].count; n++)
                {
                    var animal = ecb.Instantiate(prefabsMap[animals[i].prefabId]);
                    ecb.SetComponent(animal, new Translation { Value = positions[rnd.NextInt(positions.Length)].ToF3() });
                    ecb.SetComponent(animal, new Rotation { Value = quaternion.RotateY(rnd.NextFloat(2f * math.PI)) });
                }
            }
        }

        private static void FreeAnimalsDataJob(ref NativeArray<AnimalSpawn> animals, ref NativeParallelHashMap<int, UnsafeList<float2>> pathMap)
        {
            for (int i = 0; i < animals.Length; i++)
            {
                if (pathMap.ContainsKey(i))
                {
                    pathMap[i].Dispose();
                }
            }

            pathMap.Dispose();
            animals.Dispose();
        }
    }
}
