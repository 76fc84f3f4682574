using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Xunit;

namespace Tests
{
    // Population, food and fear on mission 0's lifecycle settings (2 food a citizen every 10 s, a birth every
    // 30 s) and the game settings' fear radius, at the HUD's third speed.
    public class PopulationTests : RunningMatchTest
    {
        private int Count<T>() => EntityManager.CreateEntityQuery(typeof(T)).CalculateEntityCount();

        private int Food => Singleton<CurrentFood>().CurrentAmount();

        [Fact]
        public void CitizensAreBornEatTheStockFearTheWaveAndGoHungryWhenTheFoodRunsOut()
        {
            StartMatch();
            Play();
            int food = Food, citizens = Count<Citizen>();
            float Now() => Singleton<CurrentSessionTimeSingleton>().elapsedTime;

            RunUntil(() => Food < food, 30, "a food tick");
            RunUntil(() => Now() > 31f, 30, "a birth");
            Assert.True(Count<Citizen>() > citizens);
            Assert.Equal(0, Count<InFear>() + Count<FearTrigger>());

            RunUntil(() => Count<InFear>() + Count<FearTrigger>() > 0, 60, "the wave's enemies near the citizens");

            RunUntil(() => Count<Hungry>() > 0, 60, "hunger");
            Assert.Equal(0, Food);
            Assert.DoesNotContain("Exception", Logged);
            // Nor is a string the HUD shows on the way missing from its table (the hunger indicator's hint); the game
            // logs each one missing.
            RunFrames(30);
            Assert.DoesNotContain("has no key", Output);
        }
    }
}
