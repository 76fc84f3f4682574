using System.Linq;
using Components;
using Components.RawComponents;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;
using Xunit;

namespace Tests
{
    // The command grid's functions of a selected building and the indicators over buildings.
    public class BuildingGridTests : PlayTest
    {
        private void Workers(BuildingWorkerActionType action, int frames)
        {
            PressGridKey(PlayerActionType.WorkerDistributionLimit, (int)action);
            RunFrames(frames);
        }

        // A click selects the mission's town hall; the key of the grid's "workers -" cell lets one of
        // its two workers go, and again the other: the town hall, left without workers, asks for its Paused indicator,
        // whose view then stands over it; the key of "workers +" fills a place again.
        [Fact]
        public void TheGridsWorkerKeysChangeASelectedBuildingsWorkersAndAnEmptiedOneShowsItsPausedIndicator()
        {
            StartMatch();
            var townHall = SingletonEntity<TownHall>();
            Click(EntityManager.GetComponentData<Translation>(townHall).Value.xz);
            Assert.Equal(2, EntityManager.GetBuffer<WorkerPlace>(townHall).Length);

            Workers(BuildingWorkerActionType.RemoveWorker, 60);
            Assert.Equal(1, EntityManager.GetComponentData<WorkersEmployment>(townHall).currentLimit);
            Assert.Equal(1, EntityManager.GetBuffer<WorkerPlace>(townHall).Length);

            Workers(BuildingWorkerActionType.RemoveWorker, 60);
            Assert.Equal(0, EntityManager.GetBuffer<WorkerPlace>(townHall).Length);
            var indicator = EntityManager.GetComponentData<IndicatorReference>(townHall).IndicatorEntity;
            var view = EntityManager.GetBuffer<LinkedEntityGroup>(indicator).AsNativeArray().ToArray().Skip(1).Select(l => l.Value)
                .Single(v => EntityManager.GetComponentData<IndicatorViewType>(v).Value == IndicatorType.Paused);
            Assert.Equal(UtilityMethods.GetIndicator(IndicatorType.Paused).Value.x, EntityManager.GetComponentData<ActiveIndicator>(view).Value.x);
            Assert.Equal(indicator, EntityManager.GetComponentData<Parent>(view).Value);
            var hall = EntityManager.GetComponentData<LocalToWorld>(townHall).Position;
            var above = EntityManager.GetComponentData<LocalToWorld>(view).Position;
            Assert.True(above.y > hall.y && math.distance(above.xz, hall.xz) < 5, $"view at {above}, town hall at {hall}");

            Workers(BuildingWorkerActionType.AddWorker, 300);
            Assert.Equal(1, EntityManager.GetBuffer<WorkerPlace>(townHall).Length);
        }
    }
}
