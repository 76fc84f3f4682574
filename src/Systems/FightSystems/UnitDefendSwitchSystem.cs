/*
 * Reacts to a pending unit state command whose parameter is Defend or DefendPriority. It writes
 * the matching search filter to every selected unit that is not Dead and has a search filter
 * state, and to the units seated in each selected tower place that is not being destroyed or
 * built. Each changed unit is tagged with UpdateUnitTargetTask through a parallel command buffer.
 * OnUpdateSimulation reads the command from the singleton entity, then chains three jobs on
 * Dependency: the selected-unit job, the tower job, and a single-threaded job that asks the game
 * state storage to refresh buildings and units. Queries and the type handle are built once in
 * OnCreateForCompiler and reused on every update.
 */
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Utility;
using Systems.ComponentSystemGroups;
using Components.Commands.UnitCommands;
using Components;
using Components.RawComponents;
using Systems.GameStateSystems;
using TowerPlacesUtility = Utility.TowerPlacesUtility;
using UnitStateCommandType = Utility.EnumsStorage.UnitStateCommandType;
using UnitSearchFilter = Utility.EnumsStorage.UnitSearchFilter;

namespace Systems.FightSystems
{
    /// <summary>
    /// This system switches units search filter to defend or defend priority
    /// </summary>
    [UpdateInGroup(typeof(FightGroup))]
    public class UnitDefendSwitchSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Both singletons are required, so the update does not run without a running game or a
        /// UnitSwitchStateCommand entity; this is what lets OnUpdateSimulation call
        /// GetSingletonEntity without first checking that one exists.
        /// </summary>
        protected override void OnCreateSimulation()
        {
            RequireSingletonForUpdate<Components.SingletonComponents.GameRunningSingleton>();
            RequireSingletonForUpdate<UnitSwitchStateCommand>();
        }

        protected override void OnUpdateSimulation()
        {
            // __query_2 matches only UnitSwitchStateCommand and GetSingletonEntity expects exactly
            // one such entity; the command kind is read from the CommandParameterData on that same
            // entity and cast from its stored parameter to UnitStateCommandType.
            var unitSwitchStateCommandEntity = __query_2.GetSingletonEntity();
            var command = (UnitStateCommandType)GetComponent<Components.Commands.CommandParameterData>(unitSwitchStateCommandEntity).parameter;

            // Any command other than Defend or DefendPriority ends the update here, so no job is
            // scheduled for it.
            if (command == UnitStateCommandType.Stop || command == UnitStateCommandType.Hold) return;
            if (command != UnitStateCommandType.Defend && command != UnitStateCommandType.DefendPriority) return;

            // The mapping is one to one: Defend becomes UnitSearchFilter.Defend and DefendPriority
            // becomes UnitSearchFilter.DefendPriority; the default arm is not reached after the
            // checks above.
            var filterValue = command switch
            {
                UnitStateCommandType.Defend => UnitSearchFilter.Defend,
                UnitStateCommandType.DefendPriority => UnitSearchFilter.DefendPriority,
                _ => default
            };

            // One command buffer feeds all three jobs: the two parallel jobs record through its
            // ParallelWriter and the last job through the buffer itself, which works only because
            // each job is chained on the previous job's handle.
            var buffer = ChangeCommandBuffer;
            var bufferParallel = buffer.AsParallelWriter();
            var gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();

            // Order matters: this job writes UnitSearchFilterState through a chunk type handle and
            // the next one writes the same component by entity lookup, so the second must be
            // scheduled after Dependency holds the first job's handle.
            UnitsWithSelectedSearchDefendTargetJobSchedule(filterValue, bufferParallel);
            // Requested without a read-only flag because ProcessUnit writes the new filter into
            // units reached through tower places rather than through a query.
            var unitSearchFilterStateData = GetComponentDataFromEntity<UnitSearchFilterState>();
            var towerPlacesUtility = Utility.TowerPlacesUtility.PlacesROMetadataRO.Initialize(this);
            SelectedDefenderTowersForUnitSearchTargetJobSchedule(filterValue, bufferParallel, unitSearchFilterStateData, towerPlacesUtility);
            UpdateGameStateJobSchedule(buffer, gameStateArchetypesStorage);
        }

        /// <summary>
        /// Triggered when search priority should be changed for unit or building.
        /// </summary>
        /// <param name="unit">Unit or building entity</param>
        /// <param name="entityInQueryIndex">index of unit/building in int</param>
        /// <param name="filterValue">new search priority value</param>
        /// <param name="bufferParallel">buffer that perform "OnParallelWrite" jobs with data</param>
        /// <param name="unitSearchFilterStateData">unit or building search filter component for update</param>
        private static void ProcessUnit(Entity unit, int entityInQueryIndex, UnitSearchFilter filterValue, ref EntityCommandBuffer.ParallelWriter bufferParallel, ref ComponentDataFromEntity<UnitSearchFilterState> unitSearchFilterStateData)
        {
            // Entities seated in a tower place may lack UnitSearchFilterState; those are skipped
            // and get no UpdateUnitTargetTask.
            if (!unitSearchFilterStateData.HasComponent(unit))
            {
                return;
            }
            // Read, modify and write back, because indexing the lookup returns a copy of the
            // component.
            var state = unitSearchFilterStateData[unit];
            state.currentFilter = filterValue;
            unitSearchFilterStateData[unit] = state;

            // The sort key is the query index of the entity the job is processing; from the tower
            // job that is the tower, so all units of one tower share a key.
            bufferParallel.AddComponent<UpdateUnitTargetTask>(entityInQueryIndex, unit);
        }
        #region Creation of Jobs

        /// <summary>
        /// Changes searchFilterState.currentFilter value to <paramref name="filterValue"/> for user's selected units.
        /// </summary>
        /// <param name="filterValue">New search priority value</param>
        /// <param name="bufferParallel">Buffer that perform "OnParallelWrite" jobs with JobEntityBatchIndex value</param>
        private void UnitsWithSelectedSearchDefendTargetJobSchedule(UnitSearchFilter filterValue, EntityCommandBuffer.ParallelWriter bufferParallel)
        {
            // Updating chunks association before archetype chunks will use
            __Components_UnitSearchFilterState_RW_ComponentTypeHandle.Update(this);

            // The type handle was refreshed just above so it matches the world before chunks are
            // read; ScheduleParallel splits the query's chunks across workers and gives each batch
            // the query index of its first entity.
            JobHandle job = new UnitDefendSwitchSystem_LambdaJob_0_Job
            {
                filterValue = filterValue,
                bufferParallel = bufferParallel,
                __eTypeHandle = GetEntityTypeHandle(),
                __searchFilterStateTypeHandle = __Components_UnitSearchFilterState_RW_ComponentTypeHandle,
            }.ScheduleParallel(UnitDefendSwitchSystem_LambdaJob_0_Query, Dependency);
            // Storing the handle makes the next job, and later users of the system's dependency,
            // wait for this one.
            Dependency = job;
        }

        /// <summary>
        /// Changes searchFilterState.currentFilter value to <paramref name="filterValue"/> for units belongs to user's selected towers.
        /// </summary>
        /// <param name="filterValue">New search priority value</param>
        /// <param name="bufferParallel">Buffer that perform "OnParallelWrite" jobs</param>
        /// <param name="unitSearchFilterStateData">Component data from entity for search filter</param>
        /// <param name="towerPlacesUtility">The places util.</param>
        private void SelectedDefenderTowersForUnitSearchTargetJobSchedule(UnitSearchFilter filterValue, EntityCommandBuffer.ParallelWriter bufferParallel, ComponentDataFromEntity<UnitSearchFilterState> unitSearchFilterStateData, Utility.TowerPlacesUtility.PlacesROMetadataRO towerPlacesUtility)
        {
            // Only the entity handle is read from chunks here; every unit write goes through
            // unitSearchFilterStateData, so no component type handle is passed.
            JobHandle job = new UnitDefendSwitchSystem_LambdaJob_1_Job
            {
                filterValue = filterValue,
                bufferParallel = bufferParallel,
                unitSearchFilterStateData = unitSearchFilterStateData,
                towerPlacesUtility = towerPlacesUtility,
                __eTypeHandle = GetEntityTypeHandle(),
            }.ScheduleParallel(UnitDefendSwitchSystem_LambdaJob_1_Query, Dependency);
            Dependency = job;
        }

        /// <summary>
        /// Calculates game state update job for buildings and units that could be updated with new state.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="gameStateArchetypesStorage">Game states storage with tasks metadata and data.</param>
        private void UpdateGameStateJobSchedule(EntityCommandBuffer buffer, GameStateArchetypesStorage gameStateArchetypesStorage)
        {
            // Schedule instead of ScheduleParallel: this job records into the plain
            // EntityCommandBuffer, which only one thread may write.
            JobHandle job = new UnitDefendSwitchSystem_LambdaJob_2_Job
            {
                buffer = buffer,
                gameStateArchetypesStorage = gameStateArchetypesStorage
            }.Schedule(Dependency);
            Dependency = job;
        }

        #endregion

        #region Types
        /// <summary>
        /// For each selected unit: sets the chosen filter in place in chunk memory and queues
        /// UpdateUnitTargetTask, keyed by the entity's index in the query so playback order follows
        /// query order no matter which worker ran the batch.
        /// </summary>
        [BurstCompile]
        internal struct UnitDefendSwitchSystem_LambdaJob_0_Job : IJobEntityBatchWithIndex
        {
            public UnitSearchFilter filterValue;

            public EntityCommandBuffer.ParallelWriter bufferParallel;

            [ReadOnly]
            public EntityTypeHandle __eTypeHandle;

            public ComponentTypeHandle<UnitSearchFilterState> __searchFilterStateTypeHandle;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias] ref UnitSearchFilterState searchFilterState)
            {
                searchFilterState.currentFilter = filterValue;
                bufferParallel.AddComponent<UpdateUnitTargetTask>(entityInQueryIndex, e);
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                // Pointers to the chunk's entity and UnitSearchFilterState arrays are taken once
                // per batch; elements are then fetched by position i.
                var entitiesPtr = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                var 
                    searchFilterStatePtr = Unity.Entities.InternalCompilerInterface
                    .UnsafeGetChunkNativeArrayIntPtr(chunk, __searchFilterStateTypeHandle);
                int chunkCount = chunk.Count;
                for (int i = 0; i != chunkCount; i++)
                {
                    // Example: in a batch whose first entity has query index 40, the third entity
                    // (i = 2) gets sort key 42.
                    int entityInQueryIndex = indexOfFirstEntityInQuery + i;
                    // The filter state is passed by reference into chunk memory, so the assignment
                    // in the body changes the stored component directly.
                    OriginalLambdaBody(Unity.Entities.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(entitiesPtr, i), entityInQueryIndex, ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<UnitSearchFilterState>(searchFilterStatePtr, i));
                }
            }
        }

        /// <summary>
        /// For each tower place in the query: visits every occupied seat and hands its unit to
        /// ProcessUnit, which sets the filter and queues the target update.
        /// </summary>
        [BurstCompile]
        internal struct UnitDefendSwitchSystem_LambdaJob_1_Job : IJobEntityBatchWithIndex
        {
            public UnitSearchFilter filterValue;

            public EntityCommandBuffer.ParallelWriter bufferParallel;

            /// <summary>
            /// Writes land on unit entities other than the tower being processed, which the
            /// parallel-for restriction would otherwise reject.
            /// </summary>
            [NativeDisableParallelForRestriction]
            public ComponentDataFromEntity<UnitSearchFilterState> unitSearchFilterStateData;
            [ReadOnly] public TowerPlacesUtility.PlacesROMetadataRO towerPlacesUtility;


            [ReadOnly]
            public EntityTypeHandle __eTypeHandle;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex)
            {
                // Towers reported empty are skipped before their places buffer is read.
                if (towerPlacesUtility.IsEmpty(e))
                {
                    return;
                }

                var unitsPlaces = towerPlacesUtility.GetReadablePlacesBuffer(e);

                for (int i = 0; i < unitsPlaces.Length; ++i)
                {
                    // Empty seats hold Entity.Null and are skipped.
                    if (unitsPlaces[i].Unit != Entity.Null)
                    {
                        ProcessUnit(unitsPlaces[i].Unit, entityInQueryIndex, filterValue, ref bufferParallel, ref unitSearchFilterStateData);
                    }
                }
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entitiesPtr = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);

                int chunkCount = chunk.Count;
                for (int i = 0; i != chunkCount; i++)
                {
                    int entityInQueryIndex = indexOfFirstEntityInQuery + i;
                    OriginalLambdaBody(Unity.Entities.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(entitiesPtr, i), entityInQueryIndex);
                }
            }
        }

        /// <summary>
        /// Runs once per update after both parallel jobs, recording game state refreshes for
        /// buildings first and then units.
        /// </summary>
        [BurstCompile]
        private struct UnitDefendSwitchSystem_LambdaJob_2_Job : IJob
        {
            public EntityCommandBuffer buffer;

            public GameStateArchetypesStorage gameStateArchetypesStorage;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody()
            {
                gameStateArchetypesStorage.UpdateGameState(buffer, GameStateUpdateTaskType.Buildings);
                gameStateArchetypesStorage.UpdateGameState(buffer, GameStateUpdateTaskType.Units);
            }

            public void Execute()
            {
                OriginalLambdaBody();
            }
        }
        #endregion

        #region Fields
        private EntityQuery UnitDefendSwitchSystem_LambdaJob_0_Query;
        private EntityQuery UnitDefendSwitchSystem_LambdaJob_1_Query;
        private EntityQuery __query_2;
        private ComponentTypeHandle<UnitSearchFilterState> __Components_UnitSearchFilterState_RW_ComponentTypeHandle;
        #endregion
        /// <summary>
        /// Builds the three queries and the read-write type handle once; OnUpdateSimulation relies
        /// on these fields being set before it first runs.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            UnitDefendSwitchSystem_LambdaJob_0_Query = GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc
                {
                    // Units that are selected and carry a search filter state, leaving out any
                    // marked Dead.
                    All = new ComponentType[]
                    {
                        typeof(Selected),
                        typeof(UnitSearchFilterState),
                    },
                    None = new ComponentType[]
                    {
                        typeof(Dead),
                    },
                }
            });
            UnitDefendSwitchSystem_LambdaJob_1_Query = GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc
                {
                    // Selected tower places, leaving out any marked for delayed destruction, with
                    // a pending destroy request, or still under construction.
                    All = new ComponentType[]
                    {
                        typeof(Selected),
                        typeof(TowerPlace),
                    },
                    None = new ComponentType[]
                    {
                        typeof(DelayedDestroy),
                        typeof(BuildingDestroyRequest),
                        typeof(InConstruction),
                    },
                }
            });
            __query_2 = GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[]
                    {
                        typeof(UnitSwitchStateCommand),
                    },
                }
            });
            // false requests write access, matching the job that assigns currentFilter through
            // this handle.
            __Components_UnitSearchFilterState_RW_ComponentTypeHandle = GetComponentTypeHandle<UnitSearchFilterState>(false);
        }
    }
}
