using Components;
using Components.RawComponents;
using Unity.Entities;
using Unity.Mathematics;
using Xunit;

namespace Tests
{
    // Buildings taken up with the command grid's keys (their category's, then their own) and placed with the mouse.
    public class ConstructionTests : PlayTest
    {
        private const int House = 101, Barracks = 104;

        private int Ordered<T>() => EntityManager.CreateEntityQuery(new EntityQueryDesc
        {
            All = new ComponentType[] { typeof(T), typeof(InConstruction) },
            None = new ComponentType[] { typeof(CurrentBuildingForConstruction) }
        }).CalculateEntityCount();

        // The barracks clicked over the town hall is refused, the preview staying for another place; clicked on free
        // ground it is laid out in construction.
        [Fact]
        public void ABuildingIsPlacedOnFreeGroundAndNotOverTheTownHall()
        {
            StartMatch();

            OrderBuilding(Barracks, new float2(1f, 1f));
            Assert.Equal(0, Ordered<UnitTrainer>());
            Assert.Equal(1, Count(typeof(CurrentBuildingForConstruction)));

            OrderBuilding(Barracks, new float2(14f, 14f));
            Assert.Equal(1, Ordered<UnitTrainer>());
        }

        // Once the mission's stock (100 wood) no longer holds the barracks' price (30), a click orders nothing, the
        // preview stays and the HUD warns of the wood missing.
        [Fact]
        public void ABuildingIsNotOrderedWithoutItsPriceInStock()
        {
            StartMatch();
            foreach (var place in new[] { new float2(14f, 14f), new float2(-14f, 14f), new float2(14f, 30f) })
                OrderBuilding(Barracks, place);
            Assert.Equal(3, Ordered<UnitTrainer>());
            Assert.Equal(10, Singleton<CurrentWood>().CurrentAmount());

            OrderBuilding(Barracks, new float2(-14f, 30f));
            Assert.Equal(3, Ordered<UnitTrainer>());
            Assert.Equal(1, Count(typeof(CurrentBuildingForConstruction)));
            var warnings = Field<System.Collections.Generic.List<UI.WarningMessageUIControl>>(UnityEngine.Object.FindObjectOfType<UI.WarningsManager>(), "_messagesList");
            Assert.Contains(warnings, message => message.Equal(UI.LocalizationStrings.GetUIString("warning_not_enough")));
            Assert.DoesNotContain("Exception", Logged);
        }

        // A right click drops the building taken up and leaves build mode.
        [Fact]
        public void ARightClickDropsTheBuildingTakenUp()
        {
            StartMatch();
            TakeUp(House);
            Assert.Equal(1, Count(typeof(CurrentBuildingForConstruction)));

            Click(new float2(14f, 14f), 1);
            Assert.Equal(0, Count(typeof(CurrentBuildingForConstruction)));
            Assert.Equal(0, Ordered<HouseBase>());
        }
    }
}
