using Components.Commands;
using Components.SingletonComponents;
using Systems.InputSystems.PlayerActionGroups;
using Tests.Support;
using Xunit;
using TimeScaleTaskType = Utility.EnumsStorage.TimeScaleTaskType;
using TimeSpeed = Utility.EnumsStorage.TimeSpeed;

namespace Tests
{
    // 3.22 Time control: the HUD's time buttons become a TimeControlCommand with the task as its parameter, and the
    // session clock applies it.
    public class TimeControlTests : SessionTest
    {
        public TimeControlTests()
        {
            StartSession();
        }

        public override void Dispose()
        {
            UnityEngine.Time.timeScale = 1f;
            base.Dispose();
        }

        private CurrentSessionTimeSingleton Clock => Singleton<CurrentSessionTimeSingleton>();

        private void Press(TimeScaleTaskType task)
        {
            Act(PlayerActionType.GameTimeControl, (int)task);
        }

        [Fact]
        public void TheSpeedButtonsSetTheGameSpeedAndThePauseStopsTheSessionClock()
        {
            Assert.Equal(TimeSpeed.FirstSpeed, Clock.timeSpeed);

            Press(TimeScaleTaskType.SecondSpeed);
            Assert.Equal(TimeSpeed.SecondSpeed, Clock.timeSpeed);
            Assert.Equal(2f, UnityEngine.Time.timeScale);

            Press(TimeScaleTaskType.Pause);
            RunFrames(1);
            var paused = Clock;
            RunFrames(3);
            Assert.Equal(0f, UnityEngine.Time.timeScale);
            Assert.Equal(paused.elapsedTime, Clock.elapsedTime);
            Assert.True(Clock.elapsedTimeUnscaled > paused.elapsedTimeUnscaled);
        }

        [Fact]
        public void UnpausingReturnsToTheSpeedBeforeThePauseAndTheStepsStopAtTheEnds()
        {
            Press(TimeScaleTaskType.ThirdSpeed);
            Press(TimeScaleTaskType.TogglePause);
            Assert.Equal(TimeSpeed.Pause, Clock.timeSpeed);
            Press(TimeScaleTaskType.TogglePause);
            Assert.Equal(TimeSpeed.ThirdSpeed, Clock.timeSpeed);
            Assert.Equal(4f, UnityEngine.Time.timeScale);

            Press(TimeScaleTaskType.Increase);
            Assert.Equal(TimeSpeed.ThirdSpeed, Clock.timeSpeed);
            Press(TimeScaleTaskType.Decrease);
            Assert.Equal(TimeSpeed.SecondSpeed, Clock.timeSpeed);
            Press(TimeScaleTaskType.Pause);
            Press(TimeScaleTaskType.Decrease);
            Assert.Equal(TimeSpeed.Pause, Clock.timeSpeed);
        }
    }
}
