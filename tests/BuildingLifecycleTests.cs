using Components;
using Components.RawComponents;
using Unity.Entities;
using Unity.Mathematics;
using Xunit;

namespace Tests
{
    public class BuildingLifecycleTests : PlayTest
    {
        // 3.5: a house ordered on free ground gets the town hall's builders, who work at its site until it is built.
        [Fact]
        public void AnOrderedHouseIsBuiltByTheTownHallsBuilders()
        {
            StartMatch();
            var builtHouses = Count(typeof(HouseBase), ComponentType.Exclude<InConstruction>(), ComponentType.Exclude<CurrentBuildingForConstruction>());

            OrderBuilding(101, new float2(14f, 14f));
            Assert.Equal(1, Count(typeof(HouseBase), typeof(InConstruction)));

            RunFrames(600);
            Assert.Equal(2, Count(typeof(Builder), typeof(Worker)));
            Assert.Equal(0, Count(typeof(InConstruction)));
            Assert.Equal(builtHouses + 1, Count(typeof(HouseBase), ComponentType.Exclude<InConstruction>(), ComponentType.Exclude<CurrentBuildingForConstruction>()));
        }
    }
}
