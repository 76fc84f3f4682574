using System.Linq;
using Components;
using Components.RawComponents;
using Systems.GameStateSystems;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Tests.Support;
using Xunit;

namespace Tests
{
    // Player spells: spells chosen with the HUD's spell buttons and cast with a click on ground the town hall lets
    // the player see.
    public class SpellTests : WaveAtTheTownTest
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

        // The death ray cast on a wave's enemy at rest by the town hall (a step from it towards the town hall, on ground the
        // town hall lets the player see): its first blast (20 at most) throws the enemy up, and its beam keeps hurting it a
        // half second at a time while it lasts.
        [Fact]
        public void TheDeathRaysBeamKeepsHurtingTheEnemyItBlasts()
        {
            StartFast();
            var enemy = EnemyAtRest();
            var health = EntityManager.GetComponentData<Health>(enemy).currentHealth;
            Hud.Click("_deathRaySpellButton");
            RunFrames(3);
            Click(Position(enemy).xz - math.normalize(Position(enemy).xz) * 1.5f);
            RunFrames(60);

            var left = EntityManager.Exists(enemy) && !EntityManager.HasComponent<Dead>(enemy) ? EntityManager.GetComponentData<Health>(enemy).currentHealth : 0f;
            Assert.True(health - left > 21f, $"{left} of {health} left, the enemy at {(EntityManager.Exists(enemy) ? Position(enemy) : default)}");
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
