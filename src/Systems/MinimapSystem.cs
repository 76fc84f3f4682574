/*
 * Draws the minimap into a shared pixel array, one pixel per playable cell, and turns minimap
 * clicks into instant camera moves. Every update first handles any pending click, then sums the
 * counts of fog affectors and MinimapUpdateTask entities. A redraw runs when that sum differs from
 * the previous update's, or when the one-second timer has run out and some CellPosition was
 * written. A redraw destroys the pending task entities, schedules the parallel colouring job, and
 * then schedules a job that records a Minimap game-state update after it. Read dependencies on the
 * unit and building caches are taken before scheduling and registered afterwards, so writers of
 * those caches wait for the colouring job.
 */
using System;
using System.Runtime.CompilerServices;
using Attributes;
using Components;
using Components.Commands;
using Components.RawComponents;
using Components.SingletonComponents;
using Components.SharedContainerSingletons;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Utility.NativeContainers.UniformContainers;
using Debug = UnityEngine.Debug;
using UI;

namespace Systems
{
    public class MinimapSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Seconds left before a CellPosition change may trigger another redraw. It is reset to 1
        /// on each redraw and reduced by unscaled frame time every update, so it can go below zero
        /// while nothing changes.
        /// </summary>
        private float _refreshTimer;

        /// <summary>
        /// Carries a change filter, so it is non-empty only when a chunk holding CellPosition was
        /// written since this system last ran.
        /// </summary>
        private EntityQuery _changedCellPositionQuery;

        /// <summary>
        /// Matches living buildings, units and fog affectors, excluding entities that are dead,
        /// awaiting destruction or still under construction. Its count is part of the redraw
        /// trigger.
        /// </summary>
        private EntityQuery _allAffectorQuery;

        private EntityQuery _minimapTaskQuery;

        /// <summary>
        /// Sum of both query counts from the previous update. Any difference forces a redraw even
        /// while the timer is still running.
        /// </summary>
        private int _previousCount;

        [BurstCompile]
        struct GenerateMinimapJob : IJobParallelFor
        {
            [ReadOnly]
            public NativeArray<GlobalMapCellFlags> cellMap;

            [ReadOnly]
            public NativeArray<int> playableCellIndexes;

            [ReadOnly]
            public NativeArray<int> fogMapStatic;

            [ReadOnly]
            public NativeArray<int> fogMapDynamic;
            
            [ReadOnly]
            public int playableMapCellSize;

            [ReadOnly]
            public int cellSize;

            [ReadOnly]
            public int playableMapRealSize;
            [ReadOnly]
            public Color staticFogColor;

            [ReadOnly]
            public Color dynamicFogColor;

            [ReadOnly]
            public Color playerColor;

            [ReadOnly]
            public Color enemyColor;

            [ReadOnly]
            public Color enemyAndPlayerColor;

            [ReadOnly]
            public Color waterColor;

            [ReadOnly]
            public Color hardForestColor;

            [ReadOnly]
            public Color lightForestColor;

            [ReadOnly]
            public Color singleTreeColor;

            [ReadOnly]
            public Color bigCliffsColor;

            [ReadOnly]
            public Color smallCliffsColor;

            [ReadOnly]
            public Color singleCliffsColor;
            
            [ReadOnly]
            public Color grassColor;

            [ReadOnly]
            public Color fishColor;

            [ReadOnly]
            public Color ironColor;

            [ReadOnly]
            public Color stoneColor;

            [ReadOnly]
            public Color neutralColor;

            [ReadOnly]
            public NativeUniformBoundLayout BuildingBoundLayout;
            
            [ReadOnly]
            public NativeIndexedList<Entity> BuildingsCache;

            [ReadOnly]
            public ComponentDataFromEntity<Enemy> Enemies;

            [ReadOnly]
            public NativeUniformCounter EnemyCounter;
            [ReadOnly]
            public NativeUniformCounter UnitCounter;

            public NativeArray<Color32> pixelArrayResult;

            /// <summary>
            /// Example with playableMapCellSize 100: index 250 gives x 50 and y 2.
            /// </summary>
            public void Execute(int index)
            {
                var x = index % playableMapCellSize;
                var y = index / playableMapCellSize;
                var cellIndex = playableCellIndexes[index];

                Color resultColor = Color.white;

                bool isDynamicMapped = false;

                // Picks the fog texel two texels into the cell on both axes. With cellSize 4 and
                // playableMapRealSize 400, cell (50, 2) reads (2*4+2)*400 + (50*4+2) = 4202.
                var fogCellIndex = (y * cellSize + 2) * playableMapRealSize + (x * cellSize + 2);

                // Zero in the static map leaves the cell in static fog. It gets the flat fog
                // colour and skips terrain, markers and the dynamic tint.
                if (fogMapStatic[fogCellIndex] == 0)
                {
                    pixelArrayResult[index] = staticFogColor;
                    return;
                }

                // Zero in the dynamic map means the cell was seen before but is not visible now.
                // Terrain and buildings are still drawn, unit markers are skipped, and the final
                // colour is tinted.
                if (fogMapDynamic[fogCellIndex] == 0)
                {
                    isDynamicMapped = true;
                }
                
                // The full cell map is indexed through playableCellIndexes, not by the pixel
                // index.
                var cell = cellMap[cellIndex];

                // The first matching flag decides the colour: resources, then cliffs, then water.
                // Infinite iron and stone reuse the finite colours.
                if (cell.IsAllBitSet(GlobalMapCellFlags.FishResource))
                {
                    resultColor = fishColor;
                }
                else if (cell.IsAllBitSet(GlobalMapCellFlags.IronResource))
                {
                    resultColor = ironColor;
                }
                else if (cell.IsAllBitSet(GlobalMapCellFlags.StoneResource))
                {
                    resultColor = stoneColor;
                }
                else if (cell.IsAllBitSet(GlobalMapCellFlags.InfiniteIronResource))
                {
                    resultColor = ironColor;
                }
                else if (cell.IsAllBitSet(GlobalMapCellFlags.InfiniteStoneResource))
                {
                    resultColor = stoneColor;
                }
                else if (cell.IsAllBitSet(GlobalMapCellFlags.SmallCliff))
                {
                    resultColor = smallCliffsColor;
                }
                else if (cell.IsAllBitSet(GlobalMapCellFlags.BigCliff))
                {
                    resultColor = bigCliffsColor;
                }
                else if (cell.IsAllBitSet(GlobalMapCellFlags.SingleStone))
                {
                    resultColor = singleCliffsColor;
                }
                else if (cell.IsAllBitSet(GlobalMapCellFlags.Water))
                {
                    resultColor = waterColor;
                }
                else
                {
                    // Only cells that reach this branch can show building or unit markers.
                    // Resource, cliff and water cells keep their terrain colour.
                    if (cell.IsAllBitSet(GlobalMapCellFlags.Walkable))
                    {
                        if (cell.IsAllBitSet(GlobalMapCellFlags.HardForest))
                        {
                            resultColor = hardForestColor;
                        }
                        else if (cell.IsAllBitSet(GlobalMapCellFlags.LightForest))
                        {
                            resultColor = lightForestColor;
                        }
                        else
                        {
                            if (cell.IsAllBitSet(GlobalMapCellFlags.SingleTree))
                                resultColor = singleTreeColor;
                            else
                                resultColor = grassColor;
                        }
                    }
                    else
                    {
                        resultColor = neutralColor;
                    }

                    // A building covering the cell replaces the terrain colour. The Enemy
                    // component on the cached entity chooses enemy or player colour.
                    if (BuildingBoundLayout.Has(index))
                    {
                        var e = BuildingsCache[BuildingBoundLayout[index]];


                        if (Enemies.HasComponent(e))
                        {
                            resultColor = enemyColor;
                        }
                        else
                        {
                            resultColor = playerColor;
                        }
                    }

                    // Unit markers replace even a building colour, but only on cells that are
                    // visible now. Under dynamic fog the last building colour stays.
                    if (!isDynamicMapped)
                    {
                        bool hasEnemy = EnemyCounter.Get(index) > 0;
                        bool hasUnit = UnitCounter.Get(index) > 0;

                        // A cell holding both sides gets the mixed colour rather than either
                        // side's colour.
                        if (hasEnemy && hasUnit)
                        {
                            resultColor = enemyAndPlayerColor;
                        }
                        else if (hasUnit)
                        {
                            resultColor = playerColor;
                        }
                        else if (hasEnemy)
                        {
                            resultColor = enemyColor;
                        }
                    }
                }
                // Multiplying component by component darkens terrain and buildings seen earlier.
                // Static fog already returned above, so it is never tinted.
                if (isDynamicMapped)
                    resultColor *= dynamicFogColor;

                // The conversion to Color32 clamps each channel into 0..255.
                pixelArrayResult[index] = (Color32)resultColor;
            }

        }

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            
            _allAffectorQuery = GetEntityQuery(new EntityQueryDesc()
            {
                Any = new ComponentType[]
                {
                    typeof(BuildingBase),
                    typeof(UnitBase),
                    typeof(AffectFogBase)
                },
                None = new ComponentType[]
                {
                    typeof(DelayedDestroy),
                    typeof(CurrentBuildingForConstruction),
                    typeof(Dead)
                }
            });

            _minimapTaskQuery = GetEntityQuery(new EntityQueryDesc()
            {
                Any = new ComponentType[]
                {
                    typeof(MinimapUpdateTask),
                }
            });

            // Without this change filter the query would never be empty while any positioned
            // entity exists, so the timer branch would run every second.
            _changedCellPositionQuery = GetEntityQuery(typeof(CellPosition));
            _changedCellPositionQuery.SetChangedVersionFilter(typeof(CellPosition));
            
            // The system does not update until all six singletons exist, so the GetSingleton calls
            // below can rely on them.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<UIInitedSingleton>();
            RequireSingletonForUpdate<UnitCacheSingleton>();
            RequireSingletonForUpdate<GlobalMapFriendlySingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<MainCameraRoot>();
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Clicks are handled every update, whether or not a redraw follows.
            HandleClickCommands();

            // The sum catches affectors or tasks being added and removed, which a CellPosition
            // change filter alone would miss.
            var count = _allAffectorQuery.CalculateEntityCountWithoutFiltering() +
                        _minimapTaskQuery.CalculateEntityCountWithoutFiltering();

            // && binds tighter than ||. So with the timer at 0.4 and the count going from 10 to
            // 11, a redraw still happens.
            if (_refreshTimer <= 0 && !_changedCellPositionQuery.IsEmpty || count != _previousCount)
            {
                _refreshTimer = 1f;
                var destroyBuffer = DestroyCommandBuffer;
                // Queues destruction of every current MinimapUpdateTask entity, so tasks that
                // asked for this redraw do not trigger another one.
                MinimapSystem_LambdaJob_0_Execute(destroyBuffer);
                
                UpdateMinimap();
            }

            // The decrement runs after a reset. The next redraw caused by a cell change therefore
            // comes about one real second later, whatever the time scale.
            _refreshTimer -= UnityEngine.Time.unscaledDeltaTime;
            _previousCount = count;
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // Clears the change filter added in OnCreateSimulation.
            _changedCellPositionQuery.ResetFilter();
        }

        private void UpdateMinimap()
        {
            var unitCacheContainer = this.GetSingleton<UnitCacheSingleton>();
            var mapContainer = this.GetSingleton<GlobalMapFriendlySingleton>().Container;

            // Makes the job wait for pending writers of the unit cache before it reads the minimap
            // counters.
            Dependency = unitCacheContainer.GetReadDependency(Dependency);

            // Colours come from UI settings and are read fresh on each redraw, so a settings
            // change shows up at the next redraw.
            var generateMinimapUpdateJob = new GenerateMinimapJob
            {
                pixelArrayResult = GameState.MinimapPixelArray,

                playableMapCellSize = mapContainer.PlayableMapCellSize,
                playableCellIndexes = mapContainer.PlayableCellsIndexes,
                
                cellMap = mapContainer.FullCellMap,
                
                fogMapStatic = FogOfWarCalculationSystem.FogMapStatic,
                fogMapDynamic = FogOfWarCalculationSystem.FogMapDynamic,

                playableMapRealSize = mapContainer.PlayableMapRealSize,
                cellSize = GameState.CommonState.cellSize,
                
                BuildingBoundLayout = this.GetSingleton<BuildingCacheSingleton>().Container.BoundLayout,
                BuildingsCache = this.GetSingleton<BuildingCacheSingleton>().Container.Cache,
                
                Enemies = GetComponentDataFromEntity<Enemy>(true),
                EnemyCounter = unitCacheContainer.Container.EnemyUnitMiniMapCounter,
                UnitCounter = unitCacheContainer.Container.FriendlyMiniMapCounter,

                staticFogColor = GameState.Settings.globalSettings.data.uiSettings.staticFogColor,
                dynamicFogColor = GameState.Settings.globalSettings.data.uiSettings.dynamicFogColor,
                playerColor = GameState.Settings.globalSettings.data.uiSettings.playerColor,
                enemyColor = GameState.Settings.globalSettings.data.uiSettings.enemyColor,
                enemyAndPlayerColor = GameState.Settings.globalSettings.data.uiSettings.enemyAndPlayerColor,
                waterColor = GameState.Settings.globalSettings.data.uiSettings.waterColor,
                hardForestColor = GameState.Settings.globalSettings.data.uiSettings.hardForestColor,
                lightForestColor = GameState.Settings.globalSettings.data.uiSettings.lightForestColor,
                singleTreeColor = GameState.Settings.globalSettings.data.uiSettings.singleTreeColor,
                bigCliffsColor = GameState.Settings.globalSettings.data.uiSettings.bigCliffsColor,
                smallCliffsColor = GameState.Settings.globalSettings.data.uiSettings.smallCliffsColor,
                singleCliffsColor = GameState.Settings.globalSettings.data.uiSettings.singleCliffsColor,
                grassColor = GameState.Settings.globalSettings.data.uiSettings.grassColor,
                fishColor = GameState.Settings.globalSettings.data.uiSettings.fishColor,
                ironColor = GameState.Settings.globalSettings.data.uiSettings.ironColor,
                stoneColor = GameState.Settings.globalSettings.data.uiSettings.stoneColor,
                neutralColor = GameState.Settings.globalSettings.data.uiSettings.neutralColor,
            };

            // The building cache is read through its layout and entity list, so pending writers to
            // it must finish first.
            Dependency = this.GetReadDependency<BuildingCacheSingleton>(Dependency);
            // One index per pixel, with the batch size set to an eighth of the pixel count.
            Dependency = generateMinimapUpdateJob.Schedule(GameState.MinimapPixelArray.Length,
                GameState.MinimapPixelArray.Length / 8, Dependency);
            // Registers the colouring job as a reader, so later writers to the building cache wait
            // for it.
            this.AddReadDependency<BuildingCacheSingleton>(Dependency);

            var ecb = ChangeCommandBuffer;
            var storage = GameStateUpdateTasksUtility.GetArchetypeStorage();
            // Chained on the colouring job's handle, so the Minimap update is recorded only after
            // the pixels are written.
            Dependency = MinimapSystem_LambdaJob_1_Execute(ecb, storage, Dependency);

            // Covers both jobs, so unit cache writers wait until the colouring job has read the
            // counters.
            unitCacheContainer.AddReadDependency(Dependency);
        }

        [BurstCompile]
        [NoAlias]
        internal struct MinimapSystem_LambdaJob_0_Job : IJobEntityBatch
        {
            public EntityCommandBuffer destroyBuffer;
            [ReadOnly]
            public EntityTypeHandle __eTypeHandle;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e)
            {
                destroyBuffer.DestroyEntity(e);
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                // Reads each entity through a raw pointer to the chunk's entity array and copies
                // it element by element, from index 0 to chunk.Count - 1.
                IntPtr intPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                int num = chunk.Count;
                for (int i = 0; i != num; i++)
                {
                    Entity entity = InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(intPtr, i);
                    OriginalLambdaBody(entity);
                }
            }
        }

        [BurstCompile(FloatPrecision = FloatPrecision.Standard, FloatMode = FloatMode.Default, CompileSynchronously = false)]
        [NoAlias]
        private struct MinimapSystem_LambdaJob_1_Job : IJob
        {
            public EntityCommandBuffer ecb;
            public GameStateArchetypesStorage storage;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody()
            {
                storage.UpdateGameState(ecb, GameStateUpdateTaskType.Minimap);
            }

            public void Execute()
            {
                OriginalLambdaBody();
            }
        }

        [BurstCompile(FloatPrecision = FloatPrecision.Standard, FloatMode = FloatMode.Default, CompileSynchronously = false)]
        [NoAlias]
        private struct MinimapSystem_LambdaJob_2_Job : IJob
        {
            public EntityCommandBuffer changeBuffer;
            public float3 targetPoint;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody()
            {
                // Keeps the x and z of the target and sets the height to 0.
                float3 resultTarget = new float3(targetPoint.x, 0, targetPoint.z);

                // Creates a new entity to carry the command, so each handled click adds its own
                // command entity.
                changeBuffer.AddComponent(changeBuffer.CreateEntity(),
                    new CameraInstantMoveToPositionCommandData()
                    {
                        position = resultTarget
                    });
            }

            public void Execute()
            {
                OriginalLambdaBody();
            }
        }

        /// <summary>
        /// Runs only while a MinimapClickCommand singleton exists, and reads the click position
        /// from Minimap.mousePosition on the main thread.
        /// </summary>
        private void HandleClickCommands()
        {
            if (!HasSingleton<MinimapClickCommand>())
                return;

            var changeBuffer = ChangeCommandBuffer;

            // The position is copied into the job as a float3 at scheduling time, so later mouse
            // movement does not change it.
            var mousPosition = Minimap.mousePosition;

            MinimapSystem_LambdaJob_2_Execute(changeBuffer, mousPosition);
        }

        private void MinimapSystem_LambdaJob_0_Execute(EntityCommandBuffer destroyBuffer)
        {
            var job = new MinimapSystem_LambdaJob_0_Job
            {
                destroyBuffer = destroyBuffer, __eTypeHandle = GetEntityTypeHandle()
            };
            // Runs over every chunk matched by the MinimapUpdateTask query built in
            // OnCreateForCompiler.
            Dependency = job.Schedule(MinimapSystem_LambdaJob_0_Query, Dependency);
        }

        private JobHandle MinimapSystem_LambdaJob_1_Execute(EntityCommandBuffer ecb, GameStateArchetypesStorage storage, JobHandle __inputDependency)
        {
            return new MinimapSystem_LambdaJob_1_Job
            {
                ecb = ecb,
                storage = storage
            }.Schedule(__inputDependency);
        }
        private void MinimapSystem_LambdaJob_2_Execute(EntityCommandBuffer changeBuffer, float3 targetPoint)
        {
            var job = new MinimapSystem_LambdaJob_2_Job
            {
                changeBuffer = changeBuffer, targetPoint = targetPoint
            };
            // Replacing Dependency orders the camera command after earlier work and before the
            // redraw jobs scheduled later this update.
            Dependency = job.Schedule(Dependency);
        }

        private EntityQuery MinimapSystem_LambdaJob_0_Query;
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            // Matches the same entities as _minimapTaskQuery, since both name only
            // MinimapUpdateTask. This one is used for destruction and the other for counting.
            MinimapSystem_LambdaJob_0_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    typeof(MinimapUpdateTask)
                }
            });
        }
    }
}
