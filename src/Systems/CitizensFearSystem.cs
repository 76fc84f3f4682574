/*
 * Detects enemy units near citizens and marks those citizens as afraid, on two timers that each
 * fire roughly once a second, half a second apart. Whenever either timer fires, the enemy spatial
 * map is cleared and refilled with enemy unit positions on the XZ plane, and the fear passes
 * scheduled after it read that map. Citizens that are not unemployed get a FearTrigger tag, or
 * have an existing InFear timestamp refreshed. Unemployed citizens are instead given a navigation
 * target away from the enemy, near their home building or the town hall, and get InFear only when
 * that request succeeds. Both passes remove InFear once the configured cooldown passes without a
 * fresh sighting, and all structural changes go through the command buffer.
 */
using Attributes;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Components.SharedContainerSingletons;
using Components.SystemStateComponents;
using ScriptableObjectDefinitions;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Systems.ComponentSystemGroups;
using static ScriptableObjectDefinitions.MissionConfiguration;
using Utility;
using Utility.NativeContainers;
using static Components.Navigation;

namespace Systems
{
    [UpdateInGroup(typeof(FightGroup))]
    [FactionSystem(GameFaction.Default)]
    public partial class CitizensFearSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Fear pass for unemployed citizens, run per chunk batch; unlike the employed pass it
        /// moves the citizen itself instead of tagging it with FearTrigger.
        /// </summary>
        [BurstCompile]
        internal struct UnemployedCitizensFearJob : IJobEntityBatch
        {
            [ReadOnly] private GlobalMap _globalMap;
            [ReadOnly] private SpatialSearchMap _enemiesSpatialMap;
            /// <summary>
            /// Writable because FearSearch refreshes the fearCooldown timestamp in place for
            /// citizens already in fear.
            /// </summary>
            private ComponentTypeHandle<InFear> _inFearHandleRW;
            [ReadOnly] private ComponentTypeHandle<Homeless> _homelessHandleRO;
            [ReadOnly] private ComponentTypeHandle<ParentBuildingState> _parentBuildingStateHandleRO;
            [ReadOnly] private EntityTypeHandle _entityHandleRO;
            /// <summary>
            /// Parallel restriction is lifted; each iteration writes only its own index i, so
            /// batches never touch the same element.
            /// </summary>
            [NativeDisableParallelForRestriction] private ComponentTypeHandle<AgentTarget> _navigationAgentTargetHandleRW;
            [NativeDisableParallelForRestriction] private ComponentTypeHandle<AgentStatus> _navigationAgentStatusHandleRW;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
            [ReadOnly] private Navigation _navigationUtility;
            /// <summary>
            /// Entity.Null when no TownHall singleton exists, which makes the town hall fallback in
            /// RequestFearTargetPath fail and no path get requested.
            /// </summary>
            private Entity _townHallEntity;
            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;
            private float _citizenFearCooldown;
            private float _citizenFearRadius;
            /// <summary>
            /// Precomputed so the per-enemy distance test can compare squared distances without a
            /// square root.
            /// </summary>
            private float _citizenFearRadiusSq;
            private float _elapsedTime;
            /// <summary>
            /// Filled in by the job system with the worker thread index; the spatial map's parallel
            /// iteration calls are keyed by it.
            /// </summary>
            [NativeSetThreadIndex] private int _nativeThreadIndex;

            /// <summary>
            /// Builds the job from the system's handles and settings and schedules it over the
            /// query, chaining the GlobalMap read dependency before and after the job.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency, EntityCommandBuffer.ParallelWriter changeBufferParallel,
                ComponentDataFromEntity<Translation> translationDataRO, float elapsedTime,
                SpatialSearchMap enemiesSpatialMap, GameWorldSettings settings, Navigation navigationUtility)
            {
                var townHallEntity = Entity.Null;
                if (system.HasSingleton<TownHall>())
                    townHallEntity = system.GetSingletonEntity<TownHall>();

                var citizenFearCooldown = settings.citizenFearCooldown;
                var citizenFearRadius = settings.citizenFearRadius;
                var citizenFearRadiusSq = settings.citizenFearRadius * settings.citizenFearRadius;

                var globalMap = system.GetContainer<GlobalMap, GlobalMapFriendlySingleton>();
                // The GlobalMap container is read inside the job, so the job must wait for earlier
                // writers to that singleton's container.
                dependency = system.GetReadDependency<GlobalMapFriendlySingleton>(dependency);

                dependency = new UnemployedCitizensFearJob
                {
                    _inFearHandleRW = system.GetComponentTypeHandle<InFear>(false),
                    _homelessHandleRO = system.GetComponentTypeHandle<Homeless>(true),
                    _parentBuildingStateHandleRO = system.GetComponentTypeHandle<ParentBuildingState>(true),
                    _navigationAgentTargetHandleRW = system.GetComponentTypeHandle<AgentTarget>(false),
                    _navigationAgentStatusHandleRW = system.GetComponentTypeHandle<AgentStatus>(false),
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _translationDataRO = translationDataRO,
                    _enemiesSpatialMap = enemiesSpatialMap,
                    _navigationUtility = navigationUtility,
                    _globalMap = globalMap,
                    _changeBufferParallel = changeBufferParallel,
                    _townHallEntity = townHallEntity,
                    _citizenFearCooldown = citizenFearCooldown,
                    _citizenFearRadius = citizenFearRadius, 
                    _citizenFearRadiusSq = citizenFearRadiusSq,
                    _elapsedTime = elapsedTime
                }.ScheduleParallel(query, dependency);
                // Registers this job as a reader, so later writers to the GlobalMap container wait
                // for it to finish.
                system.AddReadDependency<GlobalMapFriendlySingleton>(dependency);
                return dependency;
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // InFear presence is a chunk-level property, so one check covers every entity in
                // the batch.
                var hasInFear = batchInChunk.Has(_inFearHandleRW);
                // A citizen counts as homeless either when tagged Homeless or when it has no
                // ParentBuildingState at all; in both cases a default ParentBuildingState is
                // passed and never read.
                var isHomeless = batchInChunk.Has(_homelessHandleRO) || !batchInChunk.Has(_parentBuildingStateHandleRO);

                var inFearDataArray = batchInChunk.GetNativeArray(_inFearHandleRW);
                var parentBuildingStateDataArray = batchInChunk.GetNativeArray(_parentBuildingStateHandleRO);
                var navigationAgentTargetDataArray = batchInChunk.GetNativeArray(_navigationAgentTargetHandleRW);
                var navigationAgentStatusDataArray = batchInChunk.GetNativeArray(_navigationAgentStatusHandleRW);

                var entities = batchInChunk.GetNativeArray(_entityHandleRO);
                for (int i = 0; i < batchInChunk.Count; i++)
                {
                    // AgentTarget and AgentStatus are copied out, changed through ref in
                    // FearSearch, then written back to the chunk at the end of the iteration.
                    var navigationAgentTargetData = navigationAgentTargetDataArray[i];
                    var navigationAgentStatusData = navigationAgentStatusDataArray[i];
                    FearSearch(entities[i], hasInFear, inFearDataArray, i, batchIndex, isHomeless, isHomeless
                        ? default(ParentBuildingState)
                        : parentBuildingStateDataArray[i], ref navigationAgentTargetData, ref navigationAgentStatusData);

                    // Runs after FearSearch and reads the same array element, so a cooldown
                    // refreshed just now yields a difference of zero and InFear is kept.
                    if (hasInFear) CheckFear(entities[i], inFearDataArray[i], batchIndex);

                    navigationAgentTargetDataArray[i] = navigationAgentTargetData;
                    navigationAgentStatusDataArray[i] = navigationAgentStatusData;
                }
            }

            /// <summary>
            /// Finds the first enemy within the fear radius and reacts to it; citizens already in
            /// fear get their timestamp refreshed and a new path, others get InFear only if a path
            /// could be requested.
            /// </summary>
            private void FearSearch(Entity e, bool isInFear, NativeArray<InFear> inFearData, int entityIndex, int batchIndex,
                bool isHomeless, ParentBuildingState parentBuildingState, ref AgentTarget navigationAgentTarget, ref AgentStatus navigationAgentStatus)
            {
                // While a navigation request is pending the citizen is skipped entirely, including
                // the timestamp refresh.
                if (navigationAgentStatus.RequestInProgress)
                    return;
                
                var translation = _translationDataRO[e].Value;
                // The map search is seeded with the fear radius, but candidates are still checked
                // against the exact squared radius below.
                _enemiesSpatialMap.BeginIterateParallel(translation.xz, _citizenFearRadius, 0f, _nativeThreadIndex);
                while (_enemiesSpatialMap.IterateParallel(out var isNeighbour,
                           out var iteratorFinished, _nativeThreadIndex) && !iteratorFinished)
                {
                    var enemyEntity = _enemiesSpatialMap.GetCurrentEntityParallel(_nativeThreadIndex);
                    // Skips entries flagged isNeighbour, empty entity slots and enemies whose
                    // Translation no longer exists.
                    if (isNeighbour || enemyEntity == default(Entity) ||
                        !_translationDataRO.HasComponent(enemyEntity))
                        continue;

                    var enemyEntityPos = _translationDataRO[enemyEntity].Value.xz;
                    if (math.distancesq(enemyEntityPos, translation.xz) <= _citizenFearRadiusSq)
                    {
                        if (isInFear)
                        {
                            var infear = inFearData[entityIndex];
                            infear.fearCooldown = _elapsedTime;
                            inFearData[entityIndex] = infear;

                            // The result is ignored here: the fear timestamp is already refreshed
                            // whether or not a new path is found.
                            RequestFearTargetPath(e, batchIndex, isHomeless, translation, enemyEntityPos,
                                parentBuildingState, ref navigationAgentTarget, ref navigationAgentStatus);

                            break;
                        }

                        // InFear is added only after a successful request, so a citizen with
                        // nowhere to flee stays unafraid and is retried on the next pass.
                        if (RequestFearTargetPath(e, batchIndex, isHomeless, translation, enemyEntityPos,
                                parentBuildingState, ref navigationAgentTarget, ref navigationAgentStatus))
                            _changeBufferParallel.AddComponent(batchIndex, e, new InFear
                            {
                                fearCooldown = _elapsedTime
                            });

                        // Only the nearest-found enemy matters; one reaction per citizen per pass.
                        break;
                    }
                }
            }

            /// <summary>
            /// Picks a flee destination and issues a forced navigation request, returning false
            /// when no anchor, region or free position exists.
            /// </summary>
            private bool RequestFearTargetPath(Entity e, int batchIndex, bool isHomeless, float3 translation,
                float2 enemyEntityPos,
                ParentBuildingState parentBuildingState, ref AgentTarget navigationAgentTarget, ref AgentStatus navigationAgentStatus)
            {
                // Unit vector from the enemy to the citizen scaled to 5; for citizen (10,0) and
                // enemy (7,4), the difference (3,-4) has length 5, so direction is (3,-4).
                // normalizesafe gives zero when both positions coincide.
                var direction = math.normalizesafe(translation.xz - enemyEntityPos) * 5;

                float2 citizenPos;
                // The offset is applied to the home building when it has a position, otherwise to
                // the town hall; with the example above and a building at (20,20) the target is
                // (23,16).
                if (!isHomeless && _translationDataRO.HasComponent(parentBuildingState.value))
                    citizenPos = _translationDataRO[parentBuildingState.value].Value.xz + direction;
                else if (_translationDataRO.HasComponent(_townHallEntity))
                    citizenPos = _translationDataRO[_townHallEntity].Value.xz + direction;
                else
                    return false;
                
                // The region comes from the citizen's current position, not from the target, so
                // the free position is searched in the area the citizen is in.
                var regionId = _globalMap.GetAreaIdByPosition(translation.xz);
                if (regionId < 0 || !_globalMap.GetFirstFreePosition(citizenPos, out var outputPosition,
                        regionId))
                    return false;

                // Overwrites both agent components through out parameters, replacing any earlier
                // target.
                _navigationUtility.ForceRequest(outputPosition, out navigationAgentTarget, out navigationAgentStatus);

                return true;
            }

            private void CheckFear(Entity e, InFear inFearData, int batchIndex)
            {
                // Strictly greater: with cooldown 5 and fearCooldown 10, InFear is removed at
                // elapsed 15.5 but kept at exactly 15.
                if (_elapsedTime - inFearData.fearCooldown > _citizenFearCooldown)
                {
                    _changeBufferParallel.RemoveComponent<InFear>(batchIndex, e);
                }
            }
        }

        private const int SEARCH_RESOLUTION = 20;

        /// <summary>
        /// Starts at zero, so the employed pass fires on the first update.
        /// </summary>
        private float _commonRefreshCooldown;
        /// <summary>
        /// Set to 0.5 in OnCreateSimulation so the unemployed pass fires half a second after the
        /// employed one.
        /// </summary>
        private float _unemployedRefreshCooldown;
        /// <summary>
        /// Filled by WithStoreEntityQueryInField in PrepareEnemies and used to size the spatial map
        /// before it is refilled.
        /// </summary>
        private EntityQuery _queryEnemy;
        private EntityQuery _unemployedCitizensQuery;
        private SpatialSearchMap _enemiesSpatialMap;
        private Navigation _navigationUtility;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // Update runs only while these singletons exist, which the GetSingleton calls in
            // OnUpdateSimulation depend on.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();

            // Unemployed citizens that are not dead, destroyed, exploded, enemies or units; the
            // employed pass uses the complementary Unemployed filter.
            _unemployedCitizensQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<Citizen>(), ComponentType.ReadOnly<Unemployed>(), ComponentType.ReadOnly<Translation>() },
                None = new[] { ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<Exploded>(),
                    ComponentType.ReadOnly<Enemy>(), ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<Dead>() }
            });

            _unemployedRefreshCooldown = .5f;
            _navigationUtility = Navigation.Initialize(this);
        }

        protected override void OnStartRunning()
        {
            // The spatial map is created when the system starts running rather than in
            // OnCreateSimulation.
            _enemiesSpatialMap.LazyInitialize(this, SEARCH_RESOLUTION, true, withLowLevel: true);
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            _enemiesSpatialMap.SafeDispose();
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Each timer, once at or below zero, fires this frame and is reset to 1; otherwise it
            // counts down by the frame time.
            var refreshCooldown = _commonRefreshCooldown <= 0f;
            var unemployedRefreshCooldown = _unemployedRefreshCooldown <= 0f;
            if (!refreshCooldown)
                _commonRefreshCooldown -= Time.DeltaTime;
            else
                _commonRefreshCooldown = 1f;
            if (!unemployedRefreshCooldown)
                _unemployedRefreshCooldown -= Time.DeltaTime;
            else
                _unemployedRefreshCooldown = 1f;
            
            // Frames where neither timer fires skip the map rebuild and both passes.
            if (!refreshCooldown && !unemployedRefreshCooldown) return;

            var globalGameWorldSettings = GetSingleton<CurrentSettingsSingleton>().globalSettings.data;

            // Local copy because the ForEach lambdas cannot capture fields of the system.
            var enemiesSpatialMap = _enemiesSpatialMap;
            // The map is rebuilt before either pass is scheduled; both passes read it through the
            // chained Dependency.
            PrepareEnemies(enemiesSpatialMap);

            // Component additions and removals are deferred to this buffer and take effect only
            // when it is played back.
            var changeBufferParallel = ChangeCommandBuffer.AsParallelWriter();
            var translationDataRO = GetComponentDataFromEntity<Translation>(true);

            // Refreshes the navigation utility before it is copied into the unemployed job.
            _navigationUtility.Update(this);
            var elapsedTime = GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
            if (refreshCooldown)
                ProcessWorkersFear(enemiesSpatialMap, changeBufferParallel, translationDataRO, globalGameWorldSettings, elapsedTime);

            if (unemployedRefreshCooldown)
                Dependency = UnemployedCitizensFearJob.ScheduleParallel(this, _unemployedCitizensQuery,
                    Dependency, changeBufferParallel, translationDataRO, elapsedTime, enemiesSpatialMap,
                    globalGameWorldSettings, _navigationUtility);
        }

        /// <summary>
        /// Clears the map, checks its capacity against the enemy query, then schedules a parallel
        /// fill with every matching enemy's XZ position.
        /// </summary>
        private void PrepareEnemies(SpatialSearchMap enemiesSpatialMap)
        {
            Dependency = enemiesSpatialMap.ClearAndCheckCapacityAsync(_queryEnemy, Dependency);

            // Enemies that are inside, disabled, exploded, dead or awaiting destruction are left
            // out, so they never cause fear.
            Entities
                .WithAll<Unit, Enemy>()
                .WithNone<Exploded, IsInside, WaveUnitDisabled>()
                .WithNone<DelayedDestroy, Dead>()
                .WithStoreEntityQueryInField(ref _queryEnemy)
                .ForEach((Entity e, in Translation translation) =>
                {
                    enemiesSpatialMap.AddParallel(translation.Value.xz, e);
                }).ScheduleParallel();
        }

        /// <summary>
        /// Employed-citizen pass: tags citizens with FearTrigger or refreshes InFear, then removes
        /// InFear after the cooldown.
        /// </summary>
        private void ProcessWorkersFear(SpatialSearchMap enemiesSpatialMap, EntityCommandBuffer.ParallelWriter changeBufferParallel,
            ComponentDataFromEntity<Translation> translationDataRO, GameWorldSettings settings, float elapsedTime)
        {
            // Writable lookup with the parallel restriction lifted; each iteration writes only its
            // own entity's InFear.
            var inFearDataRW = GetComponentDataFromEntity<InFear>();

            var citizenFearCooldown = settings.citizenFearCooldown;
            var citizenFearRadius = settings.citizenFearRadius;
            var citizenFearRadiusSq = settings.citizenFearRadius * settings.citizenFearRadius;

            // Citizens already carrying FearTrigger are excluded, so the tag is not queued again
            // while it is still present.
            Entities
                .WithAll<Citizen, Translation>()
                .WithNone<Dead, DelayedDestroy, Exploded>()
                .WithNone<Enemy, Unit, Unemployed>()
                .WithNone<FearTrigger>()
                .WithReadOnly(enemiesSpatialMap)
                .WithReadOnly(translationDataRO)
                .WithNativeDisableParallelForRestriction(inFearDataRW)
                .ForEach((Entity e, int entityInQueryIndex, int nativeThreadIndex) =>
                {
                    var translation = translationDataRO[e].Value;
                    // Same nearest-enemy search as FearSearch in the unemployed job, without the
                    // navigation step.
                    enemiesSpatialMap.BeginIterateParallel(translation.xz, citizenFearRadius, 0f, nativeThreadIndex);
                    while (enemiesSpatialMap.IterateParallel(out var isNeighbour, out var iteratorFinished, nativeThreadIndex) && !iteratorFinished)
                    {
                        var enemyEntity = enemiesSpatialMap.GetCurrentEntityParallel(nativeThreadIndex);
                        // An enemy counts only if it is not flagged isNeighbour, exists, has a
                        // Translation and lies within the squared radius.
                        if (!isNeighbour && enemyEntity != default(Entity) && translationDataRO.HasComponent(enemyEntity)
                            && math.distancesq(translationDataRO[enemyEntity].Value.xz, translation.xz) <= citizenFearRadiusSq)
                        {
                            // fear
                            if (inFearDataRW.HasComponent(e))
                            {
                                // Refreshing to the current time keeps the removal check below
                                // from firing in this same pass.
                                var infear = inFearDataRW[e];
                                infear.fearCooldown = elapsedTime;
                                inFearDataRW[e] = infear;
                            }
                            else if (!HasComponent<IsInside>(e))
                                changeBufferParallel.AddComponent<FearTrigger>(entityInQueryIndex, e);

                            // Stops at the first qualifying enemy; citizens inside a building are
                            // neither tagged nor refreshed unless already in fear.
                            break;
                        }
                    }

                    // Uses the value possibly refreshed above, so only citizens with no enemy in
                    // range for longer than the cooldown lose InFear.
                    if (inFearDataRW.HasComponent(e) && elapsedTime - inFearDataRW[e].fearCooldown > citizenFearCooldown)
                    {
                        changeBufferParallel.RemoveComponent<InFear>(entityInQueryIndex, e);
                    }
                }).ScheduleParallel();
        }
    }
}
