/*
 * Starts the Rage skill when a rage command is present. It runs over the selected units that are
 * not already raging and over the units in selected tower places. Execute expands tower places
 * into their units the same way as the auto-cast job. For each eligible unit, ProcessUnit queues
 * the RageSkillData timers, a slower attack animation, a scaled pending attack cooldown, a voice
 * cue and a game-state update. Every change goes through the parallel command buffer, so none of
 * it is visible until that buffer plays back.
 */
using Utility;
using Components;
using Unity.Jobs;
using Unity.Entities;
using Unity.Collections;
using Components.Skills;
using Unity.Burst;
using Components.RawComponents;
using Systems.GameStateSystems;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.FightSystems.SkillSystems
{
    public partial class SkillsCooldownTracker
    {
        [BurstCompile]
        internal struct ProcessRageCommandJob : IJobEntityBatch
        {
            [ReadOnly]
            private ComponentTypeHandle<TowerPlace> _towerPlaceHandleRO;
            /// <summary>
            /// This lookup lets units that already rage be skipped. It is needed because units
            /// reached through tower places bypass the query's RageSkillData exclusion.
            /// </summary>
            [ReadOnly]
            private ComponentDataFromEntity<RageSkillData> _rageSkillDataDataRO;
            /// <summary>
            /// Read here and changed only through the command buffer, so the scaled cooldown lands
            /// at playback.
            /// </summary>
            [ReadOnly]
            private ComponentDataFromEntity<AttackCooldown> _attackCooldownDataRO;
            [ReadOnly]
            private EntityTypeHandle _entityHandleRO;
            [ReadOnly]
            private SkillsUtility _skillsUtility;
            [ReadOnly]
            private TowerPlacesUtility.PlacesROMetadataRO _towerPlacesUtility;
            [ReadOnly]
            private GameStateArchetypesStorage _gameStateArchetypesStorage;
            private EntityCommandBuffer.ParallelWriter _changeBuffer;
            private float _deltaTime;

            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency, 
                TowerPlacesUtility.PlacesROMetadataRO towerPlacesUtility, SkillsUtility skillsUtility, 
                GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter changeBuffer, float deltaTime)
            {
                return new ProcessRageCommandJob
                {
                    _towerPlaceHandleRO = system.GetComponentTypeHandle<TowerPlace>(isReadOnly:true),
                    _rageSkillDataDataRO = system.GetComponentDataFromEntity<RageSkillData>(isReadOnly:true),
                    _attackCooldownDataRO = system.GetComponentDataFromEntity<AttackCooldown>(isReadOnly:true),
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _skillsUtility = skillsUtility,
                    _towerPlacesUtility = towerPlacesUtility,
                    _gameStateArchetypesStorage = gameStateArchetypesStorage,
                    _changeBuffer = changeBuffer,
                    _deltaTime = deltaTime,
                }.ScheduleParallel(query, dependency);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var chunkEntity = batchInChunk.GetNativeArray(_entityHandleRO);

                if (batchInChunk.Has(_towerPlaceHandleRO))
                {
                    for (int i = 0; i < chunkEntity.Length; i++)
                    {
                        if (_towerPlacesUtility.IsEmpty(chunkEntity[i]))
                            continue;

                        var placesBuffer = _towerPlacesUtility.GetReadablePlacesBuffer(chunkEntity[i]);

                        for (int j = 0; j < placesBuffer.Length; j++)
                        {
                            ProcessUnit(placesBuffer[j].Unit, batchIndex, GameStateUpdateTaskType.Buildings);
                        }
                    }

                    return;
                }

                for (int i = 0; i < chunkEntity.Length; i++)
                {
                    ProcessUnit(chunkEntity[i], batchIndex, GameStateUpdateTaskType.Units);
                }
            }
            
            /// <summary>
            /// The update type passed in decides whether the queued game-state refresh targets
            /// Buildings or Units.
            /// </summary>
            private void ProcessUnit(Entity e, int batchIndex, GameStateUpdateTaskType updateType)
            {
                if (!_skillsUtility.HasEnabledSkill(e, EnumsStorage.UnitSkillType.Rage))
                    return;
                
                // Skips units with RageSkillData already present. This also avoids queuing a
                // second AddComponent for a unit that appears in more than one place buffer within
                // the same frame's data.
                if (_rageSkillDataDataRO.HasComponent(e))
                    return;

                // Reads the unit's configured Rage parameters from the shared skills container.
                _skillsUtility.GetSkillData(e, out RageSkill rageSkill);
                
                // There are two timers. The active phase lasts duration, and the whole cycle lasts
                // duration plus cooldown. For example, duration 5 and cooldown 10 give 5 seconds
                // of rage and reuse after 15. TrackCooldownActiveSkill counts both down.
                var skillData = new RageSkillData
                {
                    activeTimeLeft = rageSkill.duration,
                    cooldownTimeLeft = rageSkill.duration + rageSkill.cooldown,
                };

                // The animation speed modifier is the reciprocal of the multiplier, so a
                // multiplier of 0.5 gives a modifier of 2. This is SetComponent rather than
                // AddComponent, so the unit must already carry the modifier component when the
                // buffer plays back.
                _changeBuffer.SetComponent(batchIndex, e, 
                    new MmAnimationPropertyAttackSpeedModifier(1f / rageSkill.attackSpeedMultiplier));
                if (_attackCooldownDataRO.HasComponent(e))
                {
                    var cooldownData = _attackCooldownDataRO[e];
                    // The delta is subtracted only to test whether an attack cooldown will still
                    // be pending after this frame; the value that gets scaled is the original one.
                    // For example, 0.8 left, delta 0.02 and multiplier 0.5 store 0.4. With 0.01
                    // left, nothing is changed.
                    var newCooldown = cooldownData.value - _deltaTime;
                    
                    if (newCooldown > 0)
                    {
                        cooldownData.value *= rageSkill.attackSpeedMultiplier;

                        _changeBuffer.SetComponent(batchIndex, e, cooldownData);
                    }
                }
                
                // The component's arrival at playback is what later puts the unit into the rage
                // cooldown query.
                _changeBuffer.AddComponent(batchIndex, e, skillData);
                _changeBuffer.AddComponent(batchIndex, e, 
                    new Unit2dVoiceAudioTask
                    {
                        type = EnumsStorage.Unit2dVoiceEventType.SkillRage
                    });
                
                // Queued once per activated unit, using the Buildings or Units type chosen by the
                // caller.
                _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBuffer, updateType);
            }
        }
    }
}
