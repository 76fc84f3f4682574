using Components;
using Components.RawComponents;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Transforms;
using Utility.EnumsStorage;
using Xunit;

namespace Tests
{
    // The command grid's functions of a selected building (jobs 3.1, 2.12).
    public class BuildingGridTests : PlayTest
    {
        // 3.1 / 2.12: a click selects the mission's town hall; the key of the grid's "workers -" cell lets one of its two
        // workers go, and the key of "workers +" fills the place again.
        [Fact]
        public void TheGridsWorkerKeysChangeASelectedBuildingsWorkers()
        {
            StartMatch();
            var townHall = SingletonEntity<TownHall>();
            Click(EntityManager.GetComponentData<Translation>(townHall).Value.xz);
            Assert.Equal(2, EntityManager.GetBuffer<WorkerPlace>(townHall).Length);

            PressGridKey(PlayerActionType.WorkerDistributionLimit, (int)BuildingWorkerActionType.RemoveWorker);
            RunFrames(60);
            Assert.Equal(1, EntityManager.GetComponentData<WorkersEmployment>(townHall).currentLimit);
            Assert.Equal(1, EntityManager.GetBuffer<WorkerPlace>(townHall).Length);

            PressGridKey(PlayerActionType.WorkerDistributionLimit, (int)BuildingWorkerActionType.AddWorker);
            RunFrames(300);
            Assert.Equal(2, EntityManager.GetBuffer<WorkerPlace>(townHall).Length);
        }
    }
}
