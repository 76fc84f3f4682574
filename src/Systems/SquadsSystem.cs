/*
 * Maintains squad membership by adding and removing SquadMarker flags on entities in response to
 * squad command singletons, and keeps the formation map in step. Each update first clears markers
 * from dying or destroyed entities, then handles at most one command. Create runs CreateSquadJob
 * plus UpdateSquadFormationJob, while remove and add run Entities.ForEach jobs over the selection.
 * All marker jobs share the _hasChanges reference and the change command buffer.
 * UpdateGameStateJob runs last in the chain and receives that flag together with the Squads task
 * type.
 */
using Components;
using Components.Commands;
using Components.Commands.SquadCommands;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;
using Utility.Jobs;
using Utility.NativeContainers;

namespace Systems
{
    public partial class SquadsSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Union of the command query and the cleanup query; the system only updates when one of
        /// them matches.
        /// </summary>
        private EntityQuery _updateQuery;
        private EntityQuery _cleanupQuery;
        private EntityQuery _createSquadQuery;

        private NativeReference<bool> _hasChanges;
        private NativeArray<GameStateUpdateTaskType> _updateTaskTypes;
        
        private FlagUtility<SquadMarkerType, SquadMarkerConverter> _squadMarkerUtility;

        protected override void OnCreateSimulation()
        {
            var queryBuilder = new QueryBuilder();

            // Entities eligible for squads: selectable, and either selected now or already marked.
            // Dying or destroyed entities and several non-unit kinds are excluded.
            queryBuilder
                .All<Selectable>()
                .Any<Selected, SquadMarker>();
            queryBuilder
                .None<Dead, DelayedDestroy, BuildingDestroyRequest>()
                .None<Enemy, BerryBush, PickableResource>()
                .None<ResourceSource, FarmField, Decoration>();
            _createSquadQuery = GetEntityQuery(queryBuilder);
            queryBuilder.Clear();
            
            queryBuilder
                .All<SquadMarker>()
                .Any<Dead, DelayedDestroy, BuildingDestroyRequest>();
            
            // Kept as a description so it can serve both as the cleanup query and as the second
            // alternative of _updateQuery.
            var cleanQueryDesc = queryBuilder.GetQueryDesc();
            queryBuilder.Clear();

            queryBuilder
                .Any<SquadAddCommand, SquadRemoveCommand, SquadCreateCommand>();
            // When two descriptions are passed together, the query matches entities that satisfy
            // either one.
            _updateQuery = GetEntityQuery(queryBuilder, cleanQueryDesc);
            _cleanupQuery = GetEntityQuery(cleanQueryDesc);

            // Persistent because it outlives a single update and is handed to jobs every frame; it
            // is disposed in OnDestroy.
            _hasChanges = new NativeReference<bool>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            _updateTaskTypes = new NativeArray<GameStateUpdateTaskType>(1, Allocator.Persistent) { [0] = GameStateUpdateTaskType.Squads };

            RequireSingletonForUpdate<FormationEnvironmentSingleton>();
            RequireSingletonForUpdate<GameRunningSingleton>();
            // Together with the singleton requirements, this skips frames that have no squad
            // command and nothing to clean.
            RequireForUpdate(_updateQuery);

            _squadMarkerUtility = FlagUtility<SquadMarkerType, SquadMarkerConverter>.Create();
        }

        protected override void OnDestroy()
        {
            if (_hasChanges.IsCreated)
            {
                _hasChanges.Dispose();
            }
            if (_updateTaskTypes.IsCreated)
            {
                _updateTaskTypes.Dispose();
            }
        }

        protected override void OnUpdateSimulation()
        {
            var context = new SystemJobContext<SquadsSystem>(this, ChangeCommandBuffer, DestroyCommandBuffer);

            // Scheduled on every update regardless of commands; it returns early when nothing
            // needs cleaning.
            SquadCleanupJob.ScheduleParallel(context);

            // Commands are checked in a fixed priority. If the create and remove singletons both
            // exist, only create is handled this update.
            if (GetSquadMarker<SquadCreateCommand>(out var squadMarkerType))
            {
                CreateSquadJob.ScheduleParallel(context, squadMarkerType);
                UpdateSquadFormationJob.Schedule(context, squadMarkerType);
            }
            else if (GetSquadMarker<SquadRemoveCommand>(out squadMarkerType))
            {
                RemoveSelectedSquad(context, squadMarkerType);
            }
            else if (GetSquadMarker<SquadAddCommand>(out squadMarkerType))
            {
                AddSquad(context, squadMarkerType);
            }

            // Chained after all marker jobs so it reads the final _hasChanges value.
            Dependency = UpdateGameStateJob.Schedule(context.ChangeEcb, _hasChanges, _updateTaskTypes, Dependency);
        }

        private bool GetSquadMarker<T>(out SquadMarkerType marker) where T : struct, IComponentData
        {
            // Defaults to 0 when false is returned; callers use marker only on true.
            marker = 0;

            if (!HasSingleton<T>()) return false;

            var entity = GetSingletonEntity<T>();

            // A command singleton without a parameter is treated as absent, so the next command
            // type is tried.
            if (!HasComponent<CommandParameterData>(entity)) return false;

            // The raw parameter is cast directly to the flag enum with no range check.
            marker = (SquadMarkerType)GetComponent<CommandParameterData>(entity).parameter;

            return true;
        }

        private void AddSquad(SystemJobContext<SquadsSystem> context, SquadMarkerType squadMarkerType)
        {
            // Fields are copied to locals because the ForEach lambda captures locals into the job,
            // not the system instance.
            var ecb = context.ChangeEcbParallel;
            var hasChanges = _hasChanges;
            var squadMarkerUtility = _squadMarkerUtility;

            // Unlike CreateSquadJob, this touches only selected entities and keeps their existing
            // flags. An entity marked A that is added to B ends with both A and B.
            Entities
                .WithName("add_selected_to_squad")
                .WithAll<Selected>()
                .WithNone<UnitOnTower, Dead, BuildingDestroyRequest>()
                .WithNone<DelayedDestroy, Enemy, BerryBush>()
                .WithNone<PickableResource, ResourceSource, Decoration>()
                .WithNativeDisableParallelForRestriction(hasChanges)
                .ForEach((Entity e, int entityInQueryIndex) =>
                {
                    SquadMarkerType squadData = squadMarkerType;

                    if (HasComponent<SquadMarker>(e))
                    {
                        // squadData becomes the union of the new flag and whatever the entity
                        // already had.
                        squadMarkerUtility.Add(ref squadData, GetComponent<SquadMarker>(e).markerType);

                        // Nothing is written when EqualFlag reports that the merged value matches
                        // the new flag alone, such as an entity already marked with only this
                        // type.
                        if (squadMarkerUtility.EqualFlag(squadMarkerType, squadData)) return;

                        ecb.SetComponent(entityInQueryIndex, e, new SquadMarker
                        {
                            markerType = squadData
                        });
                    }
                    else
                    {
                        ecb.AddComponent(entityInQueryIndex, e, new SquadMarker
                        {
                            markerType = squadData
                        });
                    }
                    hasChanges.Value = true;
                }).ScheduleParallel();
        }

        private void RemoveSelectedSquad(SystemJobContext<SquadsSystem> context, SquadMarkerType squadMarkerType)
        {
            var ecb = context.ChangeEcbParallel;
            var hasChanges = _hasChanges;
            var squadMarkerUtility = _squadMarkerUtility;

            // The in parameter requires SquadMarker, so selected entities without any marker are
            // skipped.
            Entities
                .WithName("remove_selected_from_squad")
                .WithAll<Selected>()
                .WithNone<Dead, BuildingDestroyRequest, DelayedDestroy>()
                .WithNativeDisableParallelForRestriction(hasChanges)
                .ForEach((Entity e, int entityInQueryIndex, in SquadMarker squadMarker) =>
                {
                    SquadMarkerType squadData = squadMarker.markerType;
                    // Entities not in this squad are left alone and do not raise _hasChanges.
                    if (!squadMarkerUtility.HasFlag(squadData, squadMarkerType)) return;

                    squadMarkerUtility.Remove(ref squadData, squadMarkerType);
                    // Dropping the component when no flags remain matches CreateSquadJob, so an
                    // empty marker never persists.
                    if (!squadMarkerUtility.Any(squadData))
                    {
                        ecb.RemoveComponent<SquadMarker>(entityInQueryIndex, e);
                    }
                    else
                    {
                        ecb.SetComponent(entityInQueryIndex, e, new SquadMarker
                        {
                            markerType = squadData
                        });
                    }

                    hasChanges.Value = true;
                }).ScheduleParallel();
        }
    }
}
