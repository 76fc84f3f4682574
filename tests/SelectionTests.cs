using Components;
using Utility.EnumsStorage;
using Components.RawComponents;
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

        // 3.2: a click on the town hall selects it; a shift-click on another building adds it and on a selected one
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

        // 3.2: Ctrl+1 makes a squad of the selection, and 1 selects it again after another selection, without what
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
    }
}
