/*
 * Keeps work links from linkable entities to their targets in step with the world and with player
 * commands, recording all structural changes into two command buffers through parallel jobs. Each
 * update first runs a pass over every linked entity. That pass drops links whose target entity is
 * gone or doomed, and it creates or tears down a flag entity and a LinkLine depending on
 * selection. A set-link command then either links the selected entities to a target entity or a
 * grid-snapped ground point, or resets their links. Flag-action and cancel commands toggle the
 * shared hasLinkFlag value and queue a LinkFlag game-state update. Every job is chained through
 * Dependency, so the jobs run in the order they are scheduled, and their recorded changes apply
 * only when the buffers play back.
 */
using System.Runtime.CompilerServices;
using Attributes;
using Components;
using Components.Commands;
using Components.RawComponents;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;

namespace Systems
{
    [FactionSystem(MissionConfiguration.GameFaction.Default)]
    public class WorkLinkTrackSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Allocated with Allocator.Persistent, so it outlives individual frames and has to be
        /// released explicitly in OnDestroy.
        /// </summary>
        private NativeReference<bool> _hasChanges;

        /// <summary>
        /// Matches entities that have WorkTargetLink and WorkLinkEnabled but not
        /// CurrentBuildingForConstruction; it is built in OnCreateForCompiler.
        /// </summary>
        private EntityQuery WorkLinkTrackSystem_LambdaJob_0_Query;

        /// <summary>
        /// Matches selected WorkLinkEnabled entities that are not under construction and not marked
        /// for destruction, so a new link is never set on a doomed entity.
        /// </summary>
        private EntityQuery WorkLinkTrackSystem_LambdaJob_1_Query;

        /// <summary>
        /// Matches selected entities that already hold a WorkTargetLink, excluding those under
        /// construction; used when a link is reset.
        /// </summary>
        private EntityQuery WorkLinkTrackSystem_LambdaJob_2_Query;

        private EntityQuery __query_3;

        private EntityQuery __query_4;

        /// <summary>
        /// Cached read-only handle that must be refreshed with Update(this) before every scheduling
        /// of the first job, or it would refer to stale type data.
        /// </summary>
        private ComponentTypeHandle<WorkTargetLink> __Components_RawComponents_WorkTargetLink_RO_ComponentTypeHandle;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            _hasChanges = new NativeReference<bool>(Allocator.Persistent);
            // The system skips updates until both singletons exist, which lets OnUpdateSimulation
            // call GetSingleton<CurrentSettingsSingleton> without a missing-singleton failure.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
        }

        protected override void OnDestroy()
        {
            // The IsCreated guard avoids disposing an allocation that was never made or was
            // already released.
            if (_hasChanges.IsCreated)
                _hasChanges.Dispose();
        }

        /// <summary>
        /// Sorts each linked entity into one of four cases: a dead target link, a doomed source, a
        /// selected source without visuals, or an unselected source with visuals. It then records
        /// the matching changes.
        /// </summary>
        [BurstCompile]
        [NoAlias]
        internal struct WorkLinkTrackSystem_LambdaJob_0_Job : IJobEntityBatchWithIndex
        {
            /// <summary>
            /// Component additions, removals and flag instantiation go through this writer, while
            /// flag entities are destroyed only through destroyBufferParallel.
            /// </summary>
            public EntityCommandBuffer.ParallelWriter bufferParallel;

            public EntityCommandBuffer.ParallelWriter destroyBufferParallel;

            public Entity linkFlagPrefab;

            /// <summary>
            /// Stamped into the new flag's MmAnimationPropertyTime so its animation starts from the
            /// moment the flag is created.
            /// </summary>
            public float elapsedTimeUnscaled;

            public GameStateArchetypesStorage gameStateArchetypesStorage;

            [ReadOnly] public EntityTypeHandle __eTypeHandle;

            [ReadOnly] public ComponentTypeHandle<WorkTargetLink> __linkDataTypeHandle;

            /// <summary>
            /// Every lookup here is read-only and each change is recorded into a command buffer,
            /// which lets chunks run in parallel. HasComponent therefore sees the state from before
            /// this frame's playback.
            /// </summary>
            [ReadOnly] public ComponentDataFromEntity<Translation> __Unity_Transforms_Translation_FromEntity;

            [ReadOnly] public ComponentDataFromEntity<BuildingDestroyRequest> __Components_RawComponents_BuildingDestroyRequest_FromEntity;

            [ReadOnly] public ComponentDataFromEntity<DelayedDestroy> __Components_RawComponents_DelayedDestroy_FromEntity;

            [ReadOnly] public ComponentDataFromEntity<Systems.DrawSystems.LinkLine> __Systems_DrawSystems_LinkLine_FromEntity;

            [ReadOnly] public ComponentDataFromEntity<LinkFlagReference> __Components_LinkFlagReference_FromEntity;

            [ReadOnly] public ComponentDataFromEntity<Selected> __Components_RawComponents_Selected_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias] in WorkTargetLink linkData)
            {
                // A NaN Point.x marks a link that follows a target entity rather than a ground
                // point. Such a link is dropped when its target has no Translation or is being
                // destroyed.
                if (double.IsNaN(linkData.Point.x) && (!__Unity_Transforms_Translation_FromEntity.HasComponent(linkData.Value) ||
                                                               __Components_RawComponents_BuildingDestroyRequest_FromEntity.HasComponent(linkData.Value) ||
                                                               __Components_RawComponents_DelayedDestroy_FromEntity.HasComponent(linkData.Value)))
                {
                    // The link itself goes away here, so both the LinkFlag and Overlay game-state
                    // updates are queued below, not just LinkFlag.
                    bufferParallel.RemoveComponent<WorkTargetLink>(entityInQueryIndex, e);
                    if (__Systems_DrawSystems_LinkLine_FromEntity.HasComponent(e))
                        bufferParallel.RemoveComponent<Systems.DrawSystems.LinkLine>(entityInQueryIndex, e);
                    if (__Components_LinkFlagReference_FromEntity.HasComponent(e))
                    {
                        destroyBufferParallel.DestroyEntity(entityInQueryIndex, __Components_LinkFlagReference_FromEntity[e].Value);
                        bufferParallel.RemoveComponent<LinkFlagReference>(entityInQueryIndex, e);
                    }

                    gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, bufferParallel, GameStateUpdateTaskType.LinkFlag);
                    gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, bufferParallel, GameStateUpdateTaskType.Overlay);
                }
                else if (__Components_RawComponents_BuildingDestroyRequest_FromEntity.HasComponent(e) ||
                         __Components_RawComponents_DelayedDestroy_FromEntity.HasComponent(e))
                {
                    if (__Systems_DrawSystems_LinkLine_FromEntity.HasComponent(e))
                        bufferParallel.RemoveComponent<Systems.DrawSystems.LinkLine>(entityInQueryIndex, e);
                    if (__Components_LinkFlagReference_FromEntity.HasComponent(e))
                    {
                        destroyBufferParallel.DestroyEntity(entityInQueryIndex, __Components_LinkFlagReference_FromEntity[e].Value);
                        bufferParallel.RemoveComponent<LinkFlagReference>(entityInQueryIndex, e);
                    }

                    gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, bufferParallel, GameStateUpdateTaskType.LinkFlag);
                }
                else if (__Components_RawComponents_Selected_FromEntity.HasComponent(e) && !__Systems_DrawSystems_LinkLine_FromEntity.HasComponent(e))
                {
                    // The ground point is used when one is set; otherwise the target's current
                    // position is used. A NaN-point link whose target lacks a Translation was
                    // already caught by the first case, so the target has one here.
                    float3 float3 = !double.IsNaN(linkData.Point.x) ? linkData.Point.ToF3() : __Unity_Transforms_Translation_FromEntity[linkData.Value].Value;
                    // Instantiate returns a deferred entity that is valid only inside this buffer.
                    // It can be used in the SetComponent and LinkFlagReference calls below, and it
                    // is resolved to the real flag on playback.
                    Entity e1 = bufferParallel.Instantiate(entityInQueryIndex, linkFlagPrefab);
                    bufferParallel.SetComponent(entityInQueryIndex, e1, new MmAnimationPropertyTime {
                        Value = elapsedTimeUnscaled
                    });
                    bufferParallel.SetComponent(entityInQueryIndex, e1, new Translation {
                        Value = float3
                    });
                    bufferParallel.AddComponent(entityInQueryIndex, e, new LinkFlagReference
                    {
                        Value = e1
                    });
                    // The line runs on the ground plane (xz) from the source's own Translation to
                    // the flag position. This requires the source entity to carry a Translation.
                    bufferParallel.AddComponent(entityInQueryIndex, e, new Systems.DrawSystems.LinkLine {
                        From = __Unity_Transforms_Translation_FromEntity[e].Value.xz,
                        To = float3.xz
                    });
                    gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, bufferParallel, GameStateUpdateTaskType.LinkFlag);
                }
                else
                {
                    // Reached only when the source is unselected with a line, or selected with a
                    // line already present. It acts only in the first situation and tears down the
                    // line and flag.
                    if (!__Systems_DrawSystems_LinkLine_FromEntity.HasComponent(e) || __Components_RawComponents_Selected_FromEntity.HasComponent(e))
                        return;
                    bufferParallel.RemoveComponent<Systems.DrawSystems.LinkLine>(entityInQueryIndex, e);
                    if (__Components_LinkFlagReference_FromEntity.HasComponent(e))
                    {
                        destroyBufferParallel.DestroyEntity(entityInQueryIndex, __Components_LinkFlagReference_FromEntity[e].Value);
                        bufferParallel.RemoveComponent<LinkFlagReference>(entityInQueryIndex, e);
                    }

                    gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, bufferParallel, GameStateUpdateTaskType.LinkFlag);
                }
            }

            /// <summary>
            /// entityInQueryIndex is the command-buffer sort key and is unique per entity across
            /// chunks. For example, the third entity of a chunk that starts at query index 128 uses
            /// key 130.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                NativeArray<Entity> nativeArray1 = chunk.GetNativeArray(__eTypeHandle);
                NativeArray<WorkTargetLink> nativeArray2 = chunk.GetNativeArray(__linkDataTypeHandle);
                int count = chunk.Count;
                for (int index = 0; index != count; ++index)
                {
                    int entityInQueryIndex = indexOfFirstEntityInQuery + index;
                    Entity e = nativeArray1[index];
                    WorkTargetLink workTargetLink = nativeArray2[index];
                    OriginalLambdaBody(e, entityInQueryIndex, workTargetLink);
                }
            }
        }

        /// <summary>
        /// Schedules the first job over every linked entity, chained after whatever Dependency
        /// currently holds.
        /// </summary>
        private void WorkLinkTrackSystem_LambdaJob_0_Execute(EntityCommandBuffer.ParallelWriter bufferParallel,
                                                             EntityCommandBuffer.ParallelWriter destroyBufferParallel,
                                                             Entity linkFlagPrefab,
                                                             float elapsedTimeUnscaled,
                                                             GameStateArchetypesStorage gameStateArchetypesStorage)
        {
            __Components_RawComponents_WorkTargetLink_RO_ComponentTypeHandle.Update(this);
            Dependency = new WorkLinkTrackSystem_LambdaJob_0_Job {
                bufferParallel = bufferParallel,
                destroyBufferParallel = destroyBufferParallel,
                linkFlagPrefab = linkFlagPrefab,
                elapsedTimeUnscaled = elapsedTimeUnscaled,
                gameStateArchetypesStorage = gameStateArchetypesStorage,
                __eTypeHandle = this.GetEntityTypeHandle(),
                __linkDataTypeHandle = __Components_RawComponents_WorkTargetLink_RO_ComponentTypeHandle,
                __Unity_Transforms_Translation_FromEntity = this.GetComponentDataFromEntity<Translation>(true),
                __Components_RawComponents_BuildingDestroyRequest_FromEntity = this.GetComponentDataFromEntity<BuildingDestroyRequest>(true),
                __Components_RawComponents_DelayedDestroy_FromEntity = this.GetComponentDataFromEntity<DelayedDestroy>(true),
                __Systems_DrawSystems_LinkLine_FromEntity = this.GetComponentDataFromEntity<Systems.DrawSystems.LinkLine>(true),
                __Components_LinkFlagReference_FromEntity = this.GetComponentDataFromEntity<LinkFlagReference>(true),
                __Components_RawComponents_Selected_FromEntity = this.GetComponentDataFromEntity<Selected>(true)
            }.ScheduleParallel(WorkLinkTrackSystem_LambdaJob_0_Query, Dependency);
        }

        /// <summary>
        /// Applies a set-link command to every selected, linkable, non-doomed entity. It also
        /// clears old visuals so the first job rebuilds them for the new target on a later update.
        /// </summary>
        [BurstCompile]
        [NoAlias]
        internal struct WorkLinkTrackSystem_LambdaJob_1_Job : IJobEntityBatchWithIndex
        {
            public EntityCommandBuffer.ParallelWriter bufferParallel;

            public EntityCommandBuffer.ParallelWriter destroyBufferParallel;

            public GameStateArchetypesStorage gameStateArchetypesStorage;

            /// <summary>
            /// Ground point from the command. A NaN x means the link follows target instead of a
            /// point.
            /// </summary>
            public float2 position;

            /// <summary>
            /// Target entity from the command; it may be Entity.Null when only a ground point was
            /// given.
            /// </summary>
            public Entity target;

            /// <summary>
            /// Grid size used to snap ground points, taken from the map generator settings; the
            /// snapping below divides by it.
            /// </summary>
            public int cellSize;

            [ReadOnly] public EntityTypeHandle __eTypeHandle;

            [ReadOnly] public ComponentDataFromEntity<WorkTargetLink> __Components_RawComponents_WorkTargetLink_FromEntity;

            [ReadOnly] public ComponentDataFromEntity<Systems.DrawSystems.LinkLine> __Systems_DrawSystems_LinkLine_FromEntity;

            [ReadOnly] public ComponentDataFromEntity<BuilderHouse> __Components_BuilderHouse_FromEntity;

            [ReadOnly] public ComponentDataFromEntity<LinkFlagReference> __Components_LinkFlagReference_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex) {
                // Query index 0 occurs exactly once per scheduling when the query is non-empty.
                // The audio task and game-state updates are therefore queued once per command, not
                // once per entity.
                if (entityInQueryIndex == 0) {
                    bufferParallel.AddComponent(entityInQueryIndex, bufferParallel.CreateEntity(entityInQueryIndex), new PlayActionAudioTask
                    {
                        audioActionAudioType = Audio.ActionAudioEventType.SetFlag
                    });
                    gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, bufferParallel, GameStateUpdateTaskType.LinkFlag);
                    gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, bufferParallel, GameStateUpdateTaskType.Overlay);
                }

                // Choosing the entity itself as the target clears its link instead of making it
                // link to itself.
                if (target.Equals(e))
                {
                    if (__Components_RawComponents_WorkTargetLink_FromEntity.HasComponent(e))
                        bufferParallel.RemoveComponent<WorkTargetLink>(entityInQueryIndex, e);
                }
                else
                {
                    bufferParallel.AddComponent(entityInQueryIndex, e, new WorkTargetLink {
                        Value = target,
                        Point = !double.IsNaN(position.x) ? (float2)((int2)math.floor(position / cellSize) * cellSize) : position
                    });
                }

                // Removing the line makes the first job treat this selected entity as having no
                // visuals. The flag and line for the new target are then created on a later
                // update.
                if (__Systems_DrawSystems_LinkLine_FromEntity.HasComponent(e))
                    bufferParallel.RemoveComponent<Systems.DrawSystems.LinkLine>(entityInQueryIndex, e);
                // Each builder house that gets a new link spawns its own tag entity carrying
                // TriggerRadiusIndicatorBuilders.
                if (__Components_BuilderHouse_FromEntity.HasComponent(e))
                {
                    Entity e1 = bufferParallel.CreateEntity(entityInQueryIndex);
                    bufferParallel.AddComponent<Systems.IndicatorsSystems.TriggerRadiusIndicatorBuilders>(entityInQueryIndex, e1);
                }

                // The old flag is destroyed through the separate destroy buffer, and its reference
                // is removed, so the stale flag does not stay at the previous target.
                if (!__Components_LinkFlagReference_FromEntity.HasComponent(e))
                    return;
                destroyBufferParallel.DestroyEntity(entityInQueryIndex, __Components_LinkFlagReference_FromEntity[e].Value);
                bufferParallel.RemoveComponent<LinkFlagReference>(entityInQueryIndex, e);
            }

            /// <summary>
            /// Walks one chunk, giving each entity its query-wide index as the sort key.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                NativeArray<Entity> nativeArray = chunk.GetNativeArray(__eTypeHandle);
                int count = chunk.Count;
                for (int index = 0; index != count; ++index) {
                    int entityInQueryIndex = indexOfFirstEntityInQuery + index;
                    Entity e = nativeArray[index];
                    OriginalLambdaBody(e, entityInQueryIndex);
                }
            }
        }

        /// <summary>
        /// Only the entity handle is read from chunks, so there is no cached type handle to update
        /// before scheduling here.
        /// </summary>
        private void WorkLinkTrackSystem_LambdaJob_1_Execute(EntityCommandBuffer.ParallelWriter bufferParallel,
                                                             EntityCommandBuffer.ParallelWriter destroyBufferParallel,
                                                             GameStateArchetypesStorage gameStateArchetypesStorage,
                                                             float2 position,
                                                             Entity target,
                                                             int cellSize)
        {
            Dependency = new WorkLinkTrackSystem_LambdaJob_1_Job {
                bufferParallel = bufferParallel,
                destroyBufferParallel = destroyBufferParallel,
                gameStateArchetypesStorage = gameStateArchetypesStorage,
                position = position,
                target = target,
                cellSize = cellSize,
                __eTypeHandle = this.GetEntityTypeHandle(),
                __Components_RawComponents_WorkTargetLink_FromEntity = this.GetComponentDataFromEntity<WorkTargetLink>(true),
                __Systems_DrawSystems_LinkLine_FromEntity = this.GetComponentDataFromEntity<Systems.DrawSystems.LinkLine>(true),
                __Components_BuilderHouse_FromEntity = this.GetComponentDataFromEntity<BuilderHouse>(true),
                __Components_LinkFlagReference_FromEntity = this.GetComponentDataFromEntity<LinkFlagReference>(true)
            }.ScheduleParallel(WorkLinkTrackSystem_LambdaJob_1_Query, Dependency);
        }

        /// <summary>
        /// Resets every selected entity's link to WorkTargetLink.Null when the set-link command
        /// carries no ground position.
        /// </summary>
        [BurstCompile]
        [NoAlias]
        internal struct WorkLinkTrackSystem_LambdaJob_2_Job : IJobEntityBatchWithIndex
        {
            public EntityCommandBuffer.ParallelWriter bufferParallel;

            public GameStateArchetypesStorage gameStateArchetypesStorage;

            [ReadOnly] public EntityTypeHandle __eTypeHandle;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex) {
                // SetComponent requires that the component already exists, and the query
                // guarantees WorkTargetLink is present.
                bufferParallel.SetComponent(entityInQueryIndex, e, WorkTargetLink.Null);
                // Only the entity at index 0 queues the game-state updates and the single
                // radius-indicator trigger, so each happens once per command.
                if (entityInQueryIndex != 0)
                    return;
                gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, bufferParallel, GameStateUpdateTaskType.LinkFlag);
                gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, bufferParallel, GameStateUpdateTaskType.Overlay);
                Entity e1 = bufferParallel.CreateEntity(entityInQueryIndex);
                bufferParallel.AddComponent<Systems.IndicatorsSystems.TriggerRadiusIndicatorBuilders>(entityInQueryIndex, e1);
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                NativeArray<Entity> nativeArray = chunk.GetNativeArray(__eTypeHandle);
                int count = chunk.Count;
                for (int index = 0; index != count; ++index) {
                    int entityInQueryIndex = indexOfFirstEntityInQuery + index;
                    Entity e = nativeArray[index];
                    OriginalLambdaBody(e, entityInQueryIndex);
                }
            }
        }

        private void WorkLinkTrackSystem_LambdaJob_2_Execute(EntityCommandBuffer.ParallelWriter bufferParallel, GameStateArchetypesStorage gameStateArchetypesStorage)
        {
            Dependency = new WorkLinkTrackSystem_LambdaJob_2_Job {
                bufferParallel = bufferParallel,
                gameStateArchetypesStorage = gameStateArchetypesStorage,
                __eTypeHandle = this.GetEntityTypeHandle()
            }.ScheduleParallel(WorkLinkTrackSystem_LambdaJob_2_Query, Dependency);
        }

        /// <summary>
        /// Single-threaded job with a plain command buffer, since it records exactly one game-state
        /// update.
        /// </summary>
        [BurstCompile]
        [NoAlias]
        private struct WorkLinkTrackSystem_LambdaJob_3_Job : IJob
        {
            public EntityCommandBuffer buffer;

            public GameStateArchetypesStorage gameStateArchetypesStorage;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody()
            {
                // Queues a LinkFlag update after the main thread has set hasLinkFlag.
                gameStateArchetypesStorage.UpdateGameState(buffer, GameStateUpdateTaskType.LinkFlag);
            }

            public void Execute() {
                OriginalLambdaBody();
            }
        }

        /// <summary>
        /// Chained after Dependency, so it runs after the jobs scheduled earlier in this update.
        /// </summary>
        private void WorkLinkTrackSystem_LambdaJob_3_Execute(EntityCommandBuffer buffer, GameStateArchetypesStorage gameStateArchetypesStorage) {
            Dependency = new WorkLinkTrackSystem_LambdaJob_3_Job {
                buffer = buffer,
                gameStateArchetypesStorage = gameStateArchetypesStorage
            }.Schedule(Dependency);
        }

        /// <summary>
        /// Same body as the flag-action job, but scheduled when a cancel command clears
        /// hasLinkFlag.
        /// </summary>
        [BurstCompile]
        [NoAlias]
        private struct WorkLinkTrackSystem_LambdaJob_4_Job : IJob
        {
            public EntityCommandBuffer buffer;

            public GameStateArchetypesStorage gameStateArchetypesStorage;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody()
            {
                gameStateArchetypesStorage.UpdateGameState(buffer, GameStateUpdateTaskType.LinkFlag);
            }

            public void Execute() {
                OriginalLambdaBody();
            }
        }

        /// <summary>
        /// Chained after Dependency like the other jobs, so the cancel update is recorded last.
        /// </summary>
        private void WorkLinkTrackSystem_LambdaJob_4_Execute(EntityCommandBuffer buffer, GameStateArchetypesStorage gameStateArchetypesStorage) {
            Dependency = new WorkLinkTrackSystem_LambdaJob_4_Job {
                buffer = buffer,
                gameStateArchetypesStorage = gameStateArchetypesStorage
            }.Schedule(Dependency);
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation() {
            // Both parallel writers for component changes wrap this one buffer, and the IJob jobs
            // write to it directly. As a result, every change except flag destruction lands in the
            // same buffer.
            EntityCommandBuffer changeCommandBuffer1 = ChangeCommandBuffer;
            EntityCommandBuffer.ParallelWriter parallelWriter1 = changeCommandBuffer1.AsParallelWriter();
            EntityCommandBuffer.ParallelWriter parallelWriter2 = DestroyCommandBuffer.AsParallelWriter();
            NativeParallelHashMap<int, Entity> prefabsMap = this.GetSingleton<PrefabsMapSingleton>().prefabsMap;
            // The settings hold a prefab key that is resolved through the prefabs map to the flag
            // prefab entity.
            Entity linkFlagPrefab = prefabsMap[this.GetSingleton<CurrentSettingsSingleton>().globalSettings.data.linkFlagPrefab];
            float elapsedTimeUnscaled = __query_3.GetSingleton<CurrentSessionTimeSingleton>().elapsedTimeUnscaled;
            GameStateArchetypesStorage archetypeStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();
            // The maintenance pass always runs before command handling. Because changes are
            // deferred, it and the command jobs read the same pre-playback state.
            WorkLinkTrackSystem_LambdaJob_0_Execute(parallelWriter1, parallelWriter2, linkFlagPrefab, elapsedTimeUnscaled, archetypeStorage);
            if (HasSingleton<WorkLinkSetCommand>())
            {
                Entity singletonEntity = __query_4.GetSingletonEntity();
                // A command with a ground-position component sets a link; a command without one
                // resets the links of the selected entities.
                if (HasComponent<CommandGroundPositionData>(singletonEntity))
                {
                    float2 value = GetComponent<CommandGroundPositionData>(singletonEntity).value;
                    Entity entity = GetComponent<CommandTargetData>(singletonEntity).value;
                    // The link is set only when there is a target entity or a valid ground point;
                    // with neither, nothing is scheduled for this command.
                    if (entity != Entity.Null || !float.IsNaN(value.x))
                    {
                        int cellSize = this.GetSingleton<CurrentSettingsSingleton>().missionDifficultyConfiguration.mapGenerator.data.common.cellSize;
                        WorkLinkTrackSystem_LambdaJob_1_Execute(parallelWriter1, parallelWriter2, archetypeStorage, value, entity, cellSize);
                    }
                }
                else
                    WorkLinkTrackSystem_LambdaJob_2_Execute(parallelWriter1, archetypeStorage);
            }

            if (HasSingleton<WorkLinkFlagActionCommand>()) {
                // hasLinkFlag is shared game state written on the main thread before the job is
                // scheduled.
                GameState.CommonState.hasLinkFlag = true;
                WorkLinkTrackSystem_LambdaJob_3_Execute(changeCommandBuffer1, archetypeStorage);
            }

            // A cancel acts only while a flag is set, so repeated cancels queue nothing. If both
            // commands arrive in one update, the flag is set and then cleared, and both jobs are
            // scheduled.
            if (!HasSingleton<CancelFlagCommand>() || !GameState.CommonState.hasLinkFlag)
                return;
            GameState.CommonState.hasLinkFlag = false;
            WorkLinkTrackSystem_LambdaJob_4_Execute(changeCommandBuffer1, archetypeStorage);
        }

        /// <summary>
        /// Builds every query and the cached type handle when the system is created, before any
        /// update uses them.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            // Query for the maintenance job; WorkLinkEnabled limits it to entities that are
            // allowed to hold links.
            WorkLinkTrackSystem_LambdaJob_0_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] {
                    ComponentType.ReadOnly<WorkTargetLink>(),
                    ComponentType.ReadOnly<WorkLinkEnabled>()
                },
                Any = new ComponentType[0],
                None = new[] { ComponentType.ReadOnly<CurrentBuildingForConstruction>() },
                Options = EntityQueryOptions.Default
            });
            WorkLinkTrackSystem_LambdaJob_1_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] {
                    ComponentType.ReadOnly<WorkLinkEnabled>(),
                    ComponentType.ReadOnly<Selected>()
                },
                Any = new ComponentType[0],
                None = new[] {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>()
                },
                Options = EntityQueryOptions.Default
            });
            WorkLinkTrackSystem_LambdaJob_2_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] {
                    ComponentType.ReadOnly<Selected>(),
                    ComponentType.ReadOnly<WorkTargetLink>()
                },
                Any = new ComponentType[0],
                None = new[] { ComponentType.ReadOnly<CurrentBuildingForConstruction>() },
                Options = EntityQueryOptions.Default
            });
            // Used to read CurrentSessionTimeSingleton for the flag animation start time.
            __query_3 = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<CurrentSessionTimeSingleton>() },
                Any = new ComponentType[0],
                None = new ComponentType[0],
                Options = EntityQueryOptions.Default
            });
            // Used to fetch the set-link command entity so its position and target components can
            // be read.
            __query_4 = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<WorkLinkSetCommand>() },
                Any = new ComponentType[0],
                None = new ComponentType[0],
                Options = EntityQueryOptions.Default
            });
            // Read-only, matching the job's [ReadOnly] field; it is refreshed before each use.
            __Components_RawComponents_WorkTargetLink_RO_ComponentTypeHandle = GetComponentTypeHandle<WorkTargetLink>(true);
        }
    }
}
