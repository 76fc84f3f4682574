/*
 * Turns construction helper requests into visible construction helpers, and later retires those
 * helpers once their building no longer needs them. Each update schedules three parallel jobs that
 * chain on Dependency. The first turns Dust requests into one dust entity sized to the building
 * footprint. The second turns Pillar or Scaffold requests into pieces laid over the footprint
 * cells, one set per level. The third checks each helper that is not yet marked against its parent
 * building and adds DelayedDestroy when it should go. Spawning and flagging go through the change
 * command buffer, while consumed request entities are deleted through the destroy buffer.
 */
using Attributes;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Systems.GameStateSystems;
using Utility;

namespace Systems {
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public class ConstructionHelpersTrackSystem : SystemBaseSimulation {
        /// <summary>
        /// Vertical step per level in the perimeter layout of the second job. Level l sits at l * 9
        /// plus the request's verticalOffset, so level 2 with offset 1 lands at 19.
        /// </summary>
        private const float SCAFFOLD_HEIGHT = 9;
        /// <summary>
        /// Vertical step per level in the one-cell-wide layout, where every cell gets a piece.
        /// Level 2 with offset 1 lands at 13.
        /// </summary>
        private const float SCAFFOLD_ONE_HEIGHT = 6;
        /// <summary>
        /// Given as undergroundMoveVelocity to each helper the third job retires.
        /// </summary>
        private const float HIDING_SPEED = 5;
        /// <summary>
        /// Seconds set as timeLeft on DelayedDestroy by the second and third jobs. The first job
        /// adds DelayedDestroy with its default field values instead.
        /// </summary>
        private const float HIDING_TIME = 3;

        /// <summary>
        /// Matches any entity with Dust, Pillar or Scaffold. It only gates whether the system
        /// updates and is never scheduled against.
        /// </summary>
        private EntityQuery _runQuery;

        /// <summary>
        /// Copied once at creation and read only by the second job, which indexes it 0 to 3 to
        /// orient perimeter pieces. It lives until OnDestroy.
        /// </summary>
        private NativeArray<quaternion> _predifinedRotations;

        /// <summary>
        /// Requests that carry Dust; the first job consumes them.
        /// </summary>
        private EntityQuery ConstructionHelpersTrackSystem_LambdaJob_0_Query;
        /// <summary>
        /// Requests that carry Pillar or Scaffold; the second job consumes them.
        /// </summary>
        private EntityQuery ConstructionHelpersTrackSystem_LambdaJob_1_Query;
        /// <summary>
        /// Helpers not yet marked with DelayedDestroy, checked by the third job. Once the
        /// DelayedDestroy lands on a helper, it leaves this query and is not flagged again.
        /// </summary>
        private EntityQuery ConstructionHelpersTrackSystem_LambdaJob_2_Query;
        /// <summary>
        /// Read-only handles are cached at creation and refreshed with Update(this) before each
        /// scheduling, because a handle taken earlier goes stale after structural changes.
        /// </summary>
        private ComponentTypeHandle<ConstructionHelperRequest> __Components_RawComponents_ConstructionHelperRequest_RO_ComponentTypeHandle;
        private ComponentTypeHandle<ConstructionHelper> __Components_ConstructionHelper_RO_ComponentTypeHandle;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation() {
            _runQuery = GetEntityQuery(
                new EntityQueryDesc {
                    Any = new ComponentType[] {
                        ComponentType.ReadOnly<Dust>(),
                        ComponentType.ReadOnly<Pillar>(),
                        ComponentType.ReadOnly<Scaffold>(),
                    }
                }
            );

            // The system skips its update unless the game is running, the prefab map and settings
            // exist, and _runQuery matches at least one entity. With no Dust, Pillar or Scaffold
            // entity there are no requests or helpers to handle.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<PrefabsMapSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireForUpdate(_runQuery);
            
            // NativeArray.CopyFrom needs equal lengths, so Constants.Rotations must hold exactly
            // four entries or this throws.
            _predifinedRotations = new NativeArray<quaternion>(4, Allocator.Persistent);
            _predifinedRotations.CopyFrom(Constants.Rotations);
        }

        [ExcludeFromDocs]
        protected override void OnDestroy() {
            // The guard keeps Dispose from running on an array that was never allocated.
            if (_predifinedRotations.IsCreated) {
                _predifinedRotations.Dispose();
            }
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation() {
            // Settings, prefabs and session time are read fresh on each update and copied into the
            // jobs, so a settings change applies from the next scheduling on.
            var settings = this.GetSingleton<CurrentSettingsSingleton>();
            var prefabsMap = this.GetSingleton<PrefabsMapSingleton>().prefabsMap;
            var elapsedTime = GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
            // Both branches of the conditional share one type, so the prefab keys read below work
            // for either the undead set or the regular set.
            var prefabs = GameState.IsUndead ? settings.globalSettings.data.constructionUndeadProcessPrefabs : settings.globalSettings.data.constructionProcessPrefabs;
            // cellSizeHalf is computed with float division, so a cell size of 5 gives 2.5 rather
            // than 2. Piece positions are a cell origin plus this half, which is the cell centre.
            var cellSize = settings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize;
            // Parallel writers let many worker threads record commands at once. Each command
            // carries a sort key so that playback stays ordered.
            var changeBufferParallel = ChangeCommandBuffer.AsParallelWriter();
            var destroyBufferParallel = DestroyCommandBuffer.AsParallelWriter();

            // The three jobs chain on Dependency and so run in this order. Helpers spawned by the
            // first two jobs exist only after the command buffer plays back, so the third job
            // cannot see them during this update.
            ConstructionHelpersTrackSystem_LambdaJob_0_Execute(elapsedTime, changeBufferParallel, destroyBufferParallel, prefabsMap[prefabs.constructionDust]);
            // All six prefabs are resolved here on the main thread, so the job receives plain
            // Entity values and never touches the map.
            ConstructionHelpersTrackSystem_LambdaJob_1_Execute(cellSize, cellSize / 2f, _predifinedRotations, changeBufferParallel, destroyBufferParallel,
                prefabsMap[prefabs.cornerPillars], prefabsMap[prefabs.linePillars], prefabsMap[prefabs.cellPillars],
                prefabsMap[prefabs.cornerScaffold], prefabsMap[prefabs.lineScaffold], prefabsMap[prefabs.cellScaffold]);
            ConstructionHelpersTrackSystem_LambdaJob_2_Execute(elapsedTime, changeBufferParallel, GetComponentDataFromEntity<Translation>(true));
        }

        [BurstCompile]
        [NoAlias]
        internal struct ConstructionHelpersTrackSystem_LambdaJob_0_Job : IJobEntityBatchWithIndex {
            /// <summary>
            /// Written as the new dust's ShaderStartTime.
            /// </summary>
            public float elapsedTime;
            public EntityCommandBuffer.ParallelWriter changeBufferParallel;
            public EntityCommandBuffer.ParallelWriter destroyBufferParallel;

            [ReadOnly]
            public EntityTypeHandle __eTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<ConstructionHelperRequest> __requestTypeHandle;

            [ReadOnly]
            public ComponentDataFromEntity<BuildingBase> __Components_BuildingBase_FromEntity;
            /// <summary>
            /// Resolved from prefabsMap in OnUpdateSimulation for the current prefab set.
            /// </summary>
            public Entity dustPrefab;
            [ReadOnly]
            public ComponentDataFromEntity<Translation> __Unity_Transforms_Translation_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias] in ConstructionHelperRequest request) {
                // A request whose building is gone gets no dust and is not deleted by this job. It
                // is left to whatever processes DelayedDestroy.
                if (!__Components_BuildingBase_FromEntity.HasComponent(request.reference)) {
                    changeBufferParallel.AddComponent(entityInQueryIndex, e, new DelayedDestroy());
                }
                else {
                    // The returned entity is a placeholder from the command buffer. The
                    // AddComponent and SetComponent calls on it below are resolved against the
                    // real entity at playback.
                    Entity dust = changeBufferParallel.Instantiate(entityInQueryIndex, dustPrefab);

                    changeBufferParallel.AddComponent(entityInQueryIndex, dust, new ConstructionHelper {
                        parentBuilding = request.reference
                    });

                    // bounds holds two corners, (x, y) and (z, w). abs makes the size independent
                    // of which corner is larger, so bounds (0,0,8,12) give size (8,12).
                    int4 bounds = __Components_BuildingBase_FromEntity[request.reference].currentMapWorldBounds;
                    int2 size = math.abs(bounds.zw - bounds.xy);
                    // Copies the building's Translation so the dust is placed where the building
                    // stands.
                    changeBufferParallel.SetComponent(entityInQueryIndex, dust, __Unity_Transforms_Translation_FromEntity[request.reference]);
                    changeBufferParallel.SetComponent(entityInQueryIndex, dust, new DustDensity(0.2f));
                    changeBufferParallel.SetComponent(entityInQueryIndex, dust, new ShaderStartTime(elapsedTime));
                    // A square footprint gets a uniform Scale of its side, so (8,8) gives Scale 8.
                    // Otherwise NonUniformScale puts the footprint on x and z, so (8,12) gives x 8
                    // and z 12.
                    if (size.x != size.y) {
                        changeBufferParallel.AddComponent(entityInQueryIndex, dust, new NonUniformScale {
                            Value = new float3(size.x, HIDING_SPEED, size.y)
                        });
                    }
                    else {
                        changeBufferParallel.AddComponent(entityInQueryIndex, dust, new Scale {
                            Value = size.x
                        });
                    }

                    // The request is deleted through the separate destroy buffer, and only on the
                    // path that queued a dust.
                    destroyBufferParallel.DestroyEntity(entityInQueryIndex, e);
                }
            }

            /// <summary>
            /// entityInQueryIndex = indexOfFirstEntityInQuery + i is unique per entity across the
            /// whole query. It serves as the command buffer sort key, so playback order does not
            /// depend on thread timing.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery) {
                // Both arrays come from the same chunk and line up by index, so entity i pairs
                // with request i.
                NativeArray<Entity> nativeArray = chunk.GetNativeArray(__eTypeHandle);
                NativeArray<ConstructionHelperRequest> nativeArray2 = chunk.GetNativeArray(__requestTypeHandle);
                int count = chunk.Count;
                for (int i = 0; i < count; i++) {
                    int entityInQueryIndex = indexOfFirstEntityInQuery + i;
                    OriginalLambdaBody(nativeArray[i], entityInQueryIndex, nativeArray2[i]);
                }
            }
        }

        [BurstCompile]
        [NoAlias]
        internal struct ConstructionHelpersTrackSystem_LambdaJob_1_Job : IJobEntityBatchWithIndex {
            /// <summary>
            /// Loops walk the bounds in steps of this width and place one piece per step.
            /// </summary>
            public int cellSize;
            public float cellSizeHalf;
            [ReadOnly]
            public NativeArray<quaternion> rotations;
            public EntityCommandBuffer.ParallelWriter changeBufferParallel;
            public EntityCommandBuffer.ParallelWriter destroyBufferParallel;
            /// <summary>
            /// Corner, line and cell variants for both families. The request's own tag picks the
            /// family, and the piece's position in the layout picks the variant.
            /// </summary>
            public Entity pillarCornerPrefab;
            public Entity pillarLinePrefab;
            public Entity pillarCellPrefab;
            public Entity scaffoldCornerPrefab;
            public Entity scaffoldLinePrefab;
            public Entity scaffoldCellPrefab;

            [ReadOnly]
            public EntityTypeHandle __eTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<ConstructionHelperRequest> __requestTypeHandle;

            [ReadOnly]
            public ComponentDataFromEntity<BuildingBase> __Components_BuildingBase_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<Pillar> __Components_Pillar_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias] in ConstructionHelperRequest request) {
                // The building is gone, so nothing is built and the request waits out HIDING_TIME
                // under DelayedDestroy.
                if (!__Components_BuildingBase_FromEntity.HasComponent(request.reference)) {
                    changeBufferParallel.AddComponent(entityInQueryIndex, e, new DelayedDestroy {
                        timeLeft = HIDING_TIME
                    });
                }
                else {
                    int4 bounds = __Components_BuildingBase_FromEntity[request.reference].currentMapWorldBounds;
                    // Pillar on the request selects pillar prefabs; otherwise the request matched
                    // through Scaffold and scaffold prefabs are used.
                    bool isPillar = __Components_Pillar_FromEntity.HasComponent(e);

                    // Levels run from 0 through additionalLevelsCount inclusive. A count of 0
                    // yields one level and a count of 2 yields three.
                    for (int l = 0; l <= request.additionalLevelsCount; l++) {
                        // A footprint exactly one cell wide or deep fills every cell with a cell
                        // prefab and no Rotation set. Larger footprints get only a ring of pieces.
                        // With cellSize 4, bounds (0,0,4,12) give pieces at x 2 and z 2, 6 and 10.
                        if (bounds.z - bounds.x == cellSize || bounds.w - bounds.y == cellSize) {
                            float yOffset = l * SCAFFOLD_ONE_HEIGHT + request.verticalOffset;
                            for (int x = bounds.x; x < bounds.z; x += cellSize) {
                                for (int z = bounds.y; z < bounds.w; z += cellSize) {
                                    // The cell origin plus the half cell puts the piece at the
                                    // cell centre.
                                    float3 pos = new float3(x + cellSizeHalf, yOffset, z + cellSizeHalf);

                                    Entity cell = changeBufferParallel.Instantiate(entityInQueryIndex, isPillar ? pillarCellPrefab : scaffoldCellPrefab);
                                    changeBufferParallel.SetComponent(entityInQueryIndex, cell, new Translation {
                                        Value = pos
                                    });
                                    changeBufferParallel.AddComponent(entityInQueryIndex, cell, new ConstructionHelper {
                                        parentBuilding = request.reference
                                    });
                                }
                            }
                        }
                        else {
                            // Perimeter layout: levels here are spaced by SCAFFOLD_HEIGHT, not
                            // SCAFFOLD_ONE_HEIGHT.
                            float yOffset = l * SCAFFOLD_HEIGHT + request.verticalOffset;
                            // Each column x places one piece in the far row and one in the near
                            // row. With cellSize 4 and bounds (0,0,12,8), x runs 0, 4 and 8, with
                            // far pieces at z 6 and near pieces at z 2.
                            for (int x = bounds.x; x < bounds.z; x += cellSize) {
                                float3 pos = new float3(x + cellSizeHalf, yOffset, bounds.w - cellSize + cellSizeHalf);
                                // The far row uses rotation 3 in the last column and 2 elsewhere;
                                // the near row uses 1 in the first column and 0 elsewhere. In the
                                // example, x 0 gives 2 and 1, x 4 gives 2 and 0, and x 8 gives 3
                                // and 0.
                                int rotInd = x == bounds.z - cellSize ? 3 : 2;
                                float3 pos2 = new float3(x + cellSizeHalf, yOffset, bounds.y + cellSizeHalf);
                                int rotInd2 = x == bounds.x ? 1 : 0;

                                // The first and last columns take corner prefabs and the middle
                                // columns take line prefabs. A footprint two columns wide
                                // therefore gets only corners.
                                Entity pillar = changeBufferParallel.Instantiate(entityInQueryIndex, isPillar
                                    ? (x == bounds.x || x == bounds.z - cellSize ? pillarCornerPrefab : pillarLinePrefab)
                                    : (x == bounds.x || x == bounds.z - cellSize ? scaffoldCornerPrefab : scaffoldLinePrefab));
                                changeBufferParallel.SetComponent(entityInQueryIndex, pillar, new Translation {
                                    Value = pos
                                });
                                changeBufferParallel.SetComponent(entityInQueryIndex, pillar, new Rotation {
                                    Value = rotations[rotInd]
                                });
                                changeBufferParallel.AddComponent(entityInQueryIndex, pillar, new ConstructionHelper {
                                    parentBuilding = request.reference
                                });
                                Entity pillar2 = changeBufferParallel.Instantiate(entityInQueryIndex, isPillar
                                    ? (x == bounds.x || x == bounds.z - cellSize ? pillarCornerPrefab : pillarLinePrefab)
                                    : (x == bounds.x || x == bounds.z - cellSize ? scaffoldCornerPrefab : scaffoldLinePrefab));
                                changeBufferParallel.SetComponent(entityInQueryIndex, pillar2, new Translation {
                                    Value = pos2
                                });
                                changeBufferParallel.SetComponent(entityInQueryIndex, pillar2, new Rotation {
                                    Value = rotations[rotInd2]
                                });
                                changeBufferParallel.AddComponent(entityInQueryIndex, pillar2, new ConstructionHelper {
                                    parentBuilding = request.reference
                                });
                            }

                            // Starting at bounds.y + cellSize and stopping before bounds.w - cellSize leaves
                            // out the near and far rows, whose corners and edges the x loop
                            // already placed; the side loops fill only the rows between them. A
                            // two-cell-deep footprint therefore gets no side pieces here.
                            for (int z = bounds.y + cellSize; z < bounds.w - cellSize; z += cellSize) {
                                // The left side piece sits in the first column's centre with
                                // rotation 1. Its partner on the right sits in the last column's
                                // centre with rotation 3. Both use line prefabs.
                                float3 pos = new float3(bounds.x + cellSizeHalf, yOffset, z + cellSizeHalf);
                                int rotInd = 1;
                                float3 pos2 = new float3(bounds.z - cellSize + cellSizeHalf, yOffset, z + cellSizeHalf);
                                int rotInd2 = 3;

                                Entity pillar = changeBufferParallel.Instantiate(entityInQueryIndex, isPillar ? pillarLinePrefab : scaffoldLinePrefab);
                                changeBufferParallel.SetComponent(entityInQueryIndex, pillar, new Translation {
                                    Value = pos
                                });
                                changeBufferParallel.SetComponent(entityInQueryIndex, pillar, new Rotation {
                                    Value = rotations[rotInd]
                                });
                                changeBufferParallel.AddComponent(entityInQueryIndex, pillar, new ConstructionHelper {
                                    parentBuilding = request.reference
                                });
                                Entity pillar2 = changeBufferParallel.Instantiate(entityInQueryIndex, isPillar ? pillarLinePrefab : scaffoldLinePrefab);
                                changeBufferParallel.SetComponent(entityInQueryIndex, pillar2, new Translation {
                                    Value = pos2
                                });
                                changeBufferParallel.SetComponent(entityInQueryIndex, pillar2, new Rotation {
                                    Value = rotations[rotInd2]
                                });
                                changeBufferParallel.AddComponent(entityInQueryIndex, pillar2, new ConstructionHelper {
                                    parentBuilding = request.reference
                                });
                            }
                        }
                    }

                    // The request is deleted only after every level has been queued.
                    destroyBufferParallel.DestroyEntity(entityInQueryIndex, e);
                }
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery) {
                NativeArray<Entity> nativeArray = chunk.GetNativeArray(__eTypeHandle);
                NativeArray<ConstructionHelperRequest> nativeArray2 = chunk.GetNativeArray(__requestTypeHandle);
                int count = chunk.Count;
                for (int i = 0; i < count; i++) {
                    int entityInQueryIndex = indexOfFirstEntityInQuery + i;
                    OriginalLambdaBody(nativeArray[i], entityInQueryIndex, nativeArray2[i]);
                }
            }
        }

        [BurstCompile]
        [NoAlias]
        internal struct ConstructionHelpersTrackSystem_LambdaJob_2_Job : IJobEntityBatchWithIndex {
            /// <summary>
            /// Stamped as DustEndTime on dust that is being retired.
            /// </summary>
            public float elapsedTime;
            public EntityCommandBuffer.ParallelWriter changeBufferParallel;
            /// <summary>
            /// The safety restriction is lifted on this lookup. It is used only for HasComponent
            /// checks on parent buildings.
            /// </summary>
            [NativeDisableContainerSafetyRestriction]
            public ComponentDataFromEntity<Translation> translationData;

            [ReadOnly]
            public EntityTypeHandle __eTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<ConstructionHelper> __helperDataTypeHandle;

            [ReadOnly]
            public ComponentDataFromEntity<Scaffold> __Components_Scaffold_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<ConstructionWorkCollector> __Components_RawComponents_ConstructionWorkCollector_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<Pillar> __Components_Pillar_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<Dust> __Components_Dust_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias] in ConstructionHelper helperData) {
                // Tags are tested in the order Scaffold, Pillar, Dust, so an entity with more than
                // one tag follows the first rule that matches.
                if (__Components_Scaffold_FromEntity.HasComponent(e)) {
                    // Scaffold stays while the parent still has both Translation and
                    // ConstructionWorkCollector. Losing either one retires it.
                    if (!translationData.HasComponent(helperData.parentBuilding) || !__Components_RawComponents_ConstructionWorkCollector_FromEntity.HasComponent(helperData.parentBuilding)) {
                        changeBufferParallel.AddComponent(entityInQueryIndex, e, new DelayedDestroy {
                            timeLeft = HIDING_TIME,
                            undergroundMoveVelocity = HIDING_SPEED
                        });
                    }
                }
                else if (__Components_Pillar_FromEntity.HasComponent(e)) {
                    // Pillars also go as soon as any work is recorded: WorkAmountDone 0 keeps
                    // them, while 0.1 retires them.
                    if (!translationData.HasComponent(helperData.parentBuilding) || !__Components_RawComponents_ConstructionWorkCollector_FromEntity.HasComponent(helperData.parentBuilding) || __Components_RawComponents_ConstructionWorkCollector_FromEntity[helperData.parentBuilding].WorkAmountDone > 0) {
                        changeBufferParallel.AddComponent(entityInQueryIndex, e, new DelayedDestroy {
                            timeLeft = HIDING_TIME,
                            undergroundMoveVelocity = HIDING_SPEED
                        });
                    }
                }
                else if (__Components_Dust_FromEntity.HasComponent(e) && (!translationData.HasComponent(helperData.parentBuilding) || !__Components_RawComponents_ConstructionWorkCollector_FromEntity.HasComponent(helperData.parentBuilding))) {
                    // Dust follows the scaffold rule and also records the current time. Because
                    // SetComponent is used, the dust must already carry DustEndTime at playback.
                    changeBufferParallel.AddComponent(entityInQueryIndex, e, new DelayedDestroy {
                        timeLeft = HIDING_TIME,
                        undergroundMoveVelocity = HIDING_SPEED
                    });
                    changeBufferParallel.SetComponent(entityInQueryIndex, e, new DustEndTime(elapsedTime));
                }
            }

            /// <summary>
            /// Same batch walk as the other jobs; the index again serves as the sort key for the
            /// command buffer.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery) {
                NativeArray<Entity> nativeArray = chunk.GetNativeArray(__eTypeHandle);
                NativeArray<ConstructionHelper> nativeArray2 = chunk.GetNativeArray(__helperDataTypeHandle);
                int count = chunk.Count;
                for (int i = 0; i < count; i++) {
                    int entityInQueryIndex = indexOfFirstEntityInQuery + i;
                    OriginalLambdaBody(nativeArray[i], entityInQueryIndex, nativeArray2[i]);
                }
            }
        }

        /// <summary>
        /// Builds the three job queries and the two read-only handles once, at creation. Each
        /// query's All, Any and None sets decide which entities its job sees.
        /// </summary>
        protected override void OnCreateForCompiler() {
            base.OnCreateForCompiler();
            // A request with both Dust and Pillar or Scaffold would match this query and the next,
            // and be handled by both jobs.
            ConstructionHelpersTrackSystem_LambdaJob_0_Query = GetEntityQuery(new EntityQueryDesc {
                All = new ComponentType[] {
                    ComponentType.ReadOnly<ConstructionHelperRequest>(),
                    ComponentType.ReadOnly<Dust>()
                },
                Any = new ComponentType[0],
                None = new ComponentType[0],
                Options = EntityQueryOptions.Default
            });
            ConstructionHelpersTrackSystem_LambdaJob_1_Query = GetEntityQuery(new EntityQueryDesc {
                All = new ComponentType[] {
                    ComponentType.ReadOnly<ConstructionHelperRequest>()
                },
                Any = new ComponentType[] {
                    ComponentType.ReadOnly<Pillar>(),
                    ComponentType.ReadOnly<Scaffold>()
                },
                None = new ComponentType[0],
                Options = EntityQueryOptions.Default
            });
            // None of DelayedDestroy keeps helpers that are already retiring out of the third job.
            ConstructionHelpersTrackSystem_LambdaJob_2_Query = GetEntityQuery(new EntityQueryDesc {
                All = new ComponentType[] {
                    ComponentType.ReadOnly<ConstructionHelper>()
                },
                Any = new ComponentType[] {
                    ComponentType.ReadOnly<Dust>(),
                    ComponentType.ReadOnly<Pillar>(),
                    ComponentType.ReadOnly<Scaffold>()
                },
                None = new ComponentType[] {
                    ComponentType.ReadOnly<DelayedDestroy>()
                },
                Options = EntityQueryOptions.Default
            });
            __Components_RawComponents_ConstructionHelperRequest_RO_ComponentTypeHandle = GetComponentTypeHandle<ConstructionHelperRequest>(isReadOnly: true);
            __Components_ConstructionHelper_RO_ComponentTypeHandle = GetComponentTypeHandle<ConstructionHelper>(isReadOnly: true);
        }
        /// <summary>
        /// Handles and lookups are fetched on the main thread just before scheduling, so they
        /// reflect the world as it is now.
        /// </summary>
        private void ConstructionHelpersTrackSystem_LambdaJob_0_Execute(float elapsedTime, EntityCommandBuffer.ParallelWriter changeBufferParallel, EntityCommandBuffer.ParallelWriter destroyBufferParallel, Entity dustPrefab) {
            __Components_RawComponents_ConstructionHelperRequest_RO_ComponentTypeHandle.Update(this);
            ConstructionHelpersTrackSystem_LambdaJob_0_Job jobData = new ConstructionHelpersTrackSystem_LambdaJob_0_Job {
                elapsedTime = elapsedTime,
                changeBufferParallel = changeBufferParallel,
                destroyBufferParallel = destroyBufferParallel,
                dustPrefab = dustPrefab,
                __eTypeHandle = GetEntityTypeHandle(),
                __requestTypeHandle = __Components_RawComponents_ConstructionHelperRequest_RO_ComponentTypeHandle,
                __Components_BuildingBase_FromEntity = GetComponentDataFromEntity<BuildingBase>(isReadOnly: true),
                __Unity_Transforms_Translation_FromEntity = GetComponentDataFromEntity<Translation>(isReadOnly: true)
            };
            // The query is split into batches across worker threads. Replacing Dependency makes
            // the next job, and anything that waits on this system, wait for this one.
            Dependency = jobData.ScheduleParallel(ConstructionHelpersTrackSystem_LambdaJob_0_Query, Dependency);
        }

        /// <summary>
        /// Only copies its arguments into the job and schedules it. All placement logic lives in
        /// the job's body.
        /// </summary>
        private void ConstructionHelpersTrackSystem_LambdaJob_1_Execute(int cellSize, float cellSizeHalf, NativeArray<quaternion> rotations, EntityCommandBuffer.ParallelWriter changeBufferParallel, EntityCommandBuffer.ParallelWriter destroyBufferParallel, Entity pillarCornerPrefab, Entity pillarLinePrefab, Entity pillarCellPrefab, Entity scaffoldCornerPrefab, Entity scaffoldLinePrefab, Entity scaffoldCellPrefab) {
            __Components_RawComponents_ConstructionHelperRequest_RO_ComponentTypeHandle.Update(this);
            ConstructionHelpersTrackSystem_LambdaJob_1_Job jobData = new ConstructionHelpersTrackSystem_LambdaJob_1_Job {
                cellSize = cellSize,
                cellSizeHalf = cellSizeHalf,
                rotations = rotations,
                changeBufferParallel = changeBufferParallel,
                destroyBufferParallel = destroyBufferParallel,
                pillarCornerPrefab = pillarCornerPrefab,
                pillarLinePrefab = pillarLinePrefab,
                pillarCellPrefab = pillarCellPrefab,
                scaffoldCornerPrefab = scaffoldCornerPrefab,
                scaffoldLinePrefab = scaffoldLinePrefab,
                scaffoldCellPrefab = scaffoldCellPrefab,
                __eTypeHandle = GetEntityTypeHandle(),
                __requestTypeHandle = __Components_RawComponents_ConstructionHelperRequest_RO_ComponentTypeHandle,
                __Components_BuildingBase_FromEntity = GetComponentDataFromEntity<BuildingBase>(isReadOnly: true),
                __Components_Pillar_FromEntity = GetComponentDataFromEntity<Pillar>(isReadOnly: true)
            };
            // Scheduled after the dust job through the shared Dependency chain.
            Dependency = jobData.ScheduleParallel(ConstructionHelpersTrackSystem_LambdaJob_1_Query, Dependency);
        }

        /// <summary>
        /// The Translation lookup is created by the caller as read-only and passed in unchanged.
        /// </summary>
        private void ConstructionHelpersTrackSystem_LambdaJob_2_Execute(float elapsedTime, EntityCommandBuffer.ParallelWriter changeBufferParallel, ComponentDataFromEntity<Translation> translationData) {
            __Components_ConstructionHelper_RO_ComponentTypeHandle.Update(this);
            ConstructionHelpersTrackSystem_LambdaJob_2_Job jobData = new ConstructionHelpersTrackSystem_LambdaJob_2_Job {
                elapsedTime = elapsedTime,
                changeBufferParallel = changeBufferParallel,
                translationData = translationData,
                __eTypeHandle = GetEntityTypeHandle(),
                __helperDataTypeHandle = __Components_ConstructionHelper_RO_ComponentTypeHandle,
                __Components_Scaffold_FromEntity = GetComponentDataFromEntity<Scaffold>(isReadOnly: true),
                __Components_RawComponents_ConstructionWorkCollector_FromEntity = GetComponentDataFromEntity<ConstructionWorkCollector>(isReadOnly: true),
                __Components_Pillar_FromEntity = GetComponentDataFromEntity<Pillar>(isReadOnly: true),
                __Components_Dust_FromEntity = GetComponentDataFromEntity<Dust>(isReadOnly: true)
            };
            // This is the last link in the chain, so the system's final Dependency covers all
            // three jobs.
            Dependency = jobData.ScheduleParallel(ConstructionHelpersTrackSystem_LambdaJob_2_Query, Dependency);
        }
    }
}
