using Components.SingletonComponents;
using UnityEngine;
using Xunit;
using TimeScaleTaskType = Utility.EnumsStorage.TimeScaleTaskType;
using TimeSpeed = Utility.EnumsStorage.TimeSpeed;

namespace Tests
{
    // Time control: the HUD's time buttons and the time keys (P toggles the pause, the keypad's plus speeds up) hand
    // their task to the input handler, and the session clock applies it.
    public class TimeControlTests : RunningMatchTest
    {
        private CurrentSessionTimeSingleton Clock => Singleton<CurrentSessionTimeSingleton>();

        [Fact]
        public void TheTimeButtonsSetTheSpeedAndThePauseStopsTheSessionClockUntilItIsToggledBack()
        {
            StartMatch();
            Play(TimeScaleTaskType.SecondSpeed);
            Assert.Equal(TimeSpeed.SecondSpeed, Clock.timeSpeed);
            Assert.Equal(2f, UnityEngine.Time.timeScale);

            Press(KeyCode.P);
            var paused = Clock;
            RunFrames(3);
            Assert.Equal(TimeSpeed.Pause, Clock.timeSpeed);
            Assert.Equal(paused.elapsedTime, Clock.elapsedTime);
            Assert.True(Clock.elapsedTimeUnscaled > paused.elapsedTimeUnscaled);

            Press(KeyCode.P);
            Assert.Equal(TimeSpeed.SecondSpeed, Clock.timeSpeed);
            Press(KeyCode.KeypadPlus);
            Press(KeyCode.KeypadPlus);
            Assert.Equal(TimeSpeed.ThirdSpeed, Clock.timeSpeed);
            Assert.Equal(4f, UnityEngine.Time.timeScale);
        }

        // Escape with nothing to cancel opens the in-game menu, which stops the session clock; a second Escape
        // closes it, and the clock goes on at the speed it had.
        [Fact]
        public void TheInGameMenuOpenedWithEscapeStopsTheClockUntilEscapeClosesIt()
        {
            StartMatch();
            Play(TimeScaleTaskType.SecondSpeed);
            Press(KeyCode.Escape);
            Assert.True(Systems.GameStateSystems.GameState.UIState.mainMenuOpened);
            var opened = Clock.elapsedTime;
            RunFrames(60);
            Assert.Equal(TimeSpeed.Pause, Clock.timeSpeed);
            Assert.Equal(opened, Clock.elapsedTime);

            Press(KeyCode.Escape);
            Assert.False(Systems.GameStateSystems.GameState.UIState.mainMenuOpened);
            Assert.Equal(TimeSpeed.SecondSpeed, Clock.timeSpeed);
            RunFrames(3);
            Assert.True(Clock.elapsedTime > opened);
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
