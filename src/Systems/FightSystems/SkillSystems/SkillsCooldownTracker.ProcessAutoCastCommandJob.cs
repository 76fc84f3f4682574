/*
 * Toggles auto-cast for one skill type when the singleton auto-cast command is present. The
 * affected units are the selected units plus the units standing in selected tower places.
 * ScheduleParallel reads the skill type from the command's CommandParameterData and picks the new
 * state by inverting the current merged selection state for that skill. Execute either expands
 * tower-place chunks into the units in each place's buffer or walks plain unit chunks. ProcessUnit
 * then sets or clears the skill's flag in SkillsData and queues a game-state update tagged
 * Buildings or Units.
 */
using Utility;
using Components;
using Unity.Jobs;
using Unity.Entities;
using Unity.Collections;
using Components.Skills;
using Unity.Burst;
using Components.Commands;
using Components.Commands.UnitCommands;
using System;
using Systems.GameStateSystems;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.FightSystems.SkillSystems
{
    public partial class SkillsCooldownTracker
    {
        [BurstCompile]
        internal struct ProcessAutoCastCommandJob : IJobEntityBatch
        {
            /// <summary>
            /// SkillsData is written through an entity lookup rather than a chunk array, because
            /// units reached through tower places live in other chunks. The parallel-for
            /// restriction is lifted so any batch can write whichever unit it reaches.
            /// </summary>
            [NativeDisableParallelForRestriction]
            private ComponentDataFromEntity<SkillsData> _skillsDataDataRW;
            [ReadOnly]
            private ComponentTypeHandle<TowerPlace> _towerPlaceHandleRO;
            [ReadOnly]
            private EntityTypeHandle _entityHandleRO;
            [ReadOnly]
            private SkillsUtility _skillsUtility;
            [ReadOnly]
            private TowerPlacesUtility.PlacesROMetadataRO _towerPlacesUtility;
            [ReadOnly]
            private GameStateArchetypesStorage _gameStateArchetypesStorage;
            private EntityCommandBuffer.ParallelWriter _changeBuffer;
            private EnumsStorage.UnitSkillType _toggleSkillType;
            private bool _enableAutoCast;

            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency, 
                TowerPlacesUtility.PlacesROMetadataRO towerPlacesUtility, SkillsUtility skillsUtility, 
                GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter changeBuffer)
            {
                // GetSingletonEntity expects exactly one UnitAutoCastCommand entity;
                // ProcessAutoCastCommands checks HasSingleton before calling this.
                var commandEntity = system.GetSingletonEntity<UnitAutoCastCommand>();

                var commandParameterData = system.GetComponentDataFromEntity<CommandParameterData>(isReadOnly:true);
                var toggleSkillType = (EnumsStorage.UnitSkillType)commandParameterData[commandEntity].parameter;
                // The new state is the opposite of what the selection currently shows. If heal
                // auto-cast is shown as active, enableAutoCast becomes false and the job clears
                // the flag. Any skill type other than Heal or PlayerResurrection throws here at
                // scheduling time.
                var enableAutoCast = !(toggleSkillType switch
                {
                    EnumsStorage.UnitSkillType.Heal => GameState.SelectedSkillStateMerged.heal.isActive,
                    EnumsStorage.UnitSkillType.PlayerResurrection => GameState.SelectedSkillStateMerged.playerResurrection.isActive,
                    _ => throw new NotImplementedException(
                        $"Auto cast state for '{toggleSkillType}' not implemented!"),
                });
                
                return new ProcessAutoCastCommandJob
                {
                    _skillsDataDataRW = system.GetComponentDataFromEntity<SkillsData>(),
                    _towerPlaceHandleRO = system.GetComponentTypeHandle<TowerPlace>(isReadOnly:true),
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _skillsUtility = skillsUtility,
                    _towerPlacesUtility = towerPlacesUtility,
                    _gameStateArchetypesStorage = gameStateArchetypesStorage,
                    _changeBuffer = changeBuffer,
                    _toggleSkillType = toggleSkillType,
                    _enableAutoCast = enableAutoCast,
                }.ScheduleParallel(query, dependency);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var chunkEntity = batchInChunk.GetNativeArray(_entityHandleRO);

                // A tower-place chunk holds no units itself, so its units come from each place's
                // buffer. The early return keeps the place entities from also being processed as
                // units below.
                if (batchInChunk.Has(_towerPlaceHandleRO))
                {
                    for (int i = 0; i < chunkEntity.Length; i++)
                    {
                        // Empty places are skipped before their buffer is fetched.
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
            /// Shared by both chunk kinds. The update type records whether the unit came from a
            /// tower (Buildings) or was selected directly (Units).
            /// </summary>
            private void ProcessUnit(Entity e, int batchIndex, GameStateUpdateTaskType updateType)
            {
                // Only units that have this skill enabled are touched.
                if (!_skillsUtility.HasEnabledSkill(e, _toggleSkillType))
                    return;
                
                // Units taken from tower-place buffers were not filtered by the query, so
                // SkillsData presence has to be checked here.
                if (!_skillsDataDataRW.HasComponent(e))
                {
                    return;
                }

                var skillsData = _skillsDataDataRW[e];

                // Each branch returns early when the flag already has the requested value. A unit
                // already in that state therefore neither gets a write nor queues a game-state
                // update.
                if (_enableAutoCast)
                {
                    if (skillsData.AutoCastEnabled(_toggleSkillType))
                        return;

                    // The enum values are combined as bits in autoCastSkillsState; OR sets this
                    // skill's bit and leaves the others unchanged.
                    skillsData.autoCastSkillsState |= _toggleSkillType;
                
                    _skillsDataDataRW[e] = skillsData;

                    _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBuffer, updateType);
                }
                else
                {
                    if (!skillsData.AutoCastEnabled(_toggleSkillType))
                        return;

                    // AND with the complement clears only this skill's bit.
                    skillsData.autoCastSkillsState &= ~_toggleSkillType;
                
                    _skillsDataDataRW[e] = skillsData;

                    _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBuffer, updateType);
                }
            }
        }
    }
}
