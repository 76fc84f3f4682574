// Test support for play in a match started through the program's own path (NewGame.Start): a catalogue asset filled in
// as the game loads it (what the catalogue leaves at its defaults), a match's singletons, and the orders a player
// gives through the HUD, made as the HUD's input handler makes them.
using System;
using System.Collections.Generic;
using Components.Commands;
using Components.Commands.ConstructionCommands;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine.AddressableAssets;

namespace Tests
{
    public abstract class PlayTest : GameTest
    {
        // Fills in the catalogue's asset at address when it loads: called before NewGame.Start, the load runs first in
        // the first frame, so the boot's own loads of it get the object filled in.
        protected static void Fill<T>(string address, Action<T> fill) where T : UnityEngine.Object =>
            Addressables.LoadAssetAsync<T>(address).Completed += handle => fill(handle.Result);

        // A new game from the menu, run until its systems have started, its mission panel (open at the start) closed
        // with the HUD's button.
        protected void StartMatch()
        {
            Xunit.Assert.True(NewGame.Start(World));
            RunFrames(2);
            if (GameState.UIState.missionPanelOpened)
            {
                UIInputHandler.PlayerActionContainer.Add(PlayerActionType.MissionPanel);
                RunFrames(2);
            }
            Xunit.Assert.False(GameState.UIState.missionPanelOpened);
        }

        protected T Singleton<T>() where T : struct, IComponentData =>
            EntityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()).GetSingleton<T>();

        protected Entity SingletonEntity<T>() =>
            EntityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()).GetSingletonEntity();

        protected int Count(params ComponentType[] types) => EntityManager.CreateEntityQuery(types).CalculateEntityCount();

        // A command entity as UIInputHandler makes it in the next frame (CommandDataTag, the command tag, its parameter
        // and target), where it makes it: it lives until UIInputHandler's update a frame later.
        protected void Command<T>(int parameter = -1, Entity target = default) where T : struct, IComponentData
        {
            var input = World.GetExistingSystem<CommandsOfInput>();
            if (input == null)
            {
                input = World.CreateSystem<CommandsOfInput>();
                var group = World.GetExistingSystem<SimulationSystemGroup>();
                group.AddSystemToUpdateList(input);
                group.SortSystems();
            }
            input.Queue.Add(em =>
            {
                var command = em.CreateEntity(typeof(CommandDataTag), typeof(T));
                em.AddComponentData(command, new CommandParameterData { parameter = parameter });
                em.AddComponentData(command, new CommandTargetData { value = target });
            });
        }

        // The construction panel's order of a building (ConstructionSelectCommand with its shop id), moved to a ground
        // point and built there, some frames between the clicks.
        protected void OrderBuilding(int prefabId, float2 position)
        {
            Command<ConstructionSelectCommand>(prefabId);
            RunFrames(5);
            Command<ConstructionMoveCommand>();
            World.GetExistingSystem<CommandsOfInput>().Queue.Add(em =>
                em.AddComponentData(em.CreateEntityQuery(typeof(ConstructionMoveCommand)).GetSingletonEntity(), new CommandGroundPositionData { value = position }));
            RunFrames(5);
            Command<ConstructionBuildCommand>();
            RunFrames(5);
        }
    }

    // Where UIInputHandler's commands appear in a frame: right after its update, before the systems after it that read
    // the commands of these tests (a system with no order of its own is sorted by name, so this one would come last).
    [DisableAutoCreation]
    [UpdateInGroup(typeof(SimulationSystemGroup))]
    [UpdateAfter(typeof(Systems.GameStateSystems.UIInputHandler))]
    [UpdateBefore(typeof(Systems.GameStateSystems.UIBridge))]
    [UpdateBefore(typeof(Systems.SquadsSystem))]
    public class CommandsOfInput : SystemBase
    {
        public readonly List<Action<EntityManager>> Queue = new List<Action<EntityManager>>();

        protected override void OnUpdate()
        {
            foreach (var make in Queue)
                make(EntityManager);
            Queue.Clear();
        }
    }
}
