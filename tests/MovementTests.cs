using System.Linq;
using Components;
using Components.RawComponents;
using Tests.Support;
using Unity.Mathematics;
using Xunit;

namespace Tests
{
    // Pathfinding, movement: a click selects one swordsman of the mission's garrison, a right click on the ground
    // orders it there, and it walks there over the generated map while the others stay.
    public class MovementTests : ArmyTest
    {
        [Fact]
        public void ASelectedSwordsmanOrderedToAPointWalksThereAndTheOthersStay()
        {
            StartMatch();
            var swordsman = SelectASwordsman();
            var others = Garrison().Where(unit => unit != swordsman).ToArray();
            var start = others.Select(unit => Position(unit).xz).ToArray();
            var target = Position(swordsman).xz + new float2(12f, 20f);
            MoveTo(target);
            RunFrames(30);
            Assert.True(math.distance(Position(swordsman).xz, target) < 22f, "under way");
            RunFrames(600);

            Assert.True(math.distance(Position(swordsman).xz, target) < 1f, $"{Position(swordsman)} {target}");
            for (int i = 0; i < others.Length; i++)
                Assert.True(math.distance(Position(others[i]).xz, start[i]) < 0.5f, $"{Position(others[i])} from {start[i]}");
        }
    }
}
