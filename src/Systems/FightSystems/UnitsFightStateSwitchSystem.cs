/*
 * Finishes fight state switches for units that are not Dead or awaiting delayed destruction and
 * whose UnitFightState changed. For every state flag marked as removed, the matching component is
 * removed through a parallel command buffer and a units game state refresh is recorded. The
 * resolver then finalises the state, which is written back to the chunk. The query's change filter
 * skips chunks where UnitFightState was not written since the last run, and within a chunk
 * CurrentInfo skips units the resolver reports as not mid-switch. CurrentInfo caches the chunk
 * arrays once per batch and loads one entity at a time.
 */
using System;
using Components;
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.RawComponents.FightComponents;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Transforms;
using Utility;
using EnumsStorage = Utility.EnumsStorage;
using Navigation = Components.Navigation;

namespace Systems.FightSystems
{
    /// <summary>
    /// Removes the fight state components of units whose fight states were removed
    /// </summary>
    [UpdateInGroup(typeof(SimulationSystemGroup), OrderLast = true)]
    public class UnitsFightStateSwitchSystem : SystemBaseSimulation
    {
        private EntityQuery _changeFightStateQuery;

        protected override void OnCreateSimulation()
        {
            // Matched units must also carry Translation, AgentStatus and AgentTarget; units marked
            // Dead or DelayedDestroy are left out.
            _changeFightStateQuery = GetEntityQuery(
                ComponentType.ReadWrite<Components.Unit>(),
                ComponentType.ReadWrite<Translation>(), 
                ComponentType.ReadWrite<UnitFightState>(),
                ComponentType.ReadWrite<Navigation.AgentStatus>(),
                ComponentType.ReadWrite<Navigation.AgentTarget>(),
                ComponentType.Exclude<Dead>(),
                ComponentType.Exclude<DelayedDestroy>());
            // With this filter a chunk is processed only if UnitFightState was written in it since
            // this system last ran.
            _changeFightStateQuery.SetChangedVersionFilter(typeof(UnitFightState));
        }

        protected override void OnDestroy()
        {
        }

        protected override void OnUpdateSimulation()
        {
            // Chained on Dependency; component removals and game state updates are recorded into
            // the change command buffer, not applied here.
            Dependency =
                ProcessFightStateChangeJob.ScheduleParallel(this,
                    _changeFightStateQuery, Dependency,
                    ChangeCommandBuffer.AsParallelWriter());
        }
        #region Job

        /// <summary>
        /// Number of fight state bits tested per unit, from bit 1 through bit 13.
        /// </summary>
        private const int UNIT_FIGHT_STATES_COUNT = 13;

        [BurstCompile]
        internal struct ProcessFightStateChangeJob : IJobEntityBatch
        {
            private ComponentTypeHandle<UnitFightState> _unitFightStateHandleRW;
            [ReadOnly]
            private EntityTypeHandle _entityHandleRO;
            [ReadOnly]
            private UnitFightState.Resolver _fightStateResolver;

            [ReadOnly]
            private Systems.GameStateSystems.GameStateArchetypesStorage _gameStateArchetypesStorage;

            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;

            /// <summary>
            /// Gathers the handles, resolver and game state storage from the system on the main
            /// thread, then schedules batches of the query across workers.
            /// </summary>
            public static JobHandle ScheduleParallel(UnitsFightStateSwitchSystem system, EntityQuery query, JobHandle dependency, EntityCommandBuffer.ParallelWriter changeBufferParallel)
            {
                var job = new ProcessFightStateChangeJob
                {
                    _unitFightStateHandleRW = system.GetComponentTypeHandle<UnitFightState>(),
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _fightStateResolver = UnitFightState.Resolver.InitializeResolver(system),
                    _gameStateArchetypesStorage = GameStateSystems.GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _changeBufferParallel = changeBufferParallel
                };
                return job.ScheduleParallel(query, dependency);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // CurrentInfo fetches the chunk's entity and fight state arrays once for the whole
                // batch.
                CurrentInfo state = new CurrentInfo(ref batchInChunk, ref this, batchIndex);
                for (int i = 0; i < batchInChunk.Count; i++)
                {
                    // Units with no switch in progress are neither processed nor written back.
                    if (state.SkipEntity(i, ref _fightStateResolver))
                    {
                        continue;
                    }
                    state.InitPerEntityData(i);
                    ProcessChanges(ref state, batchIndex);
                    // CurrentInfo holds a copy of the component, so without this write the
                    // finalised state would be lost.
                    state.WriteEntityDataBack();
                }
            }

            private void ProcessChanges(ref CurrentInfo state, int batchIndex)
            {

                // Tests the single-bit values 1 << i for i from 1 to 13, that is 2 up to 8192; bit
                // 0 is not tested. Example: i = 3 tests the value 8.
                for (int i = 1; i <= UNIT_FIGHT_STATES_COUNT; i++)
                {
                    EnumsStorage.UnitFightStates fightState = (EnumsStorage.UnitFightStates) (1 << i);

                    if (!state.UnitFightState.RemovedStates.Has(fightState))
                    {
                        continue;
                    }
                    ProcessRemoved(ref state, fightState);
                    // One refresh is recorded per removed flag, so a unit losing three states
                    // records three unit refreshes.
                    _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBufferParallel, GameStateSystems.GameStateUpdateTaskType.Units);
                }
                // Finalisation runs for every unit reaching this point, even when no removed flag
                // was set, and its result replaces the cached copy that the caller writes back.
                state.UnitFightState = _fightStateResolver.FinalizeStateSwitch(state.UnitFightState);
            }

            /// <summary>
            /// Each removed flag maps to one component removal, keyed by the batch index; a value
            /// with no case throws.
            /// </summary>
            private void ProcessRemoved(ref CurrentInfo state, EnumsStorage.UnitFightStates fightState)
            {
                switch (fightState)
                {
                    case EnumsStorage.UnitFightStates.InCast:
                        _changeBufferParallel.RemoveComponent<InCast>(state.BatchIndex, state.UnitEntity);
                        break;
                    case EnumsStorage.UnitFightStates.InHold:
                        _changeBufferParallel.RemoveComponent<InHold>(state.BatchIndex, state.UnitEntity);
                        break;
                    case EnumsStorage.UnitFightStates.InFight:
                        _changeBufferParallel.RemoveComponent<InFight>(state.BatchIndex, state.UnitEntity);
                        break;
                    case EnumsStorage.UnitFightStates.InPatrol:
                        _changeBufferParallel.RemoveComponent<InPatrol>(state.BatchIndex, state.UnitEntity);
                        break;
                    case EnumsStorage.UnitFightStates.InDefend:
                        _changeBufferParallel.RemoveComponent<InDefend>(state.BatchIndex, state.UnitEntity);
                        break;
                    case EnumsStorage.UnitFightStates.InForceMove:
                        _changeBufferParallel.RemoveComponent<InForceMove>(state.BatchIndex, state.UnitEntity);
                        break;
                    case EnumsStorage.UnitFightStates.InForceCast:
                        _changeBufferParallel.RemoveComponent<InForceCast>(state.BatchIndex, state.UnitEntity);
                        break;
                    case EnumsStorage.UnitFightStates.InForceAttack:
                        _changeBufferParallel.RemoveComponent<InForceAttack>(state.BatchIndex, state.UnitEntity);
                        break;
                    case EnumsStorage.UnitFightStates.InAttackPoint:
                        _changeBufferParallel.RemoveComponent<InAttackPoint>(state.BatchIndex, state.UnitEntity);
                        break;
                    case EnumsStorage.UnitFightStates.InAttackInMove:
                        _changeBufferParallel.RemoveComponent<InAttackInMove>(state.BatchIndex, state.UnitEntity);
                        break;
                    // The three With flags remove data components (cast target, fight target,
                    // command queue) rather than state tags.
                    case EnumsStorage.UnitFightStates.WithCastTarget:
                        _changeBufferParallel.RemoveComponent<CastTarget>(state.BatchIndex, state.UnitEntity);
                        break;
                    case EnumsStorage.UnitFightStates.WithFightTarget:
                        _changeBufferParallel.RemoveComponent<FightTarget>(state.BatchIndex, state.UnitEntity);
                        break;
                    case EnumsStorage.UnitFightStates.WithCommandQueue:
                        _changeBufferParallel.RemoveComponent<UnitQueueCommand>(state.BatchIndex, state.UnitEntity);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(fightState), fightState, null);
                }
            }

            /// <summary>
            /// Per-batch cursor: the arrays are set in the constructor, while the per-entity fields
            /// stay at Entity.Null and index -1 until InitPerEntityData is called.
            /// </summary>
            private struct CurrentInfo
            {
                private UnitFightState _unitFightState;

                public UnitFightState UnitFightState
                {
                    get => _unitFightState;
                    set => _unitFightState = value;
                }

                private Entity _unitEntity;

                public Entity UnitEntity => _unitEntity;

                private int _entityIndex;
                private int _batchIndex;

                public int BatchIndex => _batchIndex;

                private NativeArray<UnitFightState> _unitFightStates;
                private NativeArray<Entity> _entities;


                public CurrentInfo(ref ArchetypeChunk chunk, ref ProcessFightStateChangeJob job, int batchIndex)
                {
                    _batchIndex = batchIndex;

                    _entities = chunk.GetNativeArray(job._entityHandleRO);

                    // Taken through the read-write handle so that WriteEntityDataBack can store
                    // into the chunk.
                    _unitFightStates = chunk.GetNativeArray(job._unitFightStateHandleRW);

                    // default initialization
                    _unitFightState = default;
                    _unitEntity = Entity.Null;
                    _entityIndex = -1;
                }

                public bool SkipEntity(int index, ref UnitFightState.Resolver resolver)
                {
                    // Returns true, meaning skip, when the resolver reports no switch in progress
                    // for the state at this index.
                    return !resolver.StateSwitchInProgress(_unitFightStates[index]);
                }

                public void InitPerEntityData(int index)
                {
                    _entityIndex = index;
                    _unitFightState = _unitFightStates[index];
                    _unitEntity = _entities[index];
                }

                public void WriteEntityDataBack()
                {
                    // Uses the index saved by InitPerEntityData; calling this before that call
                    // would index -1.
                    _unitFightStates[_entityIndex] = _unitFightState;
                }
            }
        }
        #endregion
    }
}
