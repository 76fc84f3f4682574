/*
 * Decides what a unit does once the attack search has found, or failed to find, a target.
 * CurrentInfo is a per-entity snapshot that is passed by ref through every method. FightState is
 * its one public field, and it is the only part these methods change. SetFightTarget records the
 * target and compares the distance against a reach widened by the target's size: in reach it calls
 * SetFight, out of reach it requests a path. A melee unit with the Kamikaze skill instead destroys
 * itself and spawns a blast, effects, pickables and a mana drop request. ResetUnitTargets clears
 * the fight flags and sends the unit back to defending, patrolling or attack-moving, or stops it.
 * Structural changes go through the parallel command buffer keyed by the batch index, while
 * navigation and movement components are written directly.
 */
using System;
using System.Runtime.CompilerServices;
using Components;
using static Components.Navigation;
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.RawComponents.FightComponents;
using Components.Skills;
using Components.Structs;
using ScriptableObjectDefinitions.Structs;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Random = Unity.Mathematics.Random;
using Audio;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.FightSystems
{
    public partial class AttackSearchSystem : SystemBaseSimulation
    {
        internal partial struct AttackSearchJob : IJobEntityBatch
        {
            private partial struct CurrentInfo
            {
                /// <summary>
                /// The only public field, so the ref-passed methods can add and remove fight state
                /// bits on the shared snapshot; every other member is read through a get-only
                /// property.
                /// </summary>
                public UnitFightState FightState;
                /// <summary>
                /// Sort key passed to every _bufferParallel call made for this entity.
                /// </summary>
                private int _batchIndex;
                private Entity _e;
                private Entity _towerEntity;
                private int _objectId;
                private UnitBaseData _unitData;
                private UnitSizeBaseData _unitSizeData;
                private PickableSpawnerOnDestroy _pickableSpawnerOnDestroy;

                /// <summary>
                /// When set, ResetUnitTargets removes the pending UpdateUnitTargetTask component
                /// from the entity.
                /// </summary>
                private bool _needTargetUpdate;
                private bool _searchTick;
                private bool _noEnemies;
                private bool _isEnemyResurrector;
                private bool _isPlayerResurrector;
                private bool _isMeteorCaster;
                private bool _isCocoonCaster;
                private bool _isSummoner;
                private bool _isHealer;
                private bool _isCavalry;
                private bool _isMelee;
                private bool _isRange;
                /// <summary>
                /// Units on a tower never get a path request from these methods; they only fight in
                /// place or stop.
                /// </summary>
                private bool _isOnTower;
                private bool _isEnemy;
                private bool _isWaveEnemy;
                private bool _hasLoiteringData;
                private bool _ignoreTargetsBehindObstacles;
                private bool _hasEnemyUnitMetadata;
                private bool _isCaster;

                private EnumsStorage.UnitSkillType _castInCooldown;
                private EnumsStorage.UnitSkillType _enabledSkillsMask;

                private bool _inAttackInMove;
                private bool _inFight;
                private bool _inCast;
                private bool _inDefend;
                private bool _defendIgnore;
                private bool _inForceAttack;
                private bool _inForceCast;
                private bool _inHold;
                private bool _inPatrol;

                private int _currentTargetPower;
                private bool _hasFightTarget;
                private bool _hasCastTarget;
                /// <summary>
                /// While true, SetFightTarget still records the new target but skips the range
                /// check, the path request and SetFight.
                /// </summary>
                private bool _attackInProgress;

                private AgentTarget _navigationAgentTarget;
                private AgentStatus _navigationAgentStatus;
                private float3 _position;
                private quaternion _rotation;
                private float2 _defendAnchor;
                private float2 _forward;
                private float4x4 _worldToLocal;
                private int _regionId;
                private int _areaId;
                private EnumsStorage.UnitSearchFilter _searchFiler;

                /// <summary>
                /// Plain ranges; the squared fields below are compared against squared distances so
                /// no square root is needed.
                /// </summary>
                private float _attackRangeMin;
                private float _attackRangeMax;
                private float _attackSearchRangeMax;

                private float _attackRangeMinSq;
                private float _attackRangeMaxSq;
                private float _attackSearchRangeMaxSq;

                private float _emptySiegeSearchRadiusSq;

                private EnemyResurrectionSkill _enemyResurrectionSkill;
                private PlayerResurrectionSkill _playerResurrectionSkill;
                private MeteorCastSkill _meteorCastSkill;
                private CocoonSkill _cocoonSkill;
                private SummonSkill _summonSkill;
                private HealerSkill _healSKill;
                private CavalrySkill _cavalrySkill;
                private SkillsData _skillsData;

                private SpatialSearchMap _map;
                private SpatialSearchMap _mapEnemyHighPriority;
                private SpatialSearchMap _mapEnemyMediumPriority;
                private SpatialSearchMap _mapEnemyLowPriority;
                private SpatialSearchMap _mapFriendly;
                private SpatialSearchMap _mapBuildings;

                private bool _hasAttackCooldown;
                
                private bool _hasWayTrackData;
                private InForceAttack _inForceAttackData;
                private InAttackInMove _inAttackInMoveData;
                private InForceCast _inForceCastData;
                private CastTarget _castTargetData;
                private FightTarget _fightTargetData;
                private InPatrol _inPatrolData;

                private Enemy _enemyData;
                private EnemyUnitMetadata _enemyUnitMetadata;

                private bool _hasRageSkillData;
                private bool _hasBerserkSkillData;
                private bool _hasLastStandSkillData;

                /// <summary>
                /// Gates the pickable spawning and the mana drop at the end of the kamikaze path.
                /// </summary>
                private bool _hasPickableSpawnerOnDestroy;

                public int BatchIndex => _batchIndex;
                public Entity Entity => _e;
                public Entity TowerEntity => _towerEntity;
                public int ObjectId => _objectId;
                public UnitBaseData UnitData => _unitData;
                public UnitSizeBaseData UnitSizeData => _unitSizeData;
                public bool NeedTargetUpdate => _needTargetUpdate;
                public bool SearchTick => _searchTick;
                public bool NoEnemies => _noEnemies;
                public bool IsCavalry => _isCavalry;
                public bool IsMelee => _isMelee;
                public bool IsRange => _isRange;
                public bool IsOnTower => _isOnTower;
                public bool IsEnemy => _isEnemy;
                public bool IsWaveEnemy => _isWaveEnemy;
                public bool HasLoiteringData => _hasLoiteringData;
                public bool IgnoreTargetsBehindObstacles => _ignoreTargetsBehindObstacles;
                public bool HasEnemyUnitMetadata => _hasEnemyUnitMetadata;
                public bool IsCaster => _isCaster;

                public bool InAttackInMove => _inAttackInMove;
                public bool InFight => _inFight;
                public bool InCast => _inCast;
                public bool InDefend => _inDefend;
                public bool DefendIgnore => _defendIgnore;
                public bool InForceAttack => _inForceAttack;
                public bool HasInForceCast => _inForceCast;
                public bool InHold => _inHold;
                public bool InPatrol => _inPatrol;

                public int CurrentTargetPower => _currentTargetPower;
                public bool HasFightTarget => _hasFightTarget;
                public bool AttackInProgress => _attackInProgress;
                public AgentTarget NavigationAgentTarget => _navigationAgentTarget;
                public AgentStatus NavigationAgentStatus => _navigationAgentStatus;
                public float3 Position => _position;
                public quaternion Rotation => _rotation;
                public float2 DefendAnchor => _defendAnchor;
                public float2 Forward => _forward;
                public float4x4 WorldToLocal => _worldToLocal;
                public int RegionId => _regionId;
                public int AreaId => _areaId;
                public EnumsStorage.UnitSearchFilter SearchFiler => _searchFiler;
                public float AttackRangeMin => _attackRangeMin;
                public float AttackRangeMax => _attackRangeMax;
                public float AttackSearchRangeMax => _attackSearchRangeMax;
                public float AttackRangeMinSq => _attackRangeMinSq;
                public float AttackRangeMaxSq => _attackRangeMaxSq;
                public float AttackSearchRangeMaxSq => _attackSearchRangeMaxSq;
                public float EmptySiegeSearchRadiusSq => _emptySiegeSearchRadiusSq;
                public EnemyResurrectionSkill EnemyResurrectionSkill => _enemyResurrectionSkill;
                public PlayerResurrectionSkill PlayerResurrectionSkill => _playerResurrectionSkill;
                public MeteorCastSkill MeteorCastSkill => _meteorCastSkill;
                public CocoonSkill CocoonSkill => _cocoonSkill;
                public SummonSkill SummonSkill => _summonSkill;
                public HealerSkill HealSKill => _healSKill;
                public CavalrySkill CavalrySkill => _cavalrySkill;
                public SkillsData SkillsData => _skillsData;
                public SpatialSearchMap Map => _map;
                public SpatialSearchMap MapEnemyHighPriority => _mapEnemyHighPriority;
                public SpatialSearchMap MapEnemyMediumPriority => _mapEnemyMediumPriority;
                public SpatialSearchMap MapEnemyLowPriority => _mapEnemyLowPriority;
                public SpatialSearchMap MapFriendly => _mapFriendly;
                public SpatialSearchMap MapBuildings => _mapBuildings;
                public bool HasWayTrackData => _hasWayTrackData;
                public bool HasPickableSpawnerOnDestroy => _hasPickableSpawnerOnDestroy;

                public InForceAttack InForceAttackData => _inForceAttackData;
                public InAttackInMove InAttackInMoveData => _inAttackInMoveData;
                public InForceCast InForceCastData => _inForceCastData;
                public CastTarget CastTarget => _castTargetData;
                public FightTarget FightTarget => _fightTargetData;
                public InPatrol InPatrolData => _inPatrolData;

                public Enemy EnemyData => _enemyData;
                public EnemyUnitMetadata EnemyUnitMetadata => _enemyUnitMetadata;
                public PickableSpawnerOnDestroy PickableSpawnerOnDestroy => _pickableSpawnerOnDestroy;
            }
            
            /// <summary>
            /// Returns true when the unit has blown itself up, which tells SetFight to skip
            /// entering the fight. It needs a melee unit with the Kamikaze skill enabled; otherwise
            /// it returns false and changes nothing.
            /// </summary>
            private bool ProcessMeleeKamikazeSkill(ref CurrentInfo state, ref Random random)
            {
                if (!state.IsMelee || !_skillsUtility.HasEnabledSkill(state.Entity, EnumsStorage.UnitSkillType.Kamikaze))
                {
                    return false;
                }

                // The unit is marked Dead at the current elapsed time, then given a DelayedDestroy
                // whose fields are fixed constants here rather than read from skill data.
                _bufferParallel.AddComponent<Dead>(state.BatchIndex, state.Entity, new Dead(_elapsedTime, true));
                _bufferParallel.AddComponent<DelayedDestroy>(state.BatchIndex, state.Entity, new DelayedDestroy
                {
                    timeLeft = 15,
                    timeDelayBeforeMove = 3,
                    undergroundMoveVelocity = 3
                });

                // The kamikaze tuning comes from skill data and is packed into overrideValues as x
                // = radius, y = damage, z = attenuation coefficient.
                _skillsUtility.GetSkillData(state.Entity, out KamikazeSkill kamikazeSkill);

                // The blast is a separate new entity carrying a Meteorite SpellEffect at the
                // unit's position, with chainExplode off.
                Entity meteoriteSpellEntity = _bufferParallel.CreateEntity(state.BatchIndex);
                _bufferParallel.AddComponent<SpellEffect>(state.BatchIndex, meteoriteSpellEntity, new SpellEffect
                {
                    SpellType = EnumsStorage.SpellType.Meteorite,
                    targetPosition = state.Position,
                    overrideValues = new float3(kamikazeSkill.radius, kamikazeSkill.damage, kamikazeSkill.attenuationCoefficient),
                    chainExplode = false,
                });


                // An effect id of zero or less means no visual. A positive id must exist as a key
                // in _prefabsMap.
                if (kamikazeSkill.effect > 0)
                {
                    Entity prefab = _prefabsMap[kamikazeSkill.effect];
                    Entity newEntity = _bufferParallel.Instantiate(state.BatchIndex, prefab);
                    _bufferParallel.SetComponent(state.BatchIndex, newEntity, new Translation { Value = state.Position });
                    _bufferParallel.AddComponent(state.BatchIndex, newEntity, new ShaderStartTime{Value = _elapsedTime});

                    // Starts with the generic KamikazeExplode event. Four unit types map to their
                    // own explode events, and any other type keeps the generic one.
                    MapOneShotEventType type = MapOneShotEventType.KamikazeExplode;
                    switch (state.UnitData.type)
                    {
                        case EnumsStorage.UnitType.UndeadKamikaze:
                            type = MapOneShotEventType.UndeadKamikazeExplode;
                            break;
                        case EnumsStorage.UnitType.UndeadChest:
                            type = MapOneShotEventType.UndeadChestExplode;
                            break;
                        case EnumsStorage.UnitType.NativesBomber:
                            type = MapOneShotEventType.NativesBomberExplode;
                            break;
                        case EnumsStorage.UnitType.NativesChest:
                            type = MapOneShotEventType.NativesChestExplode;
                            break;
                    }
                    _bufferParallel.AddComponent(state.BatchIndex, newEntity, new OneShotEventTask
                    {
                        type = type,
                    });
                }

                // Without a pickable spawner the kamikaze still counts as handled, and the mana
                // drop below is skipped as well.
                if (!state.HasPickableSpawnerOnDestroy)
                {
                    return true;
                }
                
                float unitRadius = state.UnitSizeData.radius;
                float3 unitpos = state.Position;
                // The drop centre is rebuilt from the xz components only, so the random circle
                // offsets are added on the ground plane.
                float3 unitpos2 = Extensions.ToF3(unitpos.xz) ;

                PickableSpawnerOnDestroy spawnerOnDestroy = state.PickableSpawnerOnDestroy;

                // One instance per entry in the blob array. Each is placed at a random point
                // within the unit's radius and given a random yaw from 0 to 360 degrees. Because
                // random is passed by ref, its state advances across entries and across calls.
                for (int i = 0; i < spawnerOnDestroy.value.Value.Length; i++)
                {
                    float2 addpos = UtilityMethods.GetRandomInCircle(random, unitRadius);
                    PickableSpawnerOnDestroyData data = spawnerOnDestroy.value.Value[i];

                    Entity prefab = _prefabsMap[data.prefab];
                    Entity newEntity = _bufferParallel.Instantiate(state.BatchIndex, prefab);
                    _bufferParallel.SetComponent(state.BatchIndex, newEntity, new Translation { Value = unitpos2 + addpos.ToF3() });
                    _bufferParallel.SetComponent(state.BatchIndex, newEntity, new Rotation
                    {
                        Value = quaternion.Euler(0f, math.radians(random.NextFloat(0f, 360f)), 0f, math.RotationOrder.Default)
                    });
                    // Carries the entry's count, type and non-resource flag onto the spawned
                    // pickable.
                    _bufferParallel.AddComponent(state.BatchIndex, newEntity, new PickableResourceCustomValue
                    {
                        count = data.count,
                        isNonResourcePickable = data.isNonResourcePickable,
                        type = data.type,
                    });
                    
                }

                // A mana drop is requested only for object ids that have an entry in
                // _pickableSpawnDataMap.
                if (!_pickableSpawnDataMap.ContainsKey(state.ObjectId))
                {
                    return true;
                }

                // manaDrop
                
                Entity dropManaData = _bufferParallel.CreateEntity(state.BatchIndex);
                // dropBound is a square as (minX, minZ, maxX, maxZ) around the unit. For example,
                // position (10, 0, 4) with radius 1.5 gives (8.5, 2.5, 11.5, 5.5).
                _bufferParallel.AddComponent<ManaDropRequest>(state.BatchIndex, dropManaData, new ManaDropRequest
                {
                    objectId = state.ObjectId,
                    dropBound = new float4(unitpos.xz - unitRadius, unitpos.xz + unitRadius)
                });

                return true;
            }
            
            /// <summary>
            /// Puts the unit into melee or ranged combat. The kamikaze check runs first so a
            /// self-destructing unit never receives InFight.
            /// </summary>
            private void SetFight(ref CurrentInfo state, ref Random random)
            {
                if (ProcessMeleeKamikazeSkill(ref state, ref random))
                {
                    return;
                }

                _bufferParallel.AddComponent(state.BatchIndex, state.Entity, new InFight());
                state.FightState.AddState(EnumsStorage.UnitFightStates.InFight);

                if (state.IsCavalry)
                {
                    // Whether the charge applies is judged from the current speed against
                    // activationSpeed. This must happen before StopUnit below, because StopUnit
                    // sets the speed to zero.
                    bool hasCavalryCharge = _moveHeadingDataRW[state.Entity].speed >= state.CavalrySkill.activationSpeed;
                    _bufferParallel.SetComponent(state.BatchIndex, state.Entity, new CavalrySkillData(hasCavalryCharge));
                }

                // Stops with force, so the navigation state is reset even when the agent already
                // reports Stand.
                StopUnit(ref state, true);
                
                // Only melee units start an attack cooldown on entering a fight.
                if (!state.IsMelee)
                {
                    return;
                }

                // AttackCooldown is a struct, so it is read, changed and written back to the
                // lookup.
                AttackCooldown attackCooldown = _attackCooldownDataRW[state.Entity];
                attackCooldown.SetMeleeAttackStart();
                _attackCooldownDataRW[state.Entity] = attackCooldown;
            }
            
            /// <summary>
            /// Does nothing for Entity.Null. Otherwise it adds FightTarget, sets WithFightTarget
            /// and clears all cast-related states, so a target found here overrides any ongoing or
            /// forced cast.
            /// </summary>
            private void SetFightTarget(Entity closestTargetEntity, float distanceToTargetSquared, float2 targetPosition, ref CurrentInfo state, ref Random random)
            {
                if (closestTargetEntity == Entity.Null)
                {
                    return;
                }

                _bufferParallel.AddComponent(state.BatchIndex, state.Entity, new FightTarget(closestTargetEntity));
                state.FightState.AddState(EnumsStorage.UnitFightStates.WithFightTarget);
                state.FightState.RemoveState(EnumsStorage.UnitFightStates.InCast |
                                             EnumsStorage.UnitFightStates.InForceCast |
                                             EnumsStorage.UnitFightStates.WithCastTarget);

                // An attack already running is not interrupted: the new target is stored but no
                // movement or fight change follows.
                if (state.AttackInProgress)
                {
                    return;
                }

                // Used as it is when the target has no UnitSizeBase.
                float attackRangeMaxSq = state.AttackRangeMaxSq;

                if (_unitSizeBaseDataRO.HasComponent(closestTargetEntity))
                {
                    UnitSizeBase targetSizeBase = _unitSizeBaseDataRO[closestTargetEntity];
                    // The target's body radius is padded by 0.2. With AttackRangeMax 2 and radius
                    // 0.5, the reach becomes (2 + 0.7)^2 = 7.29.
                    float targetRadius = targetSizeBase.value.Value.radius + 0.2f;
                    
                    // A target in its active cocoon state is measured by its cocoon radius plus
                    // 0.2 instead of its body radius.
                    if (_skillsUtility.HasEnabledSkill(closestTargetEntity, EnumsStorage.UnitSkillType.Cocoon))
                    {
                        if (_cocoonSkillDataDataRO.HasComponent(closestTargetEntity))
                        {
                            CocoonSkillData closestTargetCocoonSkillData = _cocoonSkillDataDataRO[closestTargetEntity];

                            if (closestTargetCocoonSkillData.IsInActiveState())
                            {
                                _skillsUtility.GetSkillData(closestTargetEntity, out CocoonSkill cocoonSkillInfo);
                                targetRadius = cocoonSkillInfo.cocoonRadius + 0.2f;
                            }
                        }
                    }

                    // The reach is widened by the target radius, so a centre-to-centre distance
                    // can be compared against it.
                    attackRangeMaxSq = math.pow(state.AttackRangeMax + targetRadius, 2);
                }

                // An out-of-range tower unit keeps its target and waits. Any other unit paths
                // toward the target position without entering the fight.
                if (distanceToTargetSquared > attackRangeMaxSq)
                {
                    if (state.IsOnTower)
                    {
                        return;
                    }
                    
                    RequestPath(ref state, targetPosition);
                    return;
                }
                
                SetFight(ref state, ref random);
            }

            /// <summary>
            /// Clears the fight, cast and forced-attack states, then picks a follow-up movement.
            /// InForceCast is cleared only when withForceCastRest is true; otherwise a forced cast
            /// survives the reset.
            /// </summary>
            private void ResetUnitTargets(ref CurrentInfo state, ref Random random, bool withForceCastRest = false)
            {
                // The task component is removed only when the snapshot says it is present.
                if (state.NeedTargetUpdate)
                {
                    _bufferParallel.RemoveComponent<UpdateUnitTargetTask>(state.BatchIndex, state.Entity);
                }

                if (withForceCastRest)
                {
                    state.FightState.RemoveState(EnumsStorage.UnitFightStates.InForceCast);    
                }

                state.FightState.RemoveState(EnumsStorage.UnitFightStates.InCast |
                                             EnumsStorage.UnitFightStates.InFight |
                                             EnumsStorage.UnitFightStates.InForceAttack |
                                             EnumsStorage.UnitFightStates.WithCastTarget |
                                             EnumsStorage.UnitFightStates.WithFightTarget);
                
                // The branches are tried in order: defend, patrol, attack-move, then a plain stop.
                // A tower unit always falls through to the last branch.
                if (!state.IsOnTower && state.InDefend && !state.InAttackInMove && !state.InPatrol && !state.IsWaveEnemy)
                {
                    // When ReturnToDefendPoint reports false the unit is stopped here. If that
                    // call also did not stop the unit itself, the defend anchor is first moved to
                    // the unit's current xz position.
                    if (!ReturnToDefendPoint(ref state, false, out bool stoppedUnit))
                    {
                        if (!stoppedUnit)
                        {
                            // Moves the defend anchor to where the unit stands; the second
                            // argument takes its default value.
                            _bufferParallel.SetComponent(state.BatchIndex, state.Entity, new InDefend(state.Position.xz, default));
                        }
                        
                        StopUnit(ref state, false);
                    }
                }
                else if (!state.IsOnTower && state.InPatrol && _wayTrackPointsBufferRO.HasComponent(state.Entity) && state.HasWayTrackData)
                {
                    // currentIndex from InPatrol indexes the way-track buffer, so it must be
                    // within that buffer's length.
                    int currentIndex = state.InPatrolData.currentIndex;
                    DynamicBuffer<UnitQueueCommand> commandsQueue = _wayTrackPointsBufferRO[state.Entity];
                    RequestPath(ref state, commandsQueue[currentIndex].point);
                }
                else if (!state.IsOnTower && state.InAttackInMove && (!state.IsEnemy || state.IsWaveEnemy))
                {
                    // Only player units or wave enemies resume their attack-move destination;
                    // other enemies fall through to the stop branch.
                    RequestPath(ref state, state.InAttackInMoveData.targetPoint);
                }
                else
                {
                    // Fallback: an enemy with loitering data gets its loitering anchor moved to
                    // its current position, then the unit is stopped without force.
                    RefreshEnemyLoiteringAnchor(ref state, state.Position.xz, ref random);
                    StopUnit(ref state, false);
                }

                // Runs after every branch, so the search timer is reset whatever movement was
                // chosen.
                ResetSearchTick(ref state, ref random, true);
            }

            /// <summary>
            /// With force false, the stop is skipped when the agent already reports Stand; in both
            /// cases moveGroupId and speed are still cleared.
            /// </summary>
            private void StopUnit(ref CurrentInfo state, bool force)
            {
                UpdateAgentData(state.Entity, float2.zero, true, force);
            }
            
            /// <summary>
            /// Dropping InCast and InFight makes the unit move rather than act. The request is
            /// always forced, even while an earlier request is in progress.
            /// </summary>
            private void RequestPath(ref CurrentInfo state, float2 targetPosition)
            {
                state.FightState.RemoveState(EnumsStorage.UnitFightStates.InCast | EnumsStorage.UnitFightStates.InFight);
                UpdateAgentData(state.Entity, targetPosition, false, true);
            }
            
            /// <summary>
            /// Stopping and requesting a path are mutually exclusive here. Both then clear
            /// moveGroupId, and stopping also sets the speed to zero.
            /// </summary>
            private void UpdateAgentData(Entity unitEntity, float2 targetPosition, bool stopUnit, bool forceRequestPath)
            {
                if (stopUnit)
                {
                    // An agent that is already standing is left alone unless force is set.
                    if (_agentStatusDataRW[unitEntity].CurrentStatus != Utility.EnumsStorage.PathRequestStatus.Stand || forceRequestPath)
                    {
                        _navigationUtility.ForceStop(out AgentTarget agentTarget, out AgentStatus agentStatus);

                        _agentStatusDataRW[unitEntity] = agentStatus;
                        _agentTargetDataRW[unitEntity] = agentTarget;
                    }
                }

                if (!stopUnit)
                {
                    // An agent with a pending request is left alone unless force is set.
                    if (!_agentStatusDataRW[unitEntity].RequestInProgress || forceRequestPath)
                    {
                        // Request updates these copies through ref, so both are written back
                        // afterwards.
                        AgentStatus agentStatus = _agentStatusDataRW[unitEntity];
                        AgentTarget agentTarget = _agentTargetDataRW[unitEntity];
                        
                        _navigationUtility.Request(targetPosition, ref agentTarget, ref agentStatus);
                        
                        _agentStatusDataRW[unitEntity] = agentStatus;
                        _agentTargetDataRW[unitEntity] = agentTarget;
                    }
                }

                // The MoveHeading component is written only when there is a group id to clear or
                // the unit is stopping, which avoids needless writes.
                if (_moveHeadingDataRW[unitEntity].moveGroupId != 0 || stopUnit)
                {
                    MoveHeading moveHeading = _moveHeadingDataRW[unitEntity];
                    moveHeading.moveGroupId = 0;

                    if (stopUnit)
                    {
                        moveHeading.speed = 0;
                    }

                    _moveHeadingDataRW[unitEntity] = moveHeading;
                }
            }
            
            /// <summary>
            /// Affects only enemies that have loitering data. It sets a new anchor and a fresh
            /// random cooldown.
            /// </summary>
            private void RefreshEnemyLoiteringAnchor(ref CurrentInfo state, float2 newAnchor, ref Random rnd)
            {
                if (!state.IsEnemy || !state.HasLoiteringData)
                {
                    return;
                }

                float2 delay = state.EnemyData.value.Value.loiteringDelayTimeRange;
                // Replaces the whole component. The cooldown is drawn from the enemy's delay
                // range, so a range of (2, 5) gives a value from 2 up to, but not including, 5.
                _enemyLoiteringDataRW[state.Entity] = new EnemyLoiteringData
                {
                    loiteringAnchor = newAnchor,
                    loiteringCooldown = rnd.NextFloat(delay.x, delay.y)
                };   
            }
        }
    }
}
