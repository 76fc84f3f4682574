// Test support for the army jobs (movement, attack, skills, the wave): a new game from the menu, and the mission's
// garrison (the swordsmen west of the town hall) that the player selects and orders with the mouse.
using System.Linq;
using Components;
using Components.RawComponents;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Tests.Support
{
    public abstract class ArmyTest : PlayTest
    {
        // The player's units on the ground (the archers on the mission's tower left out): at the start, the garrison.
        protected Entity[] Garrison() => EntityManager.CreateEntityQuery(ComponentType.ReadOnly<UnitBase>(), ComponentType.Exclude<Enemy>(),
            ComponentType.Exclude<UnitOnTower>()).ToEntityArray(Allocator.Temp).ToArray();

        // A click on a swordsman of the garrison, once the match has run a second: the one that it selects.
        protected Entity SelectASwordsman()
        {
            RunFrames(60);
            Click(Position(Garrison()[0]).xz);
            var selected = Garrison().Where(unit => EntityManager.HasComponent<Selected>(unit)).ToArray();
            Xunit.Assert.True(selected.Length == 1, $"{selected.Length} selected\n{Logged}");
            return selected[0];
        }

        // A right click on the ground with units selected: they move there.
        protected void MoveTo(float2 ground) => Click(ground, 1);

        protected float3 Position(Entity entity) => EntityManager.GetComponentData<Translation>(entity).Value;
    }
}
