// Test support for the army jobs (movement, attack, skills, waves): a new game from the menu, the catalogue's units
// placed on the map's open ground beside the town hall, selected and ordered the way the input handler does it.
using Components;
using Components.Commands;
using Components.Commands.SelectionCommands;
using Components.Commands.UnitCommands;
using Components.RawComponents;
using Components.SingletonComponents;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace Tests.Support
{
    public abstract class ArmyTest : GameTest
    {
        // The catalogue's prefab ids.
        public const int Swordsman = 300, Archer = 301, EnemySwordsman = 302, Arrow = 500;

        protected float3 TownHall;

        // A new game from the menu, run until the town hall stands.
        protected void StartGame()
        {
            Assert.True(NewGame.Start(World), Logged);
            RunFrames(10);
            TownHall = EntityManager.CreateEntityQuery(typeof(TownHall), typeof(Translation)).GetSingleton<Translation>().Value;
        }

        protected Entity Prefab(int id) =>
            EntityManager.CreateEntityQuery(typeof(PrefabsMapSingleton)).GetSingleton<PrefabsMapSingleton>().prefabsMap[id];

        // A unit of the catalogue at the given offset from the town hall, spawned as the game spawns its units
        // (UnitSpawnUtility: in defence where it stands).
        protected Entity Place(int id, float2 offset)
        {
            var settings = EntityManager.CreateEntityQuery(typeof(CurrentSettingsSingleton)).GetSingleton<CurrentSettingsSingleton>();
            var prefabs = EntityManager.CreateEntityQuery(typeof(PrefabsMapSingleton)).GetSingleton<PrefabsMapSingleton>().prefabsMap;
            var units = EntityManager.CreateEntityQuery(typeof(ObjectId), typeof(Translation));
            var before = new System.Collections.Generic.HashSet<Entity>(units.ToEntityArray(Unity.Collections.Allocator.Temp));
            var buffer = new EntityCommandBuffer(Unity.Collections.Allocator.Temp);
            Utility.UnitSpawnUtility.MainThread.Init(prefabs, settings).Spawn(prefabs[id],
                TownHall + new float3(offset.x, 0f, offset.y), quaternion.identity, true, false, false, buffer, EntityManager);
            buffer.Playback(EntityManager);
            buffer.Dispose();
            foreach (var unit in units.ToEntityArray(Unity.Collections.Allocator.Temp))
                if (!before.Contains(unit))
                    return unit;
            return Entity.Null;
        }

        // A click on the unit (ObjectSelectionSystem's select request).
        protected void Select(Entity unit)
        {
            EntityManager.SetComponentData(EntityManager.CreateEntity(typeof(SelectFromOtherSystemCommand)), new SelectFromOtherSystemCommand(unit));
            RunFrames(2);
        }

        // A right click on the ground with units selected (SystemCommandType.UnitMove: the action's parameter, 0 to
        // replace the queue, and the ground position), a command entity that lives one frame.
        protected void MoveTo<TCommand>(float2 ground) where TCommand : struct, IComponentData
        {
            var command = EntityManager.CreateEntity(typeof(TCommand), typeof(CommandParameterData), typeof(CommandGroundPositionData));
            EntityManager.SetComponentData(command, new CommandGroundPositionData { value = ground });
            Once(command);
        }

        // Runs the frame a command entity lives, then takes it away.
        protected void Once(Entity command)
        {
            RunFrames(1);
            if (EntityManager.Exists(command))
                EntityManager.DestroyEntity(command);
            RunFrames(1);
        }

        protected float3 Position(Entity entity) => EntityManager.GetComponentData<Translation>(entity).Value;
    }
}
