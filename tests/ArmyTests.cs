using System.Linq;
using Components;
using Components.Commands.SelectionCommands;
using Components.Commands.UnitCommands;
using Components.RawComponents;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Xunit;

namespace Tests
{
    public class ArmyTests : PlayTest
    {
        private int CountOf(int objectId)
        {
            using var ids = EntityManager.CreateEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { typeof(UnitBase), typeof(ObjectId) },
                None = new ComponentType[] { typeof(InTraining) }
            }).ToComponentDataArray<ObjectId>(Allocator.Temp);
            return ids.ToArray().Count(id => id.value == objectId);
        }

        // A new game with a finished barracks on the map (placed as the mission's initial objects are), selected.
        private Entity StartWithBarracksSelected()
        {
            Fill<MapGeneratorDefinition>("Missions/Mission0/MapGenerator", map => map.data.initialMapObjects.Add(new MapObjectSpawn
            {
                placement = new MapObjectPlacement { objectId = 104, position = new float2(16f, 0f), orientation = map.data.initialMapObjects[0].placement.orientation }
            }));
            StartMatch();
            var barracks = SingletonEntity<Barraks>();
            Assert.False(EntityManager.HasComponent<InConstruction>(barracks));
            Command<ObjectSelectCommand>(-1, barracks);
            RunFrames(2);
            Assert.True(EntityManager.HasComponent<Selected>(barracks));
            return barracks;
        }

        // 3.10: the selected barracks trains the archer bought from its shop (UnitTrainCommand with the unit's id, as the
        // shop's button makes it): the archer comes out after its training time and the town pays its price.
        [Fact]
        public void TheBarracksTrainsAUnitBoughtFromItsShop()
        {
            StartWithBarracksSelected();
            var archers = CountOf(301);
            var wood = Singleton<CurrentWood>().CurrentAmount();

            Command<UnitTrainCommand>(301);
            RunFrames(2);
            Assert.Equal(archers, CountOf(301));
            RunFrames(60 * 8);
            Assert.Equal(archers + 1, CountOf(301));
            Assert.Equal(wood - 5, Singleton<CurrentWood>().CurrentAmount());
        }
    }
}
