using System.Linq;
using Components;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Entities;
using Utility.EnumsStorage;
using Tests.Support;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using UnityStubs;
using Xunit;

namespace Tests
{
    // The player's orders given with the mouse's drags and clicks to the mission's garrison and the
    // archers of its tower.
    public class OrderTests : WaveAtTheTownTest
    {
        // A drag of a mouse button (0 left, 1 right) over the ground, from one point to another in steps, held a moment
        // at the end before it is let go.
        private void Drag(float2 from, float2 to, int button)
        {
            var camera = EntityManager.GetComponentObject<Camera>(Singleton<MainCameraRoot>().camera);
            Vector2 Screen(float2 ground) => (Vector2)new float3(ground.x, 0f, ground.y).ConvertWorldToScreenCoordinates(WorldToScreen.Create(camera));
            PlayerHost.SetMousePosition(Screen(from));
            RunFrames(2);
            PlayerHost.SetMouseButton(button, true);
            for (int i = 1; i <= 10; i++)
            {
                RunFrames(2);
                PlayerHost.SetMousePosition(Screen(from + (to - from) * (i / 10f)));
            }
            RunFrames(20);
            PlayerHost.SetMouseButton(button, false);
            RunFrames(5);
        }

        // A left drag over the units, a frame round them with 3 m (or the given metres) to spare, drawn from its lower-left
        // corner on the screen or, backwards, from its upper-right one.
        private void Frame(Entity[] units, float spare = 3f, bool backwards = false)
        {
            var where = units.Select(unit => Position(unit).xz).ToArray();
            var (min, max) = (where.Aggregate((a, b) => math.min(a, b)) - spare, where.Aggregate((a, b) => math.max(a, b)) + spare);
            Drag(backwards ? max : min, backwards ? min : max, 0);
            Assert.True(units.All(unit => EntityManager.HasComponent<Selected>(unit)), Logged);
        }

        // The garrison selected with a frame.
        private Entity[] SelectTheGarrison()
        {
            StartMatch();
            RunFrames(60);
            var garrison = Garrison();
            Frame(garrison);
            return garrison;
        }

        // A left drag over the garrison selects its three swordsmen; a drag over empty ground clears the selection; a
        // small frame drawn backwards selects them again.
        [Fact]
        public void AFrameSelectsWhatItHolds()
        {
            var garrison = SelectTheGarrison();
            var corner = Position(garrison[0]).xz + new float2(10f, 10f);
            Drag(corner, corner + 6f, 0);
            Assert.Equal(0, Count(typeof(Selected)));
            Frame(garrison, 1f, true);
        }

        // A right drag on the ground lines the selected swordsmen up along it.
        [Fact]
        public void AFormationDragMovesTheSelectedUnits()
        {
            var garrison = SelectTheGarrison();
            var from = new float2(-14f, -6f);
            var to = new float2(-4f, -6f);
            Drag(from, to, 1);
            RunFrames(600);
            foreach (var unit in garrison)
                Assert.True(math.abs(Position(unit).z - from.y) < 2f && Position(unit).x > from.x - 2f && Position(unit).x < to.x + 2f,
                    $"{Position(unit)}\n{Logged}");
        }

        // The patrol key and a click on the ground: the selected swordsmen walk there, and back; the stop key: they stand.
        [Fact]
        public void APatrolOrderMovesTheSelectedUnits()
        {
            var garrison = SelectTheGarrison();
            var start = garrison.Select(unit => Position(unit).xz).ToArray();
            var point = new float2(-4f, -6f);
            PressGridKey(PlayerActionType.UnitSwitchAction, (int)UnitActionType.Patrol);
            Click(point);
            RunFrames(300);
            Assert.True(garrison.All(unit => EntityManager.HasComponent<InPatrol>(unit)), Logged);
            Assert.True(garrison.Select((unit, i) => math.distance(Position(unit).xz, start[i])).Max() > 6f, Logged);
            PressGridKey(PlayerActionType.UnitStateAction, (int)UnitStateCommandType.Stop);
            var stopped = garrison.Select(unit => Position(unit).xz).ToArray();
            RunFrames(120);
            Assert.True(garrison.Select((unit, i) => math.distance(Position(unit).xz, stopped[i])).Max() < 1f, Logged);
        }

        // The mission's two archers brought down from their tower, framed, ordered with the attack key and a left click on a
        // wave's enemy at rest: their arrows fly and hurt it.
        [Fact]
        public void ArchersOrderedToAttackAnEnemyShootIt()
        {
            StartFast();
            var tower = Position(EntityManager.CreateEntityQuery(typeof(TowerData)).GetSingletonEntity()).xz;
            var archers = EntityManager.CreateEntityQuery(typeof(UnitOnTower)).ToEntityArray(Unity.Collections.Allocator.Temp).ToArray();
            Click(tower);
            PressGridKey(PlayerActionType.TowerOutSwitchState, 50);
            Click(tower + new float2(8f, -8f));
            RunFrames(120);
            Frame(archers);

            var enemy = EnemyAtRest();
            var health = EntityManager.GetComponentData<Health>(enemy).currentHealth;
            PressGridKey(PlayerActionType.UnitSwitchAction, (int)UnitActionType.Attack);
            Click(Position(enemy).xz);
            RunUntil(() => !EntityManager.Exists(enemy) || EntityManager.GetComponentData<Health>(enemy).currentHealth < health, 2400, "an arrow's hit");
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
