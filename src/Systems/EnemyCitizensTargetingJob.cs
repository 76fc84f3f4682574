/*
 * Holds the tunable citizen values and the job that sends calm citizens to weighted random points
 * of interest. Frightened citizens are skipped. A citizen with a target keeps it until its area
 * differs from the target's or it has stood still past the switch cooldown. A citizen without a
 * target gets one once its area id is known. New targets are drawn by weight from the citizen's
 * group table, falling back to group 0, and an edge point in the citizen's area becomes the
 * navigation goal.
 */
using Components;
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
        /// <summary>
        /// Value snapshot of the simulation settings, rebuilt each update and copied into the jobs.
        /// The squared radius is stored as well, so distance checks avoid a square root.
        /// </summary>
        public struct EnemyCitizenSimulationUtility
        {
            private float _targetSwitchCooldown;
            private float _fearCooldown;
            private float _fearSearchRadius;
            private float _fearSearchRadiusSq;
            private float _fearSpeedModifier;

            public float TargetSwitchCooldown => _targetSwitchCooldown;
            public float FearCooldown => _fearCooldown;
            public float FearSearchRadius => _fearSearchRadius;
            public float FearSearchRadiusSq => _fearSearchRadiusSq;
            public float FearSpeedModifier => _fearSpeedModifier;

            /// <summary>
            /// A null config falls back to the class constants. Either way the squared radius is
            /// precomputed; for example, a radius of 60 gives 3600.
            /// </summary>
            public EnemyCitizenSimulationUtility(ScriptableObjectDefinitions.EnemyCitizensSimulationConfig config)
            {
                if (config == null)
                {
                    _targetSwitchCooldown = TARGET_SWITCH_COOLDOWN;
                    _fearCooldown = FEAR_COOLDOWN;
                    _fearSearchRadius = FEAR_SEARCH_RADIUS;
                    _fearSpeedModifier = FEAR_SPEED_MODIFIER;
                    _fearSearchRadiusSq = FEAR_SEARCH_RADIUS * FEAR_SEARCH_RADIUS;
                    return;
                }
                _targetSwitchCooldown = config.targetSwitchCooldown;
                _fearCooldown = config.fearCooldown;
                _fearSearchRadius = config.fearSearchRadius;
                _fearSpeedModifier = config.fearSpeedModifier;
                _fearSearchRadiusSq = config.fearSearchRadius * config.fearSearchRadius;
            }
        }
        
        [BurstCompile]
        internal partial struct EnemyCitizensTargetingJob : IJobEntityBatch
        {
            /// <summary>
            /// Edited per citizen and written back into the chunk arrays in Execute.
            /// </summary>
            private ComponentTypeHandle<EnemyCitizen>               _enemyCitizenHandleRW;
            private ComponentTypeHandle<AgentStatus>                      _agentStatusHandleRW;
            private ComponentTypeHandle<AgentTarget>               _agentTargetHandleRW;
            [ReadOnly] 
            private NativeParallelHashMap<int, PointsOfInterest>    _pointsOfInterestRO;
            [ReadOnly]
            private ComponentTypeHandle<Translation>                _translationHandleRO;
            [ReadOnly]
            private GlobalMap                                       _globalMapEnemyRO;
            [ReadOnly] 
            private EnemyCitizenSimulationUtility                   _simulationUtility;
            
            private Navigation                                      _navigationUtility;
            private ThreadRandom                                    _random;

            /// <summary>
            /// Used only to run down targetSwitchCooldown while the agent stands.
            /// </summary>
            private float _deltaTime;
            
            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency, Navigation navigationUtility,
                                             GlobalMap globalMapEnemy, float elapsedTime,
                                             NativeParallelHashMap<int, PointsOfInterest> pointsOfInterest,
                                             EnemyCitizenSimulationUtility simulationUtility)
            {
                dependency = new EnemyCitizensTargetingJob
                             {
                                     _enemyCitizenHandleRW = system.GetComponentTypeHandle<EnemyCitizen>(false),
                                     _agentStatusHandleRW = system.GetComponentTypeHandle<AgentStatus>(false),
                                     _agentTargetHandleRW = system.GetComponentTypeHandle<AgentTarget>(false),
                                     _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                                     _pointsOfInterestRO = pointsOfInterest,
                                     _globalMapEnemyRO = globalMapEnemy,
                                     _simulationUtility = simulationUtility,
                                     _navigationUtility = navigationUtility,
                                     _random = system.GetSingleton<ThreadRandomSingleton>().Random,
                                     _deltaTime = system.Time.DeltaTime
                                        
                             }.ScheduleParallel(query, dependency);
                return dependency;
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                ref Random random = ref _random.GetRandomRef();
                var chunkEnemyCitizen           = batchInChunk.GetNativeArray(_enemyCitizenHandleRW);
                var chunkAgentStatus            = batchInChunk.GetNativeArray(_agentStatusHandleRW);
                var chunkAgentTarget            = batchInChunk.GetNativeArray(_agentTargetHandleRW);
                var chunkTranslation            = batchInChunk.GetNativeArray(_translationHandleRO); 
                
                for (int i = 0; i < chunkEnemyCitizen.Length; i++)
                {
                    var citizen = chunkEnemyCitizen[i];
                    var agentStatus = chunkAgentStatus[i];
                    var agentTarget = chunkAgentTarget[i];
                    
                    this.ProcessEnemyCitizen(ref citizen, ref agentStatus, ref agentTarget, ref random, chunkTranslation[i].Value.xz);
                    
                    chunkEnemyCitizen[i] = citizen;
                    chunkAgentStatus[i] = agentStatus;
                    chunkAgentTarget[i] = agentTarget;
                }
            }

            /// <summary>
            /// Fear takes priority: a frightened citizen keeps whatever targeting state it had and
            /// is not updated here.
            /// </summary>
            private void ProcessEnemyCitizen(ref EnemyCitizen c, ref AgentStatus agentStatus, ref AgentTarget agentTarget, ref Random random, float2 position)
            {
                if (c.inFear) return;

                if (c.HasTarget)
                {
                    ProcessCitizenExistingTarget(ref c, ref agentStatus, ref agentTarget, ref random, position);
                    return;
                }
                
                ProcessCitizenTargetSearch(ref c, ref agentStatus, ref agentTarget, ref random, position);
            }

            private void ProcessCitizenExistingTarget(ref EnemyCitizen c, ref AgentStatus agentStatus, ref AgentTarget agentTarget, ref Random random, float2 position)
            {               
                var targetAreaId = _globalMapEnemyRO.GetAreaIdByPosition(c.targetPosition);
                var citizenAreaId = _globalMapEnemyRO.GetAreaIdByPosition(position);

                // && binds tighter than ||, so a new target is searched when the citizen's known
                // area differs from the target's, or when the agent stands with an expired
                // cooldown. For example, a citizen standing with a cooldown of -0.01 searches even
                // in the same area.
                if (targetAreaId != citizenAreaId && citizenAreaId != -1 || agentStatus.Standing && c.targetSwitchCooldown <= 0f)
                {
                    FindNewTarget(citizenAreaId, ref c, ref agentStatus, ref agentTarget, ref random);
                    return;
                }

                // The switch cooldown only counts down while the agent stands, so the time spent
                // walking does not count.
                if (agentStatus.Standing)
                {
                    c.targetSwitchCooldown -= _deltaTime;
                }
            }

            /// <summary>
            /// Does nothing when neither the group table nor the group 0 table exists, when the
            /// weighted draw fails, or when the drawn point has no edge point in the citizen's
            /// area. In each case the citizen is tried again on the next update.
            /// </summary>
            private void FindNewTarget(int citizenAreaId, ref EnemyCitizen c, ref AgentStatus agentStatus, ref AgentTarget agentTarget, ref Random random)
            {
                bool hasPointsOfInterestForGroup = _pointsOfInterestRO.ContainsKey(c.spawnGroup);
                if(!hasPointsOfInterestForGroup && !_pointsOfInterestRO.ContainsKey(0)) return;
                
                var pointOfInterestForGroup = hasPointsOfInterestForGroup ? _pointsOfInterestRO[c.spawnGroup]
                        : _pointsOfInterestRO[0];
                var index = GetRandomWeightedIndex(pointOfInterestForGroup.weights, pointOfInterestForGroup.weightSum, ref random);
                if (index < 0) return;

                var target = pointOfInterestForGroup.points[index];
                bool4 mask = target.pointsAreas == citizenAreaId;
                if(!math.any(mask)) return;

                c.targetPosition = target.points.GetRandomByBoolMask(mask, ref random);
                // Restarts the switch cooldown, so the citizen must stand for this long at its new
                // goal before switching again.
                c.targetSwitchCooldown = _simulationUtility.TargetSwitchCooldown;
                
                _navigationUtility.Request(c.targetPosition, ref agentTarget, ref agentStatus);
            }
            
            private void ProcessCitizenTargetSearch(ref EnemyCitizen c, ref AgentStatus agentStatus, ref AgentTarget agentTarget, ref Random random, float2 position)
            {
                // With an unknown area (-1), no edge point could be matched, so the search waits.
                var idx = _globalMapEnemyRO.GetAreaIdByPosition(position);
                if (idx != -1) FindNewTarget(idx, ref c, ref agentStatus, ref agentTarget, ref random);
            }

            /// <summary>
            /// Normalised cumulative pick: it returns the first index whose running share reaches a
            /// uniform draw in [0,1). For example, weights [2,0,6] with a sum of 8 and a draw of
            /// 0.3 give 0.25 at index 0 (too low), skip index 1, reach 1.0 at index 2, and return
            /// 2.
            /// </summary>
            private static int GetRandomWeightedIndex(UnsafeList<float> weights, float wightsSum, ref Random random)
            {
                if (!weights.IsCreated || weights.Length == 0) return -1;
                float rnd = random.NextFloat();
                float cumulativeWeight = 0f;
                
                for (int i = 0; i < weights.Length; i++)
                {
                    float weight = weights[i];
                    // Entries with zero or negative weight are never chosen.
                    if (weight <= 0f) continue; 
                    
                    cumulativeWeight += weight / wightsSum;
                    if (cumulativeWeight >= rnd) return i;
                }
                // Reached when every weight is non-positive, or when the running total stays below
                // the draw; FindNewTarget then leaves the citizen unchanged.
                return -1;
            }

            
        }
    }
}
