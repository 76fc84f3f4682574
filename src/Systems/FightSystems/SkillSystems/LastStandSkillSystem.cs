/*
 * Counts down a Last Stand unit's remaining time and kills it when the time runs out. A parallel
 * batch job visits every entity with LastStandSkillData that is not dead or delayed-destroyed.
 * Where the chunk also carries Progress and ProgressBarReference, it mirrors the remaining
 * fraction into the unit's progress and its bar entity. Once cooldownTimeLeft reaches zero or
 * below, it queues removal of the skill and progress data, marks the unit Dead with a death voice
 * event, and requests a game-state update. The shared skills container is read between
 * GetReadDependency and AddReadDependency, so it stays ordered against writers.
 */
using Attributes;
using Components;
using Components.RawComponents;
using Components.Skills;
using Components.SingletonComponents;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.FightSystems.SkillSystems
{
    public class LastStandSkillSystem : SystemBaseSimulation
    {
        private EntityQuery _query;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // Dead and DelayedDestroy are excluded so a unit already killed, or queued for
            // destruction, is not killed again.
            _query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] {ComponentType.ReadOnly<LastStandSkillData>()},
                None = new ComponentType[] {ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<Dead>()}
            });
            
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireForUpdate(_query);
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // The job reads LastStandSkill data from the shared skills container, so it must wait
            // for any job writing that container.
            Dependency = SharedNativeContainersUtility.GetReadDependency<SkillsContainerSingleton>(this, Dependency);
            
            var container = SharedNativeContainersUtility.GetContainer<SkillsContainer, SkillsContainerSingleton>(this);
            var skillsUtility = SkillsUtility.InitializeRead(this, container);
            
            var changeBufferParallel = ChangeCommandBuffer.AsParallelWriter();

            // The returned handle becomes the system dependency and is registered below as a
            // reader of the skills container.
            Dependency = FinalStandCheckJob.ScheduleParallel(this, _query, Dependency, changeBufferParallel, skillsUtility);
            
            SharedNativeContainersUtility.AddReadDependency<SkillsContainerSingleton>(this, Dependency);
        }

        [BurstCompile]
        internal struct FinalStandCheckJob : IJobEntityBatch
        {
            /// <summary>
            /// Bars are separate entities reached through ProgressBarReference, so they are written
            /// by lookup, and the parallel restriction is lifted for those writes.
            /// </summary>
            [NativeDisableParallelForRestriction] private ComponentDataFromEntity<BarFillPercent> _barFillPercentDataRW;
            private ComponentTypeHandle<Progress> _progressHandleRW;
            [ReadOnly] private ComponentTypeHandle<ProgressBarReference> _progressBarReferenceHandleRO;
            [ReadOnly] private ComponentTypeHandle<LastStandSkillData> _lastStandSkillDataHandleRO;
            [ReadOnly] private EntityTypeHandle _entityHandleRO;
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
            [ReadOnly] private SkillsUtility _skillsUtility;
            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;

            /// <summary>
            /// Taken once at scheduling and stamped into Dead for every unit killed in this run.
            /// </summary>
            private float _elapsedTime;
            
            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency,
                EntityCommandBuffer.ParallelWriter changeBufferParallel, SkillsUtility skillsUtility)
            {
                return new FinalStandCheckJob
                    {
                        _barFillPercentDataRW = system.GetComponentDataFromEntity<BarFillPercent>(false),
                        _progressHandleRW = system.GetComponentTypeHandle<Progress>(false),
                        _progressBarReferenceHandleRO = system.GetComponentTypeHandle<ProgressBarReference>(true),
                        _lastStandSkillDataHandleRO = system.GetComponentTypeHandle<LastStandSkillData>(true),
                        _entityHandleRO = system.GetEntityTypeHandle(),
                        _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                        _skillsUtility = skillsUtility,
                        _changeBufferParallel = changeBufferParallel,
                        _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime
                    }
                    .ScheduleParallel(query, dependency);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                NativeArray<Entity> entities = batchInChunk.GetNativeArray(_entityHandleRO);
                NativeArray<LastStandSkillData> lastStandSkillDataArray =
                    batchInChunk.GetNativeArray<LastStandSkillData>(_lastStandSkillDataHandleRO);
                NativeArray<Progress> progressArray =
                    batchInChunk.GetNativeArray<Progress>(_progressHandleRW);
                NativeArray<ProgressBarReference> progressBarReferenceArray =
                    batchInChunk.GetNativeArray<ProgressBarReference>(_progressBarReferenceHandleRO);

                // Checked per chunk; the Progress and ProgressBarReference arrays are only indexed
                // when both components are present.
                bool hasProgress = batchInChunk.Has(_progressHandleRW) && batchInChunk.Has(_progressBarReferenceHandleRO);
                
                for (var i = 0; i < entities.Length; i++)
                {
                    var entity = entities[i];
                    var lastStandSkillData = lastStandSkillDataArray[i];

                    if (hasProgress)
                    {
                        _skillsUtility.GetSkillData(entity, out LastStandSkill lastStandSkill);
                        var progress = progressArray[i];
                        var progressBarReference = progressBarReferenceArray[i];
                        // Fraction of the Last Stand time still left: cooldownTimeLeft 2 with
                        // duration 8 gives 0.25, which is also copied into the bar fill.
                        progress.Value = lastStandSkillData.cooldownTimeLeft / lastStandSkill.duration;
                        progressArray[i] = progress;
                        var bar = progressBarReference.Bar;
                        var barFillPercent = _barFillPercentDataRW[bar];
                        barFillPercent.Value = progress.Value;
                        _barFillPercentDataRW[bar] = barFillPercent;
                        // Queued once for each entity that has a progress bar, so a chunk can
                        // request several progress updates.
                        _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBufferParallel,
                            GameStateUpdateTaskType.Progress);
                    }

                    // A positive time left means the unit is still standing; zero or negative
                    // falls through to death.
                    if (lastStandSkillData.cooldownTimeLeft > 0)
                    {
                        continue;
                    }
                    
                    if (hasProgress)
                    {
                        // Progress is dropped along with the skill data.
                        _changeBufferParallel.RemoveComponent<Progress>(batchIndex, entity);   
                    }

                    // All changes are recorded with batchIndex as the sort key and take effect
                    // only at command buffer playback, not within this job.
                    _changeBufferParallel.RemoveComponent<LastStandSkillData>(batchIndex, entity);
                    _changeBufferParallel.AddComponent(batchIndex, entity,
                        new Dead(_elapsedTime));
                    _changeBufferParallel.AddComponent(batchIndex, entity,
                        new Unit3dVoiceAudioTask { type = EnumsStorage.Unit3dVoiceEventType.Die });

                    // Requests a units game-state update for each unit killed here.
                    _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBufferParallel,
                        GameStateUpdateTaskType.Units);
                }
            }
        }
    }
}
