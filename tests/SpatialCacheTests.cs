using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SystemStateComponents;
using Tests.Support;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility.NativeContainers;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;
using UnityEngine;
using Xunit;

namespace Tests
{
    // 3.16 Spatial caches: a unit on the map is entered in the unit cache (what search, collisions and the minimap
    // read), marked as an enemy or not, and leaves it when it dies.
    public class SpatialCacheTests : SessionTest
    {
        private const int Raider = 40;

        public SpatialCacheTests()
        {
            var common = MatchSettings.Common();
            common.globalSettings.data.underAttackAreaSize = 20;
            StartSession(common);
        }

        // An enemy foot soldier as its prefab is authored (unit, size and health authoring, converted), walking on its
        // navigation agent (whose status the cache reads for an enemy).
        protected override void AddPrefabs()
        {
            var raider = new GameObject("Raider");
            raider.AddComponent<UnitProxy>().baseData.type = Utility.EnumsStorage.UnitType.Swordsman;
            raider.AddComponent<UnitSizeProxy>().baseData.radius = 1f;
            raider.AddComponent<HealthProxy>().baseData.maxHealth = 50f;
            var prefab = AddPrefab(Raider, typeof(Enemy), typeof(Navigation.AgentStatus));
            foreach (var authoring in raider.GetComponents<IConvertGameObjectToEntity>())
                authoring.Convert(prefab, EntityManager, null);
            Object.Destroy(raider);
        }

        private UnitCacheContainer Cache => EntityManager.CreateEntityQuery(typeof(UnitCacheSingleton)).GetSingleton<UnitCacheSingleton>().Container;

        [Fact]
        public void AUnitOnTheMapIsEnteredInTheUnitCacheAsAnEnemy()
        {
            var raider = EntityManager.Instantiate(Prefabs[Raider]);
            EntityManager.SetComponentData(raider, new Translation { Value = new float3(20f, 0f, -30f) });
            RunFrames(3);

            Assert.True(EntityManager.HasComponent<UnitCacheState>(raider), Logged);
            var state = EntityManager.GetComponentData<UnitCacheState>(raider);
            Assert.True(state.isEnemy);
            Assert.Equal(raider, Cache.Cache[state.cacheIndex]);

            // It dies as a blow brings it to zero (the health system marks it Dead): it leaves the cache.
            var blow = EntityManager.CreateEntity(typeof(HealthChangeRequest));
            EntityManager.SetComponentData(blow, new HealthChangeRequest { Target = raider, Value = -100f });
            RunFrames(4);
            Assert.True(EntityManager.HasComponent<Dead>(raider), Logged);
            Assert.False(EntityManager.HasComponent<UnitCacheState>(raider), Logged);
            Assert.False(Cache.Cache.HasItem(state.cacheIndex));
        }

        // Three in one cell of the unit layout (what search and collisions read by cell); one dies: the cell holds the
        // other two.
        [Fact]
        public void ADeadUnitLeavesItsCellAndItsNeighboursStay()
        {
            var position = new float3(20f, 0f, -30f);
            var raiders = new Entity[3];
            for (var i = 0; i < raiders.Length; i++)
            {
                raiders[i] = EntityManager.Instantiate(Prefabs[Raider]);
                EntityManager.SetComponentData(raiders[i], new Translation { Value = position });
            }
            RunFrames(3);

            var cell = Cache.UnitSpace.WorldToIndex(position.xz);
            var blow = EntityManager.CreateEntity(typeof(HealthChangeRequest));
            EntityManager.SetComponentData(blow, new HealthChangeRequest { Target = raiders[0], Value = -100f });
            RunFrames(4);

            Assert.False(EntityManager.HasComponent<UnitCacheState>(raiders[0]), Logged);
            var inCell = Cache.UniformLayout.AsNativeArray(cell).ToArray();
            var survivors = new[]
            {
                EntityManager.GetComponentData<UnitCacheState>(raiders[1]).cacheIndex,
                EntityManager.GetComponentData<UnitCacheState>(raiders[2]).cacheIndex
            };
            global::System.Array.Sort(inCell);
            global::System.Array.Sort(survivors);
            Assert.Equal(survivors, inCell);
        }
    }

    // The bound layout the obstacle caches keep (nav and ray obstacles, by the cells their bound covers): an obstacle
    // removed (a building destroyed, a tree felled) leaves its cells and the one beside it stays.
    public class ObstacleLayoutTests
    {
        [Fact]
        public void ARemovedObstacleLeavesItsCells()
        {
            var space = UniformSpace.Create(64, 32, 4);
            var layout = new NativeUniformMultiBoundLayout(4, space, Allocator.Persistent);
            var bound = new float4(-6f, -6f, 6f, 6f);
            var writer = layout.AsUpdateParallelBuffer();
            writer.Add(0, 16, bound);
            writer.Add(1, 16, bound);
            layout.PlaybackChanges(default, true).Complete();
            var cell = space.WorldToIndex(float2.zero);
            Assert.Equal(2, layout.AsNativeArray(cell).Length);

            layout.AsUpdateParallelBuffer().Remove2(0, out _);
            layout.PlaybackChanges(default, true).Complete();
            Assert.Equal(new[] { 1 }, layout.AsNativeArray(cell).ToArray());
            layout.Dispose();
        }
    }
}
