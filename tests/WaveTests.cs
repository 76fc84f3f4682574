using Components;
using Unity.Entities;
using Xunit;

namespace Tests
{
    // Enemy waves: the mission's wave comes when the session clock reaches its time, its enemies on the map.
    public class WaveTests : PlayTest
    {
        public WaveTests() => StartMatch();

        [Fact]
        public void TheMissionsWaveArrivesAtItsTime()
        {
            var enemies = EntityManager.CreateEntityQuery(typeof(Enemy), typeof(UnitBase));
            var clock = EntityManager.CreateEntityQuery(typeof(Components.SingletonComponents.CurrentSessionTimeSingleton));
            float Now() => clock.GetSingleton<Components.SingletonComponents.CurrentSessionTimeSingleton>().elapsedTime;
            while (Now() < 19f)
                RunFrames(30);
            Assert.Equal(0, enemies.CalculateEntityCount());

            while (Now() < 23f)
                RunFrames(30);

            Assert.Equal(2, enemies.CalculateEntityCount());
        }
    }
}
