// Test support: a match started and left the way the player does it (the menu's new game, the loading screen's key,
// the in-game menu's buttons and their confirm window), with the scenes loaded on the way kept in order.
using System.Collections.Generic;
using System.Diagnostics;
using Components.SingletonComponents;
using UI.HelpersStorage;
using UI.MainMenuScripts;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Utility;
using Xunit;

namespace Tests
{
    public abstract class MatchTest : MenuTest
    {
        // The build index of each scene loaded since the test began, in order.
        protected readonly List<int> Scenes = new List<int>();

        protected MatchTest() => SceneManager.sceneLoaded += OnLoaded;

        void OnLoaded(Scene scene, LoadSceneMode mode) => Scenes.Add(scene.buildIndex);

        protected bool Running => !EntityManager.GetOrCacheQuery(typeof(GameRunningSingleton)).IsEmpty;

        // A new game of the campaign's first mission from the main menu; returns the in-game menu.
        protected MainMenu StartMatch()
        {
            Assert.True(NewGame.Start(World), "no match\n" + Logged);
            RunFrames(5);
            return InGameMenu();
        }

        protected static MainMenu InGameMenu()
        {
            Assert.True(MainMenu.Instance != null && MainMenu.Instance.inGame, "no in-game menu");
            return MainMenu.Instance;
        }

        // The in-game menu, hidden until then, opened as the player opens it: Escape (the default keys' cancel), pressed
        // until it shows (the first press closes the mission panel open at the match's start).
        protected MainMenu OpenInGameMenu()
        {
            var menu = InGameMenu();
            Assert.False(menu.Active || Systems.GameStateSystems.GameState.UIState.mainMenuOpened, "the in-game menu was open");
            for (int i = 0; i < 3 && !menu.Active; i++)
            {
                UnityStubs.PlayerHost.SetKey(UnityEngine.KeyCode.Escape, true);
                RunFrames(2);
                UnityStubs.PlayerHost.SetKey(UnityEngine.KeyCode.Escape, false);
                RunFrames(2);
            }
            Assert.True(menu.Active && Systems.GameStateSystems.GameState.UIState.mainMenuOpened, "the in-game menu did not open");
            return menu;
        }

        // Frames, with the loading screen's key held while it waits for one, until the match runs.
        protected void RunUntilMatch(int seconds = 60)
        {
            var clock = Stopwatch.StartNew();
            while (!Running && clock.Elapsed.TotalSeconds < seconds)
            {
                Program.NewGameStep(true);
                RunFrames();
            }
            UnityStubs.PlayerHost.SetKey(UnityEngine.KeyCode.Return, false);
            Assert.True(Running, "the match did not start\n" + Logged);
            RunFrames(5);
        }

        // Frames until the main menu of scene 1 is up.
        protected MainMenu RunUntilMenu()
        {
            for (int i = 0; i < 200 && (MainMenu.Instance == null || MainMenu.Instance.inGame); i++)
                RunFrames();
            Assert.True(MainMenu.Instance != null && !MainMenu.Instance.inGame, "no main menu\n" + Logged);
            RunFrames(5);
            return MainMenu.Instance;
        }

        public override void Dispose()
        {
            SceneManager.sceneLoaded -= OnLoaded;
            base.Dispose();
        }
    }
}
