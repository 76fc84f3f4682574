using Components;
using Components.RawComponents;
using Unity.Entities;
using Unity.Mathematics;
using Xunit;

namespace Tests
{
    public class ProductionTests : PlayTest
    {
        // Once built, the sawmill's woodcutters cut the map's trees near it and bring the wood to storage.
        [Fact]
        public void ASawmillsWoodcuttersBringWoodToStorage()
        {
            StartMatch();
            Assert.NotEqual(0, Count(typeof(Tree)));
            OrderBuilding(102, new float2(14f, 14f));
            RunFrames(600);
            Assert.Equal(0, Count(typeof(SawmillHouse), typeof(InConstruction)));

            var wood = Singleton<CurrentWood>().CurrentAmount();
            RunFrames(1800);
            Assert.True(Singleton<CurrentWood>().CurrentAmount() > wood);
        }

        // A building's price is taken from the storages when it is ordered (the house's wood price, 10).
        [Fact]
        public void AnOrderedBuildingsPriceIsTakenFromStorage()
        {
            StartMatch();
            var wood = Singleton<CurrentWood>().CurrentAmount();

            OrderBuilding(101, new float2(14f, 14f));
            Assert.Equal(wood - 10, Singleton<CurrentWood>().CurrentAmount());
        }
    }
}
