using System.Collections.Generic;
using System.Linq;
using Tests.Support;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Xunit;

namespace Tests
{
    // 3.29: the map of a new game, as the world loader asks the generator for it.
    public class MapGenerationTests : GameTest
    {
        private static GlobalMapCellFlags[] Generate(ScriptableObjectDefinitions.DifficultyConfiguration difficulty, out int size)
        {
            GlobalMap map = default, enemy = default;
            var thread = new MapGenerator().GenerateMapAsync((m, e) => { map = m; enemy = e; }, difficulty);
            thread.Start();
            thread.Join();
            var cells = map.FullCellMap.ToArray();
            size = map.MapFullCellSize;
            map.Dispose();
            enemy.Dispose();
            return cells;
        }

        [Fact]
        public void ASeedGivesOneMapWithItsPlayableSquareAndBiomes()
        {
            var difficulty = MatchSettings.Difficulty();
            var first = Generate(difficulty, out var size);
            var again = Generate(difficulty, out _);
            var common = difficulty.mapGenerator.data.common;

            Assert.Equal(64, size);
            Assert.Equal((64, 64), (common.mapWidth, common.mapHeight));
            Assert.Equal(first, again);
            Assert.Equal(40 * 40, first.Count(c => (c & GlobalMapCellFlags.InPlayableMap) != 0));
            Assert.All(first, c => Assert.True((c & GlobalMapCellFlags.Water) != 0 ^ (c & GlobalMapCellFlags.Grass) != 0));
            Assert.Contains(first, c => (c & GlobalMapCellFlags.Water) != 0);
            Assert.Contains(first, c => (c & GlobalMapCellFlags.Grass) != 0);
        }

        [Fact]
        public void AnotherSeedGivesAnotherMap()
        {
            var first = Generate(MatchSettings.Difficulty(), out _);
            var difficulty = MatchSettings.Difficulty();
            difficulty.mapGenerator = MatchSettings.MapGenerator(777);
            Assert.NotEqual(first, Generate(difficulty, out _));
        }

        // The generator joins the walkable areas of the playable square, so every walkable cell there can be reached.
        [Fact]
        public void TheWalkableCellsOfThePlayableSquareAreJoined()
        {
            var cells = Generate(MatchSettings.Difficulty(), out var size);
            bool Open(int i) => (cells[i] & (GlobalMapCellFlags.Walkable | GlobalMapCellFlags.InPlayableMap)) ==
                                (GlobalMapCellFlags.Walkable | GlobalMapCellFlags.InPlayableMap);
            var open = Enumerable.Range(0, cells.Length).Where(Open).ToList();
            var reached = new HashSet<int> { open[0] };
            var queue = new Queue<int>(reached);
            while (queue.Count > 0)
            {
                var i = queue.Dequeue();
                foreach (var n in new[] { i - 1, i + 1, i - size, i + size })
                    if (n >= 0 && n < cells.Length && (n / size == i / size || n % size == i % size) && Open(n) && reached.Add(n))
                        queue.Enqueue(n);
            }
            Assert.Equal(open.Count, reached.Count);
        }
    }
}
