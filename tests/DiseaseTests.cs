using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Unity.Entities;
using Unity.Mathematics;
using Xunit;

namespace Tests
{
    // Disease: mission 0's fever starts on one citizen between 60 and 70 s, and a hospital's doctors cure the
    // sick in its radius (the HUD's third speed).
    public class DiseaseTests : PlayTest
    {
        [Fact]
        public void TheFeverStartsAtItsTimeAndTheHospitalsDoctorsCureTheSick()
        {
            StartMatch();
            Hud.Click("_thirdSpeed");
            OrderBuilding(2601, new float2(14f, 14f));
            var sick = EntityManager.CreateEntityQuery(typeof(Disease), typeof(Citizen));
            float Now() => Singleton<CurrentSessionTimeSingleton>().elapsedTime;

            while (sick.IsEmpty && Now() < 80f)
                RunFrames(1);
            Assert.InRange(Now(), 60f, 71f);
            Assert.Equal(2, Count(typeof(Doctor)));
            var patient = sick.GetSingletonEntity();
            float since = Now();

            while (EntityManager.HasComponent<Disease>(patient) && Now() < since + 30f)
                RunFrames(1);
            Assert.False(EntityManager.HasComponent<Disease>(patient));
            Assert.False(EntityManager.HasComponent<Dead>(patient));
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
