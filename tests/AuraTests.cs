using System;
using System.Linq;
using System.Reflection;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using UI.New;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility.EnumsStorage;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Buildings' auras: the tavern, the workshop and the fountain of mission 0's shop, each put beside the
    // buildings it works on, and then destroyed, at the HUD's third speed.
    public class AuraTests : PlayTest
    {
        private const int House = 101, Sawmill = 102, Tavern = 2901, Workshop = 2902, Fountain = 2903;

        private int Food => Singleton<CurrentFood>().CurrentAmount();

        // A building ordered at a point (the selection dropped first, the one taken up dropped with a right click), run
        // until it is built with its workers.
        private Entity Build(int prefabId, float2 place, int workers)
        {
            Press(KeyCode.N);
            OrderBuilding(prefabId, place);
            Click(place, 1);
            var building = Entity.Null;
            for (int i = 0; i < 200 && (building == Entity.Null || EntityManager.HasComponent<InConstruction>(building) ||
                     workers > 0 && EntityManager.GetBuffer<WorkerPlace>(building).Length < workers); i++)
            {
                RunFrames(10);
                var query = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<ObjectId>(), ComponentType.ReadOnly<BuildingBase>(),
                    ComponentType.Exclude<CurrentBuildingForConstruction>());
                building = query.ToEntityArray(Allocator.Temp).ToArray()
                    .FirstOrDefault(e => EntityManager.GetComponentData<ObjectId>(e).value == prefabId);
            }
            Assert.True(building != Entity.Null && !EntityManager.HasComponent<InConstruction>(building), $"no {prefabId} built\n{Logged}");
            Assert.True(workers == 0 || EntityManager.GetBuffer<WorkerPlace>(building).Length == workers, $"no workers in {prefabId}");
            RunFrames(5);
            return building;
        }

        private void Select(Entity building)
        {
            Click(EntityManager.GetComponentData<Translation>(building).Value.xz);
            Assert.True(EntityManager.HasComponent<Selected>(building), $"not selected\n{Logged}");
        }

        private void Destroy(Entity building)
        {
            Select(building);
            PressGridKey(PlayerActionType.DestroyBuilding, -1);
            RunFrames(5);
            Assert.True(!EntityManager.Exists(building) || EntityManager.HasComponent<DelayedDestroy>(building));
        }

        // The food eaten in the next food tick with the citizens that ate it (a tick without a birth beside it).
        private (int eaten, int citizens) FoodTick()
        {
            var citizens = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<Citizen>(), ComponentType.Exclude<Enemy>(),
                ComponentType.Exclude<Dead>(), ComponentType.Exclude<DelayedDestroy>());
            for (int tick = 0; tick < 3; tick++)
            {
                int food = Food, count = citizens.CalculateEntityCount();
                for (int i = 0; i < 2000 && Food == food; i++)
                    RunFrames();
                if (count == citizens.CalculateEntityCount())
                    return (food - Food, count);
            }
            throw new InvalidOperationException("no food tick without a birth");
        }

        // A staffed tavern beside the town hall (the house of all the citizens at the start) lowers the food they eat by
        // its aura's share (its -0.2 with both innkeepers: 1.6 food a citizen in place of 2), and its aura button shows
        // 20%; once it is destroyed they eat 2 each again.
        [Fact]
        public void ATavernByTheHousesLowersWhatTheirCitizensEatUntilItIsDestroyed()
        {
            StartMatch();
            Hud.Click(Hud.SpeedButton(TimeScaleTaskType.ThirdSpeed));
            var tavern = Build(Tavern, new float2(14f, 14f), 2);
            Assert.Equal(2, Count(typeof(InnKeeper)));

            Select(tavern);
            var cell = UnityEngine.Object.FindObjectOfType<ButtonsGrid>()._buttonsContainer.GetChild(0).GetComponent<GridButton>();
            var aura = (UI.HelpersStorage.GridButtonData)typeof(GridButton)
                .GetField("_buttonData", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(cell);
            Assert.Equal("The citizens of the houses in range eat 20% less food", aura.HintData.Tittle);

            var (eaten, citizens) = FoodTick();
            Assert.InRange(eaten, 1.6 * citizens, 1.6 * citizens + 1);

            Destroy(tavern);
            (eaten, citizens) = FoodTick();
            Assert.Equal(2 * citizens, eaten);
        }

        // A staffed workshop beside a sawmill makes it produce half again as fast (the wood a day its panel shows, from
        // the speed its production runs at); destroyed, it takes that away.
        [Fact]
        public void AWorkshopBesideASawmillMakesItProduceFasterUntilItIsDestroyed()
        {
            StartMatch();
            Hud.Click(Hud.SpeedButton(TimeScaleTaskType.ThirdSpeed));
            var sawmill = Build(Sawmill, new float2(14f, 14f), 2);
            Select(sawmill);
            var speed = GameState.SelectedBuildingsState.totalWoodProduceSpeed;
            Assert.True(speed > 0f);

            var workshop = Build(Workshop, new float2(24f, 14f), 2);
            Select(sawmill);
            Assert.Equal(speed * 1.5f, GameState.SelectedBuildingsState.totalWoodProduceSpeed, 3);

            Destroy(workshop);
            Select(sawmill);
            Assert.Equal(speed, GameState.SelectedBuildingsState.totalWoodProduceSpeed, 3);
        }

        // A fountain beside a house gives it room for 2 more citizens (5 + 2, as the house's panel shows); destroyed, it
        // takes that room away again.
        [Fact]
        public void AFountainBesideAHouseGivesItMoreRoomUntilItIsDestroyed()
        {
            StartMatch();
            Hud.Click(Hud.SpeedButton(TimeScaleTaskType.ThirdSpeed));
            var house = Build(House, new float2(14f, 14f), 0);
            Select(house);
            Assert.Equal(5, GameState.SelectedBuildingsState.totalHousematesMax);

            var fountain = Build(Fountain, new float2(24f, 14f), 0);
            Select(house);
            Assert.Equal(7, GameState.SelectedBuildingsState.totalHousematesMax);

            Destroy(fountain);
            Select(house);
            Assert.Equal(5, GameState.SelectedBuildingsState.totalHousematesMax);
        }

        // The fountain's room is the house's beside it alone: that house and another out of its reach, selected
        // together (a click, a Shift+click, then a Shift+click on the ground, which keeps them), have room for 5 + 2
        // and 5, as their panel shows.
        [Fact]
        public void AFountainsRoomIsNotCountedForAHouseOutOfItsReachSelectedWithIt()
        {
            StartMatch();
            Hud.Click(Hud.SpeedButton(TimeScaleTaskType.ThirdSpeed));
            var house = Build(House, new float2(14f, 14f), 0);
            Build(Fountain, new float2(24f, 14f), 0);
            Press(KeyCode.N);
            OrderBuilding(House, new float2(-14f, 14f));
            Click(new float2(-14f, 14f), 1);
            var houses = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<HouseBase>(), ComponentType.ReadOnly<ObjectId>(),
                ComponentType.Exclude<InConstruction>(), ComponentType.Exclude<CurrentBuildingForConstruction>());
            Entity farHouse = Entity.Null;
            for (int i = 0; i < 200 && farHouse == Entity.Null; i++)
            {
                RunFrames(10);
                farHouse = houses.ToEntityArray(Allocator.Temp).ToArray()
                    .FirstOrDefault(e => e != house && EntityManager.GetComponentData<ObjectId>(e).value == House);
            }
            Assert.True(farHouse != Entity.Null, $"no second house built\n{Logged}");
            RunFrames(5);

            // Each house clicked off its middle, where the citizens who loiter round it can stand in the way.
            var offset = new float2(2.5f, -2.5f);
            Click(EntityManager.GetComponentData<Translation>(house).Value.xz + offset);
            Click(EntityManager.GetComponentData<Translation>(farHouse).Value.xz + offset, 0, KeyCode.LeftShift);
            Click(new float2(26f, 2f), 0, KeyCode.LeftShift);
            Assert.True(EntityManager.HasComponent<Selected>(house) && EntityManager.HasComponent<Selected>(farHouse), $"not selected\n{Logged}");
            Assert.Equal(12, GameState.SelectedBuildingsState.totalHousematesMax);
        }
    }
}
