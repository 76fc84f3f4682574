/*
 * Advances the two timers of skills that have an active phase followed by a cooldown, generic over
 * the skill component type. Each frame both timers drop by delta time. When the overall cooldown
 * reaches zero, removal of the component is queued. On the single frame when the active phase
 * ends, the job can disable the emission effect and undo the attack-speed change made at
 * activation. Game-state updates are queued only when the unit is selected, or when it stands on a
 * tower that is selected.
 */
using Unity.Jobs;
using Unity.Entities;
using Unity.Burst;
using Utility;
using Components.RawComponents;
using Systems.GameStateSystems;
using Unity.Collections;
using Components;
using Components.Skills;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.FightSystems.SkillSystems
{
    public partial class SkillsCooldownTracker
    {
        /// <summary>
        /// The system schedules one instance per skill component type; the skill type and the two
        /// flags decide what happens when the active phase ends.
        /// </summary>
        [BurstCompile]
        internal struct TrackCooldownActiveSkill<TSkillData> : IJobEntityBatch
            where TSkillData : unmanaged, ISkillActive, ISkillCooldown, IComponentData
        {
            private ComponentTypeHandle<TSkillData> _skillHandleRW;
            [ReadOnly]
            private ComponentTypeHandle<AttackCooldown> _attackCooldownHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<UnitOnTower> _unitOnTowerHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<Selected> _selectedHandleRO;
            /// <summary>
            /// This lookup tests Selected on the tower entity, whereas the chunk handle above only
            /// tells whether the unit itself is selected.
            /// </summary>
            [ReadOnly]
            private ComponentDataFromEntity<Selected> _selectedDataRO;
            [ReadOnly]
            private EntityTypeHandle _entityHandleRO;
            [ReadOnly]
            private GameStateArchetypesStorage _gameStateArchetypesStorage;
            [ReadOnly]
            private SkillsUtility _skillsUtility;
            [ReadOnly]
            private TowerPlacesUtility.PlacesROMetadataRO _towerPlacesUtility;
            private EntityCommandBuffer.ParallelWriter _changeBuffer;
            private EnumsStorage.UnitSkillType _skillType;
            private float _deltaTime;
            /// <summary>
            /// When true, the end of the active phase resets the animation modifier to 1 and
            /// divides back the attack cooldown that was scaled at activation.
            /// </summary>
            private bool _resetAttackSpeedAnimation;
            /// <summary>
            /// When true, the end of the active phase queues disabling the emission property.
            /// </summary>
            private bool _withEffect;

            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency, 
                EntityCommandBuffer.ParallelWriter changeBuffer, EnumsStorage.UnitSkillType skillType,
                GameStateArchetypesStorage gameStateArchetypesStorage, float deltaTime, 
                TowerPlacesUtility.PlacesROMetadataRO towerPlacesUtility, bool resetAttackSpeedAnimation, bool withEffect, 
                SkillsUtility skillsUtility)
            {
                return new TrackCooldownActiveSkill<TSkillData>
                {
                    _skillHandleRW = system.GetComponentTypeHandle<TSkillData>(false),
                    _attackCooldownHandleRO = system.GetComponentTypeHandle<AttackCooldown>(true),
                    _unitOnTowerHandleRO = system.GetComponentTypeHandle<UnitOnTower>(true),
                    _selectedHandleRO = system.GetComponentTypeHandle<Selected>(true),
                    _selectedDataRO = system.GetComponentDataFromEntity<Selected>(true),
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _gameStateArchetypesStorage = gameStateArchetypesStorage,
                    _skillsUtility = skillsUtility,
                    _towerPlacesUtility = towerPlacesUtility,
                    _changeBuffer = changeBuffer,
                    _skillType = skillType,
                    _deltaTime = deltaTime,
                    _resetAttackSpeedAnimation = resetAttackSpeedAnimation,
                    _withEffect = withEffect,
                }.ScheduleParallel(query, dependency);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var chunkEntities = batchInChunk.GetNativeArray(_entityHandleRO);
                var chunkSkillArray = batchInChunk.GetNativeArray(_skillHandleRW);
                // The attack-cooldown and unit-on-tower arrays are indexed only after the matching
                // Has check, since a chunk may lack either component.
                var chunkAttackCooldownArray = batchInChunk.GetNativeArray(_attackCooldownHandleRO);
                var chunkUnitOnTowerArray = batchInChunk.GetNativeArray(_unitOnTowerHandleRO);
                var unitOnTowerHas = batchInChunk.Has(_unitOnTowerHandleRO);
                var selectedHas = batchInChunk.Has(_selectedHandleRO);
                var attackCooldownHas = batchInChunk.Has(_attackCooldownHandleRO);
                
                for (int i = 0; i < chunkEntities.Length; i++)
                {
                    var e = chunkEntities[i];
                    var skill = chunkSkillArray[i];
                    
                    // The new active time is computed here but stored only at the end. That way
                    // the branch below can compare the old value, still positive, against the new
                    // one, zero or less. For example, 0.01 active time left with a 0.02 delta
                    // gives old 0.01 > 0 and new -0.01 <= 0, so the end-of-active work runs
                    // exactly once.
                    var activeCooldown = skill.GetActiveCooldown() - _deltaTime;

                    skill.SetCooldown(skill.GetCooldown() - _deltaTime);

                    // Overall expiry takes precedence: in the frame the cooldown reaches zero, the
                    // component is queued for removal and the active-phase check is not made.
                    if (skill.GetCooldown() <= 0)
                    {
                        _changeBuffer.RemoveComponent<TSkillData>(batchIndex, e);
                        
                        if (selectedHas)
                        {
                            _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBuffer, GameStateUpdateTaskType.Units);
                        }
                        else if (unitOnTowerHas && _selectedDataRO.HasComponent(_towerPlacesUtility
                                     .GetTowerReference(chunkUnitOnTowerArray[i].PlacesHolder).Value))
                        {
                            _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBuffer, GameStateUpdateTaskType.Buildings);
                        }
                    }
                    else if (skill.GetActiveCooldown() > 0 && activeCooldown <= 0)
                    {
                        if (_withEffect)
                        {
                            _changeBuffer.AddComponent(batchIndex, e, MmAnimationPropertyEmission.Disable());
                        }
                        if (selectedHas)
                        {
                            _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBuffer, GameStateUpdateTaskType.Units);
                        }
                        else if (unitOnTowerHas && _selectedDataRO.HasComponent(_towerPlacesUtility
                                     .GetTowerReference(chunkUnitOnTowerArray[i].PlacesHolder).Value))
                        {
                            _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBuffer, GameStateUpdateTaskType.Buildings);
                        }
                        // This branch is taken for Berserk and Rage in the shown scheduling calls,
                        // and skipped for Speeds, HorseDose and ExplosiveArrows.
                        if (_resetAttackSpeedAnimation)
                        {
                            if (attackCooldownHas)
                            {
                                _changeBuffer.AddComponent(batchIndex, e, 
                                    new MmAnimationPropertyAttackSpeedModifier(1f));
                                var cooldownData = chunkAttackCooldownArray[i];
                                // As at activation, the delta only decides whether an attack
                                // cooldown is still pending. Dividing by the multiplier reverses
                                // the earlier scaling, so 0.4 left with multiplier 0.5 becomes
                                // 0.8. If the multiplier lookup returns false, the cooldown is
                                // left as is.
                                var newCooldown = cooldownData.value - _deltaTime;
                                    
                                if (newCooldown > 0 && _skillsUtility.GetSkillAttackSpeedMultiplier(e,
                                        out var attackSpeedMultiplier,
                                        _skillType))
                                {
                                    cooldownData.value /= attackSpeedMultiplier;

                                    _changeBuffer.SetComponent(batchIndex, e, cooldownData);
                                }
                            }
                        }
                    }
                    
                    // Written on every frame, so the active time keeps falling below zero after
                    // the phase ends. Because the end check looks at the old value being positive,
                    // it cannot fire again.
                    skill.SetActiveCooldown(activeCooldown);
                    
                    // Writes the struct copy back into the chunk; the queued removal, if any,
                    // takes effect only at playback.
                    chunkSkillArray[i] = skill;
                }
            }
        }
    }
}
