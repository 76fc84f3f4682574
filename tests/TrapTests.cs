using Components;
using Tests.Support;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace Tests
{
    // 3.19 Traps: an enemy standing on a spike trap's cell sets it off (checked once a second), and the trap wears
    // (loses health) each time.
    public class TrapTests : SessionTest
    {
        private const int SpikeTrap = 50, Raider = 40;

        public TrapTests()
        {
            var common = MatchSettings.Common();
            common.globalSettings.data.underAttackAreaSize = 20;
            StartSession(common);
        }

        // The trap as its prefab is authored (building, trap and health authoring, converted), and an enemy foot soldier.
        protected override void AddPrefabs()
        {
            var trap = new GameObject("SpikeTrap");
            var building = trap.AddComponent<BuildingProxy>();
            building.fillAnimatorsAutomatically = false;
            building.fillParticlesAutomatically = false;
            // As the serializer loads the prefab: no inner animators or particles.
            building.innerAnimators = new AnimatorMeshRendererProxy[0];
            building.innerParticles = new ParticlesProxy[0];
            trap.AddComponent<TrapProxy>().type = TrapType.Spike;
            trap.AddComponent<HealthProxy>().baseData.maxHealth = 10f;
            var prefab = AddPrefab(SpikeTrap);
            foreach (var authoring in trap.GetComponents<IConvertGameObjectToEntity>())
                authoring.Convert(prefab, EntityManager, null);
            Object.Destroy(trap);

            AddPrefab(Raider, typeof(Unit), typeof(Enemy), typeof(Components.RawComponents.MoveHeading));
        }

        private Entity Place(int prefab, float2 position)
        {
            var entity = EntityManager.Instantiate(Prefabs[prefab]);
            EntityManager.SetComponentData(entity, new Translation { Value = new float3(position.x, 0f, position.y) });
            return entity;
        }

        private float Health(Entity entity) => EntityManager.GetComponentData<Health>(entity).currentHealth;

        [Fact]
        public void AnEnemyOnTheTrapSetsItOffAndWearsItButOneBesideItDoesNot()
        {
            var trap = Place(SpikeTrap, new float2(80f, 80f));
            var raider = Place(Raider, new float2(100f, 100f));
            RunFrames(65);
            Assert.Equal(10f, Health(trap));

            EntityManager.SetComponentData(raider, new Translation { Value = new float3(80f, 0f, 80f) });
            // The traps are checked once a second of session time (60 frames).
            RunFrames(65);
            Assert.Equal(9f, Health(trap));
            RunFrames(60);
            Assert.Equal(8f, Health(trap));
        }
    }
}
