using Components;
using Components.Commands.ConstructionCommands;
using Components.RawComponents;
using Unity.Entities;
using Unity.Mathematics;
using Xunit;

namespace Tests
{
    public class ConstructionTests : PlayTest
    {
        private const int House = 101, Barracks = 104;

        private int Ordered<T>() => EntityManager.CreateEntityQuery(new EntityQueryDesc
        {
            All = new ComponentType[] { typeof(T), typeof(InConstruction) },
            None = new ComponentType[] { typeof(CurrentBuildingForConstruction) }
        }).CalculateEntityCount();

        // 3.4: the barracks ordered over the town hall is refused, the preview staying for another place; ordered on free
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

        // 3.4: with less wood in stock than the barracks' price (30), its order is refused.
        [Fact]
        public void ABuildingIsNotOrderedWithoutItsPriceInStock()
        {
            Fill<ScriptableObjectDefinitions.PlayerInitialDataConfig>("Missions/Mission0/PlayerInitialDataConfig", initial => initial.wood = 20);
            StartMatch();
            Assert.Equal(20, Singleton<CurrentWood>().CurrentAmount());

            OrderBuilding(Barracks, new float2(14f, 14f));
            Assert.Equal(0, Ordered<UnitTrainer>());
            Assert.Equal(1, Count(typeof(CurrentBuildingForConstruction)));
        }

        // 3.4: a cancel (right click) drops the building taken up on the construction panel and leaves build mode.
        [Fact]
        public void ACancelDropsTheBuildingTakenUp()
        {
            StartMatch();
            Command<ConstructionSelectCommand>(House);
            RunFrames(5);
            Assert.Equal(1, Count(typeof(CurrentBuildingForConstruction)));

            Command<ConstructionCancelCommand>();
            RunFrames(5);
            Assert.Equal(0, Count(typeof(CurrentBuildingForConstruction)));
            Assert.Equal(0, Ordered<HouseBase>());
        }
    }
}
