using System.Linq;
using Components;
using Components.RawComponents;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace Tests
{
    public class BuildingLifecycleTests : PlayTest
    {
        // A house ordered on free ground gets the town hall's builders, who work at its site until it is built.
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

        // A house ordered (two cells by two) stands in its construction pillars: one on each cell of its rim, none twice
        // on one place.
        [Fact]
        public void AnOrderedHouseHasOnePillarOnEachCellOfItsRim()
        {
            StartMatch();
            OrderBuilding(101, new float2(14f, 14f));
            RunFrames(30);

            var house = EntityManager.CreateEntityQuery(typeof(HouseBase), typeof(InConstruction)).GetSingletonEntity();
            var pillars = EntityManager.CreateEntityQuery(typeof(ConstructionHelper), typeof(Translation)).ToEntityArray(Allocator.Temp).ToArray()
                .Where(pillar => EntityManager.GetComponentData<ConstructionHelper>(pillar).parentBuilding == house)
                .Select(pillar => EntityManager.GetComponentData<Translation>(pillar).Value.xz).ToArray();
            Assert.Equal(4, pillars.Length);
            Assert.Equal(4, pillars.Distinct().Count());
        }
    }
}
