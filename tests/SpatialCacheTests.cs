using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SystemStateComponents;
using Tests.Support;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility.NativeContainers;
using UnityEngine;
using Xunit;

namespace Tests
{
    // 3.16 Spatial caches: a unit on the map is entered in the unit cache (what search, collisions and the minimap
    // read), marked as an enemy or not.
    public class SpatialCacheTests : SessionTest
    {
        private const int Raider = 40;

        public SpatialCacheTests()
        {
            var common = MatchSettings.Common();
            common.globalSettings.data.underAttackAreaSize = 20;
            StartSession(common);
        }

        // An enemy foot soldier as its prefab is authored (unit, size and health authoring, converted).
        protected override void AddPrefabs()
        {
            var raider = new GameObject("Raider");
            raider.AddComponent<UnitProxy>().baseData.type = Utility.EnumsStorage.UnitType.Swordsman;
            raider.AddComponent<UnitSizeProxy>().baseData.radius = 1f;
            raider.AddComponent<HealthProxy>().baseData.maxHealth = 50f;
            var prefab = AddPrefab(Raider, typeof(Enemy));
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

        }
    }
}
