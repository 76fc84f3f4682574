using Components;
using Components.RawComponents;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Xunit;

namespace Tests
{
    public class WorkersTests : PlayTest
    {
        // The worker distribution hires free citizens to an ordered sawmill's worker places (its people price, 2)
        // as woodcutters (a site in construction is staffed too); once it is built they are its workers.
        [Fact]
        public void ABuiltSawmillGetsItsWoodcutters()
        {
            StartMatch();
            OrderBuilding(102, new float2(14f, 14f));

            RunFrames(600);
            var sawmill = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<SawmillHouse>(), ComponentType.Exclude<CurrentBuildingForConstruction>()).GetSingletonEntity();
            Assert.False(EntityManager.HasComponent<InConstruction>(sawmill));
            Assert.Equal(2, EntityManager.GetBuffer<WorkerPlace>(sawmill).Length);
            var woodcutters = EntityManager.CreateEntityQuery(typeof(Woodcutter), typeof(Worker)).ToComponentDataArray<Worker>(Allocator.Temp);
            Assert.Equal(2, woodcutters.Length);
            foreach (var worker in woodcutters)
                Assert.Equal(sawmill, worker.workerBuilding);
        }
    }
}
