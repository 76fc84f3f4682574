using Components.SingletonComponents;
using Systems.InputSystems.PlayerActionGroups;
using Xunit;
using TimeScaleTaskType = Utility.EnumsStorage.TimeScaleTaskType;
using TimeSpeed = Utility.EnumsStorage.TimeSpeed;

namespace Tests
{
    // 3.22 Time control: the HUD's time buttons hand their task to the input handler, and the session clock applies it.
    public class TimeControlTests : RunningMatchTest
    {
        private CurrentSessionTimeSingleton Clock => Singleton<CurrentSessionTimeSingleton>();

        private void Press(TimeScaleTaskType task)
        {
            PlayerAction(PlayerActionType.GameTimeControl, (int)task);
            RunFrames(2);
        }

        [Fact]
        public void TheTimeButtonsSetTheSpeedAndThePauseStopsTheSessionClockUntilItIsToggledBack()
        {
            StartMatch();
            Play(TimeScaleTaskType.SecondSpeed);
            Assert.Equal(TimeSpeed.SecondSpeed, Clock.timeSpeed);
            Assert.Equal(2f, UnityEngine.Time.timeScale);

            Press(TimeScaleTaskType.TogglePause);
            var paused = Clock;
            RunFrames(3);
            Assert.Equal(TimeSpeed.Pause, Clock.timeSpeed);
            Assert.Equal(paused.elapsedTime, Clock.elapsedTime);
            Assert.True(Clock.elapsedTimeUnscaled > paused.elapsedTimeUnscaled);

            Press(TimeScaleTaskType.TogglePause);
            Assert.Equal(TimeSpeed.SecondSpeed, Clock.timeSpeed);
            Press(TimeScaleTaskType.Increase);
            Press(TimeScaleTaskType.Increase);
            Assert.Equal(TimeSpeed.ThirdSpeed, Clock.timeSpeed);
            Assert.Equal(4f, UnityEngine.Time.timeScale);
        }
    }
}
