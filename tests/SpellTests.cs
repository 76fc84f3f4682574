using System.Linq;
using Components;
using Components.RawComponents;
using Systems.GameStateSystems;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace Tests
{
    // 3.15 Player spells: spells chosen with the HUD's spell buttons and cast with a click on ground the town hall lets
    // the player see.
    public class SpellTests : PlayTest
    {
        private int Knights => EntityManager.CreateEntityQuery(typeof(Summoned)).CalculateEntityCount();

        // The meteor takes its 10 souls, falls on the point clicked and blows up the trees around it; the summon brings
        // its two knights, who leave when their 10 s are over.
        [Fact]
        public void AMeteorFallsWhereItIsCastAndASummonsKnightsLeaveWhenTheirTimeEnds()
        {
            StartMatch();
            RunFrames(60);
            var point = new float2(0f, 9f);
            var trees = EntityManager.CreateEntityQuery(typeof(Tree), typeof(Translation)).ToEntityArray(Allocator.Temp).ToArray()
                .Where(tree => math.distance(EntityManager.GetComponentData<Translation>(tree).Value.xz, point) < 6f).ToArray();
            Assert.NotEmpty(trees);
            var souls = GameState.ResourceState.soulsValue;

            Hud.Click("_meteoriteSpellButton");
            RunFrames(3);
            Click(point);
            Assert.Equal(souls - 10, GameState.ResourceState.soulsValue);
            Assert.Equal(1, Count(typeof(Meteorite)));
            RunFrames(180);
            Assert.Equal(0, Count(typeof(Meteorite)));
            Assert.All(trees, tree => Assert.True(!EntityManager.Exists(tree) || EntityManager.HasComponent<Exploded>(tree)
                || EntityManager.HasComponent<DelayedDestroy>(tree)));

            Click(point, 1);
            Hud.Click("_summonSpellButton");
            RunFrames(3);
            Click(new float2(6f, 4f));
            RunFrames(120);
            Assert.Equal(2, Knights);
            RunFrames(60 * 15);
            Assert.Equal(0, Knights);
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
