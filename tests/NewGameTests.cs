using System.Linq;
using Components.SharedContainerSingletons;
using Utility.EnumsStorage;
using Xunit;

namespace Tests
{
    public class NewGameTests : GameTest
    {
        [Fact]
        public void ANewGameFromTheMenuGeneratesTheMapAndRunsTheMatch()
        {
            Assert.True(NewGame.Start(World));

            var map = EntityManager.GetComponentData<GlobalMapFriendlySingleton>(
                EntityManager.CreateEntityQuery(typeof(GlobalMapFriendlySingleton)).GetSingletonEntity()).Container;
            Assert.True(map.FullCellMap.Length > 0);
            Assert.Contains(map.FullCellMap.ToArray(), cell => (cell & GlobalMapCellFlags.Walkable) != 0);
        }
    }
}
