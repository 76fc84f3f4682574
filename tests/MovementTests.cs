using Tests.Support;
using Unity.Mathematics;
using Xunit;

namespace Tests
{
    // 3.16 Pathfinding, movement: a move order to a selected unit walks it there over the generated map.
    public class MovementTests : ArmyTest
    {
        public MovementTests() => StartGame();

        [Fact]
        public void ASelectedSwordsmanOrderedToAPointWalksThere()
        {
            var swordsman = Place(Swordsman, new float2(12f, 0f));
            Select(swordsman);
            var target = TownHall.xz + new float2(12f, 20f);
            MoveTo(target);
            RunFrames(30);
            Assert.True(math.distance(Position(swordsman).xz, target) < 19f, "under way");
            RunFrames(600);

            Assert.True(math.distance(Position(swordsman).xz, target) < 1f, $"{Position(swordsman)} {target}");
        }

        [Fact]
        public void AnOrderMovesOnlyTheSelectedUnits()
        {
            var selected = Place(Swordsman, new float2(12f, 0f));
            var other = Place(Swordsman, new float2(12f, -6f));
            Select(selected);
            var start = Position(other);
            MoveTo(TownHall.xz + new float2(12f, 20f));
            RunFrames(300);

            Assert.True(math.distance(Position(selected).xz, TownHall.xz + new float2(12f, 20f)) < 10f);
            Assert.True(math.distance(Position(other).xz, start.xz) < 0.5f, $"{Position(other)} from {start}");
        }
    }
}
