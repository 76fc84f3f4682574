// Test support for the army jobs (movement, attack, skills, waves): a new game from the menu, the catalogue's units
// placed on the map's open ground beside the town hall, selected and ordered with the mouse as a player does.
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace Tests.Support
{
    public abstract class ArmyTest : PlayTest
    {
        // The catalogue's prefab ids.
        public const int Swordsman = 300, Archer = 301, EnemySwordsman = 302, Arrow = 500;

        protected float3 TownHall;

        // A new game from the menu, its mission panel closed, run until the town hall stands.
        protected void StartGame()
        {
            StartMatch();
            RunFrames(10);
            TownHall = EntityManager.CreateEntityQuery(typeof(TownHall), typeof(Translation)).GetSingleton<Translation>().Value;
        }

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

        // A click on the unit.
        protected void Select(Entity unit)
        {
            Click(Position(unit).xz);
            Assert.True(EntityManager.HasComponent<Selected>(unit), "not selected\n" + Logged);
        }

        // A right click on the ground with units selected: they move there.
        protected void MoveTo(float2 ground) => Click(ground, 1);

        protected float3 Position(Entity entity) => EntityManager.GetComponentData<Translation>(entity).Value;
    }
}
