/*
 * Checks how the world's systems are laid out: the gameplay initialization group sits inside
 * InitializationSystemGroup and holds ConstructionSystem, AttackSearchSystem sits in FightGroup,
 * and no TreeCleanupSystem exists. It then runs ten frames and checks the log for Exception.
 */
using System.Linq;
using Unity.Entities;
using Xunit;

namespace Tests
{
    public class StartTests : GameTest
    {
        [Fact]
        public void TheStartCreatesTheGameSystemsInTheirGroupsAndRunsFrames()
        {
            var gameplay = System<Systems.ComponentSystemGroups.GameplayInitializationSystemsGroup>();
            Assert.Contains(gameplay, System<InitializationSystemGroup>().Systems);
            Assert.Contains(System<Systems.ConstructionSystems.ConstructionSystem>(), gameplay.Systems);
            Assert.Contains(System<Systems.FightSystems.AttackSearchSystem>(), System<Systems.ComponentSystemGroups.FightGroup>().Systems);
            Assert.DoesNotContain(World.Systems, s => s.GetType() == typeof(Systems.TreeCleanupSystem));

            RunFrames(10);

            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
