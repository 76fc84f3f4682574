/*
 * Picks periodic wander destinations for three kinds of units: enemies with EnemyLoiteringData,
 * citizens with CitizenLoiteringData and undead with UndeadLoitering. For each, it draws a random
 * point in a circle around an anchor, clamps it to the play map, snaps it to a free position in
 * the unit's own area and requests a path there. Each kind counts a cooldown down by the frame
 * delta and only picks a new point once the cooldown reaches zero, then draws the next cooldown
 * from a configured range. Enemies and undead also receive an InDefend component and InDefend
 * fight state, while citizens only get a path request. The four jobs run in order: enemy, citizen
 * reset, citizen, then undead. They are chained through Dependency and share one command buffer
 * writer, one ThreadRandom and the global map read dependency.
 */
using System.Runtime.CompilerServices;
using Attributes;
using Components;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.SystemStateComponents;
using Unity.Burst;
using Components.Skills;
using Components.Structs;
using Systems.ComponentSystemGroups;
using Systems.WorkersDistribution;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using float2 = Unity.Mathematics.float2;
using float3 = Unity.Mathematics.float3;
using CastSkillsComponents = Components.RawComponents.CastSkillsComponents;

namespace Systems
{
    /// <summary>
    /// Placed after FightGroup, so fight components such as FightTarget, which the filters below
    /// exclude, reflect that group's work in the same frame.
    /// </summary>
    [UpdateAfter(typeof(FightGroup))]
    [UpdateBefore(typeof(WorkersDistributionSystem))]
    public class LoiteringSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Matches town halls that are not queued for destruction; it only decides whether a town
        /// hall entity is fetched for homeless citizens.
        /// </summary>
        private EntityQuery _townHallQuery;
        /// <summary>
        /// Used only by UndeadLoiteringJob; its exclusions keep undead that are fighting, casting,
        /// forced to move, on a tower or hostile out of loitering.
        /// </summary>
        private EntityQuery _undeadLoiteringQuery;
        /// <summary>
        /// Cached here and refreshed with Update every frame before being copied into the jobs.
        /// </summary>
        private Navigation  _navigationUtility;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // Building destroy requests and delayed destroys are excluded, so a town hall that is
            // being removed counts as absent and leaves townHallEntity null.
            _townHallQuery = GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new[]
                          {
                              ComponentType.ReadOnly<Translation>(),
                              ComponentType.ReadOnly<TownHall>(),
                              ComponentType.ReadOnly<HouseBase>(),
                          },
                    None = new[]
                           {
                               ComponentType.ReadOnly<BuildingDestroyRequest>(),
                               ComponentType.ReadOnly<DelayedDestroy>(),
                           }
                });

            _undeadLoiteringQuery = GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new[]
                          {
                              ComponentType.ReadOnly<Translation>(),
                              ComponentType.ReadOnly<UndeadLoitering>(),
                              ComponentType.ReadOnly<Navigation.AgentStatus>(),
                              ComponentType.ReadOnly<Navigation.AgentTarget>(),
                          },
                    None = new[]
                           {
                               ComponentType.ReadOnly<Dead>(),
                               ComponentType.ReadOnly<Enemy>(),
                               ComponentType.ReadOnly<Exploded>(),
                               ComponentType.ReadOnly<CastSkillsComponents.CastTarget>(),
                               ComponentType.ReadOnly<FightTarget>(),
                               ComponentType.ReadOnly<InForceMove>(),
                               ComponentType.ReadOnly<UnitOnTower>(),
                               ComponentType.ReadOnly<InForceAttack>(),
                               ComponentType.ReadOnly<DelayedDestroy>(),
                               ComponentType.ReadOnly<InAttackInMove>(),
                           }
                });

            // The update is skipped until all three singletons exist; the settings singleton is
            // read at the start of every update.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();

            _navigationUtility = Navigation.Initialize(this);
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Copied into every job by value; each job calls GetRandomRef to get the generator it
            // draws from.
            ThreadRandom random = GetSingleton<ThreadRandomSingleton>().Random;
            // Holds the current settings singleton; only its citizen loitering delay range is used
            // below.
            var sessionTimeEntity = this.GetSingleton<CurrentSettingsSingleton>();
            // One parallel writer is shared by all four jobs; the entity or batch index passed
            // with each command is its sort key.
            var changeBufferParallel = ChangeCommandBuffer.AsParallelWriter();
            float2 citizenLoiteringDelay = sessionTimeEntity.missionDifficultyConfiguration.citizensLifecycleConfig.loiteringDelayTimeRange;
            // Stays Entity.Null when no live town hall exists; the citizen job's HasComponent
            // checks then fail, so homeless citizens get no anchor.
            Entity townHallEntity = Entity.Null;
            if (!_townHallQuery.IsEmpty)
            {
                townHallEntity = GetSingletonEntity<TownHall>();
            }

            float deltaTime = Time.DeltaTime;
            var globalMap = SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(this);
            var unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(this, false);
            // Must run before the copy on the next line, because the jobs capture the struct by
            // value.
            _navigationUtility.Update(this);
            var navigationUtility = _navigationUtility;
            // Waits for earlier writers of the global map; the matching read dependency is
            // registered after the last job at the end of the update.
            Dependency = SharedNativeContainersUtility.GetReadDependency<GlobalMapFriendlySingleton>(this, Dependency);

            // The enemy job ignores units in fights, forced actions, on towers, tied to waves or
            // patrolling; it also skips any that are mid-cast or being destroyed.
            Entities.WithReadOnly(globalMap).WithNativeDisableParallelForRestriction(unitFightStateAccessor)
                .WithNone<Dead, DelayedDestroy, Exploded, InForceAttack, InForceMove, InAttackInMove>()
                .WithNone<CastSkillsComponents.CastTarget, FightTarget, UnitOnTower, WithFinalWave, WaveHolderReference, EnemyPatrolData>()
                .ForEach((Entity e, int entityInQueryIndex, ref EnemyLoiteringData loiteringData, ref Navigation.AgentStatus agentStatus,
                            ref Navigation.AgentTarget agentTarget, in Enemy enemy, in Translation translation) =>
                         {
                             // In these cases the function returns before the cooldown is
                             // decremented, so the timer pauses while a path is pending or a fight
                             // state switch is running.
                             if (agentStatus.RequestInProgress ||
                                 unitFightStateAccessor.StateSwitchInProgress(e) ||
                                 loiteringData.IsNull)
                             {
                                 return;
                             }

                             // Also true for a cooldown already below zero.
                             if (loiteringData.loiteringCooldown <= 0)
                             {
                                 // A negative area id means a position is off the land.
                                 int areaId = globalMap.GetAreaIdByPosition(translation.Value.xz);
                                 //Fix anchor if outside of the land
                                 if (globalMap.GetAreaIdByPosition(loiteringData.loiteringAnchor) < 0 &&
                                     areaId > 0)
                                 {
                                     // Only an anchor off the land is moved, and only when the
                                     // unit stands in an area above zero. For example, an anchor
                                     // with area -1 and a unit in area 3 re-anchors to the unit's
                                     // current position.
                                     loiteringData.loiteringAnchor = translation.Value.xz;
                                 }

                                 var enemyBase             = enemy.value;
                                 EnemyBaseData enemyBaseData = enemyBase.Value;
                                 ref var randomRef = ref random.GetRandomRef();
                                 // Offset lies within loiteringRadius of the anchor, so a radius
                                 // of 0 always yields the anchor itself.
                                 float2        random2D        = loiteringData.loiteringAnchor + UtilityMethods.GetRandomInCircle(randomRef, enemyBaseData.loiteringRadius);
                                 //trim point to global map borders
                                 random2D = globalMap.ClampPlayMapReal(random2D);
                                 
                                 if (globalMap.GetAreaIdByPosition(random2D) < 0)
                                 {
                                     // The point is off the land, so no move is made and the next
                                     // try comes after the minimum delay. The return skips the
                                     // decrement at the end for this frame.
                                     loiteringData.loiteringCooldown = enemyBaseData.loiteringDelayTimeRange.x;
                                     return;
                                 }

                                 // Searches for a placeable spot restricted to the unit's current
                                 // area. If none is found there is no move, but a new cooldown is
                                 // still drawn below.
                                 if (globalMap.GetFirstFreePosition(random2D, out float2 placeablePos, areaId))
                                 {
                                     // The InDefend component appears only when the buffer plays
                                     // back, while the fight state is switched immediately through
                                     // the accessor.
                                     changeBufferParallel.AddComponent(entityInQueryIndex, e, new InDefend(placeablePos));
                                     var newState = unitFightStateAccessor.BeginStateSwitch(e);
                                     newState.AddState(UnitFightStates.InDefend);
                                     unitFightStateAccessor.EndStateSwitch(e, ref newState, false); //No need guards to init defence state continuously

                                     // Fills agentTarget and agentStatus in place; the pending
                                     // request then makes the guard above skip this unit until it
                                     // finishes.
                                     navigationUtility.Request(placeablePos, ref agentTarget, ref agentStatus);
                                 }

                                 // Uniform in [x, y); for a range (3, 8) a draw such as 5.2 is
                                 // reduced by deltaTime on the next line in the same frame.
                                 loiteringData.loiteringCooldown = randomRef.NextFloat(enemyBaseData.loiteringDelayTimeRange.x, enemyBaseData.loiteringDelayTimeRange.y);
                             }

                             loiteringData.loiteringCooldown -= deltaTime;
                         }).ScheduleParallel();

            // Uses the exact set of states the citizen job excludes. A citizen that leaves
            // loitering through any of them loses ReadyLoitering and gets a fresh cooldown, so it
            // must go through the ready step again on return.
            Entities.WithAll<ReadyLoitering>()
                    .WithAny<Dead, DelayedDestroy, Exploded, Worker, IsInside, ToInside, InFear>()
                    .ForEach((Entity e, int entityInQueryIndex, ref CitizenLoiteringData loiteringData) =>
            {
                changeBufferParallel.RemoveComponent<ReadyLoitering>(entityInQueryIndex, e);
                ref var rndRef = ref random.GetRandomRef();
                loiteringData.loiteringCooldown = rndRef.NextFloat(citizenLoiteringDelay.x, citizenLoiteringDelay.y);
            }).ScheduleParallel();

            // Processes citizens that are alive, outside buildings, not working and not afraid.
            Entities.WithReadOnly(globalMap)
                    .WithAll<Citizen>()
                    .WithNone<Dead, DelayedDestroy, Exploded, Worker, IsInside, ToInside, InFear>()
                    .ForEach((Entity e, int entityInQueryIndex,
                                 ref CitizenLoiteringData                loiteringData,
                                 ref Navigation.AgentStatus             agentStatus,
                                 ref Navigation.AgentTarget              agentTarget,
                              in     Translation                        translation) =>
                             {
                                 // Unlike the enemy job, a citizen also waits while a ready path
                                 // exists; the cooldown is paused in both cases.
                                 if (agentStatus.RequestInProgress || agentStatus.CurrentStatus == PathRequestStatus.PathReady)
                                 {
                                     return;
                                 }

                                 // Citizens standing off the land neither loiter nor count down.
                                 if (globalMap.GetAreaIdByPosition(translation.Value.xz) < 0)
                                 {
                                     return;
                                 }

                                 // On the first eligible frame only the tag is queued; it exists
                                 // after playback, so wandering starts on a later update.
                                 if (!HasComponent<ReadyLoitering>(e))
                                 {
                                     changeBufferParallel.AddComponent<ReadyLoitering>(entityInQueryIndex, e);
                                     return;
                                 }

                                 // With no anchor found the radius stays 0, the check below fails
                                 // and the cooldown keeps falling below zero, so a point is chosen
                                 // on the first frame an anchor exists.
                                 float  loiteringRadius     = 0;
                                 float2 loiteringAnchorPoint = float2.zero;
                                 // Homeless citizens wander around the town hall, using the town
                                 // hall's house loitering radius.
                                 if (HasComponent<Homeless>(e) && HasComponent<Translation>(townHallEntity) &&
                                     HasComponent<HouseBase>(townHallEntity))
                                 {
                                     loiteringAnchorPoint = GetComponent<Translation>(townHallEntity).Value.xz;
                                     loiteringRadius      = GetComponent<HouseBase>(townHallEntity).value.Value.loiteringRadius;
                                 }
                                 else if (HasComponent<ParentBuildingState>(e))
                                 {
                                     // Other citizens wander around their parent building, if that
                                     // building still has a position and house data.
                                     Entity parentBuildingEntity = GetComponent<ParentBuildingState>(e).value;
                                     if (HasComponent<Translation>(parentBuildingEntity) &&
                                         HasComponent<HouseBase>(parentBuildingEntity))
                                     {
                                         loiteringAnchorPoint = GetComponent<Translation>(parentBuildingEntity).Value.xz;
                                         loiteringRadius      = GetComponent<HouseBase>(parentBuildingEntity).value.Value.loiteringRadius;
                                     }
                                 }

                                 if (loiteringData.loiteringCooldown <= 0 && loiteringRadius > 0)
                                 {
                                     ref var randomRef = ref random.GetRandomRef();
                                     // The free-position search is limited to the citizen's
                                     // current area, so the chosen spot stays on its own landmass.
                                     int areaId = globalMap.GetAreaIdByPosition(translation.Value.xz);
                                     float2 loiteringTargetPoint =
                                         loiteringAnchorPoint +
                                         UtilityMethods.GetRandomInCircle(randomRef, loiteringRadius);

                                     //trim point to global map borders
                                     loiteringTargetPoint = globalMap.ClampPlayMapReal(loiteringTargetPoint);

                                     if (globalMap.GetFirstFreePosition(
                                         loiteringTargetPoint,
                                         out float2 placeablePos,
                                         areaId))
                                     {
                                         // The out parameters overwrite the target and status; no
                                         // fight state or InDefend is set for citizens.
                                         navigationUtility.ForceRequest(placeablePos, out agentTarget, out agentStatus);
                                     }

                                     // Drawn from the mission difficulty range even when no free
                                     // spot was found, so a failed search waits a full delay.
                                     loiteringData.loiteringCooldown =
                                         randomRef.NextFloat(
                                             citizenLoiteringDelay.x,
                                             citizenLoiteringDelay.y);
                                 }

                                 loiteringData.loiteringCooldown -= deltaTime;
                             }).ScheduleParallel();
            
            // Scheduled on the citizen job's handle; when the undead query is empty the handle
            // comes back unchanged and no job runs.
            Dependency = UndeadLoiteringJob.ScheduleParallel(this, changeBufferParallel, Dependency, random);

            // Covers all four jobs, since Dependency now ends with the undead job.
            SharedNativeContainersUtility.AddReadDependency<GlobalMapFriendlySingleton>(this, Dependency);
        }
        
        /// <summary>
        /// Moves undead around a reference entity, which is a burial ground or a unit with the
        /// PlayerResurrection skill. Each undead keeps a relative anchor drawn once inside that
        /// reference's radius and adds a fresh random offset within its own radius at every move.
        /// All component handles are read-only, so every change to cooldown, target, status or
        /// InDefend goes through the shared command buffer. Undead whose reference is gone, dying
        /// or being destroyed lose UndeadLoitering and leave the query.
        /// </summary>
        [BurstCompile]
        internal struct UndeadLoiteringJob : IJobEntityBatch
        {
            [ReadOnly] private float                                _deltaTime;
            [ReadOnly] private GlobalMap                            _globalMap;
            [ReadOnly] private Navigation                           _navigationUtility;
            [ReadOnly] private SkillsUtility                        _skillsUtility;
            /// <summary>
            /// Lets parallel batches switch fight states for the entities they own.
            /// </summary>
            [NativeDisableParallelForRestriction] private UnitFightState.Accessor _unitFightStateAccessor;
            [ReadOnly] private EntityTypeHandle                     _entityTypeHandle;
            [ReadOnly] private ComponentTypeHandle<Translation>     _translationHandle;
            [ReadOnly] private ComponentTypeHandle<UndeadLoitering> _undeadLoiteringHandle;
            [ReadOnly] private ComponentTypeHandle<Navigation.AgentStatus> _navigationAgentStatusHandle;
            [ReadOnly] private ComponentTypeHandle<Navigation.AgentTarget> _navigationAgentTargetHandle;

            /// <summary>
            /// These lookups check the reference entity, not the undead itself.
            /// </summary>
            [ReadOnly] private ComponentDataFromEntity<Dead>          _dead;
            [ReadOnly] private ComponentDataFromEntity<Translation>   _translation;
            [ReadOnly] private ComponentDataFromEntity<DelayedDestroy>   _delayedDestroy;
            [ReadOnly] private ComponentDataFromEntity<BurialGroundBase> _burialGroundBase;
            [ReadOnly] private ComponentDataFromEntity<BuildingDestroyRequest> _buildingDestroyRequest;
            /// <summary>
            /// Carries every write this job makes, including the updated UndeadLoitering values.
            /// </summary>
            [WriteOnly] private EntityCommandBuffer.ParallelWriter  _changeEcb;
            
            private ThreadRandom _random;
            
            /// <summary>
            /// Combines the skills container read dependency with the given handle before
            /// scheduling and registers the job as a reader afterwards. It returns the input handle
            /// without scheduling anything when the query has no chunks.
            /// </summary>
            public static JobHandle ScheduleParallel(LoiteringSystem system, EntityCommandBuffer.ParallelWriter changeEcb, JobHandle jobHandle, ThreadRandom random)
            {
                if (system._undeadLoiteringQuery.IsEmptyIgnoreFilter)
                {
                    return jobHandle;
                }

                var skillsContainer = system.GetSingleton<SkillsContainerSingleton>().Container;
                var job = new UndeadLoiteringJob
                {
                    _deltaTime = system.Time.DeltaTime,
                    _globalMap = system.GetSingleton<GlobalMapFriendlySingleton>().Container,
                    _navigationUtility = system._navigationUtility,
                    _skillsUtility = SkillsUtility.InitializeRead(system, skillsContainer),
                    _unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(system, false),
                    _entityTypeHandle = system.GetEntityTypeHandle(),
                    _translationHandle = system.GetComponentTypeHandle<Translation>(true),
                    _undeadLoiteringHandle =  system.GetComponentTypeHandle<UndeadLoitering>(true),
                    _navigationAgentStatusHandle = system.GetComponentTypeHandle<Navigation.AgentStatus>(true),
                    _navigationAgentTargetHandle = system.GetComponentTypeHandle<Navigation.AgentTarget>(true),
                    _dead = system.GetComponentDataFromEntity<Dead>(true),
                    _translation = system.GetComponentDataFromEntity<Translation>(true),
                    _delayedDestroy = system.GetComponentDataFromEntity<DelayedDestroy>(true),
                    _burialGroundBase = system.GetComponentDataFromEntity<BurialGroundBase>(true),
                    _buildingDestroyRequest = system.GetComponentDataFromEntity<BuildingDestroyRequest>(true),
                    _changeEcb = changeEcb,
                    _random = random,
                };
                jobHandle = SharedNativeContainersUtility.GetReadDependency<SkillsContainerSingleton>(system, jobHandle);
                jobHandle = job.ScheduleParallel(system._undeadLoiteringQuery, jobHandle);
                SharedNativeContainersUtility.AddReadDependency<SkillsContainerSingleton>(system, jobHandle);

                return jobHandle;
            }
            
            /// <summary>
            /// Handles one batch. Each entity either pauses, counts down, is dropped, retries after
            /// the minimum delay, or moves and gets a new random cooldown.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                var positions = batchInChunk.GetNativeArray(_translationHandle);
                var undeadLoitering = batchInChunk.GetNativeArray(_undeadLoiteringHandle);
                var agentStatus = batchInChunk.GetNativeArray(_navigationAgentStatusHandle);
                var agentTarget = batchInChunk.GetNativeArray(_navigationAgentTargetHandle);

                ref var random = ref _random.GetRandomRef();
                
                for (int command = 0; command < entities.Length; command++)
                {
                    var e = entities[command];
                    // Skipping here leaves the cooldown untouched for this frame.
                    if (_unitFightStateAccessor.StateSwitchInProgress(e))
                    {
                        continue;
                    }
                    
                    Navigation.AgentStatus status = agentStatus[command];
                    // Waits while a request is pending or a ready path exists, as the citizen job
                    // does.
                    if (status.RequestInProgress ||
                        status.CurrentStatus == PathRequestStatus.PathReady)
                    {
                        continue;
                    }
                    
                    var loitering = undeadLoitering[command];
                    
                    // The array is read-only, so the decremented value is written back through the
                    // buffer. For example, 0.5 minus a 0.02 delta stores 0.48.
                    loitering.loiteringCooldown -= _deltaTime;
                    if (loitering.loiteringCooldown > 0)
                    {
                        _changeEcb.SetComponent(batchIndex, e, loitering);
                        continue;
                    }

                    //Remove loitering component if referenced entity is gone missing
                    if (!IsLoiteringReferenceIsAvailable(ref loitering, ref random))
                    {
                        // Removing the component drops the unit from the undead query, so it never
                        // loiters again unless the component is added back.
                        _changeEcb.RemoveComponent<UndeadLoitering>(batchIndex, e);
                        continue;
                    }

                    float2 loiteringTimeRange = loitering.value.Value.loiteringTimeRange;
                    // Preset to the minimum, so the failure path below retries after that delay.
                    loitering.loiteringCooldown = loiteringTimeRange.x;
                    float2 loiteringPosition = GetLoiteringPoint(loitering, ref random);

                    //Align targetPoint by lanes or open space
                    //skipping if there no a good spot
                    if (!AlignRequestPosition(positions[command].Value.xz, ref loiteringPosition))
                    {
                        // Also stores a relative anchor that IsLoiteringReferenceIsAvailable may
                        // have just computed.
                        _changeEcb.SetComponent(batchIndex, e, loitering);
                        continue;
                    }

                    // The same InDefend setup as the enemy job: the component is added on playback
                    // and the fight state switches at once.
                    _changeEcb.AddComponent(batchIndex, e, new InDefend(loiteringPosition));
                    var newState = _unitFightStateAccessor.BeginStateSwitch(e);
                    newState.AddState(UnitFightStates.InDefend);
                    _unitFightStateAccessor.EndStateSwitch(e, ref newState, false); //No need guards to init defence state continuously

                    Navigation.AgentTarget target = agentTarget[command];
                    // Works on local copies, which are written back through the buffer on the next
                    // two lines.
                    _navigationUtility.Request(loiteringPosition, ref target, ref status);
                    _changeEcb.SetComponent(batchIndex, e, target);
                    _changeEcb.SetComponent(batchIndex, e, status);
                    
                    //Set new loitering cooldown before update loitering component
                    loitering.loiteringCooldown = random.NextFloat(loiteringTimeRange.x, loiteringTimeRange.y);
                    // The new value replaces the earlier SetComponent calls for this entity within
                    // this batch.
                    _changeEcb.SetComponent(batchIndex, e, loitering);
                }
            }

            /// <summary>
            /// Returns false when the reference is not alive. A stored anchor is kept only when
            /// both of its components are nonzero, so (0, 2.5) is recomputed; otherwise a new
            /// anchor is computed through the ref parameter.
            /// </summary>
            private bool IsLoiteringReferenceIsAvailable(ref UndeadLoitering undeadLoitering, ref Unity.Mathematics.Random rnd)
            {
                if (!IsAlive(undeadLoitering.loiteringReference))
                {
                    return false;
                }

                if (math.all(math.abs(undeadLoitering.loiteringRelativeAnchor) > float.Epsilon))
                {
                    return true;
                }

                return UpdateRelativeAnchor(ref undeadLoitering, ref rnd);
            }
            
            /// <summary>
            /// Reference position plus relative anchor plus a random offset within the undead's own
            /// radius. For a reference at x 10, z 20, anchor (2, -1) and radius 3, the point lies
            /// within 3 of (12, 19) before clamping.
            /// </summary>
            private float2 GetLoiteringPoint(UndeadLoitering undeadLoitering, ref Unity.Mathematics.Random rnd)
            {
                float2 point;

                float3 center =_translation[undeadLoitering.loiteringReference].Value;
                point = center.xz + undeadLoitering.loiteringRelativeAnchor;

                point += UtilityMethods.GetRandomInCircle(rnd, undeadLoitering.value.Value.loiteringRadius);
                //trim point to global map borders
                return _globalMap.ClampPlayMapReal(point);
            }

            /// <summary>
            /// Rejects targets off the land. Otherwise it snaps the target to a free spot in the
            /// area of the unit's current position and reports whether one was found.
            /// </summary>
            private bool AlignRequestPosition(float2 position, ref float2 loiteringPosition)
            {
                if (_globalMap.GetAreaIdByPosition(loiteringPosition) < 0)
                {
                    return false;
                }
                
                int enemyAreaId = _globalMap.GetAreaIdByPosition(position);
                if (_globalMap.GetFirstFreePosition(loiteringPosition,
                    out float2 placeablePos,
                    enemyAreaId))
                {
                    loiteringPosition = placeablePos;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// A reference being destroyed counts as not alive. A Translation is required because
            /// GetLoiteringPoint reads the reference position from that lookup.
            /// </summary>
            private bool IsAlive(Entity e)
            {
                if (e == Entity.Null)
                {
                    return false;
                }
                
                //Check entity destroying-states
                if (_dead.HasComponent(e) ||
                    _delayedDestroy.HasComponent(e))
                {
                    return false;
                }

                //Check entity on building destroying state
                if (_buildingDestroyRequest.HasComponent(e))
                {
                    return false;
                }

                return _translation.HasComponent(e);
            }
            
            /// <summary>
            /// Burial grounds are checked first. Otherwise an enabled PlayerResurrection skill
            /// supplies the radius, and with neither the result is false, which removes
            /// UndeadLoitering.
            /// </summary>
            private bool UpdateRelativeAnchor(ref UndeadLoitering undeadLoitering, ref Unity.Mathematics.Random rnd)
            {
                if (_burialGroundBase.HasComponent(undeadLoitering.loiteringReference))
                {
                    var burialGround = _burialGroundBase[undeadLoitering.loiteringReference];
                    ref var value = ref burialGround.value.Value;
                    undeadLoitering.loiteringRelativeAnchor = UtilityMethods.GetRandomInCircle(rnd, value.loiteringRadius);
                    return true;
                }

                if (_skillsUtility.HasEnabledSkill(undeadLoitering.loiteringReference, UnitSkillType.PlayerResurrection))
                {
                    _skillsUtility.GetSkillData(undeadLoitering.loiteringReference, out PlayerResurrectionSkill playerResurrectionSkill);
                    undeadLoitering.loiteringRelativeAnchor = UtilityMethods.GetRandomInCircle(rnd, playerResurrectionSkill.loiteringRadius);
                    return true;
                }

                return false;
            }
        }
    }
}
