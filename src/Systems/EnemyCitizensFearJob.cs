/*
 * Runs the fear behaviour of enemy citizens in parallel over chunks. On fear-scan updates, a calm
 * citizen looks for any player unit within the fear radius, and a hit sets inFear and starts the
 * fear cooldown. A frightened citizen picks the nearest shelter edge point in its own area and
 * walks there. On arrival it is marked IsInside, moved and switched to another layer, and it
 * leaves once the cooldown has expired with no player near. Component values are written back to
 * the chunk arrays after each citizen, while structural changes go through the command buffer and
 * apply at playback.
 */
using Components;
using Components.RawComponents;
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

namespace Systems
{
    public partial class EnemyCitizenSimulationSystem
    {
        [BurstCompile]
        internal partial struct EnemyCitizensFearJob : IJobEntityBatch
        {
            /// <summary>
            /// Read-write handles: these four components are edited per citizen and copied back in
            /// Execute.
            /// </summary>
            private ComponentTypeHandle<EnemyCitizen>               _enemyCitizenHandleRW;
            private ComponentTypeHandle<AgentStatus>                      _agentStatusHandleRW;
            private ComponentTypeHandle<AgentTarget>               _agentTargetHandleRW;
            private ComponentTypeHandle<MmAnimationPropertyType>    _mmAnimationPropertyTypeHandleRW;
            [ReadOnly]
            private NativeParallelHashMap<int, PointsOfInterest>    _sheltersRO;
            [ReadOnly]
            private ComponentDataFromEntity<BuildingDestroyRequest> _buildingDestroyRequestDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<EnvironmentPrefab>      _environmentPrefabDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<DelayedDestroy>         _delayedDestroyDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<BuildingBase>           _buildingBaseDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<LocalToWorld>           _localToWorldDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<Translation>            _translationDataRO;
            [ReadOnly]
            private ComponentTypeHandle<UnitSizeBase>               _unitSizeBaseHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<Translation>                _translationHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<IsInside>                   _isInsideHandleRO;
            [ReadOnly]
            private EntityTypeHandle                                _entityHandleRO;
            [ReadOnly]
            private SpatialSearchMap                                _playersSpatialMapRO;
            [ReadOnly]
            private GlobalMap                                       _globalMapEnemyRO;
            [ReadOnly] 
            private EnemyCitizenSimulationUtility                   _simulationUtility;
            
            private EntityCommandBuffer.ParallelWriter              _changeBufferParallel;
            private LayersConstantsUtility                          _layersConstantsUtility;
            private Navigation                                      _navigationUtility;
            private ThreadRandom                                    _random;

            private float _deltaTime;
            /// <summary>
            /// True only on updates where the system's fear countdown has run out, which limits
            /// spatial scans for calm citizens.
            /// </summary>
            private bool _fearCheckTick;
            /// <summary>
            /// Worker thread index, passed to every parallel iteration call on the player spatial
            /// map.
            /// </summary>
            [NativeSetThreadIndex]
            private int _nativeThreadIndex;
            
            /// <summary>
            /// Converts the float countdown into a single flag before scheduling, so every batch
            /// agrees on whether this is a scan update.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency,
                                                     EntityCommandBuffer.ParallelWriter changeBufferParallel, Navigation navigationUtility,
                                                     GlobalMap globalMapEnemy, float elapsedTime,
                                                     SpatialSearchMap playersSpatialMap, float fearCheckTick, 
                                                     NativeParallelHashMap<int, PointsOfInterest> shelters,
                                                     EnemyCitizenSimulationUtility simulationUtility)
            {
                var layersConstants = LayersConstantsUtility.Init();
                dependency = new EnemyCitizensFearJob
                             {
                                     _enemyCitizenHandleRW = system.GetComponentTypeHandle<EnemyCitizen>(false),
                                     _agentStatusHandleRW = system.GetComponentTypeHandle<AgentStatus>(false),
                                     _agentTargetHandleRW = system.GetComponentTypeHandle<AgentTarget>(false),
                                     _mmAnimationPropertyTypeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyType>(false),
                                     _sheltersRO = shelters,
                                     _buildingDestroyRequestDataRO = system.GetComponentDataFromEntity<BuildingDestroyRequest>(true),
                                     _environmentPrefabDataRO = system.GetComponentDataFromEntity<EnvironmentPrefab>(true),
                                     _delayedDestroyDataRO = system.GetComponentDataFromEntity<DelayedDestroy>(true),
                                     _buildingBaseDataRO = system.GetComponentDataFromEntity<BuildingBase>(true),
                                     _localToWorldDataRO =  system.GetComponentDataFromEntity<LocalToWorld>(true),
                                     _translationDataRO = system.GetComponentDataFromEntity<Translation>(true), 
                                     _unitSizeBaseHandleRO = system.GetComponentTypeHandle<UnitSizeBase>(true),
                                     _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                                     _isInsideHandleRO = system.GetComponentTypeHandle<IsInside>(true),
                                     _entityHandleRO = system.GetEntityTypeHandle(),
                                     _globalMapEnemyRO = globalMapEnemy,
                                     _simulationUtility = simulationUtility,
                                     _playersSpatialMapRO = playersSpatialMap,
                                     _changeBufferParallel = changeBufferParallel,
                                     _layersConstantsUtility = layersConstants,
                                     _navigationUtility = navigationUtility,
                                     _random = system.GetSingleton<ThreadRandomSingleton>().Random,
                                     _deltaTime = system.Time.DeltaTime,
                                     _fearCheckTick = fearCheckTick <= 0,
                             }.ScheduleParallel(query, dependency);
                return dependency;
            }
            
            /// <summary>
            /// Element values are struct copies, so each one is edited through ref and stored back
            /// into its chunk array after ProcessEnemyCitizen.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                ref var random = ref _random.GetRandomRef();
                var chunkEntities                    = batchInChunk.GetNativeArray(_entityHandleRO);
                var chunkTranslation                 = batchInChunk.GetNativeArray(_translationHandleRO);
                var chunkUnitSizeBase                = batchInChunk.GetNativeArray(_unitSizeBaseHandleRO);
                // Checked per chunk, so a citizen's IsInside state is the one from the last
                // command buffer playback, not from changes queued this frame.
                var isInside                         = batchInChunk.Has(_isInsideHandleRO);
                var chunkMmAnimationPropertyType     = batchInChunk.GetNativeArray(_mmAnimationPropertyTypeHandleRW);
                var chunkEnemyCitizen                = batchInChunk.GetNativeArray(_enemyCitizenHandleRW);
                var chunkAgentStatus                 = batchInChunk.GetNativeArray(_agentStatusHandleRW);
                var chunkAgentTarget                 = batchInChunk.GetNativeArray(_agentTargetHandleRW);

                for (int i = 0; i < chunkEnemyCitizen.Length; i++)
                {
                    var mmAnimationType = chunkMmAnimationPropertyType[i];
                    var enemyCitizen = chunkEnemyCitizen[i];
                    var agentStatus = chunkAgentStatus[i];
                    var agentTarget = chunkAgentTarget[i];

                    ProcessEnemyCitizen(ref enemyCitizen, ref agentTarget, ref agentStatus, ref mmAnimationType, ref random, chunkEntities[i], 
                                        chunkTranslation[i].Value, chunkUnitSizeBase[i], batchIndex, isInside);
                    chunkAgentTarget[i] = agentTarget;
                    chunkAgentStatus[i] = agentStatus;
                    chunkEnemyCitizen[i] = enemyCitizen;
                    chunkMmAnimationPropertyType[i] = mmAnimationType;
                }
            }

            private void ProcessEnemyCitizen(ref EnemyCitizen enemyCitizen, ref AgentTarget agentTarget,
                                            ref AgentStatus agentStatus, ref MmAnimationPropertyType animationType,
                                            ref Random random, Entity e, float3 position,
                                            UnitSizeBase sizeData, int batchIndex, bool isInside)
            {
                // Sets the animation property to 1 for a frightened citizen outside a shelter
                // whose path request ended as Success or Invalid. The value is written only when
                // it is not already 1.
                if (enemyCitizen.inFear && !isInside && animationType.Value != 1f && 
                    (agentStatus.CurrentStatus == Utility.EnumsStorage.PathRequestStatus.Success || 
                     agentStatus.CurrentStatus == Utility.EnumsStorage.PathRequestStatus.Invalid))
                {
                    animationType.Value = 1f; 
                }
                
                // A frightened citizen skips the trigger scan; while it is inside a shelter, fear
                // is re-triggered only through ProcessFearEnd.
                if (enemyCitizen.inFear)
                {
                    ProcessInFear(ref enemyCitizen, ref agentTarget, ref agentStatus, ref random,
                                  e, position, sizeData, batchIndex, isInside);
                    return;
                }

                if (_fearCheckTick) CheckFearTrigger(ref enemyCitizen, e, position, batchIndex, isInside);
            }
            
            /// <summary>
            /// Without a shelter target it searches for one; with a target it either waits inside
            /// or keeps moving. The fear cooldown drops by DeltaTime every update in every branch,
            /// including while the citizen is still walking.
            /// </summary>
            private void ProcessInFear(ref EnemyCitizen enemyCitizen, ref AgentTarget agentTarget, 
                                       ref AgentStatus agentStatus, ref Random random, Entity e, float3 position,
                                       UnitSizeBase sizeData, int batchIndex, bool isInside)
            {
                // Can be -1, in which case the area checks in the branches below do not reject any
                // shelter.
                var citizenAreaId = _globalMapEnemyRO.GetAreaIdByPosition(position.xz);
                
                if (!enemyCitizen.HasFearTarget) FindShelter(ref enemyCitizen, ref agentTarget, ref agentStatus, ref random, position, citizenAreaId);
                else if (isInside) ProcessInsideShelter(ref enemyCitizen, ref agentTarget, ref agentStatus, e, batchIndex, position);
                else ProcessMoveToShelter(ref enemyCitizen, ref agentTarget, ref agentStatus, e, batchIndex, position, sizeData.value.Value.radius, citizenAreaId);
                
                enemyCitizen.fearCurrentCooldown -= _deltaTime;
            }
            
            /// <summary>
            /// Ends fear only after the cooldown has expired. It re-runs the trigger scan every
            /// update even when it is not a scan update, and a player nearby restarts the cooldown.
            /// For example, with a 20 s cooldown and a player still in range, the second check
            /// returns and the citizen stays in the shelter.
            /// </summary>
            private void ProcessFearEnd(ref EnemyCitizen enemyCitizen, ref AgentTarget agentTarget, ref AgentStatus agentStatus, 
                                        Entity e, int batchIndex, float3 position, bool isInside)
            {
                if (enemyCitizen.fearCurrentCooldown > 0) return;
                
                CheckFearTrigger(ref enemyCitizen, e, position, batchIndex, isInside);
                
                if (enemyCitizen.fearCurrentCooldown > 0) return;
                
                if (isInside)
                {
                    // Reverses the arrival step: drops IsInside and switches the layer back with
                    // true.
                    _changeBufferParallel.RemoveComponent<IsInside>(batchIndex, e);
                    LayerSwitchRequest.SwitchEnemyLayer(_changeBufferParallel, batchIndex, e, true, _layersConstantsUtility);
                }

                enemyCitizen.inFear = false;
                enemyCitizen.ResetFearTarget();
                _navigationUtility.ForceStop(out agentTarget, out agentStatus);
            }
            
            /// <summary>
            /// If the shelter has become invalid while the citizen is inside, the citizen gets
            /// DelayedDestroy with timeLeft 2 and undergroundMoveVelocity 3 and skips the fear-end
            /// check.
            /// </summary>
            private void ProcessInsideShelter(ref EnemyCitizen enemyCitizen, ref AgentTarget agentTarget, ref AgentStatus agentStatus,
                                              Entity e, int batchIndex, float3 position)
            {
                CheckFearTarget(ref enemyCitizen);

                if (!enemyCitizen.HasFearTarget)
                {
                    _changeBufferParallel.AddComponent(batchIndex, e, 
                                                       new DelayedDestroy { timeLeft = 2f, undergroundMoveVelocity = 3f });
                    return;
                }
                    
                ProcessFearEnd(ref enemyCitizen, ref agentTarget, ref agentStatus, e, batchIndex, position, true);
            }

            /// <summary>
            /// Drops the target if the shelter became invalid or its point moved to another area
            /// than the citizen's. It re-requests a path whenever the agent stands, and treats the
            /// citizen as arrived once its position enters the shelter bounds widened by
            /// max(radius, 1) + 0.6.
            /// </summary>
            private void ProcessMoveToShelter(ref EnemyCitizen enemyCitizen, ref AgentTarget agentTarget,
                                              ref AgentStatus agentStatus, Entity e, int batchIndex,
                                              float3 position, float radius, int citizenAreaId)
            {
                CheckFearTarget(ref enemyCitizen);

                if (!enemyCitizen.HasFearTarget)
                {
                    _navigationUtility.ForceStop(out agentTarget, out agentStatus);
                    return;
                }
                    
                // A citizen area of -1 is not compared; only a known, different area forces a new
                // search on the next update.
                if (_globalMapEnemyRO.GetAreaIdByPosition(enemyCitizen.targetPosition) != citizenAreaId && citizenAreaId != -1)
                {
                    enemyCitizen.ResetFearTarget();
                    _navigationUtility.ForceStop(out agentTarget, out agentStatus);
                    return;
                }
                
                if (agentStatus.Standing)
                    _navigationUtility.ForceRequest(enemyCitizen.targetPosition, out agentTarget, out agentStatus);

                float4 worldBounds;
                
                // The bounds source follows the target's components, mirroring the choice made
                // when the tables were built.
                if (_buildingBaseDataRO.HasComponent(enemyCitizen.fearTarget))
                {
                    worldBounds = (float4)_buildingBaseDataRO[enemyCitizen.fearTarget].currentMapWorldBounds;
                }
                else
                {
                    var lt = _localToWorldDataRO[enemyCitizen.fearTarget];
                    var envPrefab = _environmentPrefabDataRO[enemyCitizen.fearTarget].value.Value;
                    worldBounds = lt.Value.WorldToWorldBound(envPrefab.cellSize * _globalMapEnemyRO.CellSizeHalf);
                }
                
                // For example, bounds (10,20,14,24) with a radius of 0.5 use 1 + 0.6, which gives
                // the box (8.4,18.4) to (15.6,25.6). The max side is exclusive.
                float2 boundsMin = worldBounds.xy - math.max(radius, 1) - .6f;
                float2 boundsMax = worldBounds.zw + math.max(radius, 1) + .6f;
                if (position.x < boundsMin.x || position.z < boundsMin.y || position.x >= boundsMax.x || position.z >= boundsMax.y) return;
                
                // Marks the citizen inside and moves it to the shelter's x and z with -100 passed
                // to ToF3. It then stops navigation and switches the layer with false;
                // ProcessFearEnd later reverses all of this.
                _changeBufferParallel.AddComponent<IsInside>(batchIndex, e);
                _changeBufferParallel.SetComponent(batchIndex, e, 
                                                   new Translation { Value = _translationDataRO[enemyCitizen.fearTarget].Value.xz.ToF3(-100) });
                    
                _navigationUtility.ForceStop(out agentTarget, out agentStatus);
                LayerSwitchRequest.SwitchEnemyLayer(_changeBufferParallel, batchIndex, e, false, _layersConstantsUtility);
            }
            
            /// <summary>
            /// Uses the citizen's own group shelters when they exist, otherwise group 0. If the
            /// group list gave no hit and group 0 also exists, group 0 is searched again. When
            /// nothing is found, the target stays empty and the search repeats on the next update.
            /// </summary>
            private void FindShelter(ref EnemyCitizen enemyCitizen, ref AgentTarget agentTarget, ref AgentStatus agentStatus,
                                     ref Random random, float3 position, int citizenAreaId)
            {
                bool hasPointsOfInterestForGroup = _sheltersRO.ContainsKey(enemyCitizen.spawnGroup);
                bool hasPointsOfInterestForAll = _sheltersRO.ContainsKey(0);
                if(!hasPointsOfInterestForGroup && !hasPointsOfInterestForAll) return;

                var pointOfInterest = hasPointsOfInterestForGroup ? _sheltersRO[enemyCitizen.spawnGroup]
                                                                  : _sheltersRO[0];
                
                bool foundClosestTarget = FindShelterInGroup(ref random, pointOfInterest, citizenAreaId, position, out var closestTarget, out var closestTargetPosition);
                
                if (!foundClosestTarget && hasPointsOfInterestForGroup && hasPointsOfInterestForAll)
                    foundClosestTarget = FindShelterInGroup(ref random, _sheltersRO[0], citizenAreaId,
                                                            position, out closestTarget, out closestTargetPosition);

                if(!foundClosestTarget) return;
                
                enemyCitizen.fearTarget = closestTarget;
                enemyCitizen.targetPosition = closestTargetPosition;
                _navigationUtility.ForceRequest(closestTargetPosition, out agentTarget, out agentStatus);
            }

            /// <summary>
            /// Chooses the nearest shelter by squared distance. Shelters queued for destruction are
            /// skipped, and so are shelters with no edge point in the citizen's area. For each
            /// remaining shelter, one matching edge point is drawn at random, so the result can
            /// vary between calls for the same position.
            /// </summary>
            private bool FindShelterInGroup(ref Random random, PointsOfInterest sheltersMetadata,
                                           int citizenAreaId, float3 position, out Entity closestTarget, out float2 closestTargetPosition)
            {
                float closestDistance = float.MaxValue;
                closestTarget = Entity.Null;
                closestTargetPosition = float2.zero;

                
                for (int i = 0; i < sheltersMetadata.points.Length; i++)
                {
                    var target = sheltersMetadata.points[i];

                    if(_buildingDestroyRequestDataRO.HasComponent(target.target) || _delayedDestroyDataRO.HasComponent(target.target)) continue;
                    
                    // Lane-wise compare: a lane is true when that edge point lies in the citizen's
                    // area.
                    var mask = target.pointsAreas == citizenAreaId;
                    if(!math.any(mask)) continue;

                    var pointPosition = target.points.GetRandomByBoolMask(mask, ref random);
                    var distance =  math.distancesq(pointPosition, position.xz);

                    // Strict less-than: on equal distances the earlier shelter in the list wins.
                    if (distance >= closestDistance) continue;
                    
                    closestDistance = distance;
                    closestTarget = target.target;
                    closestTargetPosition = pointPosition;
                }

                // Entity.Null is the not-found marker; the out position stays zero in that case.
                return closestTarget != Entity.Null;
            }
            
            /// <summary>
            /// Clears the fear target of a frightened citizen when the target entity has no
            /// Translation, has neither BuildingBase nor EnvironmentPrefab, or is queued for
            /// destruction.
            /// </summary>
            private void CheckFearTarget(ref EnemyCitizen enemyCitizen)
            {
                if (!enemyCitizen.inFear || !enemyCitizen.HasFearTarget) return;
                
                if(!_translationDataRO.HasComponent(enemyCitizen.fearTarget) || 
                   (!_buildingBaseDataRO.HasComponent(enemyCitizen.fearTarget) && !_environmentPrefabDataRO.HasComponent(enemyCitizen.fearTarget)) || 
                    _buildingDestroyRequestDataRO.HasComponent(enemyCitizen.fearTarget) ||
                    _delayedDestroyDataRO.HasComponent(enemyCitizen.fearTarget)) enemyCitizen.ResetFearTarget();
            }

            /// <summary>
            /// Sets fear if any player unit from the spatial map lies within the squared fear
            /// radius, using the exact distance to each candidate. The scan stops at the first hit.
            /// Existing navigation targets are left untouched, and the targeting job ignores them
            /// while inFear is set.
            /// </summary>
            private void CheckFearTrigger(ref EnemyCitizen enemyCitizen, Entity e, float3 position, int batchIndex, bool isInside)
            {
                bool trigger = false;
                _playersSpatialMapRO.BeginIterateParallel(position.xz, _simulationUtility.FearSearchRadius, 0f, _nativeThreadIndex);
                while (_playersSpatialMapRO.IterateParallel(out bool earlyOut, out _, _nativeThreadIndex))
                {
                    var unitEntity = _playersSpatialMapRO.GetCurrentEntityParallel(_nativeThreadIndex);
                    // Skips candidates flagged earlyOut, empty entities, entities without
                    // Translation and those outside the exact radius; only a unit that passes all
                    // four checks triggers fear.
                    if (earlyOut || !(unitEntity != default) || 
                        !_translationDataRO.HasComponent(unitEntity) || 
                        !(math.distancesq(position.xz, _translationDataRO[unitEntity].Value.xz) <= this._simulationUtility.FearSearchRadiusSq)) continue;
                    trigger = true;
                    break;
                }

                if (!trigger) return;

                enemyCitizen.inFear = true;
                enemyCitizen.fearCurrentCooldown = _simulationUtility.FearCooldown;
            }
        }
    }
}
