using System.Linq;
using Components;
using Components.RawComponents;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Xunit;

namespace Tests
{
    public class ArmyTests : PlayTest
    {
        private int CountOf(int objectId)
        {
            using var ids = EntityManager.CreateEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { typeof(UnitBase), typeof(ObjectId) },
                None = new ComponentType[] { typeof(InTraining) }
            }).ToComponentDataArray<ObjectId>(Allocator.Temp);
            return ids.ToArray().Count(id => id.value == objectId);
        }

        // A new game with a barracks built as the player builds it (taken up with the command grid's keys, placed with a
        // click, the next one taken up dropped with a right click, and built by the town hall's builders), selected
        // with a click.
        private void StartWithBarracksSelected()
        {
            StartMatch();
            var place = new float2(14f, 14f);
            OrderBuilding(104, place);
            Click(place, 1);
            var barracks = SingletonEntity<Barraks>();
            for (int i = 0; i < 60 && EntityManager.HasComponent<InConstruction>(barracks); i++)
                RunFrames(30);
            Assert.False(EntityManager.HasComponent<InConstruction>(barracks), Logged);
            Click(place);
            Assert.True(EntityManager.HasComponent<Selected>(barracks));
        }

        // The selected barracks trains the archer bought from its shop (the archer's cell of the command grid):
        // the archer comes out after its training time and the town pays its price.
        [Fact]
        public void TheBarracksTrainsAUnitBoughtFromItsShop()
        {
            StartWithBarracksSelected();
            var archers = CountOf(301);
            var wood = Singleton<CurrentWood>().CurrentAmount();

            PressGridKey(PlayerActionType.StartTrainUnit, 301);
            Assert.Equal(archers, CountOf(301));
            RunFrames(60 * 8);
            Assert.Equal(archers + 1, CountOf(301));
            Assert.Equal(wood - 5, Singleton<CurrentWood>().CurrentAmount());
        }

        // A right click with the barracks selected, on ground the town hall lets the player see, puts the barracks'
        // rally flag there (the first free place by the point clicked).
        [Fact]
        public void ARightClickPutsTheSelectedBarracksRallyFlagThere()
        {
            StartWithBarracksSelected();
            var point = new float2(8f, 4f);
            Click(point, 1);
            var flag = EntityManager.GetComponentData<UnitTrainer>(SingletonEntity<Barraks>()).FlagPoint;
            Assert.True(math.distance(flag, point) < 2f, $"the flag at {flag}\n{Logged}");
            Assert.DoesNotContain("Exception", Logged);
        }

        // The barracks' flag key and a click on the ground set its rally point there: the archer it trains next walks
        // to the flag.
        [Fact]
        public void ATrainedUnitWalksToItsBarracksFlag()
        {
            StartWithBarracksSelected();
            var flag = new float2(-6f, -4f);
            PressGridKey(PlayerActionType.UnitTrainerFlag, -1);
            Click(flag);
            Assert.True(math.distance(EntityManager.GetComponentData<UnitTrainer>(SingletonEntity<Barraks>()).FlagPoint, flag) < 2f, Logged);

            PressGridKey(PlayerActionType.StartTrainUnit, 301);
            RunFrames(60 * 15);
            var archer = EntityManager.CreateEntityQuery(typeof(UnitBase), typeof(ObjectId)).ToEntityArray(Allocator.Temp).ToArray()
                .Single(unit => EntityManager.GetComponentData<ObjectId>(unit).value == 301 && !EntityManager.HasComponent<UnitOnTower>(unit));
            var at = EntityManager.GetComponentData<Unity.Transforms.Translation>(archer).Value.xz;
            Assert.True(math.distance(at, flag) < 3f, $"{at}\n{Logged}");
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
