using Components.RawComponents;
using Utility.EnumsStorage;
using Xunit;

namespace Tests
{
    // 3.32: the sandbox side panel's resource cheat, a one-off command the cheats system turns into resources.
    public class SandboxTests : RunningMatchTest
    {
        // The panel's "+value" button for wood (an amount the town hall's storage has room for), and a zero amount for stone, which adds nothing but is consumed too.
        [Fact]
        public void TheResourceCheatAddsItsAmountAndIsConsumed()
        {
            StartMatch();
            var wood = Singleton<CurrentWood>().CurrentAmount();
            var stone = Singleton<CurrentStone>().CurrentAmount();

            EntityManager.SetComponentData(EntityManager.CreateEntity(typeof(AddResourceCheatCommand)),
                new AddResourceCheatCommand { Type = ResourceType.Wood, Value = 50 });
            EntityManager.SetComponentData(EntityManager.CreateEntity(typeof(AddResourceCheatCommand)),
                new AddResourceCheatCommand { Type = ResourceType.Stone, Value = 0 });
            RunUntil(() => !Has<AddResourceCheatCommand>(), 10, "the cheat commands to be consumed");
            RunFrames(2);

            Assert.InRange(Singleton<CurrentWood>().CurrentAmount() - wood, 50, 55);
            Assert.InRange(Singleton<CurrentStone>().CurrentAmount() - stone, -10, 10);
        }
    }
}
