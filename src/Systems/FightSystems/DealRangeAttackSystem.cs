/*
 * Runs ranged units in combat. Each frame it turns a unit toward its fight target or attack point
 * and commits to an aimed point once that point is inside a 20-degree cone. It then counts the
 * attack cooldown down and spawns a projectile on the frame the cooldown crosses the unit's apply
 * delay. Before scheduling a Burst job over the matching units, the system refreshes a spatial map
 * of projectile obstacles, but only when either global map reports updates. Inside the job,
 * BatchIterator.Next derives per-unit stats that every later step reads. The AttackCooldown
 * component carries the committed target point and projectile speed from the aiming frame to the
 * firing frame.
 */
using Attributes;
using Components;
using Components.RawComponents;
using Components.Skills;
using Components.Structs;
using Components.RawComponents.FightComponents;
using Components.RawComponents.ResearchComponents;
using Components.SingletonComponents;
using Components.SharedContainerSingletons;
using Systems.ComponentSystemGroups;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.NativeContainers;
using static Components.Navigation;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.FightSystems
{
    /// <summary>
    /// Scheduled after AttackSearchSystem inside FightGroup, so the FightTarget and InFight data it
    /// reads are the ones produced for this frame.
    /// </summary>
    [UpdateInGroup(typeof(FightGroup))]
    [UpdateAfter(typeof(AttackSearchSystem))]
    public class DealRangeAttackSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Ranged units that are alive. Entities with Dead, Exploded or DelayedDestroy are
        /// excluded, so they neither aim nor shoot.
        /// </summary>
        private EntityQuery _query;
        /// <summary>
        /// Entities that can block a projectile's flight path. Buildings with a destroy request and
        /// entities pending destruction are left out of the obstacle map.
        /// </summary>
        private EntityQuery _queryProjectileObstacles;

        /// <summary>
        /// Squared distance of 5 units. Targets at this distance or closer are shot at their
        /// current position, with no movement prediction.
        /// </summary>
        private const int PREDICTION_MIN_DISTANCE_SQ = 25;
        /// <summary>
        /// Passed to the obstacle map's LazyInitialize when the system starts running.
        /// </summary>
        private const int SEARCH_RESOLUTION = 10;
        
        /// <summary>
        /// Owned by this system: created in OnStartRunning, refilled in OnUpdateSimulation and
        /// disposed in OnDestroy. The job only reads it.
        /// </summary>
        private SpatialSearchMap _projectileObstaclesMap;
        /// <summary>
        /// Built from the obstacle query and used when the obstacle map is repopulated.
        /// </summary>
        private SpatialMapUtilityData _projectileObstaclesMapUtility;
        /// <summary>
        /// Refreshed every update before scheduling, then copied into the job for ForceStop and
        /// ForceRequest calls.
        /// </summary>
        private Navigation _navigationUtility;
        
        
        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // Rotation, AttackCooldown and the two animation properties are writable because the
            // job turns units, runs the cooldown and drives animation state.
            _query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new[]
                {
                    ComponentType.ReadWrite<MmAnimationPropertyTime>(),
                    ComponentType.ReadWrite<MmAnimationPropertyType>(),
                    ComponentType.ReadWrite<AttackCooldown>(),
                    ComponentType.ReadWrite<Rotation>(),
                    ComponentType.ReadOnly<AgentBase>(),
                    ComponentType.ReadOnly<ProjectileDataBase>(),
                    ComponentType.ReadOnly<LocalToWorld>(),
                    ComponentType.ReadOnly<Translation>(),
                    ComponentType.ReadOnly<RangeUnit>(),
                    ComponentType.ReadOnly<UnitBase>(),
                    ComponentType.ReadOnly<ObjectId>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<Dead>(),
                    ComponentType.ReadOnly<Exploded>(),
                    ComponentType.ReadOnly<DelayedDestroy>()
                }
            });
            
            // Requiring Parent keeps only obstacles that are attached to another entity.
            _queryProjectileObstacles = GetEntityQuery(new EntityQueryDesc()
            {
                All = new[]
                {
                    ComponentType.ReadOnly<LocalToWorld>(),
                    ComponentType.ReadOnly<ProjectileObstacleBase>(),
                    ComponentType.ReadOnly<Parent>() 
                },
                None = new[]
                {
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>() 
                }
            });
            
            // The system skips updating until the game-running, settings and session-time
            // singletons exist and the unit query matches something. Session time is read in
            // ScheduleParallel.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            // With no ranged units alive, no update runs at all, including the obstacle map
            // refresh.
            RequireForUpdate(_query);
            
            // Must be created here, before OnStartRunning and any update use it.
            _projectileObstaclesMapUtility = SpatialMapUtilityData.Initialize(_queryProjectileObstacles);

            // Initialized once with this system. Update(this) is then required each frame before
            // the job copies it.
            _navigationUtility = Navigation.Initialize(this);
        }

        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            // Lazy initialization in OnStartRunning means the map is only allocated once the
            // system actually begins to run.
            _projectileObstaclesMap.LazyInitialize(this, SEARCH_RESOLUTION, true, false);
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // Both containers are disposed together, so neither may be used after the system is
            // destroyed.
            _projectileObstaclesMap.SafeDispose();
            _projectileObstaclesMapUtility.SafeDispose();
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Once a win/lose result exists, no ranged unit aims, counts down or shoots any more.
            if (HasSingleton<WinLoseSingleton>())
            {
                return;
            }

            _navigationUtility.Update(this);

            // The friendly and enemy global maps are used here only as change signals for
            // rebuilding obstacles.
            var globalMapFriendly = SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(this);
            var globalMapEnemy = SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapEnemySingleton>(this);

            if (globalMapFriendly.HasUpdates || globalMapEnemy.HasUpdates)
            {
                // The obstacle map is rebuilt only on frames where a global map changed. Between
                // such frames the job reads the obstacles as they stood at the last rebuild. The
                // rebuild is chained into Dependency so the attack job scheduled next waits for
                // it.
                Dependency = _projectileObstaclesMap.PopulateSpatialMapBounds(this, Dependency, LastSystemVersion, _projectileObstaclesMapUtility, true);
            }
            
            // Projectile spawns, audio tasks and buffers are recorded into the change command
            // buffer rather than applied directly, because the job runs in parallel.
            Dependency = DealRangeAttackJob.ScheduleParallel(this, _query, Dependency, _projectileObstaclesMap, 
                _navigationUtility, ChangeCommandBuffer.AsParallelWriter());
        }

        /// <summary>
        /// Processes one batch of ranged units at a time. Handles marked RW change the unit itself;
        /// the RO handles and lookups feed aiming, range and damage calculations.
        /// </summary>
        [BurstCompile]
        internal struct DealRangeAttackJob : IJobEntityBatch
        {
            private ComponentTypeHandle<Rotation> _rotationHandleRW;
            private ComponentTypeHandle<AttackCooldown> _attackCooldownHandleRW;
            private ComponentTypeHandle<MmAnimationPropertyTime> _mmAnimationPropertyTimeHandleRW;
            private ComponentTypeHandle<MmAnimationPropertyType> _mmAnimationPropertyTypeHandleRW;
            /// <summary>
            /// Structural changes are recorded here using the batch index as sort key, so playback
            /// order does not depend on thread scheduling.
            /// </summary>
            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;
            
            [ReadOnly] private EntityTypeHandle _entityTypeHandleRO;
            [ReadOnly] private ComponentTypeHandle<Enemy> _enemyHandleRO;
            [ReadOnly] private ComponentTypeHandle<InCast> _inCastHandleRO;
            [ReadOnly] private ComponentTypeHandle<InFight> _inFightHandleRO;
            [ReadOnly] private ComponentTypeHandle<ObjectId> _objectIdHandleRO;
            [ReadOnly] private ComponentTypeHandle<SkillsData> _skillsTagHandleRO;
            [ReadOnly] private ComponentTypeHandle<InForceMove> _inForceMoveHandleRO;
            [ReadOnly] private ComponentTypeHandle<UnitOnTower> _unitOnTowerHandleRO;
            [ReadOnly] private ComponentTypeHandle<FightTarget> _fightTargetHandleRO;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
            [ReadOnly] private ComponentTypeHandle<InAttackPoint> _inAttackPointHandleRO;
            [ReadOnly] private ComponentTypeHandle<RageSkillData> _rageSkillDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<BerserkSkillData> _berserkSkillDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<ProjectileDataBase> _projectileDataBaseHandleRO;
            [ReadOnly] private ComponentTypeHandle<LastStandSkillData> _lastStandSkillDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<ExplosiveArrowsSkillData> _explosiveArrowsSkillDataHandleRO;
            
            /// <summary>
            /// Status and target lookups are written only at the entity currently being processed,
            /// which belongs to exactly one batch, so parallel writes never touch the same entity.
            /// </summary>
            [NativeDisableParallelForRestriction] private ComponentDataFromEntity<AgentStatus> _navigationAgentStatusDataRW;
            [NativeDisableParallelForRestriction] private ComponentDataFromEntity<AgentTarget> _navigationAgentTargetDataRW;
            [ReadOnly] private ComponentDataFromEntity<PlaceTowerReference> _placeTowerReferenceDataRO;
            [ReadOnly] private ComponentDataFromEntity<ProjectileObstacleBase> _projectileObstacleBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<UnitSizeBase> _unitSizeBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<LocalToWorld> _localToWorldDataRO;
            [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
            [ReadOnly] private ComponentDataFromEntity<MoveHeading> _moveHeadingDataRO;
            [ReadOnly] private ComponentDataFromEntity<GateBase> _gateBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<InFight> _inFightDataRO;
            
            [ReadOnly] private ResearchAffectUtility<ResearchNavigationAgentAffectData, AgentBase, Components.Structs.NavigationAgentBaseData> _navigationAffectUtilityRO;
            [ReadOnly] private ResearchAffectUtility<ResearchUnitAffectData, UnitBase, Components.Structs.UnitBaseData> _unitAffectUtilityRO;
            [ReadOnly] private ResearchAffectUtility<ResearchTowerData, TowerPlace, TowerUnitModify> _towerAffectUtility;
            
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            [ReadOnly] private SpatialSearchMap _projectileObstaclesMap;
            
            [ReadOnly] private UnitFightState.Accessor _unitFightStateAccessor;
            [ReadOnly] private SkillsUtility _skillsUtility;
            [ReadOnly] private Navigation _navigationUtility;
            /// <summary>
            /// Session elapsed time is used for animation timestamps and the projectile's
            /// spawnTime.
            /// </summary>
            [ReadOnly] private float _elapsedTime;
            /// <summary>
            /// Frame delta, used for the cooldown countdown and rotation step.
            /// </summary>
            [ReadOnly] private float _deltaTime;
            /// <summary>
            /// Filled in by the job system with the current worker index, which the obstacle map's
            /// parallel line traversal uses to keep per-thread traversal state apart.
            /// </summary>
            [NativeSetThreadIndex] private int _nativeThreadIndex;
            
            /// <summary>
            /// Copied from ThreadRandomSingleton; each batch takes a reference to its random state
            /// in Execute.
            /// </summary>
            private ThreadRandom _random;

            /// <summary>
            /// Builds the job from the system's current handles and singletons and schedules it
            /// over the query. The skills container's read dependency is folded in before
            /// scheduling, and the resulting handle is registered back as a reader afterwards.
            /// Without that, a system writing the skills container could run concurrently with this
            /// job.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency,
                SpatialSearchMap projectileObstaclesMap, Navigation navigationUtility, EntityCommandBuffer.ParallelWriter changeBufferParallel)
            {
                var skillsContainer = SharedNativeContainersUtility.GetContainer<SkillsContainer, SkillsContainerSingleton>(system);
                var skillsUtility = SkillsUtility.InitializeRead(system, skillsContainer);
                
                // Combines any pending writes to the skills container into the dependency, so the
                // job never reads it mid-write.
                dependency = SharedNativeContainersUtility.GetReadDependency<SkillsContainerSingleton>(system, dependency);
                
                dependency = new DealRangeAttackJob
                {
                    _rotationHandleRW = system.GetComponentTypeHandle<Rotation>(),
                    _attackCooldownHandleRW = system.GetComponentTypeHandle<AttackCooldown>(),
                    _mmAnimationPropertyTimeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyTime>(),
                    _mmAnimationPropertyTypeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyType>(),

                    _changeBufferParallel = changeBufferParallel,
                    _entityTypeHandleRO = system.GetEntityTypeHandle(),
                    _enemyHandleRO = system.GetComponentTypeHandle<Enemy>(true),
                    _inCastHandleRO = system.GetComponentTypeHandle<InCast>(true),
                    _inFightHandleRO = system.GetComponentTypeHandle<InFight>(true),
                    _objectIdHandleRO = system.GetComponentTypeHandle<ObjectId>(true),
                    _skillsTagHandleRO = system.GetComponentTypeHandle<SkillsData>(true),
                    _inForceMoveHandleRO = system.GetComponentTypeHandle<InForceMove>(true),
                    _unitOnTowerHandleRO = system.GetComponentTypeHandle<UnitOnTower>(true),
                    _fightTargetHandleRO = system.GetComponentTypeHandle<FightTarget>(true),
                    _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                    _inAttackPointHandleRO = system.GetComponentTypeHandle<InAttackPoint>(true),
                    _rageSkillDataHandleRO = system.GetComponentTypeHandle<RageSkillData>(true),
                    _berserkSkillDataHandleRO = system.GetComponentTypeHandle<BerserkSkillData>(true),
                    _projectileDataBaseHandleRO = system.GetComponentTypeHandle<ProjectileDataBase>(true),
                    _lastStandSkillDataHandleRO = system.GetComponentTypeHandle<LastStandSkillData>(true),
                    _explosiveArrowsSkillDataHandleRO = system.GetComponentTypeHandle<ExplosiveArrowsSkillData>(true),
                    
                    _navigationAgentStatusDataRW = system.GetComponentDataFromEntity<AgentStatus>(),
                    _navigationAgentTargetDataRW = system.GetComponentDataFromEntity<AgentTarget>(),
                    _projectileObstacleBaseDataRO = system.GetComponentDataFromEntity<ProjectileObstacleBase>(true),
                    _placeTowerReferenceDataRO = system.GetComponentDataFromEntity<PlaceTowerReference>(true),
                    _unitSizeBaseDataRO = system.GetComponentDataFromEntity<UnitSizeBase>(true),
                    _localToWorldDataRO = system.GetComponentDataFromEntity<LocalToWorld>(true),
                    _buildingBaseDataRO = system.GetComponentDataFromEntity<BuildingBase>(true),
                    _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                    _moveHeadingDataRO = system.GetComponentDataFromEntity<MoveHeading>(true),
                    _gateBaseDataRO = system.GetComponentDataFromEntity<GateBase>(true),
                    _inFightDataRO = system.GetComponentDataFromEntity<InFight>(true),
                    
                    _navigationAffectUtilityRO = ResearchAffectUtility<ResearchNavigationAgentAffectData, AgentBase, Components.Structs.NavigationAgentBaseData>.Get(system),
                    _unitAffectUtilityRO = ResearchAffectUtility<ResearchUnitAffectData, UnitBase, Components.Structs.UnitBaseData>.Get(system),
                    _towerAffectUtility = ResearchAffectUtility<ResearchTowerData, TowerPlace, TowerUnitModify>.Get(system),
                    
                    _prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap,
                    _projectileObstaclesMap = projectileObstaclesMap,
                    _unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(system, true),
                    _skillsUtility = skillsUtility,
                    _navigationUtility = navigationUtility,
                    _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                    _deltaTime = system.Time.DeltaTime,
                    _random = system.GetSingleton<ThreadRandomSingleton>().Random
                }.ScheduleParallel(query, dependency);
                
                // Registers this job as a reader of the skills container so later writers wait for
                // it to finish.
                SharedNativeContainersUtility.AddReadDependency<SkillsContainerSingleton>(system, dependency);
                
                return dependency;
            }

            /// <summary>
            /// Creates one BatchIterator per batch. Chunk-wide flags such as Enemy, InCast and
            /// InForceMove are read once, and per-unit data is recomputed on each Next call.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var iterator = new BatchIterator(ref this, batchInChunk, batchIndex);
                // One random state reference serves every unit in the batch, so spread, peak
                // variation and critical rolls draw from the same sequence.
                ref var rnd = ref _random.GetRandomRef();

                while (iterator.Next(ref this))
                {
                    ProcessUnit(ref iterator, ref rnd);
                }
            }

// ------------------------------------------- [ Unit Logic ] ------------------------------------------- //

            private void ProcessUnit(ref BatchIterator iterator, ref Random rnd)
            {
                // A unit is idle while its cooldown value is at least attackRate; aiming starts a
                // cycle by setting the value just below attackRate, and each started frame then
                // subtracts deltaTime. Example with attackRate 1, applyDelay 0.4 and deltaTime
                // 0.1: stored values run 0.9999, 0.8999, and so on. On the frame the value is
                // 0.4999, the reduced 0.3999 falls below 0.4 and DoShoot fires. Counting continues
                // until the value drops to zero or below, when it is reset.
                CheckInAttackPointState(ref iterator);
                
                if (iterator.AttackStarted)
                {
                    ProcessAttackStarted(ref iterator, ref rnd);
                    // The reduced value is stored on every started frame, even when
                    // ProcessAttackStarted returned early. A frame spent moving, casting or
                    // switching state still consumes time, and if that frame is the one crossing
                    // applyDelay, the cycle ends with no projectile.
                    SetAttackCooldown(ref iterator, iterator.ReducedCooldown);
                    // Reads the value already reduced above. Once it is zero or below, the
                    // cooldown returns to attackRate, so with unchanged stats the next frame is
                    // treated as not started and the unit aims again.
                    ResetAttackCooldown(ref iterator);
                }
                else
                {
                    ProcessAttackNotStarted(ref iterator);
                }
            }
            
            private void ProcessAttackStarted(ref BatchIterator iterator, ref Random rnd)
            {
                // Any one of moving, casting, a fight-state switch or a cooldown not marked as a
                // valid shot holds the shot for this frame, while the countdown still runs.
                var isMoving = UnitMoving(ref iterator);
                var stateSwitchInProgress = _unitFightStateAccessor.StateSwitchInProgress(iterator.Entity);
                var invalidShootCooldown = !iterator.AttackCooldownRW.Value.IsValidShoot;

                if (isMoving || iterator.IsInCast || stateSwitchInProgress || invalidShootCooldown)
                {
                    return;
                }

                // A unit that has lost both its fight and its attack point stops here, even
                // mid-cycle.
                if (!iterator.InFightRO.Has && !iterator.InAttackPointRO.Has)
                {
                    return;
                }
                
                SetAnimationType(ref iterator, EnumsStorage.AnimationType.Action1);

                // Keeps turning toward the point committed at aim time, not the target's current
                // position, so the shooter faces where the projectile will go. The cone result is
                // ignored because the shot is already committed.
                RotateToTargetPoint(ref iterator, iterator.AttackCooldownRW.Value.fixedShootTargetPoint.xz, 
                    20, out _);

                // DoShoot itself decides whether this is the firing frame.
                DoShoot(ref iterator, ref rnd);
            }
            
            /// <summary>
            /// Runs while no attack cycle is active. It picks a target point, adjusts it for head
            /// height, gates and movement prediction, turns the unit, and commits the cycle once
            /// the target lies inside a 20-degree cone.
            /// </summary>
            private void ProcessAttackNotStarted(ref BatchIterator iterator)
            {
                var stateSwitchInProgress = _unitFightStateAccessor.StateSwitchInProgress(iterator.Entity);
                var isMoving = UnitMoving(ref iterator);
                
                // A unit with neither a valid fight nor an attack point, or one that is moving or
                // switching state, only settles its idle animation here.
                if ((!iterator.FightStateValid && !iterator.InAttackPointRO.Has) || stateSwitchInProgress || isMoving)
                {
                    ProcessProperIdleStateForUnit(ref iterator, isMoving);
                    return;
                }
                
                var projectileData = iterator.ProjectileDataBaseRO.Value.Value.Value;
                // An attack point takes priority as the aim source; otherwise the fight target's
                // current translation is used. The check above guarantees at least one of them is
                // usable.
                var targetPosition = iterator.InAttackPointRO.Has
                    ? iterator.InAttackPointRO.Value.targetPoint.ToF3()
                    : _translationDataRO[iterator.FightTargetRO.Value.Target].Value;

                // Head aim:
                if (iterator.FightStateValid && _unitSizeBaseDataRO.HasComponent(iterator.FightTargetRO.Value.Target)
                    && (!iterator.ExplosiveArrowsRO.Has || !iterator.ExplosiveArrowsRO.Value.IsInActiveState()))
                {
                    // For non-explosive projectiles, aim height is set to half the target's
                    // height. Explosive projectiles, and units whose explosive-arrows skill is
                    // active, keep the point's own height.
                    if (!iterator.ProjectileDataBaseRO.Value.Value.Value.explosive)
                    {
                        var targetUnitSize = _unitSizeBaseDataRO[iterator.FightTargetRO.Value.Target];
                        targetPosition.y = targetUnitSize.value.Value.height / 2;
                    }
                }

                // Right-Left shooting variation:
                CalculateGatesShootPosition(ref iterator, ref targetPosition);

                // Proactive shoot:
                var fixedTargetPoint = targetPosition;
                // The copy taken before prediction becomes fixedTargetPoint: rotation, the speed
                // ratio and the prediction's direction check all use the unpredicted point, while
                // only targetPosition may move ahead.
                var sourcePosition = iterator.TranslationRO.Value.Value;
                var directionToTargetPosition = fixedTargetPoint.xz - sourcePosition.xz;
                var distToTargetSqr = math.lengthsq(directionToTargetPosition);
                // A unit on a tower uses the tower speed profile; all others use the ground
                // profile.
                var shootSpeedValues = iterator.UnitOnTowerRO.Has ? projectileData.onTower : projectileData.onGround;
                // Speed is interpolated by squared distance over squared max range, clamped to
                // 0..1. Example: speed (10, 20) and max range 10 give 100. A target 5 away gives
                // 25/100 = 0.25 and a speed of 12.5; any target beyond range gets 20.
                var fixedProjectileSpeed = math.lerp(shootSpeedValues.speed.x, shootSpeedValues.speed.y,
                    math.clamp(distToTargetSqr / iterator.MaxAttackRangeSquared, 0, 1));
                
                // Prediction needs the same speed the projectile will later fly at, which is why
                // that speed is computed first and stored with the cycle.
                CalculateProactiveShootPosition(ref iterator, ref targetPosition, distToTargetSqr,
                    directionToTargetPosition, fixedProjectileSpeed);

                // Rotate to enemy:
                var rotated = RotateToTargetPoint(ref iterator, fixedTargetPoint.xz, 20, out var enemyInAttackCone);
                
                // Committing stores the possibly predicted point and the speed in AttackCooldown,
                // because CalculateShootingData reads them on the firing frame rather than
                // recomputing from the target.
                if (enemyInAttackCone)
                {
                    SetAnimationType(ref iterator, EnumsStorage.AnimationType.Action1);
                    SetAnimationTime(ref iterator);
                    var tempAttackCooldown = iterator.AttackCooldownRW.Value;
                    tempAttackCooldown.fixedShootTargetPoint = targetPosition;
                    tempAttackCooldown.fixedProjectileSpeed = fixedProjectileSpeed;
                    // Setting the value 0.0001 below attackRate makes AttackStarted true on the
                    // next Next call and begins the countdown traced in ProcessUnit.
                    tempAttackCooldown.value = iterator.UnitBaseDataRO.attackRate - 1e-4f;
                    iterator.AttackCooldownRW.Value = tempAttackCooldown;
                }
                else if(iterator.MmAnimationPropertyTypeRW.Value.Value == (int)EnumsStorage.AnimationType.MoveShoot)
                {
                    // If the target is outside the cone while the MoveShoot animation is playing,
                    // the unit drops back to Idle1.
                    SetAnimationType(ref iterator, EnumsStorage.AnimationType.Idle1);
                }
            }
            
            /// <summary>
            /// For a gate target that is also a building, aims at whichever of two points 5 units
            /// to the left or right of the gate's centre, along its local right axis, lies closer
            /// to the shooter. This replaces only x and z and leaves the aim height as set before.
            /// </summary>
            private void CalculateGatesShootPosition(ref BatchIterator iterator, ref float3 targetPosition)
            {
                if (!iterator.FightStateValid || !_gateBaseDataRO.HasComponent(iterator.FightTargetRO.Value.Target)
                    || !_buildingBaseDataRO.HasComponent(iterator.FightTargetRO.Value.Target))
                {
                    return;
                }
                
                var target = iterator.FightTargetRO.Value.Target;
                float2 source = iterator.TranslationRO.Value.Value.xz;
                
                float2 center = _translationDataRO[target].Value.xz;
                // Right is taken from the gate's LocalToWorld, so the two points follow the gate's
                // orientation. Example: a gate at (0, 0) facing so that Right.xz is (1, 0) gives
                // (5, 0) and (-5, 0).
                float2 right = center + _localToWorldDataRO[target].Right.xz * 5;
                float2 left = center + _localToWorldDataRO[target].Right.xz * -5;

                // When both points are equally distant, right is chosen.
                targetPosition.xz = math.distancesq(left, source) < math.distancesq(right, source) ? left : right;
            }
            
            /// <summary>
            /// Replaces the aim point with a lead point on a moving target. lastHeading is used
            /// both as a direction and, through its length, as the target's speed.
            /// </summary>
            private void CalculateProactiveShootPosition(ref BatchIterator iterator, ref float3 targetPosition,
                float distToTargetSqr, float2 directionToTargetPosition, float fixedProjectileSpeed)
            {
                // No prediction without a valid fight or for targets within 5 units, where lead
                // would matter little.
                if (!iterator.FightStateValid || distToTargetSqr <= PREDICTION_MIN_DISTANCE_SQ)
                {
                    return;
                }
                
                var target = iterator.FightTargetRO.Value.Target;
                
                // Targets that are themselves fighting, or that carry no MoveHeading, are treated
                // as standing still.
                if (_inFightDataRO.HasComponent(target) || !_moveHeadingDataRO.HasComponent(target))
                {
                    return;
                }

                var moveHeading = _moveHeadingDataRO[target];
                
                // Skips a zero heading, and skips prediction when the target's recorded last
                // position is within 0.5 units of the aim point.
                if (!math.any(math.abs(moveHeading.lastHeading) > 0.0f) || 
                    !(math.length(moveHeading.lastPosition - targetPosition.xz) > 0.5f))
                {
                    return;
                }

                var projectileData = iterator.ProjectileDataBaseRO.Value.Value.Value;
                var shootStartPosition = GetStartShootPosition(ref iterator, ref projectileData);
                var headingParameter = math.normalizesafe(moveHeading.lastHeading);
                // The shot leaves when the cooldown has fallen from attackRate to applyDelay, so
                // the target keeps moving for attackRate minus applyDelay before launch. Example:
                // 1.2 minus 0.4 gives 0.8.
                var predictedTime = iterator.UnitBaseDataRO.attackRate - iterator.UnitBaseDataRO.applyDelay;
                
                // Moves the target ahead along its heading for that pre-launch time, then solves
                // the intercept from the shoot start point at the committed projectile speed.
                var predictedEnemy = targetPosition + (moveHeading.lastHeading * predictedTime).ToF3();
                // The intercept is computed on the horizontal plane; the predicted enemy height is
                // reattached afterwards.
                var predictedPoint = UtilityMethods.CalculateProactivePoint(shootStartPosition.xz, fixedProjectileSpeed, 
                    predictedEnemy.xz, headingParameter, math.length(moveHeading.lastHeading), out _).ToF3(predictedEnemy.y);
                    
                //deviation check:
                var shootDirection = predictedPoint.xz - iterator.TranslationRO.Value.Value.xz;
                // The prediction is kept only when the resulting shoot direction from the unit
                // lies within 90 degrees of the direction to the unpredicted point. Otherwise the
                // unpredicted point stays.
                if (math.dot(math.normalizesafe(shootDirection), directionToTargetPosition) > 0)
                {
                    targetPosition = predictedPoint;
                }
            }
            
            /// <summary>
            /// Sets Idle1 only when neither casting nor moving, so cast and movement animations are
            /// not overridden.
            /// </summary>
            private void ProcessProperIdleStateForUnit(ref BatchIterator iterator, bool moving)
            {
                if (iterator.IsInCast || moving)
                {
                    return;
                }

                SetAnimationType(ref iterator, EnumsStorage.AnimationType.Idle1);
            }

            /// <summary>
            /// A unit on a tower never counts as moving, and a force-moved unit always does.
            /// Otherwise any path status other than Standing or Invalid counts as movement.
            /// </summary>
            private bool UnitMoving(ref BatchIterator iterator)
            {
                if (iterator.UnitOnTowerRO.Has)
                {
                    return false;
                }
            
                if (iterator.InForceMove)
                {
                    return true;
                }
            
                // Reads the status through the writable lookup, because CheckInAttackPointState
                // may have just replaced it for this unit.
                var pathRequestStatus = _navigationAgentStatusDataRW[iterator.Entity].CurrentStatus;
                return pathRequestStatus != EnumsStorage.PathRequestStatus.Standing && pathRequestStatus != EnumsStorage.PathRequestStatus.Invalid;
            }
            
            /// <summary>
            /// Handles units sent to an attack point with no valid fight: it stops them once the
            /// point is in range and sends them back toward it when it is out of range and they are
            /// standing still.
            /// </summary>
            private void CheckInAttackPointState(ref BatchIterator iterator)
            {
                // Units with a valid fight, without an attack point, or switching state are left
                // to other logic.
                if (iterator.FightStateValid || !iterator.InAttackPointRO.Has || _unitFightStateAccessor.StateSwitchInProgress(iterator.Entity))
                {
                    return;
                }
                
                // Compares the squared distance with MaxAttackRangeSquared. Example: max range 10
                // with the point 8 away gives 64 ≤ 100, so the unit can attack.
                var distanceToTarget = math.distancesq(iterator.InAttackPointRO.Value.targetPoint, iterator.TranslationRO.Value.Value.xz);
                var attackRange = iterator.MaxAttackRangeSquared;
                var canAttack = distanceToTarget <= attackRange;
                var movingState = _navigationAgentStatusDataRW[iterator.Entity].CurrentStatus;
                
                // Unit in attack point but not in attack point position
                if (canAttack && movingState != EnumsStorage.PathRequestStatus.Standing)
                {
                    // Writes the stop result straight into the unit's navigation components, so
                    // UnitMoving sees the new status later in this same frame.
                    _navigationUtility.ForceStop(out var target, out var status);

                    _navigationAgentStatusDataRW[iterator.Entity] = status;
                    _navigationAgentTargetDataRW[iterator.Entity] = target;
                    
                    SetAnimationType(ref iterator, EnumsStorage.AnimationType.Idle1);
                }
                
                // Unit in not attack point position but need go to attack point
                if (!iterator.AttackStarted && !canAttack && movingState == EnumsStorage.PathRequestStatus.Standing)
                {
                    // The two branches exclude each other through canAttack. A new path is
                    // requested only between attack cycles, so a unit does not walk off mid-shot.
                    _navigationUtility.ForceRequest(iterator.InAttackPointRO.Value.targetPoint, out var target, out var status);
                    
                    _navigationAgentStatusDataRW[iterator.Entity] = status;
                    _navigationAgentTargetDataRW[iterator.Entity] = target;
                }
            }
            
            
// ------------------------------------------- [ Shooting ] ------------------------------------------- //

            private void DoShoot(ref BatchIterator iterator, ref Random rnd)
            {
                // Check attack cooldown:
                if (iterator.AttackCooldownRW.Value.value < iterator.UnitBaseDataRO.applyDelay ||
                    iterator.ReducedCooldown >= iterator.UnitBaseDataRO.applyDelay) return;
                
                // Fires only on the frame the cooldown crosses applyDelay: the current value must
                // be at least applyDelay, and the value after this frame's countdown must be below
                // it. That gives at most one projectile per cycle. Spawning follows start
                // position, then flight data, because the arc depends on both.
                var projectileData = iterator.ProjectileDataBaseRO.Value.Value.Value;
                
                // Calculate start shoot position:
                var shootStartPosition = GetStartShootPosition(ref iterator, ref projectileData);
                
                // Calculate shooting vector:
                CalculateShootingData(ref iterator, ref rnd, ref projectileData, shootStartPosition,
                    out var shootingVector, out var gravity);
                
                // Spawn projectile:
                SpawnProjectile(ref iterator, ref rnd, ref projectileData, 
                    shootStartPosition, shootingVector, gravity);
            }
            
            /// <summary>
            /// Starts at the unit's translation and adds shootPointOffset.y along the unit's
            /// rotated forward axis, then adds shootPointOffset.x to the height. Example: offset
            /// (1.5, 0.8) puts the spawn 0.8 forward and 1.5 up.
            /// </summary>
            private float3 GetStartShootPosition(ref BatchIterator iterator, ref ProjectileData projectileData)
            {
                // Spawn projectile in world position
                var worldShootStartPosition = iterator.TranslationRO.Value.Value;
                
                // Correct position with rotated forward offset
                worldShootStartPosition += math.rotate(iterator.RotationRW.Value.Value,
                    new float3(0, 0, projectileData.shootPointOffset.y));
                
                // Correct Y with offset
                worldShootStartPosition.y += projectileData.shootPointOffset.x;
                
                return worldShootStartPosition;
            }
            
            /// <summary>
            /// Produces the launch velocity and gravity. It scatters the committed point by
            /// distance, checks the path for obstacles, chooses an arc profile, and solves a
            /// vertical velocity that reaches the chosen peak within the flight time.
            /// </summary>
            private void CalculateShootingData(ref BatchIterator iterator, ref Random rnd, 
                ref ProjectileData projectileData, float3 shootStartPosition,
                out float3 shootingVector, out float gravity)
            {
                // Uses the point committed at aim time, not the target's current position.
                var targetPoint = iterator.AttackCooldownRW.Value.fixedShootTargetPoint;
                
                // Min / Max ranges
                var range = iterator.UnitBaseDataRO.maxAttackRange - iterator.UnitBaseDataRO.minAttackRange;
                // Squared width of the band between min and max attack range, used to scale
                // spread.
                var rangeSq = range * range;
                
                var distanceSq = math.lengthsq(targetPoint.xz - shootStartPosition.xz);
                
                // Calculate deviation:
                var deviation = math.clamp(distanceSq - math.pow(iterator.UnitBaseDataRO.minAttackRange, 2), 0, rangeSq) / rangeSq;
                // Spread grows from nothing at min range to full at max range, measured as squared
                // distance minus squared min range over squared band width. Example: min 2 and max
                // 10 give a band of 64. At distance 6, (36 − 4)/64 = 0.5, so x and z each move by
                // up to half of spread.
                targetPoint += new float3(
                    rnd.NextFloat(-projectileData.spread, projectileData.spread), 
                    0, 
                    rnd.NextFloat(-projectileData.spread, projectileData.spread)) * deviation;

                var distanceVector = targetPoint.xz - shootStartPosition.xz;
                var distanceFull = math.lengthsq(distanceVector);
                // Flight time is the horizontal distance to the scattered point divided by the
                // committed speed.
                var flyTime = math.length(distanceVector) / iterator.AttackCooldownRW.Value.fixedProjectileSpeed;

                // Obstacle presence at shooting vector:
                var hasObstacle = false;
                // Walks the obstacle map along the horizontal line from the shoot start to the
                // scattered point. Traversal state is kept per thread index, so parallel batches
                // do not interfere.
                _projectileObstaclesMap.BeginTraversLineParallel(shootStartPosition.xz, targetPoint.xz, _nativeThreadIndex);

                while (_projectileObstaclesMap.TraversLineParallel(out var near, _nativeThreadIndex))
                {
                    var obstacle = _projectileObstaclesMap.GetCurrentEntityTraversParallel(_nativeThreadIndex);
    
                    // Entries flagged near are skipped, as are empty slots and entities without
                    // ProjectileObstacleBase. Only the remaining ones are tested against the
                    // obstacle's shape.
                    if (near) continue;
                    if (obstacle == Entity.Null) continue;
                    if (!_projectileObstacleBaseDataRO.HasComponent(obstacle)) continue;
    
                    var obstacleInfo = _projectileObstacleBaseDataRO[obstacle];
                    var obstacleTransforms = _localToWorldDataRO[obstacle];
                
                    // The first obstacle the shot intersects ends the walk.
                    if (UtilityMethods.IntersectFrustum(obstacleInfo, obstacleTransforms, 
                        shootStartPosition, targetPoint, 
                        out _, out _, false))
                    {
                        hasObstacle = true;
                        break;
                    }
                }

                // Calculate gravity and y velocity:
                var shootData = iterator.UnitOnTowerRO.Has
                    ? projectileData.onTower
                    : hasObstacle ? projectileData.onGroundWithObstacle : projectileData.onGround;
                
                // Peak height is interpolated between the profile's two values by squared distance
                // over squared max range, saturated to 0..1.
                var peekHeight = math.lerp(shootData.peek.x, shootData.peek.y, 
                    math.saturate(distanceFull / iterator.MaxAttackRangeSquared));
                
                // A positive peakSpread scales the peak by a random factor in 1 ± peakSpread. The
                // result is clamped so it never goes below zero.
                if (shootData.peekSpread > 0)
                {
                    peekHeight = math.clamp(peekHeight * (1 + rnd.NextFloat(-shootData.peekSpread, shootData.peekSpread)),
                        0, float.MaxValue);
                }
                
                // The peak is measured above the higher of the start and target heights, so the
                // arc clears both ends.
                peekHeight = math.max(targetPoint.y, shootStartPosition.y) + peekHeight;

                UtilityMethods.CalculateGravityAndYVelocity(out gravity, out var yVelocity, 
                    shootStartPosition.y, targetPoint.y, peekHeight, flyTime);

                // Horizontal velocity keeps the committed speed along the line to the scattered
                // point, so it matches the flyTime used to solve the arc. The solved vertical
                // velocity becomes y.
                shootingVector = (math.normalizesafe(distanceVector) 
                        * iterator.AttackCooldownRW.Value.fixedProjectileSpeed).ToF3(yVelocity);
            }

            /// <summary>
            /// Records the projectile's creation and all its data in the command buffer.
            /// Everything, including the audio task added to the shooter, takes effect only when
            /// the buffer is played back.
            /// </summary>
            private void SpawnProjectile(ref BatchIterator iterator, ref Random rnd, ref ProjectileData projectileData,
                float3 shootStartPosition, float3 shootingVector, float gravity)
            {
                // Create spawn object:
                var entity = _changeBufferParallel.Instantiate(iterator.BatchIndex, _prefabsMap[projectileData.prefab]);
                // Overrides the prefab's translation with the computed spawn point.
                _changeBufferParallel.SetComponent(iterator.BatchIndex, entity, new Translation{Value = shootStartPosition});
                
                var damageModifier = 1f;
                if(_skillsUtility.HasEnabledSkill(iterator.Entity, EnumsStorage.UnitSkillType.Critical)
                    && (!iterator.ExplosiveArrowsRO.Has || !iterator.ExplosiveArrowsRO.Value.IsInActiveState()))
                {
                    _skillsUtility.GetSkillData(iterator.Entity, out CriticalHitSkill criticalHit);
                    // A critical hit needs the Critical skill and no active explosive-arrows
                    // skill. The roll draws 0 to 99, so a chance of 25 succeeds on 25 of the 100
                    // values.
                    damageModifier = rnd.NextInt(0, 100) < criticalHit.criticalHitChance
                        ? criticalHit.criticalHitModifier
                        : 1f;
                }
                
                // Create sound event
                _changeBufferParallel.AddComponent<UnitActionAudioTask>(iterator.BatchIndex, iterator.Entity);

                // Multi-hits
                if (projectileData.additionalHitsLimit > 0)
                {
                    // The hit buffer is added only for projectiles allowed extra hits.
                    _changeBufferParallel.AddBuffer<ProjectileMultiHitBuffer>(iterator.BatchIndex, entity);
                }
                
                // Summary spawn object:
                _changeBufferParallel.AddComponent(iterator.BatchIndex, entity, new ProjectileFlyData
                {
                    sourceEntity = iterator.Entity,
                    velocity = shootingVector,
                    damage = iterator.UnitBaseDataRO.damage * damageModifier,
                    gravity = gravity,
                    sourceObjectId = iterator.ObjectIdRO.Value.value,
                    weaponType = iterator.UnitBaseDataRO.weaponType,
                    spawnTime = _elapsedTime,
                    spawnPosition = shootStartPosition,
                    isExplosiveArrowsSkill = iterator.ExplosiveArrowsRO.Has && iterator.ExplosiveArrowsRO.Value.IsInActiveState()
                });

                // Enemy:
                if (iterator.IsEnemy)
                {
                    // The projectile inherits the shooter's Enemy tag, keeping it on the shooter's
                    // side.
                    _changeBufferParallel.AddComponent<Enemy>(iterator.BatchIndex, entity);
                }
            }
            
            /// <summary>
            /// Turns the unit on the horizontal plane toward a point by at most rotationSpeed times
            /// deltaTime per frame. inAttackCone reports whether the remaining angle is within the
            /// cone even while turning continues. It returns true only when the unit is already
            /// within 1 degree.
            /// </summary>
            private bool RotateToTargetPoint(ref BatchIterator iterator, float2 targetPosition, float attackConeAngle, out bool inAttackCone)
            {
                var lookDeathPos = targetPosition;
                var agentPos = iterator.TranslationRO.Value.Value.xz;
                var bulletDir = (lookDeathPos - agentPos).ToF3();
                var rot = quaternion.LookRotationSafe(bulletDir, math.up());

                var curRot = iterator.RotationRW.Value;
                // The angle is measured before this frame's turn, so the cone test reflects the
                // unit's facing at the start of the frame.
                var delta = Extensions.Angle(curRot.Value, rot);
                var angle = math.degrees(delta);
                inAttackCone = angle <= attackConeAngle;

                // Below 1 degree no rotation is written, which avoids endless tiny corrections.
                if (angle > 1)
                {
                    curRot.Value = Extensions.RotateTowards(
                        curRot.Value,
                        rot,
                        _deltaTime * iterator.NavigationAgentBaseDataRO.rotationSpeed,
                        delta);
                    iterator.RotationRW.Value = curRot;

                    return false;
                }

                return true;
            }
            
            /// <summary>
            /// Only a cooldown at or below zero is reset. Any positive remainder leaves the cycle
            /// running.
            /// </summary>
            private void ResetAttackCooldown(ref BatchIterator iterator)
            {
                if (iterator.AttackCooldownRW.Value.value > 0)
                {
                    return;
                }

                SetAttackCooldown(ref iterator, iterator.UnitBaseDataRO.attackRate);
                SetAnimationTime(ref iterator);
            }

            /// <summary>
            /// AttackCooldown is read, changed and written back whole, because the chunk accessor
            /// returns it by value.
            /// </summary>
            private void SetAttackCooldown(ref BatchIterator iterator, float valueToSet)
            {
                var temp = iterator.AttackCooldownRW.Value;
                temp.value = valueToSet;
                iterator.AttackCooldownRW.Value = temp;
            }
            
            /// <summary>
            /// Stamps the animation property with session time, marking when the current action
            /// began.
            /// </summary>
            private void SetAnimationTime(ref BatchIterator iterator)
            {
                var temp = iterator.MmAnimationPropertyTimeRW.Value;
                temp.Value = _elapsedTime;
                iterator.MmAnimationPropertyTimeRW.Value = temp;
            }
            
            /// <summary>
            /// Skips the write when the type is unchanged, so an unchanged animation type is never
            /// rewritten.
            /// </summary>
            private void SetAnimationType(ref BatchIterator iterator, EnumsStorage.AnimationType typeToSet)
            {
                var temp = iterator.MmAnimationPropertyTypeRW.Value;
                if (temp.Value == (int)typeToSet)
                {
                    return;
                }
                temp.Value = (int)typeToSet;
                iterator.MmAnimationPropertyTypeRW.Value = temp;
            }
                      
// ------------------------------------------- [ Structs ] ------------------------------------------- //

            private struct BatchIterator
            {
                /// <summary>
                /// Squared maximum range after tower bonuses, recomputed in Next.
                /// </summary>
                public float MaxAttackRangeSquared; 
                /// <summary>
                /// Cooldown value after subtracting this frame's delta. ProcessUnit stores it, and
                /// DoShoot uses it to detect the firing frame.
                /// </summary>
                public float ReducedCooldown;
                
                /// <summary>
                /// True when the chunk has SkillsData. Only then are the rage, last-stand and
                /// berserk modifiers looked up.
                /// </summary>
                public readonly bool PossiblyHaveAnySkill;
                /// <summary>
                /// True when the cooldown value is below the modified attackRate, meaning a cycle
                /// is in progress.
                /// </summary>
                public bool AttackStarted;
                public readonly bool InForceMove;
                public readonly bool IsInCast;
                public readonly bool IsEnemy;
                /// <summary>
                /// True only when the unit has InFight and a non-null FightTarget that still has a
                /// Translation. Code that reads the target's translation depends on this.
                /// </summary>
                public bool FightStateValid;
                
                /// <summary>
                /// Per-unit stats after research, skill and tower modifiers. Filled by Next, so it
                /// is default until Next has returned true.
                /// </summary>
                public UnitBaseData UnitBaseDataRO;
                public NavigationAgentBaseData NavigationAgentBaseDataRO;
                
                public readonly ChunkEntity Entity;
                public ChunkTag<InFight> InFightRO;
                public ChunkComponent<ObjectId> ObjectIdRO;
                public ChunkComponent<UnitOnTower> UnitOnTowerRO;
                public ChunkComponent<FightTarget> FightTargetRO;
                public ChunkComponent<Translation> TranslationRO;
                public ChunkComponent<InAttackPoint> InAttackPointRO;
                public ChunkComponent<RageSkillData> RageSkillDataRO;
                public ChunkComponent<BerserkSkillData> BerserkSkillDataRO;
                public ChunkComponent<LastStandSkillData> LastStandSkillDataRO;
                public ChunkComponent<ProjectileDataBase> ProjectileDataBaseRO;
                public ChunkComponent<ExplosiveArrowsSkillData> ExplosiveArrowsRO;

                public ChunkComponent<Rotation> RotationRW;
                public ChunkComponent<AttackCooldown> AttackCooldownRW;
                public ChunkComponent<MmAnimationPropertyTime> MmAnimationPropertyTimeRW;
                public ChunkComponent<MmAnimationPropertyType> MmAnimationPropertyTypeRW;
                
                /// <summary>
                /// Tracks the position within the batch; BatchIndex doubles as the command buffer
                /// sort key.
                /// </summary>
                private ChunkBatch _batch;
                public int BatchIndex => _batch.BatchIndex;
                
                /// <summary>
                /// Binds every accessor to this batch once. Enemy, InCast, InForceMove and
                /// SkillsData presence are read from the chunk, so they hold for every unit in the
                /// batch. Per-unit fields start at default until Next fills them.
                /// </summary>
                public BatchIterator(ref DealRangeAttackJob job, ArchetypeChunk batchInChunk, int batchIndex)
                {
                    _batch = new ChunkBatch(batchInChunk, batchIndex);
                    Entity = new ChunkEntity(_batch, job._entityTypeHandleRO);
                    InFightRO = new ChunkTag<InFight>(_batch, job._inFightHandleRO);
                    ObjectIdRO = new ChunkComponent<ObjectId>(_batch, job._objectIdHandleRO);
                    UnitOnTowerRO = new ChunkComponent<UnitOnTower>(_batch, job._unitOnTowerHandleRO);
                    FightTargetRO = new ChunkComponent<FightTarget>(_batch, job._fightTargetHandleRO);
                    TranslationRO = new ChunkComponent<Translation>(_batch, job._translationHandleRO);
                    InAttackPointRO = new ChunkComponent<InAttackPoint>(_batch, job._inAttackPointHandleRO);
                    RageSkillDataRO = new ChunkComponent<RageSkillData>(_batch, job._rageSkillDataHandleRO);
                    ExplosiveArrowsRO = new ChunkComponent<ExplosiveArrowsSkillData>(_batch, job._explosiveArrowsSkillDataHandleRO);
                    BerserkSkillDataRO = new ChunkComponent<BerserkSkillData>(_batch, job._berserkSkillDataHandleRO);
                    LastStandSkillDataRO = new ChunkComponent<LastStandSkillData>(_batch, job._lastStandSkillDataHandleRO);
                    ProjectileDataBaseRO = new ChunkComponent<ProjectileDataBase>(_batch, job._projectileDataBaseHandleRO);
                    
                    RotationRW = new ChunkComponent<Rotation>(_batch, job._rotationHandleRW);
                    AttackCooldownRW = new ChunkComponent<AttackCooldown>(_batch, job._attackCooldownHandleRW);
                    MmAnimationPropertyTimeRW = new ChunkComponent<MmAnimationPropertyTime>(_batch, job._mmAnimationPropertyTimeHandleRW);
                    MmAnimationPropertyTypeRW = new ChunkComponent<MmAnimationPropertyType>(_batch, job._mmAnimationPropertyTypeHandleRW);
                    
                    IsEnemy = batchInChunk.Has(job._enemyHandleRO);
                    IsInCast = batchInChunk.Has(job._inCastHandleRO);
                    InForceMove = batchInChunk.Has(job._inForceMoveHandleRO);
                    PossiblyHaveAnySkill = batchInChunk.Has(job._skillsTagHandleRO);
                    UnitBaseDataRO = default;
                    NavigationAgentBaseDataRO = default;
                    
                    ReducedCooldown = default;
                    MaxAttackRangeSquared = default;
                    AttackStarted = default;
                    FightStateValid = default;
                }
                
                /// <summary>
                /// Advances to the next unit and recomputes its derived stats. It returns false
                /// when the batch is exhausted, and nothing else may be read after that.
                /// </summary>
                public bool Next(ref DealRangeAttackJob job)
                {
                    if (!_batch.Next())
                    {
                        return false;
                    }

                    // Base stats come from the research affect utility for this entity; the
                    // modifiers below change this copy only.
                    UnitBaseDataRO = job._unitAffectUtilityRO.GetData(Entity.Value);
                    
                    // Rage and berserk apply only while active, last stand whenever its data is
                    // present. Each multiplies both attackRate and applyDelay, so the firing point
                    // keeps its place in the cycle. Example: multiplier 0.5 turns 1 and 0.4 into
                    // 0.5 and 0.2, and the effects stack by multiplication.
                    if (PossiblyHaveAnySkill)
                    {
                        if (RageSkillDataRO.Has && RageSkillDataRO.Value.IsInActiveState())
                        {
                            job._skillsUtility.GetSkillData(Entity, out RageSkill rageSkill);
                            UnitBaseDataRO.attackRate *= rageSkill.attackSpeedMultiplier;
                            UnitBaseDataRO.applyDelay *= rageSkill.attackSpeedMultiplier;
                        }
                        
                        if (LastStandSkillDataRO.Has)
                        {
                            job._skillsUtility.GetSkillData(Entity, out LastStandSkill lastStandSkill);
                            UnitBaseDataRO.attackRate *= lastStandSkill.attackSpeedMultiplier;
                            UnitBaseDataRO.applyDelay *= lastStandSkill.attackSpeedMultiplier;
                        }
                        
                        if (BerserkSkillDataRO.Has && BerserkSkillDataRO.Value.IsInActiveState())
                        {
                            job._skillsUtility.GetSkillData(Entity, out BerserkSkill berserk);
                            UnitBaseDataRO.attackRate *= berserk.attackSpeedMultiplier;
                            UnitBaseDataRO.applyDelay *= berserk.attackSpeedMultiplier;
                        }
                    }

                    // For a unit on a tower, the tower's research data is reached through the
                    // place holder's PlaceTowerReference.
                    if (UnitOnTowerRO.Has)
                    {
                        var placePlace = job._placeTowerReferenceDataRO[UnitOnTowerRO.Value.PlacesHolder];
                        var towerData = job._towerAffectUtility.GetData(placePlace.Value);
                        
                        // Tower bonuses are fractions added on top. Example: range 10 with
                        // towerData.range 0.2 becomes 12, so MaxAttackRangeSquared is 144.
                        UnitBaseDataRO.maxAttackRange += UnitBaseDataRO.maxAttackRange * towerData.range;
                        UnitBaseDataRO.damage += UnitBaseDataRO.damage * towerData.damage;
                    }

                    MaxAttackRangeSquared = UnitBaseDataRO.maxAttackRange * UnitBaseDataRO.maxAttackRange;
                    NavigationAgentBaseDataRO = job._navigationAffectUtilityRO.GetData(Entity.Value);
                    // Compared against the modified attackRate, so skill changes immediately shift
                    // whether a stored cooldown counts as started.
                    AttackStarted = AttackCooldownRW.Value.value < 
                        UnitBaseDataRO.attackRate;
                    // Only computed here; the stored cooldown changes when ProcessUnit writes it
                    // back.
                    ReducedCooldown = AttackCooldownRW.Value.value - job._deltaTime;
                    // The target's Translation must exist, because aiming and gate logic read it
                    // through a lookup.
                    FightStateValid = InFightRO.Has && FightTargetRO.Has && (FightTargetRO.Value.Target != Entity.Null) 
                        && job._translationDataRO.HasComponent(FightTargetRO.Value.Target);
                    
                    return true;
                }
            }
        }
    }
}
