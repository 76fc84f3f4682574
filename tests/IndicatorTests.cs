using System.Linq;
using Components;
using Components.RawComponents;
using Unity.Entities;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;
using Xunit;

namespace Tests
{
    // 3.31: the indicators over the match's buildings and units.
    public class IndicatorTests : RunningMatchTest
    {
        // The sandbox side panel's wood button fills the town hall's storage (its 100 wood and 50 stone of 200, and 50
        // more): the storage asks for its StorageFull indicator, whose view then stands over the town hall.
        [Fact]
        public void AFullStorageShowsItsStorageFullIndicatorView()
        {
            StartMatch();
            var townHall = EntityManager.CreateEntityQuery(typeof(StorageBase), typeof(WoodStorage)).GetSingletonEntity();
            EntityManager.SetComponentData(EntityManager.CreateEntity(typeof(AddResourceCheatCommand)),
                new AddResourceCheatCommand { Type = ResourceType.Wood, Value = 50 });

            Entity Indicator() => EntityManager.HasComponent<IndicatorReference>(townHall)
                ? EntityManager.GetComponentData<IndicatorReference>(townHall).IndicatorEntity : Entity.Null;
            Entity[] Views() => Indicator() == Entity.Null ? new Entity[0]
                : EntityManager.GetBuffer<LinkedEntityGroup>(Indicator()).AsNativeArray().ToArray().Skip(1).Select(l => l.Value).ToArray();
            RunUntil(() => Views().Any(v => EntityManager.GetComponentData<IndicatorViewType>(v).Value == IndicatorType.StorageFull), 10,
                "the town hall's StorageFull indicator");
            RunFrames(2);

            var view = Views().Single(v => EntityManager.GetComponentData<IndicatorViewType>(v).Value == IndicatorType.StorageFull);
            Assert.Equal(UtilityMethods.GetIndicator(IndicatorType.StorageFull).Value.x, EntityManager.GetComponentData<ActiveIndicator>(view).Value.x);
            Assert.Equal(Indicator(), EntityManager.GetComponentData<Parent>(view).Value);
            var hall = EntityManager.GetComponentData<LocalToWorld>(townHall).Position;
            var above = EntityManager.GetComponentData<LocalToWorld>(view).Position;
            Assert.True(above.y > hall.y && Unity.Mathematics.math.distance(above.xz, hall.xz) < 5, $"view at {above}, town hall at {hall}");
        }
    }
}
