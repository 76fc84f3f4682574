/*
 * Decides for each building under construction or upgrade whether a builder's work radius reaches
 * it, and queues a "no builders" indicator (world and UI) or its removal. A pass runs only while a
 * TriggerRadiusIndicatorBuilders entity exists, and the trigger is queued for destruction at the
 * start of the pass. Three jobs are chained through Dependency in a fixed order. The first clears
 * and sizes the persistent area map, the second fills it in parallel with builder houses keyed by
 * map area id, and the third reads it for every target building. The shared global map is
 * read-only throughout, and its read dependency is fetched before the jobs and registered after
 * them.
 */
using System.Runtime.CompilerServices;
using Attributes;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using ScriptableObjectDefinitions.ConfigOverrides;
using static ScriptableObjectDefinitions.MissionConfiguration;
using Systems.GameStateSystems;
using UI.HelpersStorage;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EntityCommands;
using Utility.EnumsStorage;
using Utility.NativeContainers;

namespace Systems.IndicatorsSystems
{
    [UpdateInGroup(typeof(SimulationSystemGroup))]
    [FactionSystem(GameFaction.Default)]
    public class RadiusIndicatorsHandlerSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Entities whose presence requests a pass; they are consumed each update.
        /// </summary>
        private EntityQuery _triggerQuery;
        /// <summary>
        /// Friendly buildings still in construction or upgrade, excluding those being destroyed,
        /// pending placement or belonging to the enemy.
        /// </summary>
        private EntityQuery _targetsQuery;
        /// <summary>
        /// Living builder workers with a position; dead, exploded or pending-destroy ones are
        /// skipped.
        /// </summary>
        private EntityQuery _buildersQuery;
        /// <summary>
        /// Maps a global-map area id to builder house entities with a worker in that area. It is
        /// rebuilt every pass, and the same house can appear several times under one key.
        /// </summary>
        private NativeParallelMultiHashMap<int, Entity> _buildersAreas;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            PrepareQueries();

            // Together with the two RequireForUpdate calls, this means the system updates only
            // when the game is running, the friendly global map exists, and both a trigger and at
            // least one target building are present.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<GlobalMapFriendlySingleton>();
            RequireForUpdate(_triggerQuery);
            RequireForUpdate(_targetsQuery);

            // Starts with capacity 1; the resize job raises it before any parallel write.
            _buildersAreas = new NativeParallelMultiHashMap<int, Entity>(1, Allocator.Persistent);
        }
        private void PrepareQueries()
        {
            _triggerQuery = GetEntityQuery(typeof(TriggerRadiusIndicatorBuilders));
            _targetsQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
               ComponentType.ReadOnly<ConstructionWorkCollector>(),
               ComponentType.ReadOnly<BuildingBase>(),
               ComponentType.ReadOnly<Translation>()
                },
                Any = new ComponentType[]
                {
              ComponentType.ReadOnly<InConstruction>(),
              ComponentType.ReadOnly<InUpgrade>()
                },
                None = new ComponentType[]
                {
              ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
              ComponentType.ReadOnly<BuildingDestroyRequest>(),
              ComponentType.ReadOnly<DelayedDestroy>(),
              ComponentType.ReadOnly<Enemy>(),
                }
            });
            _buildersQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
              ComponentType.ReadOnly<Translation>(),
              ComponentType.ReadOnly<Worker>(),
              ComponentType.ReadOnly<Builder>()
                },
                None = new ComponentType[]
                {
              ComponentType.ReadOnly<DelayedDestroy>(),
              ComponentType.ReadOnly<Dead>(),
              ComponentType.ReadOnly<Exploded>()
                }
            });
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            if (_buildersAreas.IsCreated)
                _buildersAreas.Dispose();
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Queued before the sandbox check, so the trigger is used up even when the pass
            // returns early.
            DestroyCommandBuffer.DestroyEntitiesForEntityQuery(_triggerQuery);

            // In sandbox with immediate construction, buildings finish at once, so no builder
            // coverage is evaluated and no indicator requests are queued.
            if (GameState.Settings.missionConfiguration.type == MissionType.Sandbox)
            {
                var sandboxOverride = GameState.Settings.sandboxOverride;
                if (sandboxOverride != null && sandboxOverride.Value.cheats.immediateConstruction)
                {
                    return;
                }
            }

            // Fetches the shared map and chains its read dependency in, so the jobs below wait for
            // any pending writer of the map.
            GlobalMap globalMap = SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(this);
            Dependency = SharedNativeContainersUtility.GetReadDependency<GlobalMapFriendlySingleton>(this, Dependency);

            HandleBuildersInRadiusTrigger(globalMap);

            // Registers this system's final job handle as a reader, so later writers of the global
            // map wait for these jobs.
            SharedNativeContainersUtility.AddReadDependency<GlobalMapFriendlySingleton>(this, Dependency);
        }

        private void HandleBuildersInRadiusTrigger(GlobalMap globalMap)
        {
            var buildersAreas = _buildersAreas;

            var buildersAreasParallel = buildersAreas.AsParallelWriter();

            // Times 4 because a worker inside its house adds its house under up to four edge-point
            // areas; others add one entry. For example, 10 builders give capacity 40.
            int bufferCountForChunk = _buildersQuery.CalculateEntityCountWithoutFiltering() * 4;

            // Must be scheduled before the populate job: the parallel writer cannot grow the map,
            // so capacity has to be set and old entries cleared first.
            Indicator_ResizeBuildersMap_Execute(buildersAreas, bufferCountForChunk);

            Indicator_PopulateBuildersAreasHashSet_Execute(globalMap, buildersAreasParallel);

            // Scheduled after population on the same Dependency chain, so it reads a complete map.
            // Commands go to the change buffer with the batch index as sort key.
            Dependency = CheckBuildersInRadius.ScheduleParallel(this, _targetsQuery, globalMap, buildersAreas, ChangeCommandBuffer.AsParallelWriter(), Dependency);
        }

        private void Indicator_PopulateBuildersAreasHashSet_Execute(GlobalMap globalMap, NativeParallelMultiHashMap<int, Entity>.ParallelWriter buildersAreasParallel)
        {
            var job = new Indicator_PopulateBuildersAreasHashSet_Job
            {
                globalMap = globalMap,
                buildersAreasParallel = buildersAreasParallel,
                entityTypeHandle = GetEntityTypeHandle(),
                translationTypeHandle = GetComponentTypeHandle<Translation>(true),
                workerTypeHandle = GetComponentTypeHandle<Worker>(true),
                inConstructionData = GetComponentDataFromEntity<InConstruction>(true),
                buildingBaseData = GetComponentDataFromEntity<BuildingBase>(true),
                isInsideData = GetComponentDataFromEntity<IsInside>(true)
            };
            Dependency = job.ScheduleParallel(_buildersQuery, Dependency);
        }

        private void Indicator_ResizeBuildersMap_Execute(NativeParallelMultiHashMap<int, Entity> buildersAreas, int buildersCount)
        {
            var job = new Indicator_ResizeBuildersMap_Job
            {
                buildersAreas = buildersAreas,
                buildersCount = buildersCount
            };
            Dependency = job.Schedule(Dependency);
        }

        /// <summary>
        /// For each target building, finds whether any builder house's work circle intersects the
        /// building's bounds. It then queues either a show or a hide request for the NoBuilders
        /// indicator, in both its world and UI forms.
        /// </summary>
        [BurstCompile]
        internal struct CheckBuildersInRadius : IJobEntityBatch
        {
            [ReadOnly] private EntityTypeHandle _entityHandleRO;
            [ReadOnly] private ComponentTypeHandle<ConstructionWorkCollector> _constructionWorkCollectorHandleRO;
            [ReadOnly] private ComponentTypeHandle<BuildingBase> _buildingBaseHandleRO;

            [ReadOnly] private ComponentDataFromEntity<WorkTargetLink> _workTargetLinkDataRO;
            [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
            [ReadOnly] private ComponentDataFromEntity<WorkRadius> _workRadiusDataRO;

            [ReadOnly] private NativeParallelMultiHashMap<int, Entity> _buildersAreas;

            [ReadOnly] private GlobalMap _globalMap;

            private EntityCommandBuffer.ParallelWriter _changeBuffer;

            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, GlobalMap globalMap,
                NativeParallelMultiHashMap<int, Entity> buildersAreas, EntityCommandBuffer.ParallelWriter changeBuffer, JobHandle dependency)
            {
                var job = new CheckBuildersInRadius
                {
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _constructionWorkCollectorHandleRO = system.GetComponentTypeHandle<ConstructionWorkCollector>(true),
                    _buildingBaseHandleRO = system.GetComponentTypeHandle<BuildingBase>(true),
                    _workTargetLinkDataRO = system.GetComponentDataFromEntity<WorkTargetLink>(true),
                    _buildingBaseDataRO = system.GetComponentDataFromEntity<BuildingBase>(true),
                    _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                    _workRadiusDataRO = system.GetComponentDataFromEntity<WorkRadius>(true),

                    _buildersAreas = buildersAreas,

                    _globalMap = globalMap,
                    _changeBuffer = changeBuffer
                };

                return job.ScheduleParallel(query, dependency);
            }

            /// <summary>
            /// Per-batch scratch state: the command wrapper is built once per batch with the batch
            /// index as sort key, and the entity fields are overwritten for each entity in the
            /// loop.
            /// </summary>
            struct CurrentData
            {
                public CommandBufferParallelCommands ChangeBufferParallelCommands;
                public Entity Entity { get { return _entity; } }
                public BuildingBase BuildingBaseData { get { return _buildingBaseData; } }
                public bool AlreadyInConstruction { get { return _alreadyInConstruction; } }
                public readonly int BatchIndex { get { return _batchIndex; } }

                private Entity _entity;
                private BuildingBase _buildingBaseData;
                private bool _alreadyInConstruction;

                private readonly int _batchIndex;

                public CurrentData(int batchIndex, ref CheckBuildersInRadius jobData)
                {
                    ChangeBufferParallelCommands = new CommandBufferParallelCommands(jobData._changeBuffer, batchIndex, Entity.Null);

                    _batchIndex = batchIndex;
                    _entity = Entity.Null;
                    _buildingBaseData = new BuildingBase();
                    _alreadyInConstruction = false;
                }

                public void SetPerEntityData(Entity entity, BuildingBase buildingBase, ConstructionWorkCollector constructionWorkCollector)
                {
                    _entity = entity;
                    _buildingBaseData = buildingBase;
                    // A building that already has workers assigned counts as covered and skips the
                    // radius search.
                    _alreadyInConstruction = constructionWorkCollector.WorkersCount > 0;
                }
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                CurrentData currentData = new CurrentData(batchIndex, ref this);

                var entityArray = batchInChunk.GetNativeArray(_entityHandleRO);
                var buildingBaseArray = batchInChunk.GetNativeArray(_buildingBaseHandleRO);
                var constructionWorkCollectorArray = batchInChunk.GetNativeArray(_constructionWorkCollectorHandleRO);

                for (int i = 0; i < entityArray.Length; i++)
                {
                    currentData.SetPerEntityData(entityArray[i], buildingBaseArray[i], constructionWorkCollectorArray[i]);

                    ProcessBuilding(ref currentData);
                }
            }

            /// <summary>
            /// Every building gets exactly one outcome per pass, show or hide. Buildings whose four
            /// edge points all fall outside the map are marked as having no builders, without a
            /// search.
            /// </summary>
            private void ProcessBuilding(ref CurrentData data)
            {
                if (!CalculateMapPosition(ref data, out float2x4 points, out int4 regions, out int4 areas, out bool4 pointResults))
                {
                    AddIndicator(ref data);
                    return;
                }

                bool hasBuilderInRadius = data.AlreadyInConstruction;

                if (!hasBuilderInRadius)
                {
                    // Checks up to four edge points, skipping those off the map. Several points
                    // can share an area id, so the same houses may be scanned again; the result
                    // does not change.
                    for (int i = 0; i < 4; i++)
                    {
                        if (!pointResults[i])
                            continue;
                        int areaId = areas[i];
                        // Walks every house stored under this area. The do/while is needed because
                        // TryGetFirstValue already yields the first entry.
                        if (_buildersAreas.TryGetFirstValue(areaId, out var builderHouseEntity, out var iterator))
                        {
                            do
                            {
                                CalculateAnchorAndRadius(builderHouseEntity, out var anchorPosition, out var radius, out var isOddBuilding);
                                if (HasBuilderInRadius(ref data, anchorPosition, isOddBuilding, radius))
                                {
                                    hasBuilderInRadius = true;
                                    break;
                                }
                            }
                            while (_buildersAreas.TryGetNextValue(out builderHouseEntity, ref iterator));
                        }
                        // Stops scanning the remaining edge points once one house has been found
                        // in range.
                        if (hasBuilderInRadius)
                            break;
                    }
                }

                if (hasBuilderInRadius)
                {
                    RemoveIndicator(ref data);
                }
                else
                    AddIndicator(ref data);

            }

            private void AddIndicator(ref CurrentData data)
            {
                IndicatorsUtility.AddIndicator(data.ChangeBufferParallelCommands, IndicatorType.NoBuilders, data.Entity);
                IndicatorsUtility.AddUiIndicator(data.ChangeBufferParallelCommands, UIIndicatorType.NoBuilders, data.Entity, 0);
            }

            private void RemoveIndicator(ref CurrentData data)
            {
                IndicatorsUtility.RemoveIndicator(data.ChangeBufferParallelCommands, IndicatorType.NoBuilders, data.Entity);
                IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferParallelCommands, UIIndicatorType.NoBuilders, data.Entity, 0);
            }

            /// <summary>
            /// Returns false only when none of the four edge points lies on the map. The zero
            /// assignments satisfy the out parameters before the call overwrites them.
            /// </summary>
            private bool CalculateMapPosition(ref CurrentData data, out float2x4 points, out int4 regions, out int4 areas, out bool4 pointResults)
            {
                points = float2x4.zero;
                regions = int4.zero;
                areas = int4.zero;

                var bounds = data.BuildingBaseData.currentMapWorldBounds;

                pointResults = _globalMap.GetBuildingEdgePoints(bounds, out points, out regions, out areas);
                return math.any(pointResults);
            }
            /// <summary>
            /// A house with a WorkTargetLink works around the linked point: its radius is the
            /// floored WorkRadius and it is always treated as odd. Other houses work around their
            /// own position, and the helper may adjust the radius from the building's width and
            /// length.
            /// </summary>
            private void CalculateAnchorAndRadius(Entity builderHouseEntity, out float2 anchorPosition, out int radius, out bool isOddBuilding)
            {
                isOddBuilding = false;
                anchorPosition = float2.zero;
                radius = 0;
                if (_workTargetLinkDataRO.HasComponent(builderHouseEntity))
                {
                    isOddBuilding = true;
                    anchorPosition = _workTargetLinkDataRO[builderHouseEntity].Point;
                    radius = (int)math.floor(_workRadiusDataRO[builderHouseEntity].Value);
                }
                else
                {
                    radius = _workRadiusDataRO[builderHouseEntity].Value;
                    var translation = _translationDataRO[builderHouseEntity];
                    anchorPosition = translation.Value.xz;
                    var bb = _buildingBaseDataRO[builderHouseEntity];
                    isOddBuilding = UtilityMethods.GetIsOddBuildingAndModifyRadius(bb.value.Value.width, bb.value.Value.length, ref radius);
                }
            }

            /// <summary>
            /// Tests the building's world bounds against a circle at the anchor. The radius is
            /// measured with the map cell size and the odd flag.
            /// </summary>
            private bool HasBuilderInRadius(ref CurrentData data, float2 anchorPosition, bool isOddBuilding, int radius)
            {
                var bounds = data.BuildingBaseData.currentMapWorldBounds;
                return UtilityMethods.CircleIntersectRect(bounds, anchorPosition, radius, _globalMap.CellSize, isOddBuilding);
            }
        }

        [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard)]
        [NoAlias]
        internal struct Indicator_PopulateBuildersAreasHashSet_Job : IJobEntityBatchWithIndex
        {
            [ReadOnly] public GlobalMap globalMap;
            public NativeParallelMultiHashMap<int, Entity>.ParallelWriter buildersAreasParallel;
            [ReadOnly] public EntityTypeHandle entityTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Translation> translationTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Worker> workerTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<InConstruction> inConstructionData;
            [ReadOnly] public ComponentDataFromEntity<BuildingBase> buildingBaseData;
            [ReadOnly] public ComponentDataFromEntity<IsInside> isInsideData;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias] in Translation translation, [NoAlias] in Worker workerData)
            {

                // Workers whose own house is still being built, or has no BuildingBase, contribute
                // nothing.
                if (inConstructionData.HasComponent(workerData.workerBuilding))
                    return;
                if (!buildingBaseData.HasComponent(workerData.workerBuilding))
                    return;
                var points = float2x4.zero;
                // A worker inside its house has no useful position of its own, so the house
                // bounds' edge points decide the areas. The house is added once for each on-map
                // point.
                if (isInsideData.HasComponent(e))
                {
                    var bb = buildingBaseData[workerData.workerBuilding];
                    var availableMapGridWorldBounds = bb.currentMapWorldBounds;
                    var hasPoints = globalMap.GetBuildingEdgePoints(availableMapGridWorldBounds, out var _, out var regions, out var areas);
                    if (!math.any(hasPoints))
                        return;
                    for (int index = 0; index < 4; index++)
                    {
                        if (!hasPoints[index])
                            continue;
                        buildersAreasParallel.Add(areas[index], workerData.workerBuilding);
                    }
                    return;
                }

                // An outside worker is registered under the single area containing its position;
                // all four columns get the same point.
                points.c0 = points.c1 = points.c2 = points.c3 = translation.Value.xz;

                // A negative region id means the position has no region on the map, and the worker
                // is ignored.
                if (globalMap.GetRegionIdByPosition(points.c0) < 0)
                {
                    return;
                }

                buildersAreasParallel.Add(globalMap.GetAreaIdByPosition(points.c0), workerData.workerBuilding);
            }
            /// <summary>
            /// Iterates the whole chunk and passes each entity with its query-wide index (chunk
            /// start plus offset) into the per-entity body.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entities = chunk.GetNativeArray(entityTypeHandle);
                var translations = chunk.GetNativeArray(translationTypeHandle);
                var workers = chunk.GetNativeArray(workerTypeHandle);
                var count = chunk.Count;
                for (int i = 0; i != count; i++)
                {
                    int entityInQueryIndex = indexOfFirstEntityInQuery + i;
                    var e = entities[i];
                    var translation = translations[i];
                    var worker = workers[i];
                    OriginalLambdaBody(e, entityInQueryIndex, in translation, in worker);
                }
            }
        }

        [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard)]
        [NoAlias]
        private struct Indicator_ResizeBuildersMap_Job : IJob
        {
            public NativeParallelMultiHashMap<int, Entity> buildersAreas;
            public int buildersCount;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody()
            {
                // Clearing drops last pass's entries. The capacity is kept and only grows, so a
                // drop in builder count does not shrink the allocation.
                buildersAreas.Clear();

                // resize HashMap to max capacity for calculated builders count
                if (buildersAreas.Capacity < buildersCount)
                    buildersAreas.Capacity = buildersCount;
            }
            public void Execute()
            {
                OriginalLambdaBody();
            }
        }
    }
}
