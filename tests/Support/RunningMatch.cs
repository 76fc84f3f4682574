// Test support for a match: a new game started through the program's own path (NewGame.Start), frames run until
// something the player would see happens, the match's singletons read, and the player's keys and the HUD's buttons
// (the game's speed too).
using System;
using System.Diagnostics;
using System.Threading;
using Components.SingletonComponents;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Entities;
using Utility.EnumsStorage;
using Xunit;

namespace Tests
{
    public abstract class RunningMatchTest : GameTest
    {
        // A new game from the menu, run until the match is up and a few frames on.
        protected void StartMatch()
        {
            Assert.True(NewGame.Start(World), "no match\n" + Logged);
            RunFrames(5);
        }

        // The mission panel (open at the start) closed with its HUD button, then the HUD's time button of the speed
        // pressed (the third: four seconds of session time a second).
        protected void Play(TimeScaleTaskType speed = TimeScaleTaskType.ThirdSpeed)
        {
            if (GameState.UIState.missionPanelOpened)
                Hud.Click("MissionPanelButton");
            RunFrames(2);
            Hud.Click(Hud.SpeedButton(speed));
            RunFrames(2);
            Assert.False(GameState.UIState.missionPanelOpened);
        }

        // The session clock, in seconds.
        protected float Now => Singleton<CurrentSessionTimeSingleton>().elapsedTime;

        // Frames until the session clock reaches the second.
        protected void RunUntilSecond(float second)
        {
            var clock = Stopwatch.StartNew();
            while (Now < second && clock.Elapsed.TotalSeconds < 300)
                RunFrames(5);
            Assert.True(Now >= second, $"the session clock stopped at {Now}\n{Logged}");
        }

        // After a load from the match: the frames of the unloading and loading scenes, with the key the loading
        // screen waits for, until the match runs again.
        protected void RunUntilRunningAgain(int maxSeconds = 60)
        {
            RunUntil(() => !Has<GameRunningSingleton>(), maxSeconds, "the match to unload");
            var clock = Stopwatch.StartNew();
            while (!Has<GameRunningSingleton>() && clock.Elapsed.TotalSeconds < maxSeconds)
            {
                Program.NewGameStep(true);
                RunFrames();
            }
            UnityStubs.PlayerHost.SetKey(UnityEngine.KeyCode.Return, false);
            Assert.True(Has<GameRunningSingleton>(), "the match did not run again\n" + Logged);
        }

        // Frames until done, for at most the given seconds (saves, loads and the map generator work on threads).
        protected void RunUntil(Func<bool> done, int maxSeconds, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < maxSeconds)
            {
                RunFrames();
                Thread.Sleep(1);
            }
            Assert.True(done(), $"waited for {what}; logged:\n{Logged}");
        }

        protected bool Has<T>() => !EntityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()).IsEmpty;

        protected T Singleton<T>() where T : struct, IComponentData =>
            EntityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()).GetSingleton<T>();

        // A key the catalogue binds pressed and let go, with the modifier keys held around it.
        protected void Press(UnityEngine.KeyCode key, params UnityEngine.KeyCode[] modifiers)
        {
            foreach (var modifier in modifiers)
                UnityStubs.PlayerHost.SetKey(modifier, true);
            UnityStubs.PlayerHost.SetKey(key, true);
            RunFrames(2);
            UnityStubs.PlayerHost.SetKey(key, false);
            RunFrames(2);
            foreach (var modifier in modifiers)
                UnityStubs.PlayerHost.SetKey(modifier, false);
        }

        protected static CurrentSettingsSingleton Settings => GameState.Settings;
    }
}
