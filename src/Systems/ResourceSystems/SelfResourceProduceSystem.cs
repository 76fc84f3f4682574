/*
 * Runs timed resource production for buildings that produce on their own, and lets selected
 * producers be paused or resumed. Each update first applies any pause command to the selected
 * producers. If any active producer exists, it then chains three jobs through Dependency: a
 * begin-update of the shared resource tracker, the production job that changes it, and an
 * end-update that writes the result through ChangeCommandBuffer. The jobs share one persistent
 * NativeReference and run in that order, so the production job sees both the prepared tracker and
 * the pause flags set earlier in the same update.
 */
using System;
using Attributes;
using Components;
using Components.Commands;
using Components.Commands.BuildingCommands;
using Components.RawComponents;
using Components.SingletonComponents;
using static ScriptableObjectDefinitions.MissionConfiguration;
using Components.Structs;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Systems.IndicatorsSystems;
using UI;
using UI.HelpersStorage;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Utility;
using Utility.EntityCommands;
using Utility.EnumsStorage;
using UIIndicatorType = UI.HelpersStorage.UIIndicatorType;

namespace Systems.ResourceSystems
{
    [UpdateInGroup(typeof(ResourceProducingGroup))]
    [FactionSystem(GameFaction.Undead)]
    public class SelfResourceProduceSystem : SystemBaseSimulation
    {
        
        /// <summary>
        /// Producers that are allowed to produce. It drives the production job, and an empty query
        /// skips all resource work for the update.
        /// </summary>
        private EntityQuery _selfProducersQuery;



        /// <summary>
        /// The same producers filtered to Selected ones. Only these receive the pause command.
        /// </summary>
        private EntityQuery _selectedSelfProducersQuery;
        
        /// <summary>
        /// Shared tracker written by the three chained jobs each update. It is created once in
        /// OnCreateSimulation and disposed in OnDestroy.
        /// </summary>
        private NativeReference<ResourcesChangeTracker> _resourcesContainer;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The None list keeps buildings that are under construction, upgrading, disabled,
            // pending destruction or out of source resource from producing.
            var allProducersQueryDesc = new EntityQueryDesc
            {
                All = new[]
                    {ComponentType.ReadOnly<ProducerBase>(), ComponentType.ReadOnly<SelfProducer>(), ComponentType.ReadOnly<BuildingBase>()},
                None = new[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<UndeadDisabled>(),
                    ComponentType.ReadOnly<SourceResourceEmpty>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<InUpgrade>()
                }
            };
            
            
            // The None list repeats allProducersQueryDesc, so a pause command reaches only
            // producers that the production job would also process.
            var selectedQueryDesc = new EntityQueryDesc
            {
                All = new[]
                    {ComponentType.ReadOnly<Selected>(), ComponentType.ReadOnly<ProducerBase>(), ComponentType.ReadOnly<SelfProducer>(), ComponentType.ReadOnly<BuildingBase>()},
                None = new[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<UndeadDisabled>(),
                    ComponentType.ReadOnly<SourceResourceEmpty>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<InUpgrade>()
                }
            };

            // Matches the command entity whose CommandParameterData carries the pause or resume
            // flag.
            var pauseCommandQueryDesc = new EntityQueryDesc
            {
                All = new[]
                    {ComponentType.ReadOnly<SelfProducerPauseCommand>(), ComponentType.ReadOnly<CommandParameterData>()}
            };
            
            _selfProducersQuery = GetEntityQuery(allProducersQueryDesc);
            _selectedSelfProducersQuery = GetEntityQuery(selectedQueryDesc);
            
            RequireSingletonForUpdate<GameRunningSingleton>();
            // A query built from two descriptions matches entities that fit either one. The system
            // therefore updates when producers exist or a pause command is present, as long as the
            // game is running.
            RequireForUpdate(GetEntityQuery(allProducersQueryDesc, pauseCommandQueryDesc));
            
            // Persistent allocation because the tracker outlives a single frame.
            _resourcesContainer = new NativeReference<ResourcesChangeTracker>(Allocator.Persistent);
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // The guard avoids disposing a reference that was never allocated.
            if (_resourcesContainer.IsCreated)
                _resourcesContainer.Dispose();
        }
        
        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Scheduled before production so the pause flags written by this job are part of the
            // dependency chain the production job waits on.
            ProcessPauseCommand();
            
            // With no producers the tracker begin and end jobs are not scheduled at all.
            if(_selfProducersQuery.IsEmptyIgnoreFilter)
                return;
            
            // Begin, produce and end must stay in this order. Each call takes the previous handle,
            // so the jobs never touch the tracker at the same time.
            Dependency = ResourceUtility.ScheduleBeginUpdateResource(this, _resourcesContainer, Dependency);

            Dependency = SelfResourceProduceJob.Schedule(this, _selfProducersQuery, _resourcesContainer, ChangeCommandBuffer, Dependency);
            
            Dependency = ResourceUtility.ScheduleEndUpdateResource(this, _resourcesContainer, ChangeCommandBuffer, Dependency);
        }

        /// <summary>
        /// A parameter of 1 pauses and any other value resumes. For example, a parameter of 0
        /// unpauses the selected producers that are paused and removes their Paused indicators.
        /// </summary>
        private void ProcessPauseCommand()
        {
            if(!HasSingleton<SelfProducerPauseCommand>() || _selectedSelfProducersQuery.IsEmptyIgnoreFilter)
                return;
            
            // HasSingleton was checked above, so the command entity exists here.
            var commandE = GetSingletonEntity<SelfProducerPauseCommand>();
    
            var toPause = GetComponent<CommandParameterData>(commandE).parameter == 1;
            
            Dependency = SelfProducerPauseJob.ScheduleParallel(this, _selectedSelfProducersQuery, Dependency, toPause);
        }

        [BurstCompile]
        internal struct SelfProducerPauseJob : IJobEntityBatch
        {
            /// <summary>
            /// Used to request a Buildings game state update for any batch that changed.
            /// </summary>
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
            [ReadOnly] private EntityTypeHandle _entityTypeHandleRO;

            /// <summary>
            /// Written back so the production job reads the new paused flag.
            /// </summary>
            private ComponentTypeHandle<SelfProducer> _selfProducerHandleRW;

            /// <summary>
            /// batchIndex serves as the sort key for commands recorded from parallel batches.
            /// </summary>
            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;

            private bool _toPause;

            public static JobHandle ScheduleParallel(SelfResourceProduceSystem system, EntityQuery query, JobHandle dependency, bool toPause)
            {
                var job = new SelfProducerPauseJob
                {
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),

                    _entityTypeHandleRO = system.GetEntityTypeHandle(),
                    _selfProducerHandleRW = system.GetComponentTypeHandle<SelfProducer>(),
                    
                    _changeBufferParallel = system.ChangeCommandBuffer.AsParallelWriter(),

                    _toPause = toPause,
                };

                return job.ScheduleParallel(query, dependency);
            }
            
            /// <summary>
            /// Only producers whose flag differs from the target are touched, so repeating the same
            /// command adds no duplicate indicators. For example, flags [true, false, false] with
            /// _toPause true change two entities, add two pairs of indicators and trigger one game
            /// state update for the batch.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var commands = new CommandBufferParallelCommands( _changeBufferParallel, batchIndex);

                var entities = batchInChunk.GetNativeArray(_entityTypeHandleRO);
                var selfProducers = batchInChunk.GetNativeArray(_selfProducerHandleRW);
                
                bool changed = false;
                
                for (int i = 0; i < selfProducers.Length; i++)
                {
                    var selfProducer = selfProducers[i];

                    if(selfProducer.paused == _toPause)
                        continue;
                    
                    var building = entities[i];
                    
                    if (_toPause)
                    {
                        IndicatorsUtility.AddIndicator(commands, IndicatorType.Paused, building);
                        IndicatorsUtility.AddUiIndicator(commands, UIIndicatorType.Paused, building);
                    }
                    else
                    {
                        IndicatorsUtility.RemoveIndicator(commands, IndicatorType.Paused, building);
                        IndicatorsUtility.RemoveUiIndicator(commands, UIIndicatorType.Paused, building);
                    }

                    changed = true;
                    
                    selfProducer.paused = _toPause;
                    selfProducers[i] = selfProducer;
                }

                // At most one game state update per batch, and none if nothing changed.
                if (changed)
                    _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBufferParallel, GameStateUpdateTaskType.Buildings);
            }
        }

        /// <summary>
        /// Scheduled with Schedule rather than ScheduleParallel. Every batch reads and writes the
        /// single tracker, the statistic value and a non-parallel command buffer, so the batches
        /// run in sequence.
        /// </summary>
        [BurstCompile]
        internal struct SelfResourceProduceJob : IJobEntityBatch
        {
            private ComponentTypeHandle<SelfProducer> _selfProducerHandleRW;
            private NativeReference<ResourcesChangeTracker> _resourcesContainerRW;

            [ReadOnly] private BufferFromEntity<LinkedEntityGroup> _linkedEntityGroupBufferDataRO;
            [ReadOnly] private ComponentDataFromEntity<IndicatorViewType> _indicatorViewTypeDataRO;

            [ReadOnly] private EntityTypeHandle _entityTypeHandleRO;
            
            [ReadOnly] private ComponentTypeHandle<IndicatorReference> _indicatorReferenceHandleRO;
            [ReadOnly] private ComponentTypeHandle<ProducerBase> _producerBaseHandleRO;
            
            /// <summary>
            /// Session time is captured once at scheduling, so every producer in this run compares
            /// against the same moment.
            /// </summary>
            [ReadOnly] private float _elapsedTime;
            
            /// <summary>
            /// Running statistic that only spirit production adds to.
            /// </summary>
            private NativeReference<UndeadResourcesStatisticContainer> _currentResourcesStatisticContainer;

            private CommandBufferCommands _changeCommands;

            public static JobHandle Schedule(SystemBase system, EntityQuery query, NativeReference<ResourcesChangeTracker> resourcesContainer, 
                 EntityCommandBuffer changeCommandBuffer, JobHandle dependency)
            {
                var job = new SelfResourceProduceJob
                {
                    _selfProducerHandleRW = system.GetComponentTypeHandle<SelfProducer>(),
                    _resourcesContainerRW = resourcesContainer,
                    
                    _linkedEntityGroupBufferDataRO = system.GetBufferFromEntity<LinkedEntityGroup>(true),
                    _indicatorViewTypeDataRO = system.GetComponentDataFromEntity<IndicatorViewType>(true),
                    _entityTypeHandleRO = system.GetEntityTypeHandle(),
                    _indicatorReferenceHandleRO = system.GetComponentTypeHandle<IndicatorReference>(true),
                    _producerBaseHandleRO = system.GetComponentTypeHandle<ProducerBase>(true),
                    _elapsedTime =  system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,

                    _currentResourcesStatisticContainer = GameState.CurrentUndeadResourcesStatisticRef,
                    
                    _changeCommands = new CommandBufferCommands(changeCommandBuffer),
                };

                return job.Schedule(query, dependency);
            }
            
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var entities = batchInChunk.GetNativeArray(_entityTypeHandleRO);
                var selfProducers = batchInChunk.GetNativeArray(_selfProducerHandleRW);
                
                var references = batchInChunk.GetNativeArray(_indicatorReferenceHandleRO);
                var producerBases = batchInChunk.GetNativeArray(_producerBaseHandleRO);
                
                for (int i = 0; i < selfProducers.Length; i++)
                {
                    var selfProducer = selfProducers[i];
                    
                    // When the chunk lacks IndicatorReference, the array is empty. In that case
                    // hasReference is false and a default reference is passed instead.
                    ProcessSelfProducer(ref selfProducer, entities[i], producerBases[i], references.Length > 0, references.Length <= 0 ? default : references[i]);
                    
                    selfProducers[i] = selfProducer;
                }
            }
            
            private void ProcessSelfProducer(ref SelfProducer selfProducer, Entity e, ProducerBase producerBase, bool hasReference, IndicatorReference indicatorReference)
            {
                // Pausing takes effect only when the producer data allows it. Otherwise a paused
                // flag set by the pause job is ignored here and production continues.
                if (producerBase.value.Value.allowPause && selfProducer.paused)
                    return;
                
                // A tick of 0 means the producer hasn't been scheduled yet. The first pass only
                // sets the next tick and produces nothing. For example, with produceSpeed 5 at
                // elapsed 12, the next tick becomes 17.
                if (selfProducer.nextProduceTick == 0f)
                {
                    UpdateTick(ref selfProducer, producerBase);
                    
                    return;
                }
                
                if(selfProducer.nextProduceTick > _elapsedTime)
                    return;
                
                // The next tick is counted from the current time, not from the previous tick.
                // Producing at 17.02 sets 22.02, so late frames stretch the interval instead of
                // catching up. It is also set before the consumption check, so a producer that
                // lacks input waits a full interval before trying again.
                UpdateTick(ref selfProducer, producerBase);
                
                var producerData = producerBase.value.Value;

                // Example: a producer needs 2 Spirit. With 1 Spirit in the tracker, nothing is
                // spent, the no-spirit indicator is shown and nothing is produced. With 5 Spirit,
                // 2 are spent, the indicator is cleared and production follows.
                if (producerData.requireAnotherResourceForProduce)
                {
                    bool enough = _resourcesContainerRW.Value.EnoughCurrentByType(producerData.requiredType, producerData.requiredAmount);
                    
                    if (enough)
                    {
                        var resources = _resourcesContainerRW.Value;
                        resources.SpentCurrentByType(producerData.requiredType, producerData.requiredAmount);
                        _resourcesContainerRW.Value = resources;
                    }
                    
                    
                    // Spirit is the only supported required type, and any other type throws. The
                    // indicator is shown when the input is short and cleared when it is enough.
                    if(producerData.requiredType == ResourceType.Spirit)
                        ProcessIndicators(e, !enough, IndicatorType.NoSpiritForConsume, UIIndicatorType.NoSpiritForConsume, hasReference, indicatorReference);
                    else
                        throw new ArgumentOutOfRangeException();

                    if (!enough)
                        return;
                }
                
                var resourcesData = _resourcesContainerRW.Value;
                // Adds the fixed minimumProduceCount on every successful tick.
                resourcesData.AddCurrentByType(producerData.type, producerData.minimumProduceCount);
                _resourcesContainerRW.Value = resourcesData;
                
                
                // Only spirit output is added to the undead statistics, and the same amount goes
                // into the tracker.
                if (producerData.type == ResourceType.Spirit)
                {
                    var resourcesStatistic = _currentResourcesStatisticContainer.Value;
                    resourcesStatistic.spirit += producerData.minimumProduceCount;
                    _currentResourcesStatisticContainer.Value = resourcesStatistic;
                }
            }

            /// <summary>
            /// Checks the building's existing indicators through its linked entity group, so an
            /// indicator is added only when missing and removed only when present. Without a
            /// reference, the add path always records commands and the remove path never does.
            /// </summary>
            private void ProcessIndicators(Entity building, bool addIndicator, IndicatorType indicatorType, UIIndicatorType uiIndicatorType,
                bool hasReference, IndicatorReference indicatorReference)
            {
                if (addIndicator)
                {
                    if(!hasReference || !IndicatorsUtility.HasIndicatorBuilding(indicatorType, indicatorReference, _linkedEntityGroupBufferDataRO,  _indicatorViewTypeDataRO))
                    {
                        IndicatorsUtility.AddIndicator(_changeCommands, indicatorType, building);
                        IndicatorsUtility.AddUiIndicator(_changeCommands, uiIndicatorType, building);
                    }
                }
                else
                {
                    if(hasReference && IndicatorsUtility.HasIndicatorBuilding(indicatorType, indicatorReference, _linkedEntityGroupBufferDataRO,  _indicatorViewTypeDataRO))
                    {
                        IndicatorsUtility.RemoveIndicator(_changeCommands, indicatorType, building);
                        IndicatorsUtility.RemoveUiIndicator(_changeCommands, uiIndicatorType, building);
                    }
                }
            }

            /// <summary>
            /// produceSpeed acts as the interval in session-time units between productions.
            /// </summary>
            private void UpdateTick(ref SelfProducer selfProducer, ProducerBase producerBase)
            {
                selfProducer.nextProduceTick = _elapsedTime + producerBase.value.Value.produceSpeed;
            }
        }
    }
}
