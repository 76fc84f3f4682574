/*
 * Moves navigation agents each frame by scheduling one parallel chunk job over every entity that
 * has rotation, heading, translation, animation and navigation components and carries none of the
 * excluding tags. Before that job, the system schedules two jobs that rebuild a map from cell
 * index to slowdown factor for finished spike traps, and it registers itself as a reader of both
 * global maps and the skills container. For each entity, the job copies its components into a
 * scratch struct, clamps it into the playable area, updates fog visibility, and then moves it. It
 * first tries a straight-line shortcut (cached force, worker target, tower), then falls back to
 * path requests, region-link shortcuts and flow-field forces. Finally it writes the copies back.
 * Path requests go into two shared queues, and the final job handle becomes the fog map's
 * dependency.
 */
using Attributes;
using Components;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.NativeContainers;
using EnumsStorage = Utility.EnumsStorage;
using RawComponents = Components.RawComponents;
using Skills = Components.Skills;
using Structs = Components.Structs;
using SingletonComponents = Components.SingletonComponents;
using NativeContainerTrackers = Components.NativeContainerTrackers;
using SharedContainerSingletons = Components.SharedContainerSingletons;

namespace Systems
{
    /// <summary>
    /// Ordered after PathFindingSystem inside the pathfinding group, so that system's update for
    /// the frame has already run when this one schedules.
    /// </summary>
    [UpdateInGroup(typeof(ComponentSystemGroups.PathFindingGroup))]
    [UpdateAfter(typeof(PathFindingSystem))]
    public class MoveSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Caps how many region-link hops the link-shortcut loop in ProcessCommonMovement may
        /// follow for simplified-move units (chunks with WaveHolderReference or WithFinalWave). It
        /// is also passed as the extra limit argument of GridTraversalFree when each link is
        /// tested.
        /// </summary>
        private const int WAVE_UNIT_STRAIGHT_PATH_NODES_LIMIT = 8;
        
        /// <summary>
        /// Countdown in seconds shared across frames. MoveJob.ScheduleParallel reads it by ref to
        /// decide whether this frame stores lastPosition for every entity. It resets the counter to
        /// 1 when it reaches zero.
        /// </summary>
        private float _updateLastPositionCounter;
        
        /// <summary>
        /// Built in OnCreateSimulation and used only to schedule MoveJob; the None list removes
        /// dead, inside, exploded, training, ghost, delayed-destroy and disabled wave entities, so
        /// none of them are clamped, hidden in fog or moved.
        /// </summary>
        private EntityQuery _moveUnitsQuery;
        /// <summary>
        /// Filled by WithStoreEntityQueryInField in BuildSpikeTrapsMap, then counted each frame to
        /// size the spike-trap map before the fill job runs.
        /// </summary>
        private EntityQuery _spikeTrapsQuery;
        /// <summary>
        /// Created once in OnCreateSimulation, refreshed with Update(this) at the start of each
        /// update, then handed to the job by value for path requests, invalidation and force stops.
        /// </summary>
        private Navigation _navigationUtility;
        /// <summary>
        /// Persistent map from full-map cell index to a trap's speedSlowDown value; cleared and
        /// refilled every frame and read by MoveJob only for enemies.
        /// </summary>
        private NativeParallelHashMap<int, float> _spikeTrapsMap;

        protected override void OnStartRunning()
        {
            base.OnStartRunning();
        }
        
        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // Entities lacking any component in All, or carrying any tag in None, never reach
            // MoveJob.Execute, so their position and animation are left untouched by this system.
            _moveUnitsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadWrite<Rotation>(),
                    ComponentType.ReadWrite<RawComponents.MoveHeading>(),
                    ComponentType.ReadWrite<Translation>(),
                    ComponentType.ReadWrite<Navigation.AgentStatus>(),
                    ComponentType.ReadWrite<Navigation.AgentTarget>(),
                    ComponentType.ReadWrite<MmAnimationPropertyTime>(),
                    ComponentType.ReadWrite<MmAnimationPropertyType>(),
                    ComponentType.ReadOnly<Navigation.AgentBase>(),
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<RawComponents.Dead>(),
                    ComponentType.ReadOnly<IsInside>(),
                    ComponentType.ReadOnly<RawComponents.Exploded>(),
                    ComponentType.ReadOnly<RawComponents.InTraining>(),
                    ComponentType.ReadOnly<RawComponents.GhostCitizen>(),
                    ComponentType.ReadOnly<RawComponents.DelayedDestroy>(),
                    ComponentType.ReadOnly<RawComponents.WaveUnitDisabled>(),
                },
            });
            
            // The system does not update until all four singletons exist, which guarantees the
            // global maps and session time can be read in ScheduleParallel.
            RequireSingletonForUpdate<SingletonComponents.GameRunningSingleton>();
            RequireSingletonForUpdate<SharedContainerSingletons.GlobalMapEnemySingleton>();
            RequireSingletonForUpdate<SharedContainerSingletons.GlobalMapFriendlySingleton>();
            RequireSingletonForUpdate<SingletonComponents.CurrentSessionTimeSingleton>();
            
            // Starts with capacity 1. The clear job raises the capacity to the trap count every
            // frame before the parallel fill, because a ParallelWriter cannot grow the map and
            // TryAdd would run out of space.
            _spikeTrapsMap = new NativeParallelHashMap<int, float>(1, Allocator.Persistent);
            _navigationUtility = Navigation.Initialize(this);
        }

        protected override void OnDestroy()
        {
            // The IsCreated guard avoids disposing a map that OnCreateSimulation never allocated.
            if (_spikeTrapsMap.IsCreated)
            {
                _spikeTrapsMap.Dispose();
            }
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // The job reads this fog array directly, so until FogOfWarCalculationSystem has
            // allocated it the whole frame is skipped: no clamping, no path requests and no
            // movement happen.
            var fogMap = Systems.FogOfWarCalculationSystem.FogMapDynamic;
            if (!fogMap.IsCreated)
            {
                return;
            }

            // Refreshed before being copied into the job struct, because the job holds its own
            // copy and never sees later changes.
            _navigationUtility.Update(this);
            
            // Each read dependency is chained into Dependency, so MoveJob waits for any job still
            // writing the global maps or the skills container.
            Dependency = this.GetReadDependency<SharedContainerSingletons.GlobalMapEnemySingleton>(Dependency);
            Dependency = this.GetReadDependency<SharedContainerSingletons.GlobalMapFriendlySingleton>(Dependency);
            Dependency = this.GetReadDependency<SingletonComponents.SkillsContainerSingleton>(Dependency);
            
            // Both trap-map jobs are scheduled on Dependency first, so MoveJob, scheduled next on
            // the updated handle, only starts after the map is cleared and refilled.
            BuildSpikeTrapsMap();
            
            // The counter is passed by ref because ScheduleParallel decrements or resets it on the
            // main thread before scheduling.
            Dependency = MoveJob.ScheduleParallel(this, _moveUnitsQuery, Dependency,
                ChangeCommandBuffer.AsParallelWriter(), _spikeTrapsMap, _navigationUtility, ref _updateLastPositionCounter);
            
            // Registers MoveJob as a reader of the same three containers, so later writers wait
            // for it to finish.
            this.AddReadDependency<SharedContainerSingletons.GlobalMapEnemySingleton>(Dependency);
            this.AddReadDependency<SharedContainerSingletons.GlobalMapFriendlySingleton>(Dependency);
            this.AddReadDependency<SingletonComponents.SkillsContainerSingleton>(Dependency);
            
            // Both path-request queues are written through parallel writers inside MoveJob, so
            // each queue's tracker gets the job handle before anyone consumes the queue.
            SharedNativeQueue<PathRequest>.AddDependency<NativeContainerTrackers.PathRequestQueue>(Dependency);
            SharedNativeQueue<PathRequest>.AddDependency<NativeContainerTrackers.PathRequestQueueEnemy>(Dependency);
            
            // The fog map is read in MoveJob through _fogMapRO; publishing the handle here makes
            // the fog system's next write wait for this job.
            FogOfWarCalculationSystem.FogMapDynamicDependency = Dependency;
        }

        private void BuildSpikeTrapsMap()
        {
            // Trap cell keys come from the friendly map's full-map cell index, the same indexing
            // that GetSpikeTrapSlowdown uses on the agent's current map.
            var globalMap = this.GetContainer<GlobalMap, SharedContainerSingletons.GlobalMapFriendlySingleton>();
            
            // Counts every entity the stored trap query matches, ignoring filters, so the capacity
            // is never smaller than the number of TryAdd calls the fill job can make.
            int spikeTrapsCount = _spikeTrapsQuery.CalculateEntityCountWithoutFiltering();
            // Local copies are needed because the job and ForEach lambdas capture locals, not
            // system fields; both copies refer to the same underlying map.
            var spikeTrapsMap = _spikeTrapsMap;
            NativeParallelHashMap<int, float>.ParallelWriter spikeTrapsMapParallel = _spikeTrapsMap.AsParallelWriter();

            // Clear previous spike traps map and resize capacity in case if more traps exists on map.
            Job.WithName("MoveSystem_clear_and_resize_spike_traps_map")
                .WithCode(() =>
                {
                    // Clearing first drops traps that were destroyed or started construction since
                    // last frame; without it, stale cells would keep slowing enemies.
                    spikeTrapsMap.Clear();
                    
                    // Capacity only grows. For example, with 5 traps last frame and 12 now,
                    // capacity goes from 5 to 12; if the count falls to 3, it stays at 12.
                    if (spikeTrapsMap.Capacity < spikeTrapsCount)
                    {
                        spikeTrapsMap.Capacity = spikeTrapsCount;
                    }
                }).Schedule();

            // Only finished traps are recorded: traps being placed, built, upgraded or destroyed
            // are excluded by the two WithNone filters.
            Entities.WithName("MoveSystem_build_spike_traps_map")
                .WithNone<RawComponents.CurrentBuildingForConstruction, RawComponents.BuildingDestroyRequest, RawComponents.DelayedDestroy>()
                .WithNone<RawComponents.InConstruction, RawComponents.InUpgrade>()
                .WithReadOnly(globalMap)
                .WithStoreEntityQueryInField(ref _spikeTrapsQuery)
                .ForEach((Entity e, in Translation translation, in SpikeTrapBase spikeTrapBase) =>
                {
                    var pos = translation.Value;
                    var key = globalMap.GetFullMapCellIndexByPos(pos.xz);
                    var speedModifier = spikeTrapBase.value.Value.speedSlowDown;
                    // TryAdd keeps the first value written for a cell. If two traps share a cell,
                    // only one slowdown is stored, and which one depends on thread scheduling.
                    spikeTrapsMapParallel.TryAdd(key, speedModifier);
                }).ScheduleParallel();
        }
        
        /// <summary>
        /// Burst-compiled batch job. Per-chunk data is gathered once in CurrentInfo, and each
        /// entity's writable components are copied in, processed and written back.
        /// </summary>
        [BurstCompile]
        internal struct MoveJob : IJobEntityBatch
        {
            /// <summary>
            /// Parallel restriction is disabled because each entity writes its own HideUnitInFog
            /// and that of its children, through random access rather than the chunk arrays.
            /// </summary>
            [NativeDisableParallelForRestriction]
            private ComponentDataFromEntity<Components.RawComponents.HideUnitInFog> _hideUnitInFogDataRW;
            /// <summary>
            /// Written only for the entity being processed, in DoMove when its full-map cell
            /// changes.
            /// </summary>
            [NativeDisableParallelForRestriction]
            private ComponentDataFromEntity<Components.RawComponents.CellPosition> _cellPositionDataRW;
            [ReadOnly] 
            private ComponentDataFromEntity<Components.RawComponents.TwitchUserNameComponent> _twitchUserNameComponentDataRO;
            [ReadOnly] 
            private BufferFromEntity<Child> _childBufferRO;
            [ReadOnly]
            private ComponentDataFromEntity<BuildingBase> _buildingBaseDataRO;
            /// <summary>
            /// These eight writable handles back the arrays that CurrentInfo copies from and writes
            /// back to for each entity, AgentCache included.
            /// </summary>
            private ComponentTypeHandle<MmAnimationPropertyType> _mmAnimationPropertyTypeHandleRW;
            private ComponentTypeHandle<MmAnimationPropertyTime> _mmAnimationPropertyTimeHandleRW;
            private ComponentTypeHandle<Navigation.AgentTarget> _navigationAgentTargetHandleRW;
            private ComponentTypeHandle<Navigation.AgentStatus> _navigationAgentStatusHandleRW;
            private ComponentTypeHandle<Navigation.AgentCache> _navigationAgentCacheHandleRW;
            private ComponentTypeHandle<RawComponents.MoveHeading> _moveHeadingHandleRW;
            private ComponentTypeHandle<Translation> _translationHandleRW;
            private ComponentTypeHandle<Rotation> _rotationHandleRW;
            [ReadOnly]
            private ComponentTypeHandle<WorkerCatchResource> _workerCatchResourceHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<WaveHolderReference> _waveHolderReferenceHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<Skills.LastStandSkillData> _lastStandSkillDataHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<Skills.HorseDoseSkillData> _horseDoseSkillDataHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<DetectableObject> _detectableObjectHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<Skills.BerserkSkillData> _berserkSkillDataHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<Skills.SpeedsSkillData> _speedsSkillDataHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<PinataComponent> _pinataComponentHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<RawComponents.InAttackInMove> _inAttackInMoveHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<WithFinalWave> _withFinalWaveHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<WorkerTarget> _workerTargetHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<EnemyCitizen> _enemyCitizenHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<PickupTarget> _pickupTargetHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<RawComponents.UnitOnTower> _unitOnTowerHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<RawComponents.UnitToTower> _unitToTowerHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<RawComponents.InForceMove> _inForceMoveHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<RawComponents.CastSkillsComponents.CastTarget> _castTargetHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<RawComponents.FightTarget> _fightTargetHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<RawComponents.InDefend> _inDefendHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<ToInside> _toInsideHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<RawComponents.Disease> _diseaseHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<RawComponents.InFight> _inFightHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<Citizen> _citizenHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<RawComponents.InFear> _inFearHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<RawComponents.InCast> _inCastHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<Worker> _workerHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<Enemy> _enemyHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<Cold> _coldHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<Unit> _unitHandleRO;
            [ReadOnly]
            private EntityTypeHandle _entityHandleRO;
            [ReadOnly]
            private BufferTypeHandle<RawComponents.FightComponents.UnitQueueCommand> _wayTrackDataHandleRO;
            /// <summary>
            /// Used in FinalPointReached to remove the InForceMove state, and in ProcessEntities to
            /// check whether a state switch is already in progress.
            /// </summary>
            [NativeDisableParallelForRestriction]
            private RawComponents.FightComponents.UnitFightState.Accessor _unitFightStateAccessor;
            /// <summary>
            /// Supplies, per entity, the NavigationAgentBaseData that drives speed, acceleration,
            /// rotation speed and the turn-slowdown threshold.
            /// </summary>
            [ReadOnly]
            private ResearchAffectUtility<RawComponents.ResearchComponents.ResearchNavigationAgentAffectData, Navigation.AgentBase,
                Structs.NavigationAgentBaseData> _navigationAffectUtility;
            /// <summary>
            /// Cell-to-slowdown map built by BuildSpikeTrapsMap; missing keys mean no trap, and
            /// such cells yield a factor of 1.
            /// </summary>
            [ReadOnly]
            private NativeParallelHashMap<int, float> _spikeTrapsMap;
            [ReadOnly]
            private SkillsUtility _skillsUtility;
            [ReadOnly]
            private SingletonComponents.GlobalDiseaseSpeedSingleton _globalDiseaseSpeedSingleton;
            [ReadOnly]
            private Navigation _navigationUtility;
            [ReadOnly]
            private GlobalMap _globalMapFriendly;
            [ReadOnly]
            private GlobalMap _globalMapEnemy;
            /// <summary>
            /// Fog values per playable-map cell; the job treats 0 as fogged and any other value as
            /// visible.
            /// </summary>
            [ReadOnly]
            private NativeArray<int> _fogMapRO;
            /// <summary>
            /// Same for every entity in a frame; true roughly once per second according to the
            /// counter logic in ScheduleParallel.
            /// </summary>
            [ReadOnly]
            private bool _updateLastPosition;
            [ReadOnly]
            private bool _hasDetectionEvents;
            /// <summary>
            /// True when either global map reports updates this frame; it forces every cached
            /// straight-line force to be dropped.
            /// </summary>
            [ReadOnly]
            private bool _globalMapHasUpdates;
            [ReadOnly]
            private float _citizensLoiteringSpeedModifier;
            [ReadOnly]
            private float _enemyCitizensFearSpeedModifier;
            [ReadOnly]
            private float _elapsedTime;
            [ReadOnly]
            private float _deltaTime;
            [ReadOnly]
            private float _coldSpeedModifier;
            /// <summary>
            /// Enemy agents in attack-in-move request paths through this queue; every other agent
            /// uses _requestsQueue. CurrentInfo picks one per chunk.
            /// </summary>
            private NativeQueue<PathRequest>.ParallelWriter _requestsQueueEnemy;
            private NativeQueue<PathRequest>.ParallelWriter _requestsQueue;
            private EntityCommandBuffer.ParallelWriter _changeBuffer;
            /// <summary>
            /// Per-thread random source, used to offset walk animation start times and to jitter
            /// the edge clamp margin.
            /// </summary>
            private ThreadRandom _random;

            /// <summary>
            /// Runs on the main thread. It gathers containers, singletons and per-frame scalars,
            /// chains the path-queue dependencies, and schedules MoveJob over the given query.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemBaseSimulation system, EntityQuery query, JobHandle dependency,
                EntityCommandBuffer.ParallelWriter changeBuffer, NativeParallelHashMap<int, float> spikeTrapsMap, Navigation navigationUtility, ref float updateLastPositionCounter)
            {
                var navigationAffectUtility = ResearchAffectUtility<RawComponents.ResearchComponents.ResearchNavigationAgentAffectData,
                    Navigation.AgentBase, Structs.NavigationAgentBaseData>.Get(system);
                var skillContainer = system.GetContainer<SkillsContainer, SingletonComponents.SkillsContainerSingleton>();
                var skillsUtility = SkillsUtility.InitializeRead(system, skillContainer);
                
                // Obtaining each shared queue's parallel writer also returns a dependency that
                // includes earlier users of that queue.
                dependency = SharedNativeQueue<PathRequest>.GetParallel<NativeContainerTrackers.PathRequestQueue>(
                    dependency, out var requestsQueue);
                
                dependency = SharedNativeQueue<PathRequest>.GetParallel<NativeContainerTrackers.PathRequestQueueEnemy>(
                    dependency, out var requestsQueueEnemy);
                
                // Decides the flag before changing the counter. With a counter of 0 and deltaTime
                // 0.25, frame 1 updates and sets it to 1, then frames 2–5 reduce it to 0.75, 0.5,
                // 0.25 and 0, so frame 6 updates again.
                var updateLastPosition = updateLastPositionCounter <= 0f;
                if (updateLastPositionCounter <= 0f)
                {
                    updateLastPositionCounter = 1f;
                }
                else
                {
                    updateLastPositionCounter -= system.Time.DeltaTime;
                }
                
                var globalMapFriendly = system.GetContainer<GlobalMap, SharedContainerSingletons.GlobalMapFriendlySingleton>();
                var globalMapEnemy = system.GetContainer<GlobalMap, SharedContainerSingletons.GlobalMapEnemySingleton>();
                
                // If either map changed, every cached straight-line force is discarded in
                // ProcessCachedStraightMovement.
                var globalMapHasUpdates = globalMapFriendly.HasUpdates || globalMapEnemy.HasUpdates;

                // Difficulty settings supply the loitering-citizen and enemy-citizen fear speed
                // factors; global settings supply the cold factor.
                var currentSettings = system.GetSingleton<SingletonComponents.CurrentSettingsSingleton>();
                var citizensLoiteringSpeedModifier = currentSettings.missionDifficultyConfiguration.citizensLifecycleConfig.loiteringSpeedModifier;
                var enemyCitizenSimulationUtility = new EnemyCitizenSimulationSystem.EnemyCitizenSimulationUtility(
                    currentSettings.missionDifficultyConfiguration.optionalEnemyCitizensSimulationConfig);
                var enemyCitizensFearSpeedModifier = enemyCitizenSimulationUtility.FearSpeedModifier;
                var elapsedTime = system.GetSingleton<SingletonComponents.CurrentSessionTimeSingleton>().elapsedTime;
                var deltaTime = system.Time.DeltaTime;
                
                var coldSpeedModifier = currentSettings.globalSettings.data.speedModifierForCold;
                
                var globalDiseaseSpeedSingleton = system.GetSingleton<SingletonComponents.GlobalDiseaseSpeedSingleton>();
                
                // The random state is copied into the job from the singleton.
                var random = system.GetSingleton<ThreadRandomSingleton>().Random;
                
                // Handles requested with true are read-only; the others let the job write the
                // eight per-entity components, HideUnitInFog and CellPosition.
                return new MoveJob
                {
                    _hideUnitInFogDataRW = system.GetComponentDataFromEntity<Components.RawComponents.HideUnitInFog>(false),
                    _cellPositionDataRW = system.GetComponentDataFromEntity<RawComponents.CellPosition>(false),
                    _twitchUserNameComponentDataRO = system.GetComponentDataFromEntity<RawComponents.TwitchUserNameComponent>(true),
                    _childBufferRO = system.GetBufferFromEntity<Child>(true),
                    _buildingBaseDataRO = system.GetComponentDataFromEntity<BuildingBase>(true),
                    _mmAnimationPropertyTypeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyType>(),
                    _mmAnimationPropertyTimeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyTime>(),
                    _navigationAgentTargetHandleRW = system.GetComponentTypeHandle<Navigation.AgentTarget>(),
                    _navigationAgentStatusHandleRW = system.GetComponentTypeHandle<Navigation.AgentStatus>(),
                    _navigationAgentCacheHandleRW = system.GetComponentTypeHandle<Navigation.AgentCache>(),
                    _moveHeadingHandleRW = system.GetComponentTypeHandle<RawComponents.MoveHeading>(),
                    _translationHandleRW = system.GetComponentTypeHandle<Translation>(),
                    _rotationHandleRW = system.GetComponentTypeHandle<Rotation>(),
                    _workerCatchResourceHandleRO = system.GetComponentTypeHandle<WorkerCatchResource>(true),
                    _waveHolderReferenceHandleRO = system.GetComponentTypeHandle<WaveHolderReference>(true),
                    _lastStandSkillDataHandleRO = system.GetComponentTypeHandle<Skills.LastStandSkillData>(true),
                    _horseDoseSkillDataHandleRO = system.GetComponentTypeHandle<Skills.HorseDoseSkillData>(true),
                    _detectableObjectHandleRO = system.GetComponentTypeHandle<DetectableObject>(true),
                    _berserkSkillDataHandleRO = system.GetComponentTypeHandle<Skills.BerserkSkillData>(true),
                    _speedsSkillDataHandleRO = system.GetComponentTypeHandle<Skills.SpeedsSkillData>(true),
                    _pinataComponentHandleRO = system.GetComponentTypeHandle<PinataComponent>(true),
                    _inAttackInMoveHandleRO = system.GetComponentTypeHandle<RawComponents.InAttackInMove>(true),
                    _withFinalWaveHandleRO = system.GetComponentTypeHandle<WithFinalWave>(true),
                    _workerTargetHandleRO = system.GetComponentTypeHandle<WorkerTarget>(true),
                    _enemyCitizenHandleRO = system.GetComponentTypeHandle<EnemyCitizen>(true),
                    _pickupTargetHandleRO = system.GetComponentTypeHandle<PickupTarget>(true),
                    _unitOnTowerHandleRO = system.GetComponentTypeHandle<RawComponents.UnitOnTower>(true),
                    _unitToTowerHandleRO = system.GetComponentTypeHandle<RawComponents.UnitToTower>(true),
                    _inForceMoveHandleRO = system.GetComponentTypeHandle<RawComponents.InForceMove>(true),
                    _fightTargetHandleRO = system.GetComponentTypeHandle<RawComponents.FightTarget>(true),
                    _inDefendHandleRO = system.GetComponentTypeHandle<RawComponents.InDefend>(true),
                    _castTargetHandleRO = system.GetComponentTypeHandle<RawComponents.CastSkillsComponents.CastTarget>(true),
                    _toInsideHandleRO = system.GetComponentTypeHandle<ToInside>(true),
                    _diseaseHandleRO = system.GetComponentTypeHandle<RawComponents.Disease>(true),
                    _inFightHandleRO = system.GetComponentTypeHandle<RawComponents.InFight>(true),
                    _citizenHandleRO = system.GetComponentTypeHandle<Citizen>(true),
                    _inFearHandleRO = system.GetComponentTypeHandle<RawComponents.InFear>(true),
                    _inCastHandleRO = system.GetComponentTypeHandle<RawComponents.InCast>(true),
                    _workerHandleRO = system.GetComponentTypeHandle<Worker>(true),
                    _enemyHandleRO = system.GetComponentTypeHandle<Enemy>(true),
                    _coldHandleRO = system.GetComponentTypeHandle<Cold>(true),
                    _unitHandleRO = system.GetComponentTypeHandle<Unit>(true),
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _wayTrackDataHandleRO = system.GetBufferTypeHandle<RawComponents.FightComponents.UnitQueueCommand>(true),
                    _unitFightStateAccessor = RawComponents.FightComponents.UnitFightState.Accessor.InitializeAccessor(system, false),
                    _navigationAffectUtility = navigationAffectUtility,
                    _skillsUtility = skillsUtility,
                    _spikeTrapsMap = spikeTrapsMap,
                    _globalDiseaseSpeedSingleton = globalDiseaseSpeedSingleton,
                    _navigationUtility = navigationUtility,
                    _globalMapFriendly = globalMapFriendly,
                    _globalMapEnemy = globalMapEnemy,
                    _fogMapRO = Systems.FogOfWarCalculationSystem.FogMapDynamic,
                    _updateLastPosition = updateLastPosition,
                    _hasDetectionEvents = system.HasSingleton<SingletonComponents.MissionEventDetectionSingleton>(),
                    _globalMapHasUpdates = globalMapHasUpdates,
                    _citizensLoiteringSpeedModifier = citizensLoiteringSpeedModifier,
                    _enemyCitizensFearSpeedModifier = enemyCitizensFearSpeedModifier,
                    _elapsedTime = elapsedTime,
                    _deltaTime = deltaTime,
                    _coldSpeedModifier = coldSpeedModifier,
                    _requestsQueueEnemy = requestsQueueEnemy,
                    _requestsQueue = requestsQueue,
                    _changeBuffer = changeBuffer,
                    _random = random,
                }.ScheduleParallel(query, dependency);
            }
            
            /// <summary>
            /// Builds per-chunk state once, then processes the batch's entities one at a time in
            /// chunk order.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var currentInfo = new CurrentInfo(ref batchInChunk, ref this, batchIndex);
                // Taken by ref so that every random draw advances the same state instead of a
                // copy.
                ref var rnd = ref _random.GetRandomRef();

                var batchEntitiesCount = batchInChunk.Count;
                for (int i = 0; i < batchEntitiesCount; i++)
                {
                    // Loads the entity's writable components and per-entity reads into
                    // currentInfo, overwriting the previous entity's values.
                    currentInfo.InitPerEntityData(i, ref this);

                    ProcessEntities(ref currentInfo, ref rnd);
                    
                    // Write-back runs even when ProcessEntities returns early, so clamping,
                    // heading resets and fog updates are always stored.
                    currentInfo.WriteEntityDataBack();
                }
            }
            
            /// <summary>
            /// The order matters: clamping and heading updates run before fog checks use the
            /// position. Tower units stop after fog. The straight-movement helpers and the
            /// state-switch check are tried in turn before the general path logic.
            /// </summary>
            private void ProcessEntities(ref CurrentInfo currentInfo, ref Random rnd)
            {
                ClampTranslationInWorldBounds(ref currentInfo);
                ProcessHeadingAndLastPosition(ref currentInfo);
                ProcessHideInFog(ref currentInfo);
                
                // Units on a tower keep their position and rotation; only fog visibility is
                // updated for them.
                if (currentInfo.UnitOnTower)
                {
                    return;
                }
                
                // Runs before any movement, so a standing defender may turn toward its anchor in
                // the same frame it starts a move.
                RotateToDefend(ref currentInfo);

                // Short-circuit chain: each helper that returns true has already moved the entity,
                // except CheckForceStationary and the fight-state check, which block movement. Any
                // true result skips ProcessCommonMovement.
                if (CheckForceStationary(ref currentInfo) ||
                    ProcessCachedStraightMovement(ref currentInfo, ref rnd) ||
                    ProcessWorkerStraightMovement(ref currentInfo, ref rnd) ||
                    ProcessToTowerStraightMovement(ref currentInfo, ref rnd) ||
                    currentInfo.IsUnit && _unitFightStateAccessor.StateSwitchInProgress(currentInfo.Entity))
                {
                    // Even while blocked or moving straight, a pending request is still issued, so
                    // the path is ready once normal movement resumes.
                    if (currentInfo.NavigationAgentStatus.ReadyToRequest)
                    {
                        ProcessPathRequest(ref currentInfo);
                    }
                    return;
                }
                
                ProcessCommonMovement(ref currentInfo, ref rnd);
            }
            
            private void ClampTranslationInWorldBounds(ref CurrentInfo currentInfo)
            {
                if (currentInfo.UnitOnTower)
                {
                    return;
                }
                
                // Rebuilds the position from its xz pair with ToF3 and clamps each component to
                // ±(PlayableMapRealSizeHalf − 0.5). With a half size of 64, x and z stay in
                // [-63.5, 63.5].
                currentInfo.Translation.Value = math.clamp(currentInfo.Translation.Value.xz.ToF3(), (float3)(-currentInfo.GlobalMap.PlayableMapRealSizeHalf + 0.5f), (float3)(currentInfo.GlobalMap.PlayableMapRealSizeHalf - 0.5f));
            }
            
            private void ProcessHeadingAndLastPosition(ref CurrentInfo currentInfo)
            {
                if (currentInfo.UnitOnTower)
                {
                    return;
                }
                
                // Uses the status snapshot taken at load time. Standing, invalid, fighting or
                // casting entities lose any leftover heading so they do not drift.
                if (currentInfo.NavigationCurrentStatus == EnumsStorage.PathRequestStatus.Invalid ||
                    currentInfo.NavigationCurrentStatus == EnumsStorage.PathRequestStatus.Stand ||
                    currentInfo.IsInFight || currentInfo.IsInCast)
                {
                    // The reset only happens when a heading is still set, which avoids rewriting
                    // the cache every frame for idle entities.
                    if (math.any(math.abs(currentInfo.MoveHeading.lastHeading) > 0f))
                    {
                        currentInfo.MoveHeading.lastPosition = float2.zero;
                        currentInfo.MoveHeading.lastHeading = float2.zero;
                        currentInfo.NavigationAgentCache.cachedForce = float2.zero;
                    }
                }

                // Runs after the reset above, so on update frames lastPosition is set to the
                // current position even for entities that just stopped.
                if (_updateLastPosition)
                {
                    currentInfo.MoveHeading.lastPosition = currentInfo.Translation.Value.xz;
                }
            }
            
            /// <summary>
            /// Only entities with HideUnitInFog are handled. An entity is hidden when its cell is
            /// off the fog map, or when its cell and all eight neighbouring cells are fogged.
            /// </summary>
            private void ProcessHideInFog(ref CurrentInfo currentInfo)
            {
                if (!_hideUnitInFogDataRW.HasComponent(currentInfo.Entity))
                {
                    return;
                }
                
                var hideInFog = _hideUnitInFogDataRW[currentInfo.Entity];
                int currentCell;
                
                bool cellIsOnMap;
                bool cellIsInFog;
                // Any cell index outside [0, fog length) counts as off the map, and such an entity
                // is treated as hidden.
                cellIsOnMap = (currentCell = currentInfo.GlobalMap.GetPlayableMapRealCellIndex(currentInfo.Translation.Value.xz)) < _fogMapRO.Length && currentCell >= 0;
                
                cellIsInFog = true;
                if (cellIsOnMap)
                {
                    // A visible own cell ends the check at once; only a fogged own cell leads to
                    // the neighbour scan.
                    cellIsInFog = _fogMapRO[currentCell] == 0;
                    
                    if (cellIsInFog)
                    {
                        // The neighbours are eight offsets from AdditionalConstants scaled by
                        // CellSize. Neighbours off the fog map are skipped, and the first visible
                        // neighbour makes the entity visible.
                        for (var deltaIndex = 0; deltaIndex < 8; deltaIndex++)
                        {
                            currentCell = currentInfo.GlobalMap.GetPlayableMapRealCellIndex(currentInfo.Translation.Value.xz + (float2)AdditionalConstants.GetByIndex(deltaIndex) * currentInfo.GlobalMap.CellSize);
                            if (currentCell >= 0 && currentCell < _fogMapRO.Length)
                            {
                                cellIsInFog = _fogMapRO[currentCell] == 0;

                                if (!cellIsInFog)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                // Writes only on a change of state. Hiding sets Value to 1 and copies it to the
                // children; the reverse branch does the same with 0.
                if ((!cellIsOnMap || cellIsInFog) && hideInFog.Value != 1f)
                {
                    hideInFog.Value = 1f;
                    _hideUnitInFogDataRW[currentInfo.Entity] = hideInFog;
                    ProcessTwitchEnemyHighlightInFog(ref currentInfo, hideInFog);
                }
                else if (cellIsOnMap && !cellIsInFog && hideInFog.Value != 0f)
                {
                    // The detection event fires only on the change from hidden to visible, not on
                    // every visible frame.
                    ProcessDetectionEvents(ref currentInfo);
                    
                    hideInFog.Value = 0f;
                    _hideUnitInFogDataRW[currentInfo.Entity] = hideInFog;
                    ProcessTwitchEnemyHighlightInFog(ref currentInfo, hideInFog);
                }
            }

            /// <summary>
            /// Copies the new fog value to every child that has HideUnitInFog, but only for
            /// entities that have both the user-name component and a Child buffer.
            /// </summary>
            private void ProcessTwitchEnemyHighlightInFog(ref CurrentInfo currentInfo, RawComponents.HideUnitInFog hideInFog)
            {
                if (!_twitchUserNameComponentDataRO.HasComponent(currentInfo.Entity) || !_childBufferRO.HasComponent(currentInfo.Entity))
                {
                    return;
                }

                var childBuffer = _childBufferRO[currentInfo.Entity];
                for (var i = 0; i < childBuffer.Length; i++)
                {
                    var currentEntity = childBuffer[i].Value;
                    if (_hideUnitInFogDataRW.HasComponent(currentEntity))
                    {
                        _hideUnitInFogDataRW[currentEntity] = hideInFog;
                    }
                }
            }
            
            /// <summary>
            /// Only standing friendly non-enemy units that are not fighting or casting and have no
            /// queued-command buffer turn toward their InDefend anchor.
            /// </summary>
            private void RotateToDefend(ref CurrentInfo currentInfo)
            {
                // Rotate to IsInDefend lookRotateAnchor
                if (currentInfo.IsEnemy || currentInfo.IsEnemyCitizen || currentInfo.IsInCast || currentInfo.IsInFight || currentInfo.HasWayTrackData)
                {
                    return;
                }

                if (currentInfo.NavigationAgentStatus.CurrentStatus != EnumsStorage.PathRequestStatus.Stand)
                {
                    return;
                }
                
                if (currentInfo.HasInDefend == false)
                {
                    return;
                }

                var rotateAnchor = currentInfo.InDefend.rotateAnchor;
                if (!math.any(rotateAnchor)) //just a cheeky zero
                {
                    return;
                }
                
                var currentForward = math.forward(currentInfo.Rotation.Value).xz;
                // A dot product of at least 0.99 counts as already facing the anchor. This stops
                // the entity from turning forever around a nearly aligned direction.
                var isSameRotation = math.dot(rotateAnchor, currentForward) >= 0.99;
                if (isSameRotation)
                {
                    return;
                }

                var lookRotation = quaternion.LookRotationSafe(new float3(rotateAnchor.x, 0f, rotateAnchor.y), math.up());
                var rotationSpeed = currentInfo.NavigationAgentBaseData.rotationSpeed;
                // The turn step grows with deltaTime and the agent's rotationSpeed, so the entity
                // may need several frames to face the anchor.
                currentInfo.Rotation.Value = currentInfo.Rotation.Value.RotateTowards(lookRotation, _deltaTime* rotationSpeed);
            }

            /// <summary>
            /// Adds a Detected component through the command buffer, only while a
            /// MissionEventDetectionSingleton exists and only for entities with DetectableObject.
            /// </summary>
            private void ProcessDetectionEvents(ref CurrentInfo currentInfo)
            {
                if (!_hasDetectionEvents)
                {
                    return;
                }
                
                if (currentInfo.IsDetectableObject)
                {
                    // The command buffer uses the batch index as its sort key, so structural
                    // changes are applied after the job, in a stable order.
                    _changeBuffer.AddComponent<RawComponents.Detected>(currentInfo.BatchIndex, currentInfo.Entity);
                }
            }
            
            /// <summary>
            /// True when the entity has a cast or fight target and is fighting or casting; this
            /// blocks all movement this frame.
            /// </summary>
            private bool CheckForceStationary(ref CurrentInfo currentInfo)
            {
                return currentInfo.HasUnitTarget && (currentInfo.IsInFight || currentInfo.IsInCast);
            }
            
            /// <summary>
            /// Reuses last frame's straight-line force toward TargetPosition. It only applies to
            /// entities with CellPosition, because the cell check that drops the cache relies on
            /// it.
            /// </summary>
            private bool ProcessCachedStraightMovement(ref CurrentInfo currentInfo, ref Random rnd)
            {
                if (!_cellPositionDataRW.HasComponent(currentInfo.Entity))
                {
                    return false;
                }

                // Compared with cachedCellIndex, which DoMove stores on each straight move; any
                // cell change drops the cache.
                var currentCellId = currentInfo.GlobalMap.GetPlayableMapRealCellIndex(currentInfo.Translation.Value.xz);

                // The cache is dropped when there is no active or ready path, when either map
                // changed, when the target is within 10 units (distance squared under 100), when
                // the force is nearly zero (length squared at most 0.1), when the cell changed, or
                // for a frightened enemy citizen.
                if ((!currentInfo.NavigationAgentStatus.RequestInProgress &&
                     currentInfo.NavigationCurrentStatus != EnumsStorage.PathRequestStatus.PathReady)
                    || (_globalMapHasUpdates
                        || math.distancesq(currentInfo.Translation.Value.xz, currentInfo.NavigationAgentTarget.TargetPosition) < 100f
                        || math.lengthsq(currentInfo.NavigationAgentCache.cachedForce) <= 0.1f
                        || currentInfo.NavigationAgentCache.CellChanged(currentCellId) 
                        || currentInfo.HasInFear && currentInfo.IsEnemyCitizen))
                {
                    // Zeroing here makes the next frame fall through to a fresh straight-line or
                    // path decision.
                    currentInfo.NavigationAgentCache.cachedForce = float2.zero;
                    return false;
                }

                // Passes isStraightMove as true, so DoMove caches the same force and the current
                // cell again, keeping the shortcut alive until a drop condition hits.
                DoMove(ref currentInfo, ref rnd, currentInfo.NavigationAgentTarget.TargetPosition,
                    currentInfo.NavigationAgentCache.cachedForce, true);
                
                return true;
            }
            
            /// <summary>
            /// Workers with an active or ready path walk straight toward a building edge: the
            /// WorkerTarget building first, then the workerBuilding when they have ToInside.
            /// </summary>
            private bool ProcessWorkerStraightMovement(ref CurrentInfo currentInfo, ref Random rnd)
            {
                if ((!currentInfo.NavigationAgentStatus.RequestInProgress &&
                      currentInfo.NavigationCurrentStatus != EnumsStorage.PathRequestStatus.PathReady)
                    || !currentInfo.IsWorker)
                {
                    return false;
                }

                // The area id limits the edge points GetBuildingEdgePoints considers, so a target
                // is only picked in the worker's own area.
                var currentAreaId = currentInfo.GlobalMap.GetAreaIdByPosition(currentInfo.Translation.Value.xz);
                
                if (currentInfo.HasWorkerTarget && 
                    HasStraightPath(ref currentInfo, currentInfo.WorkerTarget.target, currentAreaId, out var resultTargetPosition))
                {
                    // The direction is recomputed each frame from the current position, and DoMove
                    // caches it as the straight-line force.
                    float2 forward = math.normalizesafe(resultTargetPosition - currentInfo.Translation.Value.xz);
                    DoMove(ref currentInfo, ref rnd, resultTargetPosition, forward, true);
                    return true;
                }

                // Reached only when there is no WorkerTarget or it has no reachable edge.
                if (currentInfo.HasToInside
                    && HasStraightPath(ref currentInfo, currentInfo.Worker.workerBuilding, currentAreaId, out var resultWorkBuildingPosition))
                {
                    float2 forward = math.normalizesafe(resultWorkBuildingPosition - currentInfo.Translation.Value.xz);
                    DoMove(ref currentInfo, ref rnd, resultWorkBuildingPosition, forward, true);
                    return true;
                }

                return false;
            }
            
            /// <summary>
            /// Same straight-to-building approach as workers, but toward the UnitToTower building
            /// and only while a path is active or ready.
            /// </summary>
            private bool ProcessToTowerStraightMovement(ref CurrentInfo currentInfo, ref Random rnd)
            {
                if (!currentInfo.HasUnitToTower
                    || (!currentInfo.NavigationAgentStatus.RequestInProgress &&
                        currentInfo.NavigationCurrentStatus != EnumsStorage.PathRequestStatus.PathReady))
                {
                    return false;
                }

                var currentAreaId = currentInfo.GlobalMap.GetAreaIdByPosition(currentInfo.Translation.Value.xz);
                // If no point on the tower building can be reached in a straight line, the method
                // returns false and the entity uses the path-based movement instead.
                if (!HasStraightPath(ref currentInfo, currentInfo.UnitToTower.Building, currentAreaId, out var resultTargetPosition))
                {
                    return false;
                }
                var forward = math.normalizesafe(resultTargetPosition - currentInfo.Translation.Value.xz);
                DoMove(ref currentInfo, ref rnd, resultTargetPosition, forward, true);
                return true;
            }
            
            /// <summary>
            /// Fallback order: straight to the intermediate request position, straight to the final
            /// target, a link shortcut through the region chain, and finally the flow-field force.
            /// A missing flow field leads to a new request; an invalid status leads to a retry.
            /// </summary>
            private void ProcessCommonMovement(ref CurrentInfo currentInfo, ref Random rnd)
            {
                // The request may change NavigationAgentStatus, but NavigationCurrentStatus is a
                // snapshot taken earlier, so the checks below still see this frame's starting
                // status.
                if (currentInfo.NavigationAgentStatus.ReadyToRequest)
                {
                    ProcessPathRequest(ref currentInfo);
                }
                
                // While a request is in flight and the request point is in direct grid line of
                // sight, the entity walks straight there and does not wait for the path.
                if (currentInfo.NavigationAgentStatus.RequestInProgress && currentInfo.GlobalMap
                    .GridTraversalFree(currentInfo.Translation.Value.xz, currentInfo.NavigationAgentTarget.RequestPosition, 
                        currentInfo.IsSimplifiedMoveUnit))
                {
                    // move to request target, path exists
                    var forward = math.normalizesafe(currentInfo.NavigationAgentTarget.RequestPosition - currentInfo.Translation.Value.xz);
                    DoMove(ref currentInfo, ref rnd, currentInfo.NavigationAgentTarget.RequestPosition, forward, true);
                    return;
                }

                // move to end target
                if (currentInfo.NavigationCurrentStatus == EnumsStorage.PathRequestStatus.PathReady &&
                    currentInfo.GlobalMap.GridTraversalFree(currentInfo.Translation.Value.xz, currentInfo.NavigationAgentTarget.TargetPosition,
                        currentInfo.IsSimplifiedMoveUnit))
                {
                    var forward = math.normalizesafe(currentInfo.NavigationAgentTarget.TargetPosition - currentInfo.Translation.Value.xz);
                    DoMove(ref currentInfo, ref rnd, currentInfo.NavigationAgentTarget.TargetPosition, forward, true);
                    return;
                }

                // Looks up the flow field for this path id and the region the entity stands in; a
                // missing entry means no field exists for that region yet.
                if (currentInfo.NavigationCurrentStatus == EnumsStorage.PathRequestStatus.PathReady)
                {
                    if (currentInfo.GlobalMap.RequestKeyToFlowFieldKey.TryGetValue(new PathKey
                        {
                            uniqueRequestId = currentInfo.NavigationAgentStatus.PathId,
                            regionId = currentInfo.GlobalMap.GetRegionIdByPosition(currentInfo.Translation.Value.xz),
                        }, out var flowFieldKey))
                    {
                        // Loop state: direction keeps the last reachable link's direction,
                        // connectRegionIndex walks the chain of flow-field keys, and index counts
                        // hops for the wave-unit limit.
                        var hasDirectPath = true;
                        var simplifiedAllowStraigtPath = true;
                        var direction = float2.zero;
                        var connectRegionIndex = flowFieldKey;
                        var index = 0;
                        // WAVE_UNIT_STRAIGHT_PATH_NODES_LIMIT нужен для того, чтобы юниты не шли в абсолютно в неправильную сторону за еду.
                        while (hasDirectPath && simplifiedAllowStraigtPath && 
                                   !connectRegionIndex.isGoal && 
                                   (!currentInfo.IsSimplifiedMoveUnit || index < WAVE_UNIT_STRAIGHT_PATH_NODES_LIMIT))
                        {
                            // find direct route ( direct movement to the link )
                            var toRegionId = connectRegionIndex.targetNeighbour;
                            // The first hop is skipped. Link checks start with the region after
                            // the immediate neighbour, so the direction always aims at least one
                            // link past the entity's own region.
                            if (index > 0)
                            {
                                // Later reachable links overwrite direction, so it ends up
                                // pointing at the farthest link that can still be reached in a
                                // straight line before one is blocked.
                                var region = currentInfo.GlobalMap.Regions[toRegionId];
                                for (var i = 0; i < region.LinksCount; i++)
                                {
                                    var regionLink = currentInfo.GlobalMap.Links[region.GetLink(i)];
                                    // Converts the link origin from map cells to world space by
                                    // subtracting the half size, then moves to the link's middle.
                                    // With origin (10,20), half size 64 and a horizontal link of
                                    // length 4, this gives (-54,-44) + (0.5, 2.5) = (-53.5,
                                    // -41.5).
                                    var straightPathTarget = (float2) regionLink.origin - currentInfo.GlobalMap.PlayableMapRealSizeHalf;
                                    straightPathTarget = regionLink.direction == EnumsStorage.LinkDirection.Horizontal
                                        ? straightPathTarget + new float2(0.5f, regionLink.length / 2f + 0.5f)
                                        : straightPathTarget + new float2(regionLink.length / 2f + 0.5f, 0.5f);
                                    
                                    // Pulls the point back by one unit on an axis that lies beyond
                                    // the region's max bound. In the example, a maxBounds.y of 22
                                    // maps to -42, and -41.5 is beyond it, so y becomes -42.5.
                                    straightPathTarget.x -= straightPathTarget.x > region.maxBounds.x -
                                        currentInfo.GlobalMap.PlayableMapRealSizeHalf
                                        ? 1
                                        : 0;
                                    straightPathTarget.y -= straightPathTarget.y > region.maxBounds.y -
                                        currentInfo.GlobalMap.PlayableMapRealSizeHalf
                                        ? 1
                                        : 0;
                                    
                                    // Only links joining the next region to the current chain
                                    // region are considered; other links of that region are
                                    // skipped.
                                    if (!regionLink.IsConnectRegions(toRegionId, connectRegionIndex.regionId)) continue;
                                    // A blocked link stops both loops through
                                    // simplifiedAllowStraigtPath, but direction keeps the value
                                    // from the last reachable link.
                                    if (!currentInfo.GlobalMap.GridTraversalFree(
                                        currentInfo.Translation.Value.xz, straightPathTarget,
                                        currentInfo.IsSimplifiedMoveUnit, WAVE_UNIT_STRAIGHT_PATH_NODES_LIMIT))
                                    {
                                        simplifiedAllowStraigtPath = false;
                                        break;
                                    }
                                    
                                    direction = math.normalizesafe(straightPathTarget
                                                                - currentInfo.Translation.Value.xz);
                                }
                            }

                            index++;
                            // Moves to the next region's flow-field key. A failed lookup sets
                            // hasDirectPath to false and ends the loop; reaching a goal key ends
                            // it too.
                            hasDirectPath = currentInfo.GlobalMap.RequestKeyToFlowFieldKey.TryGetValue(new PathKey
                            {
                                uniqueRequestId = currentInfo.NavigationAgentStatus.PathId,
                                regionId = toRegionId
                            }, out connectRegionIndex);
                        }
                        
                        // A found shortcut still targets TargetPosition for the arrival and
                        // overshoot checks, while the force points at the chosen link.
                        if (math.any(math.abs(direction) > 0f))
                        {
                            DoMove(ref currentInfo, ref rnd, currentInfo.NavigationAgentTarget.TargetPosition, direction, true);
                            return;
                        }

                        // The flow-field fallback reads the force for the entity's cell within the
                        // current region's field.
                        var activeRegion = currentInfo.GlobalMap.Regions[flowFieldKey.regionId];
                        var cellIndexInRegion = currentInfo.GlobalMap.GetCellIndexInRegionFromWorldPos(currentInfo.Translation.Value, activeRegion);

                        if (currentInfo.GlobalMap.RegionFields.GetForce(flowFieldKey, cellIndexInRegion, out var force))
                        {
                            // isStraightMove is false, so DoMove clears the cached force:
                            // flow-field steps are never reused by the cached shortcut.
                            DoMove(ref currentInfo, ref rnd, currentInfo.NavigationAgentTarget.TargetPosition, force, false);
                            return;
                        }
                    }
                    else if (!currentInfo.NavigationAgentStatus.RequestInProgress)
                    {
                        // With no field for this region and no request in flight, a new request is
                        // made from the current position.
                        ProcessPathRequest(ref currentInfo);
                    }
                }
                else if (currentInfo.NavigationCurrentStatus == EnumsStorage.PathRequestStatus.Invalid)
                {
                    // An invalid path is retried once the start and target share a valid area
                    // again.
                    ProcessInvalidPathStatus(ref currentInfo);
                }
            }
            
            /// <summary>
            /// Issues a request only when both positions have positive region and area ids and lie
            /// in the same area. Otherwise the path is invalidated and the animation type is set to
            /// 1, stamped with the session time.
            /// </summary>
            private void ProcessPathRequest(ref CurrentInfo currentInfo)
            {
                var regionUnitPosition = currentInfo.GlobalMap.GetRegionIdByPosition(currentInfo.Translation.Value.xz);
                var areaUnitPosition = currentInfo.GlobalMap.GetAreaIdByPosition(currentInfo.Translation.Value.xz);

                var regionTargetPosition =
                    currentInfo.GlobalMap.GetRegionIdByPosition(currentInfo.NavigationAgentTarget.RequestPosition);
                var areaTargetPosition =
                    currentInfo.GlobalMap.GetAreaIdByPosition(currentInfo.NavigationAgentTarget.RequestPosition);

                if (regionUnitPosition > 0 && regionTargetPosition > 0
                                           && areaUnitPosition > 0 && areaTargetPosition > 0
                                           && areaUnitPosition == areaTargetPosition)
                {
                    // Valid Request
                    RequestPath(ref currentInfo);
                    return;
                }

                // PathInvalid overwrites both target and status through out parameters; the
                // animation change below only takes effect if the type is not already 1.
                _navigationUtility.PathInvalid(currentInfo.NavigationAgentTarget.RequestPosition, 
                    out currentInfo.NavigationAgentTarget, out currentInfo.NavigationAgentStatus);
                var mmAnimationPropertyTime = currentInfo.MmAnimationPropertyTime;
                var mmAnimationPropertyType = currentInfo.MmAnimationPropertyType;
                if (mmAnimationPropertyType.Value == 1f)
                {
                    return;
                }
                mmAnimationPropertyType.Value = 1f;
                mmAnimationPropertyTime.Value = _elapsedTime;
                currentInfo.MmAnimationPropertyTime = mmAnimationPropertyTime;
                currentInfo.MmAnimationPropertyType = mmAnimationPropertyType;
            }
            
            // ReSharper disable once CognitiveComplexity
            private void ProcessInvalidPathStatus(ref CurrentInfo currentInfo)
            {
                // Uses the same validity rule as ProcessPathRequest, but when the request is still
                // invalid it leaves the status and animation unchanged, so the entity stays put
                // and is re-checked every frame.
                var regionUnitPosition = currentInfo.GlobalMap.GetRegionIdByPosition(currentInfo.Translation.Value.xz);
                var areaUnitPosition = currentInfo.GlobalMap.GetAreaIdByPosition(currentInfo.Translation.Value.xz);

                var regionTargetPosition =
                    currentInfo.GlobalMap.GetRegionIdByPosition(currentInfo.NavigationAgentTarget.RequestPosition);
                var areaTargetPosition =
                    currentInfo.GlobalMap.GetAreaIdByPosition(currentInfo.NavigationAgentTarget.RequestPosition);

                var validStates = regionUnitPosition > 0 && regionTargetPosition > 0;
                var validRegion =
                    validStates && areaUnitPosition > 0 && areaTargetPosition > 0 && areaUnitPosition == areaTargetPosition;

                // Valid request
                if (!validStates || !validRegion)
                {
                    return;
                }

                RequestPath(ref currentInfo);
            }
            
            // ReSharper disable once CognitiveComplexity
            private void DoMove(ref CurrentInfo currentInfo, ref Random rnd, float2 targetPos, float2 force, bool isStraightMove)
            {
                // Returns early on arrival. Otherwise it sets the walk animation, updates speed
                // and heading, caches the force for straight moves, turns toward the force and
                // moves one step, with region and edge corrections, then updates CellPosition.
                var distanceSq = math.lengthsq(targetPos - currentInfo.Translation.Value.xz);
                if (FinalPointReached(ref currentInfo, distanceSq))
                {
                    return;
                }

                var mmAnimationPropertyTime = currentInfo.MmAnimationPropertyTime;
                var mmAnimationPropertyType = currentInfo.MmAnimationPropertyType;
                // Entities not carrying resources must be in Walk. Resource carriers accept Walk,
                // Walk_ResourceBig, Walk_Alt or MoveShoot, so a carrier that is already shooting
                // while moving keeps that animation.
                if (!currentInfo.HasWorkerCatchResource && mmAnimationPropertyType.Value != (int)EnumsStorage.AnimationType.Walk ||
                    currentInfo.HasWorkerCatchResource && mmAnimationPropertyType.Value != (int)EnumsStorage.AnimationType.Walk &&
                    mmAnimationPropertyType.Value != (int)EnumsStorage.AnimationType.Walk_ResourceBig && mmAnimationPropertyType.Value != (int)EnumsStorage.AnimationType.Walk_Alt &&
                    mmAnimationPropertyType.Value != (int)EnumsStorage.AnimationType.MoveShoot)
                {
                    if (currentInfo.HasWorkerCatchResource)
                    {
                        // DirtyWood carriers get Walk_Alt; every other carried resource type gets
                        // Walk_ResourceBig.
                        mmAnimationPropertyType.Value = currentInfo.WorkerCatchResource.type == EnumsStorage.ResourceType.DirtyWood ? (int)EnumsStorage.AnimationType.Walk_Alt : (int)EnumsStorage.AnimationType.Walk_ResourceBig;
                    }
                    else
                    {
                        mmAnimationPropertyType.Value = (int)EnumsStorage.AnimationType.Walk;
                    }

                    // A random offset of 0–100 is added to the session time, so entities that
                    // start walking on the same frame get different animation time values.
                    mmAnimationPropertyTime.Value = _elapsedTime + rnd.NextFloat(0f, 100f);
                    currentInfo.MmAnimationPropertyTime = mmAnimationPropertyTime;
                    currentInfo.MmAnimationPropertyType = mmAnimationPropertyType;
                }

                var speed = currentInfo.NavigationAgentBaseData.speed;
                if (currentInfo.HasPinataComponent)
                {
                    speed += currentInfo.PinataComponent.increaseValues.y;
                }
                // Only the first active modifier from CalculateSpeedModifiers applies. For
                // example, a base speed of 3 plus a pinata bonus of 0.5 under a 1.5 berserk
                // multiplier caps the speed at 5.25.
                var maxSpeedModifier = speed * CalculateSpeedModifiers(ref currentInfo);
                var rotationSpeed = currentInfo.NavigationAgentBaseData.rotationSpeed;
                var acceleration = currentInfo.NavigationAgentBaseData.acceleration;

                var currentForward = math.forward(currentInfo.Rotation.Value).xz;
                // When the agent faces away from the force by more than speedRotationSlowdown
                // allows (the dot product is lower), it decelerates instead of accelerating.
                var isSlowdownBySpeedRotation =
                    math.dot(currentForward, force) < currentInfo.NavigationAgentBaseData.speedRotationSlowdown;
                
                // Read before the move, so the slowdown comes from the cell the enemy occupies at
                // the start of the step.
                var spikeTrapSlowdown = GetSpikeTrapSlowdown(ref currentInfo);
                
                currentInfo.MoveHeading.speed += _deltaTime * (isSlowdownBySpeedRotation ? -acceleration : acceleration);
                // The clamp keeps speed at least 0.1. With a max of 4.5, a speed of 4.4,
                // acceleration 2 and deltaTime 0.1, the speed reaches 4.6 and is clamped to 4.5.
                currentInfo.MoveHeading.speed = math.clamp(currentInfo.MoveHeading.speed, 0.1f, maxSpeedModifier);

                // A diseased entity moves at half speed unless the global disease singleton
                // provides a positive override multiplier.
                var diseaseMultiplier = 1f;
                if (currentInfo.HasDisease)
                {
                    diseaseMultiplier = 0.5f;
                    if (_globalDiseaseSpeedSingleton.newSpeedMultiplier > 0f)
                    {
                        diseaseMultiplier = _globalDiseaseSpeedSingleton.newSpeedMultiplier;
                    }
                }
                
                // The step follows the current facing, not the force, so the entity moves in an
                // arc while turning. Fear doubles the speed, except for enemy citizens, which use
                // the configured fear factor.
                currentInfo.MoveHeading.lastHeading = currentForward * currentInfo.MoveHeading.speed * diseaseMultiplier * (currentInfo.HasCold ? _coldSpeedModifier : 1f) *
                                                      (currentInfo.HasInFear ? (currentInfo.IsEnemyCitizen ? _enemyCitizensFearSpeedModifier : 2f) : 1f) * spikeTrapSlowdown;

                // Only straight moves cache a force and cell index for
                // ProcessCachedStraightMovement; flow-field moves clear the cache.
                currentInfo.NavigationAgentCache.cachedForce = isStraightMove ? force : float2.zero;
                if (isStraightMove)
                {
                    currentInfo.NavigationAgentCache.cachedCellIndex = currentInfo.GlobalMap.GetPlayableMapRealCellIndex(currentInfo.Translation.Value.xz);
                }
                
                // The turn rate scales with how far below max speed the agent is, with a bonus
                // when within √2 units of the target. At full speed far away the factor is 1.25 −
                // 1 = 0.25; near the target it is 2.25 − 1 = 1.25, clamped to 1.
                var rotationOffset = math.clamp(math.select(1.25f, 2.25f, distanceSq < 2f) - currentInfo.MoveHeading.speed / maxSpeedModifier, 0.05f, 1f);
                var lookRotation = quaternion.LookRotationSafe(new float3(force.x, 0f, force.y), math.up());
                currentInfo.Rotation.Value = currentInfo.Rotation.Value.RotateTowards(lookRotation, _deltaTime * rotationSpeed * rotationOffset);
                // The end point is the current position plus one frame of heading;
                // DoFinalMoveProcessing may snap it to the target or pull it back.
                DoFinalMoveProcessing(ref currentInfo, ref rnd, targetPos, currentInfo.Translation.Value + currentInfo.MoveHeading.lastHeading.ToF3() * _deltaTime);

                // Entities without CellPosition skip cell tracking, so their cache is not dropped
                // here on a cell change.
                if (!_cellPositionDataRW.HasComponent(currentInfo.Entity))
                {
                    return;
                }
                
                // Uses the position after the move, so the new cell index and the dropped cache
                // apply from the next frame on.
                var newCellIndex = currentInfo.GlobalMap.GetFullMapCellIndexByPos(currentInfo.Translation.Value.xz);
                if (newCellIndex != _cellPositionDataRW[currentInfo.Entity].currentCellIndex)
                {
                    currentInfo.NavigationAgentCache.cachedForce = float2.zero;
                    //현재 셀 인덱스 업데이트.
                    var cellPositionComponentData = _cellPositionDataRW[currentInfo.Entity];
                    cellPositionComponentData.currentCellIndex = newCellIndex;
                    _cellPositionDataRW[currentInfo.Entity] = cellPositionComponentData;
                }
            }

            /// <summary>
            /// Slowdown applies only to enemies; a cell without a trap, and any non-enemy, gets the
            /// factor 1.
            /// </summary>
            private float GetSpikeTrapSlowdown(ref CurrentInfo currentInfo)
            {
                if (!currentInfo.IsEnemy)
                {
                    return 1f;
                }
                var key = currentInfo.GlobalMap.GetFullMapCellIndexByPos(currentInfo.Translation.Value.xz);
                if (_spikeTrapsMap.ContainsKey(key))
                {
                    return _spikeTrapsMap[key];
                }
                else
                {
                    return 1f;
                }
            }
            
            private void DoFinalMoveProcessing(ref CurrentInfo currentInfo, ref Random rnd, float2 targetPos, float3 end)
            {
                // When the step's segment reports an intersection with a circle of radius 0.5
                // around the target, the code checks whether the step would overshoot the target.
                var needPrecisePoint = math.any(UtilityMethods.LineCircleIntersections(targetPos, .5f, currentInfo.Translation.Value.xz, end.xz, out _, out _));
                if (needPrecisePoint)
                {
                    var vectorToPoint = end.xz - currentInfo.Translation.Value.xz;
                    var directionToPoint = math.normalizesafe(vectorToPoint);
                    
                    var vectorEndToTarget = targetPos - end.xz;
                    var targetPointDirection = math.normalizesafe(vectorEndToTarget);
                    
                    // A dot product of zero or less means the target lies behind the end point.
                    // For example, moving from (0,0) to (1.2,0) toward a target at (1,0) gives dot
                    // −1, so the position snaps to (1,0); ending at (0.7,0) gives dot 1, so the
                    // end point is kept.
                    needPrecisePoint = math.dot(directionToPoint, targetPointDirection) <= 0f;
                }
                
                targetPos = needPrecisePoint ? targetPos : end.xz;

                // Region checks always use the friendly map, even for enemies that use the enemy
                // map elsewhere.
                var startMoveRegionId = _globalMapFriendly.GetRegionIdByPosition(currentInfo.Translation.Value.xz);
                var endMoveRegionId = _globalMapFriendly.GetRegionIdByPosition(targetPos);
                
                // Movement starting outside any region (id 0 or less) skips the line check and
                // moves freely.
                if (startMoveRegionId > 0)
                {
                    // Only steps that cross into another region are traced; if the Bresenham line
                    // is blocked, correctedPos is where it stopped.
                    if (startMoveRegionId != endMoveRegionId
                        && !_globalMapFriendly.BresenhamLineFree(currentInfo.Translation.Value.xz, targetPos, out var correctedPos))
                    {
                        // Searches for a free position near the blocked point; when none is found,
                        // the entity stays where it is this frame.
                        if (_globalMapFriendly.GetFirstFreePosition(correctedPos, out correctedPos, -1, 3))
                        {
                            targetPos = correctedPos;
                        }
                        else
                        {
                            targetPos = currentInfo.Translation.Value.xz;
                        }
                    }
                } 

                currentInfo.Translation.Value.xz = targetPos;
                
                // The edge margin is 0.7 ± 0.2, drawn separately for each axis every frame. With a
                // half size of 64, the outer bound falls between 63.1 and 63.5, so entities
                // pressed against the edge jitter slightly.
                var clamp = .7f + rnd.NextFloat2(-.2f, .2f);
                currentInfo.Translation.Value = math.clamp(currentInfo.Translation.Value.xz,
                    -(float2)currentInfo.GlobalMap.PlayableMapRealSizeHalf + clamp,
                    (float2)currentInfo.GlobalMap.PlayableMapRealSizeHalf - clamp).ToF3();
            }
            
            /// <summary>
            /// Returns one multiplier in priority order: berserk, speeds, horse dose, last stand,
            /// then a loitering citizen that is not frightened. Multipliers never stack; with none
            /// of these the result is 1.
            /// </summary>
            private float CalculateSpeedModifiers(ref CurrentInfo currentInfo)
            {
                if (currentInfo.IsActiveBerserk)
                {
                    _skillsUtility.GetSkillData(currentInfo.Entity, out Skills.BerserkSkill berserkSkill);
                    return berserkSkill.movementSpeedMultiplier;
                }

                if (currentInfo.IsActiveSpeeds)
                {
                    _skillsUtility.GetSkillData(currentInfo.Entity, out Skills.SpeedsSkill speedsSkill);
                    return speedsSkill.movementSpeedMultiplier;
                }

                if (currentInfo.IsActiveHorseDose)
                {
                    _skillsUtility.GetSkillData(currentInfo.Entity, out Skills.HorseDoseSkill horseDoseSkill);
                    return horseDoseSkill.speedMultiplier;
                }

                if (currentInfo.IsActiveLastStand)
                {
                    _skillsUtility.GetSkillData(currentInfo.Entity, out Skills.LastStandSkill lastStandSkill);
                    return lastStandSkill.movementSpeedMultiplier;
                }

                if (currentInfo.IsLoiteringCitizen && !currentInfo.HasInFear)
                {
                    return _citizensLoiteringSpeedModifier;
                }
                
                return 1f;
            }

            /// <summary>
            /// Arrival means being within 0.5 units of the target (distance squared at most 0.25).
            /// Returning true tells DoMove to skip this frame's movement.
            /// </summary>
            private bool FinalPointReached(ref CurrentInfo currentInfo, float distanceSq)
            {
                if (distanceSq > 0.25f)
                {
                    return false;
                }

                var mmAnimationPropertyTime = currentInfo.MmAnimationPropertyTime;
                var mmAnimationPropertyType = currentInfo.MmAnimationPropertyType;
                
                // An attack-in-move unit that reached an intermediate target but is still more
                // than 0.5 units from its attack point requests a path there. It does not stop,
                // and it keeps its speed and heading.
                if (currentInfo.IsInAttackInMove)
                {
                    var targetPoint = currentInfo.InAttackInMove.targetPoint;
                    if (math.lengthsq(targetPoint - currentInfo.Translation.Value.xz) > 0.25f)
                    {
                        if (!currentInfo.NavigationAgentStatus.RequestInProgress)
                        {
                            _navigationUtility.Request(targetPoint, 
                                ref currentInfo.NavigationAgentTarget, ref currentInfo.NavigationAgentStatus);
                        }
                        
                        return true;
                    }
                }

                // Force stop only when the agent is not already standing and has no request in
                // flight, so a request issued this frame is not cancelled.
                if (currentInfo.NavigationAgentStatus.CurrentStatus != EnumsStorage.PathRequestStatus.Stand &&
                    !currentInfo.NavigationAgentStatus.RequestInProgress)
                {
                    _navigationUtility.ForceStop(
                        out currentInfo.NavigationAgentTarget,
                        out currentInfo.NavigationAgentStatus);
                }

                // Zeroing speed, heading and the cache ensures the next move starts from the
                // minimum speed and makes a fresh path decision.
                currentInfo.MoveHeading.speed = 0;
                currentInfo.MoveHeading.lastHeading = float2.zero;
                currentInfo.MoveHeading.lastPosition = float2.zero;
                currentInfo.NavigationAgentCache.cachedForce = float2.zero;

                // The animation type is set to 1 only when it differs, so the time stamp marks the
                // first frame of arrival.
                if (mmAnimationPropertyType.Value != 1f)
                {
                    mmAnimationPropertyType.Value = 1f;
                    mmAnimationPropertyTime.Value = _elapsedTime;
                    currentInfo.MmAnimationPropertyTime = mmAnimationPropertyTime;
                    currentInfo.MmAnimationPropertyType = mmAnimationPropertyType;
                }

                // The force-move cleanup below runs only for force-moving entities that have no
                // queued-command buffer.
                if (!currentInfo.IsInForceMove || currentInfo.HasWayTrackData)
                {
                    return true;
                }

                // PickupTarget is removed through the command buffer, so the removal takes effect
                // after the job.
                if (currentInfo.HasPickupTarget)
                {
                    _changeBuffer.RemoveComponent<PickupTarget>(currentInfo.BatchIndex, currentInfo.Entity);
                }

                // The state switch is bracketed by Begin and End calls on the accessor; the same
                // entity's StateSwitchInProgress check in ProcessEntities can block movement while
                // a switch is pending.
                var unitFightState = _unitFightStateAccessor.BeginStateSwitch(currentInfo.Entity);
                unitFightState.RemoveState(EnumsStorage.UnitFightStates.InForceMove);
                _unitFightStateAccessor.EndStateSwitch(currentInfo.Entity, ref unitFightState, false);

                return true;
            }
            
            private void RequestPath(ref CurrentInfo currentInfo)
            {
                // Runs before the enqueue because the request's requestFrame is read from the
                // status that RequestProcessed updates.
                _navigationUtility.RequestProcessed(
                    ref currentInfo.NavigationAgentStatus);
                
                // Enqueued into the queue CurrentInfo chose for this chunk, from the current
                // position to the request position.
                currentInfo.PathRequestQueue.Enqueue(new PathRequest
                {
                    requestFrame = currentInfo.NavigationAgentStatus.RequestFrame,
                    agent = currentInfo.Entity,
                    from = currentInfo.Translation.Value.xz,
                    to = currentInfo.NavigationAgentTarget.RequestPosition
                });
            }
            
            /// <summary>
            /// Finds a reachable point on a building: first the closest point on its bounds widened
            /// by 0.25, otherwise the nearest reachable valid edge point. It returns false, with a
            /// zero position, for a null entity, an entity without BuildingBase, or when nothing
            /// can be reached.
            /// </summary>
            private bool HasStraightPath(ref CurrentInfo currentInfo, Entity targetBuildingEntity, int areaId, out float2 targetPosition)
            {
                targetPosition = float2.zero;
                var result = false;
                
                var nearestDistanceSq = float.MaxValue;
                var nearestPosition = float2.zero;
                
                if (targetBuildingEntity != Entity.Null && _buildingBaseDataRO.HasComponent(targetBuildingEntity))
                {
                    var buildingBounds = _buildingBaseDataRO[targetBuildingEntity].currentMapWorldBounds;
                    // edges flags which of the four edge points are usable in the given area;
                    // distances holds each point's squared distance to the agent.
                    var edges = currentInfo.GlobalMap.GetBuildingEdgePoints(buildingBounds, out var edgePoints, out _, out _, areaId);
                    var distances = new float4(math.distancesq(currentInfo.Translation.Value.xz, edgePoints.c0),
                                            math.distancesq(currentInfo.Translation.Value.xz, edgePoints.c1),
                                            math.distancesq(currentInfo.Translation.Value.xz, edgePoints.c2),
                                            math.distancesq(currentInfo.Translation.Value.xz, edgePoints.c3));

                    var closestPointOnBuilding = UtilityMethods.ClosestPointOnRect(
                        (float2)buildingBounds.xy - .25f,
                        (float2)buildingBounds.zw + .25f, currentInfo.Translation.Value.xz);

                    // A free straight line to the closest point wins outright; the edge points are
                    // only scanned when that line is blocked.
                    if (currentInfo.GlobalMap.GridTraversalFree(currentInfo.Translation.Value.xz, closestPointOnBuilding, currentInfo.IsSimplifiedMoveUnit))
                    {
                        nearestPosition = closestPointOnBuilding;
                        result = true;
                    }
                    else
                    {
                        // Keeps the smallest squared distance among edge points that are both
                        // flagged and reachable in a straight line.
                        for (int i = 0; i < 4; i++)
                        {
                            if (!edges[i])
                            {
                                continue;
                            }

                            if (currentInfo.GlobalMap.GridTraversalFree(currentInfo.Translation.Value.xz, edgePoints[i], currentInfo.IsSimplifiedMoveUnit)
                                && distances[i] < nearestDistanceSq)
                            {
                                nearestDistanceSq = distances[i];
                                nearestPosition = edgePoints[i];
                                result = true;
                            }
                        }
                    }
                }

                if (result)
                {
                    targetPosition = nearestPosition;
                }
                
                return result;
            }

            /// <summary>
            /// Per-batch scratch data. The constructor stores chunk arrays and flags once,
            /// InitPerEntityData loads one entity, and WriteEntityDataBack stores only the eight
            /// public writable components; everything else is read-only or written elsewhere.
            /// </summary>
            private struct CurrentInfo
            {
                public MmAnimationPropertyType MmAnimationPropertyType;
                public MmAnimationPropertyTime MmAnimationPropertyTime;
                public Navigation.AgentTarget NavigationAgentTarget;
                public Navigation.AgentStatus NavigationAgentStatus;
                public Navigation.AgentCache NavigationAgentCache;
                public RawComponents.MoveHeading MoveHeading;
                public Translation Translation;
                public Rotation Rotation;
                /// <summary>
                /// Snapshot of the status taken at load time. Changes made later to
                /// NavigationAgentStatus during the same entity's processing do not update it.
                /// </summary>
                public EnumsStorage.PathRequestStatus NavigationCurrentStatus;
                public Entity Entity => _entity;
                public int BatchIndex => _batchIndex;
                public Structs.NavigationAgentBaseData NavigationAgentBaseData => _navigationAgentBaseData;
                public WorkerCatchResource WorkerCatchResource => _workerCatchResource;
                public PinataComponent PinataComponent => _pinataComponent;
                public RawComponents.InAttackInMove InAttackInMove => _inAttackInMove;
                public WorkerTarget WorkerTarget => _workerTarget;
                public RawComponents.UnitToTower UnitToTower => _unitToTower;
                public RawComponents.InDefend InDefend => _inDefend;
                public Worker Worker => _worker;
                public bool HasWorkerCatchResource => _hasWorkerCatchResource;
                public bool HasPinataComponent => _hasPinataComponent;
                public bool IsLoiteringCitizen => _isLoiteringCitizen;
                public bool IsInAttackInMove => _isInAttackInMove;
                public bool IsActiveBerserk => _isActiveBerserk;
                public bool IsActiveSpeeds => _isActiveSpeeds;
                public bool IsActiveHorseDose => _isActiveHorseDose;
                public bool IsActiveLastStand => _isActiveLastStand;
                public bool HasWorkerTarget => _hasWorkerTarget;
                public bool IsEnemyCitizen => _isEnemyCitizen;
                public bool HasWayTrackData => _hasWayTrackData;
                public bool HasPickupTarget => _hasPickupTarget;
                public bool HasUnitToTower => _hasUnitToTower;
                public bool HasUnitTarget => _hasUnitTarget;
                public bool IsInForceMove => _isInForceMove;
                public bool HasToInside => _hasToInside;
                public bool UnitOnTower => _unitOnTower;
                public bool HasInDefend => _hasInDefend;
                public bool HasDisease => _hasDisease;
                public bool IsSimplifiedMoveUnit => _isSimplifiedMoveUnit;
                public bool HasInFear => _hasInFear;
                public bool IsInFight => _isInFight;
                public bool IsInCast => _isInCast;
                public bool IsWorker => _isWorker;
                public bool IsEnemy => _isEnemy;
                public bool IsDetectableObject => _isDetectableObject;
                public bool HasCold => _hasCold;
                public bool IsUnit => _isUnit;
                public GlobalMap GlobalMap => _globalMap;
                public NativeQueue<PathRequest>.ParallelWriter PathRequestQueue => _pathRequestQueue;
                
                private Entity _entity;
                private int _batchIndex;
                private int _entityIndex;

                /// <summary>
                /// Chunk arrays for one batch; they are indexed by _entityIndex and are only valid
                /// during this Execute call.
                /// </summary>
                private NativeArray<MmAnimationPropertyType> _mmAnimationPropertyTypes;
                private NativeArray<MmAnimationPropertyTime> _mmAnimationPropertyTimes;
                private NativeArray<Navigation.AgentTarget> _navigationAgentTargets;
                private NativeArray<Navigation.AgentStatus> _navigationAgentStatuses;
                private NativeArray<Navigation.AgentCache> _navigationAgentCaches;
                private NativeArray<PinataComponent> _pinataComponents;
                private NativeArray<EnemyCitizen> _enemyCitizens;
                private NativeArray<RawComponents.MoveHeading> _moveHeadings;
                private NativeArray<Translation> _translations;
                private NativeArray<Rotation> _rotations;
                private NativeArray<WorkerCatchResource> _workerCatchResources;
                private Structs.NavigationAgentBaseData _navigationAgentBaseData;
                private NativeArray<Skills.HorseDoseSkillData> _horseDoseSkillDatas;
                private NativeArray<Skills.BerserkSkillData> _berserkSkillDatas;
                private NativeArray<Skills.SpeedsSkillData> _speedsSkillDatas;
                private NativeArray<RawComponents.InAttackInMove> _inAttackInMoves;
                private NativeArray<RawComponents.UnitToTower> _hasUnitToTowers;
                private NativeArray<WorkerTarget> _workerTargets;
                private NativeArray<RawComponents.InDefend> _inDefends;
                private NativeArray<Worker> _workers;
                
                /// <summary>
                /// Per-entity copies of read-only components, filled only when the matching chunk
                /// flag is set; otherwise they keep the values from construction or from the
                /// previous entity.
                /// </summary>
                private WorkerCatchResource _workerCatchResource;
                private PinataComponent _pinataComponent;
                private NativeArray<Entity> _entities;
                
                private RawComponents.InAttackInMove _inAttackInMove;
                private WorkerTarget _workerTarget;
                private RawComponents.UnitToTower _unitToTower;
                private RawComponents.InDefend _inDefend;
                private Worker _worker;
                
                private GlobalMap _globalMap;
                private NativeQueue<PathRequest>.ParallelWriter _pathRequestQueue;
                
                /// <summary>
                /// Chunk-level presence flags; they are the same for every entity in the batch,
                /// except _hasInFear, which is replaced per entity for enemy citizens.
                /// </summary>
                private bool _hasWorkerCatchResource;
                private bool _hasHorseDoseSkillData;
                private bool _hasPinataComponent;
                private bool _isSimplifiedMoveUnit;
                private bool _hasBerserkSkillData;
                private bool _hasSpeedsSkillData;
                private bool _isLoiteringCitizen;
                private bool _isActiveHorseDose;
                private bool _isActiveLastStand;
                private bool _isInAttackInMove;
                private bool _hasWayTrackData;
                private bool _hasPickupTarget;
                private bool _isActiveBerserk;
                private bool _isActiveSpeeds;
                private bool _hasWorkerTarget;
                private bool _isEnemyCitizen;
                private bool _hasUnitToTower;
                private bool _isInForceMove;
                private bool _hasUnitTarget;
                private bool _hasInDefend;
                private bool _hasToInside;
                private bool _unitOnTower;
                private bool _hasDisease;
                private bool _hasInFear;
                private bool _isInFight;
                private bool _isInCast;
                private bool _isWorker;
                private bool _isEnemy;
                private bool _hasCold;
                private bool _isUnit;
                private bool _isDetectableObject;
                
                /// <summary>
                /// Every field must be assigned before the struct can be used; the per-entity
                /// values are placeholders until InitPerEntityData runs.
                /// </summary>
                public CurrentInfo(ref ArchetypeChunk chunk, ref MoveJob jobContext, int batchIndex)
                {
                    _entity = default;
                    _batchIndex = batchIndex;
                    _entityIndex = -1;
                    
                    MmAnimationPropertyType = default; 
                    MmAnimationPropertyTime = default; 
                    NavigationAgentTarget = default; 
                    NavigationAgentStatus = default; 
                    NavigationAgentCache = default; 
                    MoveHeading = default; 
                    Translation = default; 
                    Rotation = default; 
                    NavigationCurrentStatus = EnumsStorage.PathRequestStatus.Stand;
                    
                    _workerCatchResource = default;
                    _navigationAgentBaseData = default;
                    _pinataComponent = default;
                    
                    _isActiveBerserk = false;
                    _isActiveSpeeds = false;
                    _isActiveHorseDose = false;
                    
                    _inAttackInMove = default;
                    _workerTarget = default;
                    _unitToTower = default;
                    _inDefend = default;
                    _worker = default;
                    
                    _hasWorkerCatchResource = chunk.Has(jobContext._workerCatchResourceHandleRO);
                    _workerCatchResources = chunk.GetNativeArray(jobContext._workerCatchResourceHandleRO);

                    _hasBerserkSkillData = chunk.Has(jobContext._berserkSkillDataHandleRO);
                    _berserkSkillDatas = chunk.GetNativeArray(jobContext._berserkSkillDataHandleRO);
                    
                    _hasSpeedsSkillData = chunk.Has(jobContext._speedsSkillDataHandleRO);
                    _speedsSkillDatas = chunk.GetNativeArray(jobContext._speedsSkillDataHandleRO);

                    _hasPinataComponent = chunk.Has(jobContext._pinataComponentHandleRO);

                    _hasHorseDoseSkillData = chunk.Has(jobContext._horseDoseSkillDataHandleRO);
                    _horseDoseSkillDatas = chunk.GetNativeArray(jobContext._horseDoseSkillDataHandleRO);
                    
                    // Unlike berserk, speeds and horse dose, last stand counts as active whenever
                    // the chunk has LastStandSkillData; no active-state check is made.
                    _isActiveLastStand = chunk.Has(jobContext._lastStandSkillDataHandleRO);
                    
                    _isInAttackInMove = chunk.Has(jobContext._inAttackInMoveHandleRO);
                    _inAttackInMoves = chunk.GetNativeArray(jobContext._inAttackInMoveHandleRO);

                    _hasWayTrackData = chunk.Has(jobContext._wayTrackDataHandleRO);
                    
                    _hasPickupTarget = chunk.Has(jobContext._pickupTargetHandleRO);

                    _hasWorkerTarget = chunk.Has(jobContext._workerTargetHandleRO);
                    _isEnemyCitizen = chunk.Has(jobContext._enemyCitizenHandleRO);
                    _workerTargets = chunk.GetNativeArray(jobContext._workerTargetHandleRO);

                    _hasUnitToTower = chunk.Has(jobContext._unitToTowerHandleRO);
                    _hasUnitToTowers = chunk.GetNativeArray(jobContext._unitToTowerHandleRO);

                    _isInForceMove = chunk.Has(jobContext._inForceMoveHandleRO);
                    // Having either a cast target or a fight target counts as having a unit target
                    // for CheckForceStationary.
                    _hasUnitTarget = chunk.Has(jobContext._castTargetHandleRO) || chunk.Has(jobContext._fightTargetHandleRO);
                    
                    _hasInDefend = chunk.Has(jobContext._inDefendHandleRO);

                    _hasToInside = chunk.Has(jobContext._toInsideHandleRO);
                    _unitOnTower = chunk.Has(jobContext._unitOnTowerHandleRO);
                    _hasDisease = chunk.Has(jobContext._diseaseHandleRO);
                    _hasCold = chunk.Has(jobContext._coldHandleRO);
                    
                    // Entities with a wave holder reference or a final-wave component use
                    // simplified movement, which limits the link-shortcut hops and changes the
                    // GridTraversalFree checks.
                    _isSimplifiedMoveUnit = chunk.Has(jobContext._waveHolderReferenceHandleRO) 
                                            || chunk.Has(jobContext._withFinalWaveHandleRO);

                    _hasInFear = chunk.Has(jobContext._inFearHandleRO);
                    _isInFight = chunk.Has(jobContext._inFightHandleRO);
                    _isInCast = chunk.Has(jobContext._inCastHandleRO);
                    
                    _isWorker = chunk.Has(jobContext._workerHandleRO);
                    _workers = chunk.GetNativeArray(jobContext._workerHandleRO);
                    
                    _isEnemy = chunk.Has(jobContext._enemyHandleRO);
                    _isUnit = chunk.Has(jobContext._unitHandleRO);
                    _isDetectableObject = chunk.Has(jobContext._detectableObjectHandleRO);

                    // ToInside also rules out loitering, so citizens heading indoors move at
                    // normal speed.
                    var isCitizen = chunk.Has(jobContext._citizenHandleRO);
                    // IsLoiteringCitizen не IsWorker (он может работать на знамени) и не IsUnit.
                    _isLoiteringCitizen = isCitizen && !_hasToInside && !_isUnit && !_isWorker;

                    _mmAnimationPropertyTypes = chunk.GetNativeArray(jobContext._mmAnimationPropertyTypeHandleRW);
                    _mmAnimationPropertyTimes = chunk.GetNativeArray(jobContext._mmAnimationPropertyTimeHandleRW);
                    _navigationAgentTargets = chunk.GetNativeArray(jobContext._navigationAgentTargetHandleRW);
                    _navigationAgentStatuses = chunk.GetNativeArray(jobContext._navigationAgentStatusHandleRW);
                    _navigationAgentCaches = chunk.GetNativeArray(jobContext._navigationAgentCacheHandleRW);
                    _pinataComponents = chunk.GetNativeArray(jobContext._pinataComponentHandleRO);
                    _enemyCitizens = chunk.GetNativeArray(jobContext._enemyCitizenHandleRO);
                    _moveHeadings = chunk.GetNativeArray(jobContext._moveHeadingHandleRW);
                    _translations = chunk.GetNativeArray(jobContext._translationHandleRW);
                    _rotations = chunk.GetNativeArray(jobContext._rotationHandleRW);
                    _inDefends = chunk.GetNativeArray(jobContext._inDefendHandleRO);
                    _entities = chunk.GetNativeArray(jobContext._entityHandleRO);
                    
                    // Enemies in attack-in-move navigate on the enemy map and request through the
                    // enemy queue; all other entities use the friendly map and queue.
                    _globalMap = _isEnemy && _isInAttackInMove ? jobContext._globalMapEnemy : jobContext._globalMapFriendly;
                    _pathRequestQueue = _isEnemy && _isInAttackInMove
                        ? jobContext._requestsQueueEnemy
                        : jobContext._requestsQueue;
                }
                
                /// <summary>
                /// Must run before ProcessEntities for each index, since the helpers read only
                /// these copies.
                /// </summary>
                public void InitPerEntityData(int index, ref MoveJob jobContext)
                {
                    _entity = _entities[index];
                    _entityIndex = index;
                    
                    MmAnimationPropertyType = _mmAnimationPropertyTypes[_entityIndex];
                    MmAnimationPropertyTime = _mmAnimationPropertyTimes[_entityIndex];
                    NavigationAgentTarget = _navigationAgentTargets[_entityIndex];
                    NavigationAgentStatus = _navigationAgentStatuses[_entityIndex];
                    NavigationAgentCache = _navigationAgentCaches[_entityIndex];
                    MoveHeading = _moveHeadings[_entityIndex];
                    Translation = _translations[_entityIndex];
                    Rotation = _rotations[_entityIndex];
                    NavigationCurrentStatus = NavigationAgentStatus.CurrentStatus;
                    
                    // Fetched for every entity, because research effects can change navigation
                    // data per entity.
                    _navigationAgentBaseData = jobContext._navigationAffectUtility.GetData(_entity);
                    
                    if (_hasWorkerTarget)
                    {
                        _workerTarget = _workerTargets[_entityIndex];
                    }
                    
                    if (_isInAttackInMove)
                    {
                        _inAttackInMove = _inAttackInMoves[_entityIndex];
                    }

                    if (_hasBerserkSkillData)
                    {
                        _isActiveBerserk = _berserkSkillDatas[_entityIndex].IsInActiveState();
                    }

                    if (_hasSpeedsSkillData)
                    {
                        _isActiveSpeeds = _speedsSkillDatas[_entityIndex].IsInActiveState();
                    }

                    if (_hasHorseDoseSkillData)
                    {
                        _isActiveHorseDose = _horseDoseSkillDatas[_entityIndex].IsInActiveState();
                    }

                    if (_hasUnitToTower)
                    {
                        _unitToTower = _hasUnitToTowers[_entityIndex];
                    }
                    
                    if (_hasInDefend)
                    {
                        _inDefend = _inDefends[_entityIndex];
                    }
                    
                    if (_isWorker)
                    {
                        _worker = _workers[_entityIndex];
                    }
                    
                    // For enemy citizens, fear comes from the EnemyCitizen component's inFear
                    // field instead of the chunk's InFear tag.
                    if (_isEnemyCitizen)
                    {
                        _hasInFear = _enemyCitizens[_entityIndex].inFear;
                    }
                    
                    if (_hasPinataComponent)
                    {
                        _pinataComponent = _pinataComponents[_entityIndex];
                    }
                    
                    if (_hasWorkerCatchResource)
                    {
                        _workerCatchResource = _workerCatchResources[_entityIndex];
                    }
                }
                
                /// <summary>
                /// Writes all eight writable components even if nothing changed, so each job run
                /// counts as a write to those component types.
                /// </summary>
                public void WriteEntityDataBack()
                {
                    _mmAnimationPropertyTypes[_entityIndex] = MmAnimationPropertyType;
                    _mmAnimationPropertyTimes[_entityIndex] = MmAnimationPropertyTime;
                    _navigationAgentTargets[_entityIndex] = NavigationAgentTarget;
                    _navigationAgentStatuses[_entityIndex] = NavigationAgentStatus;
                    _navigationAgentCaches[_entityIndex] = NavigationAgentCache;
                    _moveHeadings[_entityIndex] = MoveHeading;
                    _translations[_entityIndex] = Translation;
                    _rotations[_entityIndex] = Rotation;
                }
            }
        }
    }
}
