// Test support: the game opened as the start opens it (scene 0, the boot data, then scene 1) and frames run until
// the main menu is up; the scene's objects read the way the player sees them.
using System;
using System.Reflection;
using Components.SingletonComponents;
using UI.HelpersStorage;
using UI.MainMenuScripts;
using Unity.Entities;
using UnityEngine.SceneManagement;
using Utility;
using Xunit;

namespace Tests
{
    public abstract class MenuTest : GameTest
    {
        // Opens scene 0 and runs frames until scene 1's main menu has woken (a few frames: the boot data load,
        // the prefab conversion, the scene switch), then a few more so its delayed tasks and Start have run.
        protected MainMenu OpenMenu(Action beforeMenu = null, int framesAfter = 5)
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            // A run of the player starts with the tutorial offer not yet dismissed (the flag is static).
            MainMenu.tutorialClosed = false;
            Program.OpenFirstScene();
            for (int i = 0; i < 100 && LoadedScene.buildIndex != 1; i++)
            {
                RunFrames();
                if (beforeMenu != null && EntityManager.GetOrCacheQuery(typeof(DefaultSettingsSingleton)).CalculateEntityCount() == 1)
                {
                    beforeMenu();
                    beforeMenu = null;
                }
            }
            Assert.Equal(1, LoadedScene.buildIndex);
            RunFrames(framesAfter);
            Assert.True(MainMenu.Instance != null, "no main menu\n" + Logged);
            return MainMenu.Instance;
        }

        // The tutorial offer the menu shows before a first mission screen: the player skips it.
        protected static void SkipTutorialOffer(MainMenu menu)
        {
            Assert.True(Field<UnityEngine.GameObject>(menu, "tutorialPanel").activeSelf);
            Click(Field<UnityEngine.UI.Button>(menu, "tutorialPanelSkipButton"));
        }

        // A left click on the button of a scene object, which is up and interactable.
        internal static void Click(UnityEngine.Component component)
        {
            var button = component.GetComponent<UnityEngine.UI.Button>();
            Assert.True(button.IsActive() && button.IsInteractable(), component.name + " can't be clicked");
            button.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current)
                { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });
        }

        // The object of the name under the parent, as the scene places it.
        internal static UnityEngine.Transform Named(UnityEngine.Component parent, string name) =>
            global::System.Linq.Enumerable.First(parent.GetComponentsInChildren<UnityEngine.Transform>(true), t => t.name == name);

        // The menu's hub button of the field's name, clicked.
        protected static void Click(MainMenu menu, string button) => Click(Field<MainMenuButton>(menu, button));

        // A profile made as a player makes one: New game (or, with a profile, the profile list's new profile button), the
        // name typed, Create.
        protected UI.ProfileManager CreateProfile(MainMenu menu, string name)
        {
            var profiles = Field<UI.ProfileManager>(menu, "_profileManager");
            if (Field<MainMenuButton>(menu, "newGameButton").gameObject.activeSelf)
                Click(menu, "newGameButton");
            else
            {
                Click(menu, "currentProfileButton");
                RunFrames(2);
                Click(Named(Field<UnityEngine.Canvas>(profiles, "_profilesListPanel"), "NewProfile"));
            }
            Field<TMPro.TMP_InputField>(profiles, "_profileNameInputField").text = name;
            Click(Field<UnityEngine.UI.Button>(profiles, "_createProfileButton"));
            return profiles;
        }

        // The confirm window's confirm button, clicked.
        protected static void Confirm(ConfirmWindow window)
        {
            Assert.True(window.Active);
            Click(Field<UnityEngine.UI.Button>(window, "_confirmButton"));
        }

        // The new game the menu asked for: its settings and the request for the loading scene.
        protected CurrentSettingsSingleton RequestedGame()
        {
            Assert.Equal(2, EntityManager.CreateEntityQuery(typeof(Components.RawComponents.LoadSceneData))
                .GetSingleton<Components.RawComponents.LoadSceneData>().sceneIndex);
            return EntityManager.GetObjectSingleton<CurrentSettingsSingleton>();
        }

        // The scene loaded last.
        protected Scene LoadedScene { get; private set; }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode) => LoadedScene = scene;

        public override void Dispose()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            base.Dispose();
        }

        protected DefaultSettingsSingleton DefaultSettings => EntityManager.GetObjectSingleton<DefaultSettingsSingleton>();
    }
}
