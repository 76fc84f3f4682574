/*
 * Builds, for each ring-shaped range, the set of walkable grid cells that fall inside it, and sets
 * up the entity queries and shader property IDs the loader system uses. The job walks the square
 * playable grid row by row and turns each cell into a position centered on the origin. It drops
 * cells marked blocked in the free-range cell list, and cells inside a free range that forbids
 * unique objects. Each remaining cell is tested against every ring in rangesData; when it is
 * inside a ring and walkable, its flat index is added to that ring's set in freeCellsForCircleMap.
 * OnCreateForCompiler builds the queries and then stores the job's managed and Burst entry points,
 * and InitializeBurstInvokers touches BurstInvoker so its static constructor registers the Burst
 * compilation.
 */
using System;
using System.Runtime.CompilerServices;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Unity.Entities;
using Components.RawComponents;
using Components.SingletonComponents;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine.Rendering.Universal;
using Utility;
using Random = UnityEngine.Random;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems
{
    public partial class GameWorldLoaderSystem : SystemBase
    {
        /// <summary>
        /// All work happens in one Execute call on one thread, and the only output is written into
        /// freeCellsForCircleMap. That map must already hold an entry keyed by each index of
        /// rangesData before the job runs.
        /// </summary>
        [NoAlias]
        [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard,
            CompileSynchronously = false)]
        private struct GameWorldLoaderSystem_LambdaJob_0_Job : IJob
        {
            /// <summary>
            /// World size of one grid cell; it scales column and row indices, free-range offsets
            /// and free-range radii.
            /// </summary>
            public float cellSize;
            /// <summary>
            /// Cells along each side of the square grid, so the loops visit playableMapSize squared
            /// cells and flat indices run from 0 to playableMapSize * playableMapSize - 1.
            /// </summary>
            public int playableMapSize;
            /// <summary>
            /// Subtracted from every cell position to center the grid on the origin: with cellSize
            /// 2, cellSizeHalf 1 and this value at 4, column 0 maps to -3 and column 3 maps to 3.
            /// </summary>
            public float halfPlayableSize;
            /// <summary>
            /// Added to every position so it lands on a cell center rather than a cell corner.
            /// </summary>
            public float cellSizeHalf;
            /// <summary>
            /// Used to turn a position into a full-map cell coordinate and to read that cell's
            /// flags.
            /// </summary>
            public Utility.NativeContainers.GlobalMap map;
            /// <summary>
            /// Output keyed by the index of a rangesData entry; each value is the set of flat cell
            /// indices found inside that ring, with each index stored as both key and value.
            /// </summary>
            public NativeParallelHashMap<int, Unity.Collections.LowLevel.Unsafe.UnsafeParallelHashMap<int, int>> freeCellsForCircleMap;
            /// <summary>
            /// Each entry packs the inner radius in x, the outer radius in y and the center in zw,
            /// all in world units.
            /// </summary>
            public NativeList<Unity.Mathematics.float4> rangesData;
            /// <summary>
            /// Only entries with prohibitPlacingUniqueObjects set are used; their offset and radius
            /// are counted in cells and scaled by cellSize in the loop.
            /// </summary>
            public NativeArray<ScriptableObjectDefinitions.Structs.GenerationFreeRanges> freeRanges;
            /// <summary>
            /// Per-cell overrides keyed by mapPosition; a cell whose blocked flag is true is left
            /// out of every ring.
            /// </summary>
            public NativeArray<ScriptableObjectDefinitions.Structs.FreeRangeCell> freeRangeCells;
            /// <summary>
            /// Filters each cell in a fixed order: blocked override first, then prohibiting free
            /// ranges, then ring distance and walkability. A cell rejected by an earlier stage is
            /// never tested against any ring.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody()
            {
                // Lookup sized to the number of overrides, so each grid cell finds its override
                // with one hash probe instead of scanning freeRangeCells.
                NativeParallelHashMap<int2, bool>
                    freeRangesMap = new NativeParallelHashMap<int2, bool>(freeRangeCells.Length, Allocator.Temp);

                for (int index = 0; index < freeRangeCells.Length; index++)
                {
                    freeRangesMap.Add(freeRangeCells[index].mapPosition, freeRangeCells[index].blocked);
                }

                // Row-major traversal, where row drives the y coordinate and col drives x.
                for (int row = 0; row < playableMapSize; row++)
                {
                    for (int col = 0; col < playableMapSize; col++)
                    {
                        // With cellSize 2, cellSizeHalf 1 and halfPlayableSize 4, row 1 and col 2
                        // give (1 + 4 - 4, 1 + 2 - 4) = (1, -1).
                        float2 entityMapPosition = new float2(
                            cellSizeHalf + col * cellSize - halfPlayableSize,
                            cellSizeHalf + row * cellSize - halfPlayableSize
                        );

                        // Full-map cell coordinates are the key type of freeRangesMap, so the
                        // override lookup below can use this value directly.
                        int2 entityMapFullMapCellByPos = map.GetFullMapCellByPos(entityMapPosition.ToF3());

                        // Only a present entry whose value is true skips the cell; a missing entry
                        // or a false value lets it go on to the range tests.
                        if (freeRangesMap.ContainsKey(entityMapFullMapCellByPos) &&
                            freeRangesMap[entityMapFullMapCellByPos]) continue;

                        // Set when the cell falls inside a prohibiting free range, so the outer
                        // loop can skip it after the inner loop breaks.
                        bool processObstacle = false;

                        for (int i = 0; i < freeRanges.Length; i++)
                        {
                            ScriptableObjectDefinitions.Structs.GenerationFreeRanges range = freeRanges[i];

                            if (!range.prohibitPlacingUniqueObjects) continue;

                            // The offset is in cells: with cellSizeHalf 1, cellSize 2 and offset
                            // (3, 1), the center is (7, 3).
                            float2 cenerPos = cellSizeHalf + range.freeRangeOffset * cellSize;

                            // Radius x is in cells and is squared in world units so it compares
                            // directly with distancesq without a square root: a radius of 2 with
                            // cellSize 2 gives 16.
                            float distanceSqr =
                                math.pow(range.freeRangeCommon.freeRangeRadius.x * cellSize, 2);

                            // A cell exactly on the boundary counts as inside, and one matching
                            // range is enough, so the search stops there.
                            if (math.distancesq(cenerPos, entityMapPosition) <= distanceSqr)
                            {
                                processObstacle = true;
                                break;
                            }
                        }

                        // Cells under a prohibiting range are added to no ring at all.
                        if (processObstacle) continue;

                        // The loop index i is also the key of this ring's set in
                        // freeCellsForCircleMap.
                        for (int i = 0; i < rangesData.Length; i++)
                        {
                            float4 data = rangesData[i];
                            float2 radiuses = data.xy;
                            float2 cenerPos = data.zw;

                            float minRadSqr = radiuses.x * radiuses.x;
                            float maxRadSqr = radiuses.y * radiuses.y;
                            float distSqr = math.distancesq(cenerPos, entityMapPosition);

                            // Keeps only squared distances in the half-open band from inner to
                            // outer: with radii 3 and 5, a squared distance of 9 is kept and 25 is
                            // not. Writing the upper test as a negated less-than also rejects a
                            // NaN distance.
                            if (distSqr < minRadSqr || !(distSqr < maxRadSqr)) continue;

                            // Runs after the distance test, so flags are read only for cells
                            // already inside this ring's band; a cell lacking the Walkable flag is
                            // dropped from this ring only.
                            if (!map.GetFullMapCellValueByPos(entityMapPosition)
                                    .IsAllBitSet(EnumsStorage.GlobalMapCellFlags.Walkable)) continue;

                            // Flat row-major index, row * playableMapSize + col: with
                            // playableMapSize 4, row 2 and col 3 give 11.
                            int instanceIndex = math.mad(row, playableMapSize, col);

                            // Reading through the indexer needs key i to be present. The value is
                            // a struct, so after Add it is stored back under the same key.
                            Unity.Collections.LowLevel.Unsafe.UnsafeParallelHashMap<int, int>
                                uniqueFreeSpotsPerRange = freeCellsForCircleMap[i];

                            // Each cell is visited once per ring, so this job never adds the same
                            // index twice to one ring's set.
                            uniqueFreeSpotsPerRange.Add(instanceIndex, instanceIndex);
                            freeCellsForCircleMap[i] = uniqueFreeSpotsPerRange;
                        }
                    }
                }
            }
            
            /// <summary>
            /// Entry point used both when the job system runs the job and when
            /// RunWithoutJobSystem_BurstManaged runs it through a pointer.
            /// </summary>
            public void Execute()
            {
                OriginalLambdaBody();
            }

            /// <summary>
            /// Assigned in OnCreateForCompiler to RunWithoutJobSystem.
            /// </summary>
            internal static InternalCompilerInterface.JobRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;

            /// <summary>
            /// Assigned in OnCreateForCompiler to the Burst-compiled form of
            /// FunctionPtrFieldNoBurst.
            /// </summary>
            internal static InternalCompilerInterface.JobRunWithoutJobSystemDelegate FunctionPtrFieldBurst;

            /// <summary>
            /// Takes a pointer to a job struct and hands it to BurstInvoker, which runs Execute on
            /// the calling thread.
            /// </summary>
            [AOT.MonoPInvokeCallback(typeof(InternalCompilerInterface.JobRunWithoutJobSystemDelegate))]
            [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard,
                CompileSynchronously = false)]
            public static void RunWithoutJobSystem(nint jobPtr)
            {
                BurstInvoker.Invoke(jobPtr);
            }

            /// <summary>
            /// Reinterprets the pointer as a reference to this struct, so Execute reads the fields
            /// stored at that address; the pointer must point at a live instance of this job.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [AOT.MonoPInvokeCallback(typeof(InternalCompilerInterface.JobRunWithoutJobSystemDelegate))]
            public static void RunWithoutJobSystem_BurstManaged(nint jobPtr)
            {
                InternalCompilerInterface.UnsafeAsRef<GameWorldLoaderSystem_LambdaJob_0_Job>(jobPtr).Execute();
            }

            /// <summary>
            /// Holds the Burst compilation handle and a lazily fetched function pointer. Its static
            /// constructor registers the compilation the first time any member of the class is
            /// used.
            /// </summary>
            internal static class BurstInvoker
            {
                /// <summary>
                /// BurstDiscard removes this body from Burst-compiled code, so there
                /// GetFunctionPointer returns 0. In managed code the pointer is fetched once and
                /// cached in Pointer.
                /// </summary>
                [BurstDiscard]
                private static unsafe void GetFunctionPointerDiscard(ref nint list)
                {
                    if (Pointer == 0)
                    {
                        Pointer = (nint)BurstCompiler.GetILPPMethodFunctionPointer(DeferredCompilation);
                    }

                    list = Pointer;
                }

                private static nint GetFunctionPointer()
                {
                    // Starts at 0 so the caller gets 0 whenever the discarded body does not run.
                    nint list = 0;
                    GetFunctionPointerDiscard(ref list);
                    return list;
                }

                /// <summary>
                /// Passes the handles of both entry points plus the delegate type that gives their
                /// signature. The lookup by name needs each method to take exactly one nint
                /// parameter.
                /// </summary>
                public static void Constructor()
                {
                    DeferredCompilation =
                        BurstCompiler.CompileILPPMethod(
                            typeof(
                                GameWorldLoaderSystem_LambdaJob_0_Job).GetMethod("RunWithoutJobSystem",
                                new Type[] { typeof(nint) }).MethodHandle,
                            typeof(GameWorldLoaderSystem_LambdaJob_0_Job)
                                .GetMethod("RunWithoutJobSystem_BurstManaged", new Type[] { typeof(nint) }).MethodHandle,
                            typeof(RunWithoutJobSystemCallback).TypeHandle);
                }

                /// <summary>
                /// Has no body, but calling it still makes the static constructor run first, and
                /// InitializeBurstInvokers relies on that.
                /// </summary>
                public static void Initialize()
                {
                }

                /// <summary>Runs the job on the calling thread through its managed entry.</summary>
                public static void Invoke(nint jobPtr)
                {
                    RunWithoutJobSystem_BurstManaged(jobPtr);
                }

                /// <summary>
                /// Runs Constructor once, before the first use of any BurstInvoker member.
                /// </summary>
                static BurstInvoker()
                {
                    Constructor();
                }

                /// <summary>
                /// Cached function pointer, where 0 means it has not been fetched yet.
                /// </summary>
                private static nint Pointer;

                /// <summary>
                /// Handle returned by CompileILPPMethod and later used to fetch Pointer.
                /// </summary>
                private static nint DeferredCompilation;
            }

            /// <summary>
            /// Signature shared by both entry points and passed to the compiler as the delegate
            /// type.
            /// </summary>
            public delegate void RunWithoutJobSystemCallback(nint jobPtr);
        }

        /// <summary>
        /// Shader property names are turned into integer IDs once when the type loads, so later
        /// shader calls can pass ints instead of strings.
        /// </summary>
        private static readonly int CellSize = Shader.PropertyToID("_CellSize");
        private static readonly int MapFullCellSize = Shader.PropertyToID("_MapFullCellSize");
        private static readonly int MapFullSizeHalf = Shader.PropertyToID("_MapFullSizeHalf");
        private static readonly int GrassFreeCells = Shader.PropertyToID("_GrassFreeCells");
        private static readonly int BuildOffsetW = Shader.PropertyToID("_BuildOffsetW");
        private static readonly int BuildOffsetL = Shader.PropertyToID("_BuildOffsetL");
        private static readonly int TerrainSize = Shader.PropertyToID("_TerrainSize");
        private static readonly int TerrainHalf = Shader.PropertyToID("_TerrainHalf");

        private static readonly int ProcessObstaclesPerStep = 100;
        /// <summary>
        /// One cached query per component type, each filled in by OnCreateForCompiler.
        /// </summary>
        private EntityQuery __query_0;

        private EntityQuery __query_1;

        private EntityQuery __query_2;

        private EntityQuery __query_3;

        private EntityQuery __query_4;

        private EntityQuery __query_5;

        private EntityQuery __query_6;

        private EntityQuery __query_7;

        private EntityQuery __query_8;

        private EntityQuery __query_9;

        private EntityQuery __query_10;

        private EntityQuery __query_11;

        private EntityQuery __query_12;

        private EntityQuery __query_13;

        private EntityQuery __query_14;

        private EntityQuery __query_15;

        private EntityQuery __query_16;

        private EntityQuery __query_17;

        private EntityQuery __query_18;

        private EntityQuery __query_19;

        private EntityQuery __query_20;

        private EntityQuery __query_21;

        private EntityQuery __query_22;


        /// <summary>
        /// Calls the base first, then creates every query in field order, and finally sets the
        /// job's two function pointers.
        /// </summary>
        protected override void OnCreateForCompiler()
        {

            base.OnCreateForCompiler();

            // Uses the array overload with a single description, which selects the same entities
            // as the single-description form used for the other queries.
            __query_0 = GetEntityQuery(new Unity.Entities.EntityQueryDesc[]
            {
                new Unity.Entities.EntityQueryDesc()
                {
                    All = new Unity.Entities.ComponentType[]
                    {
                        ComponentType.ReadOnly<CurrentSettingsSingleton>(),
                    },
                    Any = new Unity.Entities.ComponentType[]
                    {
                    },
                    None = new Unity.Entities.ComponentType[]
                    {
                    },
                    Options = EntityQueryOptions.Default,
                },
            });
            // Selects the session time component with write access, while __query_14 selects the
            // same component read-only, so the two are separate queries.
            __query_1 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadWrite<CurrentSessionTimeSingleton>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_2 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadWrite<PopulationTickSingleton>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_3 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadWrite<FoodConsumingTickSingleton>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_4 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadWrite<CurrentFood>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_5 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadWrite<CurrentMoney>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_6 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadWrite<CurrentWood>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_7 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadWrite<CurrentStone>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_8 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadWrite<CurrentIron>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_9 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadWrite<CurrentSouls>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_10 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadWrite<CustomResourceSingleton>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_11 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadWrite<CurrentBones>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_12 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadWrite<CurrentSpirit>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_13 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadOnly<WorkersDistributionPriority>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_14 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentSessionTimeSingleton>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_15 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadOnly<ConstructionQueueBuffer>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_16 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadOnly<TwitchPollSingleton>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_17 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadWrite<Tutorial>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_18 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadWrite<KilledEnemiesCounterSingleton>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_19 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadWrite<GlobalRepairSingleton>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            // LoadData, RestartData and BeginGameWorldLoadingSingleton are each selected read-only
            // in their own query.
            __query_20 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadOnly<LoadData>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_21 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadOnly<RestartData>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            __query_22 = GetEntityQuery(new Unity.Entities.EntityQueryDesc()
            {
                All = new Unity.Entities.ComponentType[]
                {
                    ComponentType.ReadOnly<BeginGameWorldLoadingSingleton>(),
                },
                Any = new Unity.Entities.ComponentType[]
                {
                },
                None = new Unity.Entities.ComponentType[]
                {
                },
                Options = EntityQueryOptions.Default,
            });
            // The no-Burst pointer is assigned first because the Burst pointer is built from it.
            GameWorldLoaderSystem_LambdaJob_0_Job.FunctionPtrFieldNoBurst =
                GameWorldLoaderSystem_LambdaJob_0_Job.RunWithoutJobSystem;
            GameWorldLoaderSystem_LambdaJob_0_Job.FunctionPtrFieldBurst =
                InternalCompilerInterface.BurstCompile(GameWorldLoaderSystem_LambdaJob_0_Job.FunctionPtrFieldNoBurst);
        }

        /// <summary>
        /// Calling Initialize makes BurstInvoker's static constructor run, which registers the
        /// job's entry points with the Burst compiler before their first use.
        /// </summary>
        public static void InitializeBurstInvokers()
        {
            GameWorldLoaderSystem_LambdaJob_0_Job.BurstInvoker.Initialize();
        }
    }
}
