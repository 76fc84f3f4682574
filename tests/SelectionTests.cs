using Components;
using Utility;
using Utility.EnumsStorage;
using Components.RawComponents;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SelectionTests : PlayTest
    {
        private bool IsSelected(Entity entity) => EntityManager.HasComponent<Selected>(entity);

        private float2 Where(Entity entity) => EntityManager.GetComponentData<Translation>(entity).Value.xz;

        // A match with a house ordered beside the town hall (the next one taken up dropped with a right click); the
        // town hall and the house.
        private (Entity townHall, Entity house) StartWithAHouse()
        {
            StartMatch();
            OrderBuilding(101, new float2(14f, 14f));
            Click(new float2(14f, 14f), 1);
            Assert.Equal(0, Count(typeof(CurrentBuildingForConstruction)));
            var house = EntityManager.CreateEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { typeof(HouseBase), typeof(InConstruction) },
                None = new ComponentType[] { typeof(TownHall), typeof(CurrentBuildingForConstruction) }
            }).GetSingletonEntity();
            return (SingletonEntity<TownHall>(), house);
        }

        // A click on the town hall selects it; a shift-click on another building adds it and on a selected one
        // drops it; a shift-click on the ground keeps the selection, a plain click there clears it.
        [Fact]
        public void ClicksSelectAndDropBuildings()
        {
            var (townHall, house) = StartWithAHouse();

            Click(Where(townHall));
            Assert.True(IsSelected(townHall), Logged);
            Assert.False(IsSelected(house));

            Click(Where(house), 0, KeyCode.LeftShift);
            Assert.True(IsSelected(townHall));
            Assert.True(IsSelected(house));

            Click(Where(townHall), 0, KeyCode.LeftShift);
            Assert.False(IsSelected(townHall));
            Assert.True(IsSelected(house));

            Click(new float2(26f, 2f), 0, KeyCode.LeftShift);
            Assert.True(IsSelected(house));

            Click(new float2(26f, 2f));
            Assert.Equal(0, Count(typeof(Selected)));
        }

        // Ctrl+1 makes a squad of the selection, and 1 selects it again after another selection, without what
        // was selected since.
        [Fact]
        public void ASquadComesBackWithItsKey()
        {
            var (townHall, house) = StartWithAHouse();
            Click(Where(townHall));
            Press(KeyCode.Alpha1, KeyCode.LeftControl);
            Assert.Equal(SquadMarkerType.Squad0, EntityManager.GetComponentData<SquadMarker>(townHall).markerType);

            Click(Where(house));
            Assert.False(IsSelected(townHall));

            Press(KeyCode.Alpha1);
            Assert.True(IsSelected(townHall));
            Assert.False(IsSelected(house));
        }

        // The building keys of both presets, keypad 1 for the guardians (towers and gates): with two towers ordered
        // (selectable from the order on, built or not), keypad 1 selects the one ordered first, then the other (the
        // mission's tower and gate, set before the match's clock, come after them), and Ctrl+keypad 1 every tower and gate.
        [Fact]
        public void TheNextBuildingKeyGoesFromTowerToTowerAndCtrlSelectsThemAll()
        {
            StartMatch();
            OrderBuilding(105, new float2(14f, 14f));
            Click(new float2(24f, 24f));
            Click(new float2(24f, 24f), 1);
            var towers = EntityManager.CreateEntityQuery(typeof(TowerData), typeof(InConstruction)).ToEntityArray(Allocator.Temp).ToArray()
                .OrderBy(tower => Where(tower).x).ToArray();
            Assert.Equal(2, towers.Length);

            Press(KeyCode.Keypad1);
            Assert.True(IsSelected(towers[0]), Logged);
            Assert.Equal(1, Count(typeof(Selected)));

            Press(KeyCode.Keypad1);
            Assert.True(IsSelected(towers[1]));
            Assert.Equal(1, Count(typeof(Selected)));

            Press(KeyCode.Keypad1, KeyCode.LeftControl);
            Assert.All(towers, tower => Assert.True(IsSelected(tower)));
            Assert.Equal(Count(typeof(TowerData)) + Count(typeof(GateBase)), Count(typeof(Selected)));
        }

        // The selection keys of both presets: Ctrl+U selects all the player's units (the mission's garrison), N
        // drops the selection, U selects the units on the screen; a Ctrl+click on a swordsman selects its type on the
        // screen at once, a Ctrl+Shift+click on a selected one drops its type, a Shift+double click adds it.
        [Fact]
        public void KeysSelectAllUnitsAndNone()
        {
            StartMatch();
            RunFrames(60);
            var garrison = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<UnitBase>(), ComponentType.Exclude<Enemy>(),
                ComponentType.Exclude<UnitOnTower>()).ToEntityArray(Allocator.Temp).ToArray();
            Assert.NotEmpty(garrison);

            Press(KeyCode.U, KeyCode.LeftControl);
            Assert.All(garrison, unit => Assert.True(IsSelected(unit), Logged));

            Press(KeyCode.N);
            Assert.Equal(0, Count(typeof(Selected)));

            Press(KeyCode.U);
            Assert.All(garrison, unit => Assert.True(IsSelected(unit), Logged));

            Press(KeyCode.N);
            Click(Where(garrison[0]), 0, KeyCode.LeftControl);
            Assert.All(garrison, unit => Assert.True(IsSelected(unit), Logged));

            Click(Where(garrison[0]), 0, KeyCode.LeftControl, KeyCode.LeftShift);
            Assert.Equal(0, Count(typeof(Selected)));

            // The town hall clicked, then a Shift+double click on a swordsman adds its type on the screen.
            Click(Where(SingletonEntity<TownHall>()));
            var camera = EntityManager.GetComponentObject<Camera>(Singleton<MainCameraRoot>().camera);
            var swordsman = new float3(Where(garrison[0]).x, 0f, Where(garrison[0]).y);
            UnityStubs.PlayerHost.SetMousePosition(swordsman.ConvertWorldToScreenCoordinates(WorldToScreen.Create(camera)));
            UnityStubs.PlayerHost.SetKey(KeyCode.LeftShift, true);
            for (int i = 0; i < 2; i++)
            {
                RunFrames(2);
                UnityStubs.PlayerHost.SetMouseButton(0, true);
                RunFrames(2);
                UnityStubs.PlayerHost.SetMouseButton(0, false);
            }
            RunFrames(3);
            UnityStubs.PlayerHost.SetKey(KeyCode.LeftShift, false);
            RunFrames(3);
            Assert.True(IsSelected(SingletonEntity<TownHall>()), Logged);
            Assert.All(garrison, unit => Assert.True(IsSelected(unit), Logged));
        }

        // Ctrl+U with the town hall selected selects all the player's units and drops the town hall, so that only
        // units stay selected.
        [Fact]
        public void CtrlUDropsTheSelectedBuildings()
        {
            StartMatch();
            RunFrames(60);
            var garrison = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<UnitBase>(), ComponentType.Exclude<Enemy>(),
                ComponentType.Exclude<UnitOnTower>()).ToEntityArray(Allocator.Temp).ToArray();
            var townHall = SingletonEntity<TownHall>();
            Click(Where(townHall));
            Assert.True(IsSelected(townHall), Logged);

            Press(KeyCode.U, KeyCode.LeftControl);
            Assert.All(garrison, unit => Assert.True(IsSelected(unit), Logged));
            Assert.False(IsSelected(townHall));
            Assert.Equal(garrison.Length, Count(typeof(Selected)));
        }
    }
}
