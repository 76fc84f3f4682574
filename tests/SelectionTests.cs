using Components;
using Components.Commands.SelectionCommands;
using Components.Commands.SquadCommands;
using Utility.EnumsStorage;
using Components.RawComponents;
using Unity.Entities;
using Unity.Mathematics;
using Xunit;

namespace Tests
{
    public class SelectionTests : PlayTest
    {
        private bool IsSelected(Entity entity) => EntityManager.HasComponent<Selected>(entity);

        // 3.2: a click on the town hall selects it; a shift-click (parameter 1) on another building adds it and on a
        // selected one drops it; a shift-click on the ground keeps the selection, a plain click there clears it.
        [Fact]
        public void ClicksSelectAndDropBuildings()
        {
            StartMatch();
            RunFrames(10);
            OrderBuilding(101, new float2(12f, 12f));
            var townHall = SingletonEntity<TownHall>();
            var house = EntityManager.CreateEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { typeof(HouseBase), typeof(InConstruction) },
                None = new ComponentType[] { typeof(TownHall), typeof(CurrentBuildingForConstruction) }
            }).GetSingletonEntity();

            Command<ObjectSelectCommand>(-1, townHall);
            RunFrames(2);
            Assert.True(IsSelected(townHall));
            Assert.False(IsSelected(house));

            Command<ObjectSelectCommand>(1, house);
            RunFrames(2);
            Assert.True(IsSelected(townHall));
            Assert.True(IsSelected(house));

            Command<ObjectSelectCommand>(1, townHall);
            RunFrames(2);
            Assert.False(IsSelected(townHall));
            Assert.True(IsSelected(house));

            Command<ObjectSelectCommand>(1);
            RunFrames(2);
            Assert.True(IsSelected(house));

            Command<ObjectSelectCommand>();
            RunFrames(2);
            Assert.Equal(0, Count(typeof(Selected)));
        }
    
        // 3.2: the selection made a squad (ctrl+number: SquadCreateCommand) comes back with its number
        // (SelectSquadCommand) after another selection, without what was selected since.
        [Fact]
        public void ASquadComesBackWithItsNumber()
        {
            StartMatch();
            OrderBuilding(101, new float2(12f, 12f));
            var townHall = SingletonEntity<TownHall>();
            var house = EntityManager.CreateEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { typeof(HouseBase), typeof(InConstruction) },
                None = new ComponentType[] { typeof(TownHall), typeof(CurrentBuildingForConstruction) }
            }).GetSingletonEntity();
            Command<ObjectSelectCommand>(-1, townHall);
            RunFrames(2);
            Command<SquadCreateCommand>((int)SquadMarkerType.Squad1);
            RunFrames(2);
            Assert.Equal(SquadMarkerType.Squad1, EntityManager.GetComponentData<SquadMarker>(townHall).markerType);

            Command<ObjectSelectCommand>(-1, house);
            RunFrames(2);
            Assert.False(IsSelected(townHall));

            Command<SelectSquadCommand>((int)SquadMarkerType.Squad1);
            RunFrames(2);
            Assert.True(IsSelected(townHall));
            Assert.False(IsSelected(house));
        }
    }
}
