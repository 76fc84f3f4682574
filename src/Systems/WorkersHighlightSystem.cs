/*
 * Shows markers over the workers of selected buildings and keeps the markers in step with those
 * workers. Each update schedules three parallel jobs, chained through Dependency so they run in
 * order. Deselected buildings first lose the HighlighterEnabled tag. Selected untagged buildings
 * then get one marker for each living worker and are tagged, so this happens once per selection.
 * Each existing marker is destroyed when its worker or that worker's building is no longer valid,
 * and otherwise moved to the worker's position. Every structural change goes through command
 * buffers and takes effect at playback, not inside the jobs.
 */
using Attributes;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Systems
{
    [FactionSystem(ScriptableObjectDefinitions.MissionConfiguration.GameFaction.Default)]
    public class WorkersHighlightSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Buildings still tagged HighlighterEnabled that are no longer Selected.
        /// </summary>
        private EntityQuery _deselectedBuildingsWithHighlightQuery;
        /// <summary>
        /// Selected buildings whose workers have not yet been given markers.
        /// </summary>
        private EntityQuery _selectedBuildingsForHighlightQuery;
        /// <summary>
        /// Every marker entity spawned from the highlight prefab.
        /// </summary>
        private EntityQuery _highlightsQuery;

        protected override void OnCreateSimulation()
        {
            // Both building queries exclude buildings under construction, being destroyed, or
            // Enemy. They mirror each other on Selected and HighlighterEnabled, so a building
            // falls into at most one of them at a time.
            _deselectedBuildingsWithHighlightQuery = GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc()
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<HighlighterEnabled>(),
                        ComponentType.ReadOnly<BuildingBase>(),
                        ComponentType.ReadOnly<Translation>(),
                        ComponentType.ReadOnly<WorkerPlace>()
                    },

                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                        ComponentType.ReadOnly<BuildingDestroyRequest>(),
                        ComponentType.ReadOnly<DelayedDestroy>(),
                        ComponentType.ReadOnly<InConstruction>(),
                        ComponentType.ReadOnly<Selected>(),
                        ComponentType.ReadOnly<Enemy>()
                    }
                }
            });

            _selectedBuildingsForHighlightQuery = GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc()
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<Selected>(),
                        ComponentType.ReadOnly<BuildingBase>(),
                        ComponentType.ReadOnly<Translation>(),
                        ComponentType.ReadOnly<WorkerPlace>()
                    },

                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                        ComponentType.ReadOnly<BuildingDestroyRequest>(),
                        ComponentType.ReadOnly<DelayedDestroy>(),
                        ComponentType.ReadOnly<InConstruction>(),
                        ComponentType.ReadOnly<HighlighterEnabled>(),
                        ComponentType.ReadOnly<Enemy>()
                    }
                }
            });

            _highlightsQuery = GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc()
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<HighlightMarker>(),
                        ComponentType.ReadOnly<Translation>()
                    }
                }
            });

            // One query built from the three descriptions matches entities that fit any of them,
            // so the system runs when a building needs a change or at least one marker exists.
            RequireForUpdate(GetEntityQuery(new EntityQueryDesc[]
            {
                _deselectedBuildingsWithHighlightQuery.GetEntityQueryDesc(),
                _selectedBuildingsForHighlightQuery.GetEntityQueryDesc(),
                _highlightsQuery.GetEntityQueryDesc()
            }));

            // HighlightUtility.Initialize reads CurrentSettingsSingleton and PrefabsMapSingleton
            // through GetSingleton, which needs them to exist; these requirements ensure that
            // before any update.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<PrefabsMapSingleton>();
        }

        protected override void OnUpdateSimulation()
        {
            // Parallel writers let every chunk record commands at once; batchIndex serves as the
            // sort key that keeps playback order deterministic.
            var changeBufferParallel = ChangeCommandBuffer.AsParallelWriter();
            var destroyBufferParallel = DestroyCommandBuffer.AsParallelWriter();

            // Each job waits on the previous handle. Markers instantiated by HighlightWorkersJob
            // exist only after playback, so the tracking job first sees them in a later update.
            Dependency = ClearHighlightOnBuildingJob.ScheduleParallel(this, _deselectedBuildingsWithHighlightQuery, changeBufferParallel, Dependency);
            Dependency = HighlightWorkersJob.ScheduleParallel(this, _selectedBuildingsForHighlightQuery, changeBufferParallel, Dependency);
            Dependency = TrackHighlightMarkersStateJob.ScheduleParallel(this, _highlightsQuery, changeBufferParallel, destroyBufferParallel, Dependency);
        }

        [BurstCompile]
        internal struct ClearHighlightOnBuildingJob : IJobEntityBatch
        {
            [ReadOnly]
            private EntityTypeHandle _entityHandleRO;

            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;

            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, EntityCommandBuffer.ParallelWriter changeBufferParallel, JobHandle dependency)
            {
                return new ClearHighlightOnBuildingJob
                {
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _changeBufferParallel = changeBufferParallel
                }.ScheduleParallel(query, dependency);
            }

            /// <summary>
            /// Only the tag is removed here; the markers for this building's workers are destroyed
            /// by TrackHighlightMarkersStateJob once the building is no longer Selected.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var entityArray = batchInChunk.GetNativeArray(_entityHandleRO);
                for (var entitiesInBatchIndex = 0; entitiesInBatchIndex < entityArray.Length; entitiesInBatchIndex++)
                {
                    _changeBufferParallel.RemoveComponent<HighlighterEnabled>(batchIndex, entityArray[entitiesInBatchIndex]);
                }
            }
        }

        [BurstCompile]
        internal struct HighlightWorkersJob : IJobEntityBatch
        {
            [ReadOnly]
            private BufferTypeHandle<WorkerPlace> _workerPlaceBufferHandleRO;
            [ReadOnly]
            private ComponentDataFromEntity<Translation> _translationDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<Dead> _deadDataRO;
            [ReadOnly]
            private EntityTypeHandle _entityHandleRO;

            private HighlightUtility _highlightUtility;

            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;

            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, EntityCommandBuffer.ParallelWriter changeBufferParallel, JobHandle dependency)
            {
                return new HighlightWorkersJob
                {
                    _workerPlaceBufferHandleRO = system.GetBufferTypeHandle<WorkerPlace>(isReadOnly: true),
                    _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                    _deadDataRO = system.GetComponentDataFromEntity<Dead>(true),
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _highlightUtility = HighlightUtility.Initialize(system),
                    _changeBufferParallel = changeBufferParallel
                }.ScheduleParallel(query, dependency);
            }


            /// <summary>
            /// A worker is skipped when it has no Translation, which also covers an entity that no
            /// longer exists, or when it carries Dead. Each marker starts at the worker's current
            /// position.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var entityArray = batchInChunk.GetNativeArray(_entityHandleRO);

                var workersBufferArray = batchInChunk.GetBufferAccessor(_workerPlaceBufferHandleRO);

                for (var entitiesInBatchIndex = 0; entitiesInBatchIndex < entityArray.Length; entitiesInBatchIndex++)
                {
                    var workerPlace = workersBufferArray[entitiesInBatchIndex];
                    for (var i = 0; i < workerPlace.Length; i++)
                    {
                        if (_translationDataRO.HasComponent(workerPlace[i].Worker) && !_deadDataRO.HasComponent(workerPlace[i].Worker))
                        {
                            _highlightUtility.Highlight(workerPlace[i].Worker,
                            _translationDataRO[workerPlace[i].Worker].Value, _changeBufferParallel, batchIndex);
                        }
                    }

                    // The tag is added even when no worker got a marker, so the building is not
                    // processed again while it stays selected; a worker that joins later gets no
                    // marker until the building is selected again.
                    _changeBufferParallel.AddComponent<HighlighterEnabled>(batchIndex, entityArray[entitiesInBatchIndex]);
                }
            }
        }

        [BurstCompile]
        internal struct TrackHighlightMarkersStateJob : IJobEntityBatch
        {
            [ReadOnly]
            private ComponentTypeHandle<HighlightMarker> _highlightMarkerHandleRO;
            [ReadOnly]
            private ComponentDataFromEntity<BuildingDestroyRequest> _buildingDestroyRequestDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<DelayedDestroy> _delayedDestroyDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<Translation> _translationDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<Selected> _selectedDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<Worker> _workerDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<Dead> _deadDataRO;
            [ReadOnly]
            private EntityTypeHandle _entityHandleRO;

            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;
            private EntityCommandBuffer.ParallelWriter _destroyBufferParallel;

            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query,
                EntityCommandBuffer.ParallelWriter changeBufferParallel, EntityCommandBuffer.ParallelWriter destroyBufferParallel, JobHandle dependency)
            {
                return new TrackHighlightMarkersStateJob
                {
                    _highlightMarkerHandleRO = system.GetComponentTypeHandle<HighlightMarker>(true),
                    _buildingDestroyRequestDataRO = system.GetComponentDataFromEntity<BuildingDestroyRequest>(true),
                    _delayedDestroyDataRO = system.GetComponentDataFromEntity<DelayedDestroy>(true),
                    _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                    _selectedDataRO = system.GetComponentDataFromEntity<Selected>(true),
                    _workerDataRO = system.GetComponentDataFromEntity<Worker>(true),
                    _deadDataRO = system.GetComponentDataFromEntity<Dead>(true),
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _changeBufferParallel = changeBufferParallel,
                    _destroyBufferParallel = destroyBufferParallel
                }.ScheduleParallel(query, dependency);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var entityArray = batchInChunk.GetNativeArray(_entityHandleRO);

                var highlightMarkerArray = batchInChunk.GetNativeArray(_highlightMarkerHandleRO);

                for (var entitiesInBatchIndex = 0; entitiesInBatchIndex < entityArray.Length; entitiesInBatchIndex++)
                {
                    // highlightTarget is the worker that the marker was spawned for.
                    var workerEntity = highlightMarkerArray[entitiesInBatchIndex].highlightTarget;

                    // The marker goes when its worker no longer has Translation or Worker, carries
                    // Dead, or is scheduled for DelayedDestroy.
                    if (!_translationDataRO.HasComponent(workerEntity) || !_workerDataRO.HasComponent(workerEntity) || _deadDataRO.HasComponent(workerEntity) || 
                        _delayedDestroyDataRO.HasComponent(workerEntity))
                    {
                        _destroyBufferParallel.DestroyEntity(batchIndex, entityArray[entitiesInBatchIndex]);
                        continue;
                    }

                    // The marker's lifetime then follows the building stored on the worker: it
                    // stays only while that building has Translation, is Selected, and has neither
                    // DelayedDestroy nor BuildingDestroyRequest.
                    var wokerBuildingEntity = _workerDataRO[workerEntity].workerBuilding;

                    if (!_translationDataRO.HasComponent(wokerBuildingEntity) || !_selectedDataRO.HasComponent(wokerBuildingEntity) ||
                        _delayedDestroyDataRO.HasComponent(wokerBuildingEntity) || _buildingDestroyRequestDataRO.HasComponent(wokerBuildingEntity))
                    {
                        _destroyBufferParallel.DestroyEntity(batchIndex, entityArray[entitiesInBatchIndex]);
                        continue;
                    }

                    // A surviving marker copies the worker's Translation on every update, so it
                    // follows a moving worker; the write is deferred to command buffer playback.
                    _changeBufferParallel.SetComponent
                        (batchIndex, entityArray[entitiesInBatchIndex], _translationDataRO[workerEntity]);
                }
            }
        }
    }

    /// <summary>
    /// Spawns marker entities from the prefab that the global settings select; the jobs hold one
    /// instance, built on the main thread when each job is scheduled.
    /// </summary>
    public struct HighlightUtility
    {
        private Entity _highlightPrefab;

        /// <summary>
        /// The settings hold workerSelectionPrefab as a key into prefabsMap, and the map yields the
        /// prefab Entity; both singletons must exist when this runs.
        /// </summary>
        public static HighlightUtility Initialize(SystemBase system)
        {
            return new HighlightUtility
            {
                _highlightPrefab = system.GetSingleton<PrefabsMapSingleton>().prefabsMap[system.GetSingleton<CurrentSettingsSingleton>().globalSettings.data.workerSelectionPrefab]
            };
        }

        /// <summary>
        /// Single-threaded overload that records the instantiation and then sets the marker's
        /// target and starting position.
        /// </summary>
        public void Highlight(Entity target, float3 position, EntityCommandBuffer changeBuffer)
        {
            var highlightEntity = changeBuffer.Instantiate(_highlightPrefab);
            changeBuffer.SetComponent(highlightEntity, new HighlightMarker() { highlightTarget = target });
            changeBuffer.SetComponent(highlightEntity, new Translation() { Value = position });
        }

        /// <summary>
        /// Overload for parallel jobs; all three commands use the same batchIndex sort key, so they
        /// play back in their recorded order.
        /// </summary>
        public void Highlight(Entity target, float3 position, EntityCommandBuffer.ParallelWriter changeBufferParallel, int batchIndex)
        {
            var highlightEntity = changeBufferParallel.Instantiate(batchIndex, _highlightPrefab);
            changeBufferParallel.SetComponent(batchIndex, highlightEntity, new HighlightMarker() { highlightTarget = target });
            changeBufferParallel.SetComponent(batchIndex, highlightEntity, new Translation() { Value = position });
        }
    }
}
