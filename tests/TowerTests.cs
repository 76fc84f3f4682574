using System.Linq;
using Components;
using Components.RawComponents;
using Systems.InputSystems.PlayerActionGroups;
using UI.New;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityStubs;
using Xunit;

namespace Tests
{
    // Towers and gates: the mission's tower stands garrisoned at a new game, its archers come down and go up at the
    // player's orders and move between its places from the HUD's tower panel; the mission's gate closes and opens.
    public class TowerTests : PlayTest
    {
        private float2 Where(Entity entity) => EntityManager.GetComponentData<Translation>(entity).Value.xz;

        private int[] Places() => EntityManager.CreateEntityQuery(typeof(UnitOnTower)).ToComponentDataArray<UnitOnTower>(Allocator.Temp)
            .ToArray().Select(unit => unit.PositionIndex).OrderBy(index => index).ToArray();

        // The tower-out button and a click on the ground bring every archer down; a click on an archer and a right click
        // on the tower send it up; a drag of its icon on the tower panel moves it from the first place to the fourth.
        [Fact]
        public void AnArcherOrderedToTheTowerGoesUpSwitchesPlaceAndComesDown()
        {
            StartMatch();
            var tower = EntityManager.CreateEntityQuery(typeof(TowerData)).GetSingletonEntity();
            var archers = EntityManager.CreateEntityQuery(typeof(UnitOnTower)).ToEntityArray(Allocator.Temp).ToArray();
            Assert.Equal(new[] { 0, 1 }, Places());

            Click(Where(tower));
            PressGridKey(PlayerActionType.TowerOutSwitchState, 50);
            Click(Where(tower) + new float2(8f, -8f));
            RunFrames(240);
            Assert.Empty(Places());

            Click(Where(tower) + new float2(20f, -20f));
            Click(Where(archers[1]));
            var archer = archers.Single(unit => EntityManager.HasComponent<Selected>(unit));
            Click(Where(tower), 1);
            RunFrames(300);
            Assert.True(EntityManager.HasComponent<UnitOnTower>(archer), Logged);
            Assert.Equal(new[] { 0 }, Places());

            Click(Where(tower));
            var places = Field<TowerPlaceElement[]>(Field<TowerPlacesPanel>(Object.FindObjectOfType<InfoPanel>(), "_towerPlacePanel"), "_placeElements");
            DragIcon(places[0], places[3]);
            RunFrames(10);
            Assert.Equal(new[] { 3 }, Places());

            PressGridKey(PlayerActionType.TowerOutSwitchState, 50);
            Click(Where(tower) + new float2(8f, -8f));
            RunFrames(60);
            Assert.Empty(Places());
            Assert.DoesNotContain("Exception", Logged);
        }

        // The gate button of the selected gate closes the open gate, and opens it again after its second of motion.
        [Fact]
        public void TheGateButtonClosesAndOpensTheGate()
        {
            StartMatch();
            var gate = EntityManager.CreateEntityQuery(typeof(GateState)).GetSingletonEntity();
            Assert.True(EntityManager.GetComponentData<GateState>(gate).opened);

            Click(Where(gate));
            PressGridKey(PlayerActionType.GateToggleBuilding, -1);
            RunFrames(90);
            Assert.True(EntityManager.Exists(gate), Logged);
            Assert.False(EntityManager.GetComponentData<GateState>(gate).opened);

            PressGridKey(PlayerActionType.GateToggleBuilding, -1);
            RunFrames(90);
            Assert.True(EntityManager.GetComponentData<GateState>(gate).opened);
            Assert.DoesNotContain("Exception", Logged);
        }

        // A place's icon pressed, dragged over the panel with the mouse onto another place and let go there.
        private void DragIcon(TowerPlaceElement from, TowerPlaceElement to)
        {
            var press = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            PlayerHost.SetMousePosition(from.transform.position);
            RunFrames(2);
            from.OnPointerDown(press);
            for (int i = 1; i <= 10; i++)
            {
                PlayerHost.SetMousePosition(Vector3.Lerp(from.transform.position, to.transform.position, i / 10f));
                RunFrames(2);
            }
            from.OnPointerUp(press);
        }
    }
}
