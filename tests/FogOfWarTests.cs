using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Systems;
using Tests.Support;
using Unity.Mathematics;
using Unity.Entities;
using Xunit;

namespace Tests
{
    // Fog of war: FogOfWarCalculationSystem opens the cells around the player's units in the fog maps the game
    // keeps (static: explored, dynamic: seen now), and they follow the units that walk
    // (the garrison, selected with a double click and sent with a right click).
    public class FogOfWarTests : WaveAtTheTownTest
    {
        public FogOfWarTests() => StartMatch();

        private int Cell(Unity.Collections.NativeArray<int> map, float2 position)
        {
            FogOfWarCalculationSystem.FogMapDynamicDependency.Complete();
            var size = EntityManager.CreateEntityQuery(typeof(CurrentSettingsSingleton)).GetSingleton<CurrentSettingsSingleton>()
                .missionDifficultyConfiguration.GlobalFieldSize;
            var cell = math.floor(math.clamp(position + size / 2, 0, size - 0.01f));
            return map[(int)(cell.y * size + cell.x)];
        }

        [Fact]
        public void AUnitRevealsTheCellsAroundItAndTheyFollowItWhereItWalks()
        {
            // A swordsman of the mission's garrison, west of the town hall.
            var swordsman = Garrison()[0];
            var start = Position(swordsman).xz;
            var target = start + new float2(12f, 20f);
            RunFrames(60);
            Assert.Equal(1, Cell(FogOfWarCalculationSystem.FogMapStatic, start + new float2(2f, 0f)));
            Assert.Equal(1, Cell(FogOfWarCalculationSystem.FogMapDynamic, start));
            Assert.Equal(0, Cell(FogOfWarCalculationSystem.FogMapStatic, target));

            DoubleClick(start);
            MoveTo(target);
            RunFrames(600);

            Assert.True(math.distance(Position(swordsman).xz, target) < 3f, $"{Position(swordsman)} {target}");
            Assert.Equal(1, Cell(FogOfWarCalculationSystem.FogMapStatic, target));
            Assert.Equal(1, Cell(FogOfWarCalculationSystem.FogMapDynamic, target));
            Assert.Equal(1, Cell(FogOfWarCalculationSystem.FogMapStatic, start));
            Assert.Equal(0, Cell(FogOfWarCalculationSystem.FogMapDynamic, start));
        }
    }
}
