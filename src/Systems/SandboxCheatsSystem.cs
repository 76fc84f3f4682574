/*
 * Consumes add-resource cheat commands: each command with a positive value adds that amount of its
 * resource type to a resource tracker kept in a persistent NativeReference. Each command also
 * queues buildings and UI game-state updates and queues its own entity for destruction. The
 * ForEach job runs between a begin and an end resource-update job, all three chained through
 * Dependency. The system updates only while at least one such command entity exists.
 */
using Components.RawComponents;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Utility;

namespace Systems
{
    public class SandboxCheatsSystem : SystemBaseSimulation
    {
        private EntityQuery _updateQuery;
        /// <summary>
        /// Persistent so it outlives a single frame's jobs; OnDestroy disposes it.
        /// </summary>
        private NativeReference<ResourcesChangeTracker> _resourceContainer;

        protected override void OnCreateSimulation()
        {
            _resourceContainer = new NativeReference<ResourcesChangeTracker>(Allocator.Persistent);
            _updateQuery = GetEntityQuery(new EntityQueryDesc
            {
                Any = new[]
                {
                    ComponentType.ReadOnly<AddResourceCheatCommand>(),
                }
            });

            RequireForUpdate(_updateQuery);
        }

        private void AddResource(GameStateArchetypesStorage gameStateArchetypesStorage)
        {
            // The scheduled lambda cannot capture system fields, so the reference and buffers are
            // copied into locals first.
            var resourceContainer = _resourceContainer;
            var changeBuffer = ChangeCommandBuffer;
            var destroyBuffer = DestroyCommandBuffer;

            // Reassigning Dependency makes the ForEach below wait for this begin job.
            Dependency = ResourceUtility.ScheduleBeginUpdateResource(this, _resourceContainer, Dependency);

            Entities
                .ForEach((Entity e, in AddResourceCheatCommand commandData) =>
                {
                    // Zero or negative values add nothing, but the command is still consumed and
                    // the updates are still requested.
                    if (commandData.Value > 0)
                    {
                        // Value yields a struct copy, so it is modified and written back as a
                        // whole.
                        var currentResource = resourceContainer.Value;
                        currentResource.AddCurrentByType(commandData.Type, commandData.Value);
                        resourceContainer.Value = currentResource;
                    }

                    gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Buildings);
                    gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.UI);
                    // Destroying the command through the buffer means each command is applied only
                    // once.
                    destroyBuffer.DestroyEntity(e);
                }).Schedule();

            // The end job takes the change buffer and is chained after the ForEach.
            Dependency = ResourceUtility.ScheduleEndUpdateResource(this, _resourceContainer, ChangeCommandBuffer, Dependency);
        }

        protected override void OnUpdateSimulation()
        {
            var gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();
            AddResource(gameStateArchetypesStorage);
        }

        protected override void OnDestroy()
        {
            if (_resourceContainer.IsCreated)
                _resourceContainer.Dispose();
        }
    }
}
