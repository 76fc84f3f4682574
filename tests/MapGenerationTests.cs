using System.Collections.Generic;
using System.Linq;
using Components.SharedContainerSingletons;
using ScriptableObjectDefinitions;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Xunit;

namespace Tests
{
    // The map of a new game, which the world loader asks the generator for with the mission's difficulty.
    public class MapGenerationTests : RunningMatchTest
    {
        private static GlobalMapCellFlags[] Generate(DifficultyConfiguration difficulty)
        {
            GlobalMap map = default, enemy = default;
            var thread = new MapGenerator().GenerateMapAsync((m, e) => { map = m; enemy = e; }, difficulty);
            thread.Start();
            thread.Join();
            var cells = map.FullCellMap.ToArray();
            map.Dispose();
            enemy.Dispose();
            return cells;
        }

        private GlobalMap MatchMap() => EntityManager.GetComponentData<GlobalMapFriendlySingleton>(
            EntityManager.CreateEntityQuery(typeof(GlobalMapFriendlySingleton)).GetSingletonEntity()).Container;

        // The seed the match's map was made with (a random one, kept in the definition) makes that map again; another
        // seed makes another.
        [Fact]
        public void TheMatchSeedMakesTheMatchMapAgainAndAnotherSeedAnotherMap()
        {
            StartMatch();
            var difficulty = Settings.missionDifficultyConfiguration;
            var match = MatchMap().FullCellMap.ToArray();
            difficulty.mapGenerator.data.randomSeed = false;

            // The loader then takes the cells under the starting buildings off the walkable ones: the ground stays.
            const GlobalMapCellFlags ground = GlobalMapCellFlags.Water | GlobalMapCellFlags.Grass | GlobalMapCellFlags.InPlayableMap;
            var again = Generate(difficulty);
            Assert.Equal(again, Generate(difficulty));
            Assert.Equal(match.Select(c => c & ground), again.Select(c => c & ground));
            difficulty.mapGenerator.data.seed++;
            Assert.NotEqual(again, Generate(difficulty));
        }

        // The generator joins the walkable areas of the playable square, so every walkable cell there can be reached.
        [Fact]
        public void TheWalkableCellsOfTheMatchPlayableSquareAreJoined()
        {
            StartMatch();
            var map = MatchMap();
            var cells = map.FullCellMap.ToArray();
            var size = map.MapFullCellSize;
            bool Open(int i) => (cells[i] & (GlobalMapCellFlags.Walkable | GlobalMapCellFlags.InPlayableMap)) ==
                                (GlobalMapCellFlags.Walkable | GlobalMapCellFlags.InPlayableMap);
            var open = Enumerable.Range(0, cells.Length).Where(Open).ToList();
            Assert.NotEmpty(open);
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
