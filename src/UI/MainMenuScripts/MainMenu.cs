/*
 * Runs both the main menu and the in-mission pause menu from one MonoBehaviour. It wires the menu
 * buttons, side panels and parallax background, and turns clicks into panel changes or ECS
 * requests. The serialized inGame flag picks the mode. Outside a mission it sets up profiles, the
 * campaign map and localization refresh, and may reopen a panel chosen by
 * Options.Instance.currentMenuOpenState. Inside a mission it pauses and resumes the session clock
 * and holds an autosave-interrupt entity while open. Starting, restarting and leaving missions
 * work by creating entities (CurrentSettingsSingleton, RestartData, LoadSceneData) in the default
 * world, never by loading scenes directly.
 */
using System;
using System.Linq;
using Audio;
using Components.RawComponents;
using Components.SingletonComponents;
using DG.Tweening;
using FMODUnity;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.New;
using UI.Sandbox;
using UnityEngine.SceneManagement;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Options;
using Unity.Entities;
using Utility;
using Text = TMPro.TMP_Text;
using Object = UnityEngine.Object;
using ConfigOverrides = ScriptableObjectDefinitions.ConfigOverrides;

namespace UI.MainMenuScripts {
	/// <summary>
	/// ICancelHandler lets the UI cancel event return the out-of-mission menu to its root, and
	/// IHintManager lets hintable elements drive the mouse hint, which only works out of mission.
	/// </summary>
	public class MainMenu : MonoBehaviour, ICancelHandler, IHintManager {
		[SerializeField] private MenuOptions menuOptionsPanel;
		[SerializeField] private SavedGames savedGamesPanel;
		[SerializeField] private CampaignMap campaignMap;
		[SerializeField] private ConfirmWindow confirmWindow;
		[SerializeField] private Canvas menuButtons;
		/// <summary>
		/// Filled in Awake from the DefaultSettingsSingleton entity; the button colors, the
		/// tutorial mission, global settings for new games and the hint delay are all read from it.
		/// </summary>
		[HideInInspector]
		public DefaultSettingsSingleton defaultSettings;
		[SerializeField] private MenuParallax _parallax;
		[SerializeField] private GameObject tutorialPanel;
		[SerializeField] private Button tutorialPanelSkipButton;
		[SerializeField] private GameObject particles;

		[SerializeField] private MainMenuButton tutorialButton;
		[SerializeField] private MainMenuButton optionsButton;
		[SerializeField] private MainMenuButton creditsButton;
		[SerializeField] private MainMenuButton quitButton;
		[SerializeField] private MainMenuButton quitToMenuButton;
		[SerializeField] private MainMenuButton returnButton;
		[SerializeField] private MainMenuButton restartButton;
		[SerializeField] private MainMenuButton saveButton;
		[SerializeField] private MainMenuButton loadButton;
		[SerializeField] private MainMenuButton continueButton;
		[SerializeField] private MainMenuButton endlessGameButton;
		[SerializeField] private MainMenuButton campaignButton;
		[SerializeField] private MainMenuButton newGameButton;
		[SerializeField] private MainMenuButton currentProfileButton;
		[SerializeField] private MainMenuButton specialMissionButton;
		[SerializeField] private MainMenuButton quitToMissionButton;
		[SerializeField] private MainMenuButton sandboxButton;

		[SerializeField] private ProfileManager _profileManager;
		[SerializeField] private GameObject _emptyObject;
		[SerializeField] private Credits _credits;
		[SerializeField] private SpecialMissionsPanel _specialMissionsPanel;
		[SerializeField] private SandboxPanel _sandboxPanel;
		[SerializeField] private EndlessMissionsPanel _endlessPanel;

		[SerializeField] private MouseHint _hint;
		[SerializeField] private RectTransform _uiContentRectTransform;

		/// <summary>
		/// Set in the inspector; it selects the Awake branch and gates clock toggling, the autosave
		/// interruptor, cancel handling and every hint method.
		/// </summary>
		public bool inGame;
		/// <summary>
		/// Tracks the canvas enabled flag, which Hide and ShowCreditsProcess clear and
		/// ShowAsInitialState and HideCredits set.
		/// </summary>
		public bool Active => _canvas.enabled;
		public EntityManager entityManager;
		private Canvas _canvas;
		/// <summary>
		/// ShowAsInitialState creates an AutoSaveInterruptCommand entity only when this query is
		/// empty, and Hide destroys its singleton, so at most one exists from this menu while it is
		/// open.
		/// </summary>
		private EntityQuery _autosaveInterruptor;
		/// <summary>
		/// Makes the SetAllDirty pass over child texts run once per instance, on the first
		/// ShowAsInitialState.
		/// </summary>
		private bool _textsUpdated;
		/// <summary>
		/// Static, so it outlives scene reloads in the same session; once CloseTutorial sets it,
		/// OpenButTutorial stops showing the tutorial panel even if the profile lacks the -1
		/// marker.
		/// </summary>
		public static bool tutorialClosed = false;
		/// <summary>
		/// Holds whichever MainMenu ran Awake last.
		/// </summary>
		private static MainMenu _instance;
		public static MainMenu Instance => _instance;
		private Sequence _creditsSequence;
		
		/// <summary>
		/// Handle of the pending delayed hint show; HideHint and ShowHint remove it first so an
		/// older delayed show cannot fire later.
		/// </summary>
		private DelayedTask _showMouseHintTask;

		/// <summary>
		/// The settings singleton must be read before the button loop, because buttons without
		/// their own colors take them from its menu color set.
		/// </summary>
		private void Awake() {
			_instance = this;

			// Sound settings are applied in all cases except one: the in-mission menu, with the
			// mission opened from the menu and a start cutscene present.
			if (!inGame || Options.Options.Instance.currentMissionOpenState != MissionOpenState.Menu ||
			    !GameState.Settings.missionDifficultyConfiguration.cutScenesConfig.startScene.Exist) {
				Options.Options.Instance.SoundAdjustToCurrentSettings();
			}

			_canvas = GetComponent<Canvas>();
			entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
			// The handler always returns true, so quitting is never held back by this
			// subscription.
			Application.wantsToQuit += OnApplicationQuitHandler;
			defaultSettings = entityManager.GetComponentData<DefaultSettingsSingleton>(entityManager
				.GetOrCacheQuery(typeof(DefaultSettingsSingleton)).GetSingletonEntity());
			_autosaveInterruptor = entityManager.GetOrCacheQuery(typeof(AutoSaveInterruptCommand));

			// Passing true includes inactive objects, so every MainMenuButton in the loaded scenes
			// is initialized, not only the children of this menu.
			MainMenuButton[] buttons = FindObjectsOfType<MainMenuButton>(true);
			foreach (MainMenuButton button in buttons) {
				// A selectedColor left at Color.clear marks a button that takes its highlighted,
				// default and disabled colors from the global menu color set; others keep their
				// own.
				if (button.selectedColor == Color.clear) {
					button.Init(defaultSettings.сommonConfiguration.globalSettings.data.uiSettings.menuColorSet.highlightedColor2,
						defaultSettings.сommonConfiguration.globalSettings.data.uiSettings.menuColorSet.defaultColor2,
						defaultSettings.сommonConfiguration.globalSettings.data.uiSettings.menuColorSet.notInteractableColor);
					continue;
				}

				button.Init();
			}

			savedGamesPanel.Init(defaultSettings.сommonConfiguration, this);
			// Gives the saves panel UpdateLoadButton as its refresh callback, so Load and Continue
			// visibility follows changes to the save list.
			savedGamesPanel.SetRefreshHandler(UpdateLoadButton);
			if (!inGame) {
				_profileManager.Init();
				UpdateProfileState();
				campaignMap.Init(this);
				// The AudioManager is a managed component on a singleton entity; the menu switches
				// music to the menu state on entry.
				entityManager.GetComponentObject<AudioManager>(entityManager.GetOrCacheQuery(typeof(AudioManager))
					.GetSingletonEntity()).SetMusicState(MusicState.Menu);

				// создаём обновлятор текста
				GameObject updater = new();
				updater.AddComponent<TextUpdater>();

				tutorialPanel.SetActive(false);
				// The state was set before the previous scene left the mission, for example by
				// ConfirmQuitToMissions. The campaign map opens at once, while the other panels
				// are shown three frames later through UIUpdater.
				switch (Options.Options.Instance.currentMenuOpenState) {
					case MenuOpenState.CampaignWin:
					case MenuOpenState.CampaignLose:
					case MenuOpenState.ChangedBranch:
						campaignMap.Open(dontTutorial: false);
						break;
					case MenuOpenState.BlockMission:
						UIUpdater.CreateDelayedTaskForFrames(_specialMissionsPanel.Show, 3);
						break;
					case MenuOpenState.Endless:
						UIUpdater.CreateDelayedTaskForFrames(_endlessPanel.Show, 3);
						break;
					case MenuOpenState.Sandbox:
						UIUpdater.CreateDelayedTaskForFrames(_sandboxPanel.Show, 3);
						break;
					case MenuOpenState.Default:
					default: break;
				}

				// On portrait screens, a match value of 0 makes the CanvasScaler scale by width
				// only.
				if (Screen.width < Screen.height)
					GetComponentInParent<CanvasScaler>().matchWidthOrHeight = 0;

				// Subscribed only out of mission; OnDestroy unsubscribes under the same condition,
				// so the pair stays balanced.
				LocalizationStrings.OnLocalizationChanged += UpdateLocalizationHandler;
			}
			else {
				savedGamesPanel.RefreshSaves();
				// Particles stay off in a mission until ShowAsInitialState opens the menu.
				particles.SetActive(false);
				CurrentSettingsSingleton currentSettings =
					entityManager.GetComponentData<CurrentSettingsSingleton>(entityManager
						.GetOrCacheQuery(typeof(CurrentSettingsSingleton)).GetSingletonEntity());
				// Quit-to-missions is offered for every mission type except the tutorial.
				quitToMissionButton.gameObject.SetActive(currentSettings.missionConfiguration.type !=
				                                         MissionConfiguration.MissionType.Tutorial);
			}

			UpdateLoadButton();

			// SetDefault puts the background at its rest position without animating.
			_parallax.Init();
			_parallax.SetDefault();
		}

		/// <summary>
		/// Options and Quit are deselected without a check; every other button is null-checked, so
		/// fields left unassigned in the inspector are skipped.
		/// </summary>
		public void DeselectAllButtons() {
			optionsButton.Deselect();
			quitButton.Deselect();
			if (tutorialButton != null) {
				tutorialButton.Deselect();
			}

			if (creditsButton != null) {
				creditsButton.Deselect();
			}

			if (quitToMenuButton != null) {
				quitToMenuButton.Deselect();
			}

			if (returnButton != null) {
				returnButton.Deselect();
			}

			if (restartButton != null) {
				restartButton.Deselect();
			}

			if (saveButton != null) {
				saveButton.Deselect();
			}

			if (loadButton != null) {
				loadButton.Deselect();
			}

			if (continueButton != null) {
				continueButton.Deselect();
			}

			if (endlessGameButton != null) {
				endlessGameButton.Deselect();
			}

			if (campaignButton != null) {
				campaignButton.Deselect();
			}

			if (currentProfileButton != null) {
				currentProfileButton.Deselect();
			}

			if (newGameButton != null) {
				newGameButton.Deselect();
			}

			if (quitToMissionButton != null) {
				quitToMissionButton.Deselect();
			}
		}

		/// <summary>
		/// A null or empty profile name shows only New Game. Any name hides New Game, shows the
		/// mode buttons and writes the name into the profile button's text. The saves list and Load
		/// button are refreshed after the switch either way.
		/// </summary>
		public void UpdateProfileState() {
			if (string.IsNullOrEmpty(Profiles.ProfileName)) {
				newGameButton.gameObject.SetActive(true);
				tutorialButton.gameObject.SetActive(false);
				endlessGameButton.gameObject.SetActive(false);
				specialMissionButton.gameObject.SetActive(false);
				campaignButton.gameObject.SetActive(false);
				currentProfileButton.gameObject.SetActive(false);
				sandboxButton.gameObject.SetActive(false);
				_emptyObject.SetActive(false);
			}
			else {
				newGameButton.gameObject.SetActive(false);
				tutorialButton.gameObject.SetActive(true);
				endlessGameButton.gameObject.SetActive(true);
				campaignButton.gameObject.SetActive(true);
				currentProfileButton.gameObject.SetActive(true);
				specialMissionButton.gameObject.SetActive(true);
				sandboxButton.gameObject.SetActive(true);
				currentProfileButton.GetComponentInChildren<Text>().text = Profiles.ProfileName;
				_emptyObject.SetActive(true);
			}

			savedGamesPanel.RefreshSaves();
			UpdateLoadButton();
		}

		/// <summary>
		/// The || short-circuits: with no saves, LoadLastSaveIfUncompleted is never called. A false
		/// result from it also falls back to the campaign map, with the open state set to
		/// CampaignWin.
		/// </summary>
		public void ContinueGame() {
			AudioManager.PlayUISound(UIAudioEvent.Click);
			if (!SavedGames.HasSaves() || !savedGamesPanel.LoadLastSaveIfUncompleted(DeselectAllButtons)) {
				// кампания
				Options.Options.Instance.currentMenuOpenState = MenuOpenState.CampaignWin;
				campaignMap.Open(dontTutorial: false);
				UpdateProfileState();
			}
			else {
				DeselectAllButtons();
				continueButton.Select();
			}
		}

		/// <summary>
		/// Gates the mode buttons on the tutorial offer. If the profile has no -1 in its completed
		/// ids and the panel was not closed this session, it shows the panel and defers the action
		/// to Skip. The action runs only when Skip is pressed. Otherwise the action runs at once.
		/// </summary>
		private void OpenButTutorial(Action onCancelTutorialAction) {
			if (!Profiles.CurrentProfileData.completedMissionIds.Contains(-1) && !tutorialClosed) {
				tutorialPanel.SetActive(true);
				// Clearing the listeners first stops actions from earlier calls from stacking up
				// on the one skip button.
				tutorialPanelSkipButton.onClick.RemoveAllListeners();
				tutorialPanelSkipButton.onClick.AddListener(() => {
					onCancelTutorialAction?.Invoke();
					CancelTutorial();
				});
				return;
			}

			onCancelTutorialAction?.Invoke();
		}

		public void NewEndlessGame(MissionConfiguration config, ConfigOverrides.EndlessOverride endlessOverrideInstance) {
			savedGamesPanel.Close();
			AudioManager.PlayUISound(UIAudioEvent.Click);
			// A new endless run starts at difficulty index 0 with the default global settings.
			var currentSettings = new CurrentSettingsSingleton
			{
				globalSettings = defaultSettings.сommonConfiguration.globalSettings,
				missionConfiguration = config,
				difficultyIndex = 0, isNewGame = true
			};
			// The override edits the settings struct by ref before StartNewGame copies it into the
			// singleton, so its changes reach the mission.
			endlessOverrideInstance.OverrideMissionConfig(ref currentSettings, false);
			StartNewGame(currentSettings);
			// Read by Awake of the in-mission menu when it decides whether to apply sound
			// settings.
			Options.Options.Instance.currentMissionOpenState = MissionOpenState.Menu;
		}

		public void NewTutorialGame() {
			AudioManager.PlayUISound(UIAudioEvent.Click);
			savedGamesPanel.Close();
			var currentSettings = new CurrentSettingsSingleton
			{
				globalSettings = defaultSettings.сommonConfiguration.globalSettings,
				missionConfiguration = defaultSettings.сommonConfiguration.tutorialMission, difficultyIndex = 0,
				isNewGame = true
			};
			DeselectAllButtons();
			StartNewGame(currentSettings);
			tutorialButton.Select();
			Options.Options.Instance.currentMissionOpenState = MissionOpenState.Menu;
		}

		public void LoadGame() {
			AudioManager.PlayUISound(UIAudioEvent.Click);
			DeselectAllButtons();
			loadButton.Select();
			// The profile list exists only out of mission, so it is closed only there.
			if (!inGame)
				HideProfiles();

			// The saves panel opens in load mode in the parallax callback, after the forward
			// animation ends.
			_parallax.AnimateForward(() => ShowSavedGamePanel(false));
		}

		public void SaveGame() {
			AudioManager.PlayUISound(UIAudioEvent.Click);
			DeselectAllButtons();
			saveButton.Select();
			// Same path as LoadGame, but true opens the panel in save mode.
			_parallax.AnimateForward(() => ShowSavedGamePanel(true));
		}

		private void ShowSavedGamePanel(bool withSave) {
			savedGamesPanel.Open(withSave);
		}

		public void CampaignButton() {
			OpenButTutorial(OpenCampaignMap);
		}

		public void OpenCampaignMap() {
			AudioManager.PlayUISound(UIAudioEvent.Click);
			campaignMap.Open(dontTutorial: false);
			savedGamesPanel.Close();
			DeselectAllButtons();
			campaignButton.Select();
			HideProfiles();
		}

		public void HideProfiles() {
			if (_profileManager != null) {
				_profileManager.CloseProfileList();
			}
		}

		public void ShowProfiles() {
			AudioManager.PlayUISound(UIAudioEvent.Click);
			_parallax.AnimateForward(ShowProfilesProcess);
			// The profile button is highlighted at once, while the list opens only after the
			// parallax animation ends.
			currentProfileButton.Select();
		}

		public void SpecialMissionsButton() {
			OpenButTutorial(ShowSpecialMissions);
		}

		public void ShowSpecialMissions() {
			AudioManager.PlayUISound(UIAudioEvent.Click);
			_specialMissionsPanel.Show();
			savedGamesPanel.Close();
			DeselectAllButtons();
			HideProfiles();
		}

		public void SandboxButton() {
			OpenButTutorial(ShowSandbox);
		}

		public void ShowSandbox() {
			AudioManager.PlayUISound(UIAudioEvent.Click);
			_sandboxPanel.Show();
			savedGamesPanel.Close();
			DeselectAllButtons();
			HideProfiles();
		}

		public void OpenEndlessGameButton() {
			OpenButTutorial(ShowEndlessGames);
		}

		public void ShowEndlessGames() {
			AudioManager.PlayUISound(UIAudioEvent.Click);
			_endlessPanel.Show();
			savedGamesPanel.Close();
			DeselectAllButtons();
			HideProfiles();
		}

		public void ShowProfilesProcess() {
			savedGamesPanel.Close();
			DeselectAllButtons();
			_profileManager.OpenProfileList();
		}

		public void ShowOptions() {
			AudioManager.PlayUISound(UIAudioEvent.Click);
			optionsButton.Select();
			_parallax.AnimateForward(ShowOptionsProcess);
		}

		private void ShowOptionsProcess() {
			savedGamesPanel.Close();
			HideProfiles();
			// Disabling the button canvas here is undone by ShowAsInitialState, which re-enables
			// menuButtons.
			HideButtons();
			menuOptionsPanel.Show();
			DeselectAllButtons();
		}

		/// <summary>
		/// Resets to the menu root and closes whatever panel is open. instant snaps the parallax
		/// back instead of animating it. In a mission it toggles the session clock and makes sure
		/// one autosave-interrupt entity exists.
		/// </summary>
		public void ShowAsInitialState(bool instant = false) {
			menuButtons.enabled = true;
			UpdateLoadButton();
			DeselectAllButtons();

			if (instant) _parallax.SetDefault();
			else _parallax.AnimateBack(null);

			if (inGame) {
				ToggleWindowTime();

				if (_autosaveInterruptor.IsEmpty) {
					entityManager.CreateEntity(typeof(AutoSaveInterruptCommand));
				}
				particles.SetActive(true);

				// Checked before the canvas is enabled below, so saves are refreshed only when the
				// menu goes from hidden to shown.
				if (!_canvas.enabled) {
					savedGamesPanel.RefreshSaves();
				}
			}

			_canvas.enabled = true;

			if (!_textsUpdated) {
				// Marking every child TMP text dirty forces one full rebuild of layout and mesh on
				// the first show.
				Text[] textMeshProUGUIs = GetComponentsInChildren<Text>();
				foreach (var VARIABLE in textMeshProUGUIs) {
					VARIABLE.SetAllDirty();
				}

				_textsUpdated = true;
			}

			if (campaignMap != null && campaignMap.Active) {
				campaignMap.Close();
			}

			if (_credits != null) {
				HideCredits();
			}

			if (_profileManager != null && _profileManager.Active) {
				_profileManager.CloseProfileList();
				_profileManager.CloseNewProfilePanel();
			}

			if (menuOptionsPanel.Active) {
				menuOptionsPanel.Hide();
			}

			if (savedGamesPanel.Active) {
				savedGamesPanel.Close();
			}

			// Selecting this object routes cancel events to OnCancel through the EventSystem.
			EventSystem.current.SetSelectedGameObject(gameObject);
		}

		/// <summary>
		/// The session clock's window task: the next frame it stops the clock while the menu is open
		/// and lets it go on when the menu is closed.
		/// </summary>
		private void ToggleWindowTime() {
			// The command is an entity carrying TimeControlCommand plus a parameter holding the
			// ToggleWindow task type as an int.
			entityManager.SetComponentData(entityManager.CreateEntity(typeof(Components.Commands.TimeControlCommand), typeof(Components.Commands.CommandParameterData)),
				Components.Commands.CommandParameterData.Get((int)global::Utility.EnumsStorage.TimeScaleTaskType.ToggleWindow));
		}

		/// <summary>
		/// Load and Continue are shown only while at least one save exists; Continue is
		/// null-checked because it may be unassigned.
		/// </summary>
		public void UpdateLoadButton() {
			loadButton.gameObject.SetActive(SavedGames.HasSaves());
			if (continueButton != null) {
				continueButton.gameObject.SetActive(SavedGames.HasSaves());
			}
		}

		public void HideButtons() {
			menuButtons.enabled = false;
		}

		/// <summary>
		/// Outer close requests do nothing while the parallax is animating, a confirm dialog, the
		/// options panel or the save-name entry is open.
		/// </summary>
		public void TryOuterHide() {
			if (_parallax.InProcess
			    || confirmWindow.Active
			    || menuOptionsPanel.Active
			    || savedGamesPanel.EnterSaveNameActive)
				return;

			Hide();
		}

		/// <summary>
		/// Closing always hides the canvas, buttons and confirm dialog. In a mission it also
		/// toggles the clock back and removes the autosave-interrupt entity created by
		/// ShowAsInitialState.
		/// </summary>
		public void Hide() {
			AudioManager.PlayUISound(UIAudioEvent.DisabledClick);
			_canvas.enabled = false;
			HideButtons();
			DeselectAllButtons();
			confirmWindow.Hide();

			if (inGame) {
				ToggleWindowTime();
				if (!_autosaveInterruptor.IsEmpty) {
					entityManager.DestroyEntity(_autosaveInterruptor.GetSingletonEntity());
				}

				menuOptionsPanel.Hide();
				savedGamesPanel.Close();
				particles.SetActive(false);
			}

			EventSystem.current.SetSelectedGameObject(null);
		}

		/// <summary>
		/// Confirming plays the close sound and calls Application.Quit; declining only clears
		/// button highlights. The message text differs between in-mission and menu.
		/// </summary>
		public void Exit() {
			DeselectAllButtons();
			HideProfiles();
			quitButton.Select();
			confirmWindow.ShowTwoButtons(
				LocalizationStrings.GetUIString("menu_quit_tittle"),
				inGame ? LocalizationStrings.GetUIString("menu_quit_mission_text") : LocalizationStrings.GetUIString("menu_quit_text"),
				delegate {
					AudioManager.PlayUISound(UIAudioEvent.CloseClick);
					Application.Quit();
				}, DeselectAllButtons);
		}

		private bool OnApplicationQuitHandler() {
			return true;
		}

		/// <summary>
		/// Requires that no CurrentSettingsSingleton exist yet, because SetSingleton needs exactly
		/// one matching entity. The new game then starts through a LoadSceneData request for scene
		/// index 2.
		/// </summary>
		public void StartNewGame(CurrentSettingsSingleton currentSettings) {
			entityManager.CreateEntity(typeof(CurrentSettingsSingleton));
			entityManager.GetOrCacheQuery(typeof(CurrentSettingsSingleton)).SetSingleton(currentSettings);
			Entity loadScene = entityManager.CreateEntity(typeof(LoadSceneData));
			entityManager.SetComponentData(loadScene, new LoadSceneData()
				{ sceneIndex = 2, sceneLoadMode = LoadSceneMode.Single });
		}

		public void ConfirmQuitToMenu() {
			AudioManager.PlayUISound(UIAudioEvent.Click);
			DeselectAllButtons();
			quitToMenuButton.Select();
			confirmWindow.ShowTwoButtons(
				LocalizationStrings.GetUIString("menu_quit_menu_tittle"),
				LocalizationStrings.GetUIString("menu_quit_menu_text"),
				delegate {
				   Options.Options.Instance.currentMenuOpenState = MenuOpenState.Default;
					QuitToMenu();
				}, DeselectAllButtons);
		}

		/// <summary>
		/// Does nothing when no GameRunningSingleton exists. Otherwise that entity is destroyed
		/// before the LoadSceneData request for scene index 5 is created.
		/// </summary>
		public void QuitToMenu() {
			EntityQuery gameRunningEntityQuery = entityManager.GetOrCacheQuery(typeof(GameRunningSingleton));
			if (gameRunningEntityQuery.IsEmpty) return;
			entityManager.DestroyEntity(gameRunningEntityQuery.GetSingletonEntity());
			Entity loadScene = entityManager.CreateEntity(typeof(LoadSceneData));
			entityManager.SetComponentData(loadScene, new LoadSceneData()
				{ sceneIndex = 5, sceneLoadMode = LoadSceneMode.Single });
			DeselectAllButtons();
		}

		/// <summary>
		/// The chosen mission type sets the menu open state that the next menu's Awake reads.
		/// Campaign and Tutorial map to CampaignLose, which opens the campaign map. Endless, Block
		/// and Sandbox reopen their own panels three frames in. Any other type leaves the menu at
		/// Default.
		/// </summary>
		public void ConfirmQuitToMissions() {
			AudioManager.PlayUISound(UIAudioEvent.Click);
			DeselectAllButtons();

			quitToMissionButton.Select();
			confirmWindow.ShowTwoButtons(
				LocalizationStrings.GetUIString("menu_quit_to_maps_title"),
				LocalizationStrings.GetUIString("menu_quit_menu_text"),
				delegate {
					switch (GameState.Settings.missionConfiguration.type) {
						case MissionConfiguration.MissionType.Campaign:
						case MissionConfiguration.MissionType.Tutorial:
							Options.Options.Instance.currentMenuOpenState = MenuOpenState.CampaignLose;
							break;
						case MissionConfiguration.MissionType.Endless:
							Options.Options.Instance.currentMenuOpenState = MenuOpenState.Endless;
							break;
						case MissionConfiguration.MissionType.Block:
							Options.Options.Instance.currentMenuOpenState = MenuOpenState.BlockMission;
							break;
						case MissionConfiguration.MissionType.Sandbox:
							Options.Options.Instance.currentMenuOpenState = MenuOpenState.Sandbox;
							break;
						default:
							Options.Options.Instance.currentMenuOpenState = MenuOpenState.Default;
							break;
					}

					QuitToMenu();
				}, DeselectAllButtons);
		}

		/// <summary>
		/// The -1 entry is the marker OpenButTutorial checks; it is written to the saved profile,
		/// so the tutorial offer stays off for this profile later.
		/// </summary>
		public void CancelTutorial() {
			AudioManager.PlayUISound(UIAudioEvent.CloseClick);
			Profiles.CurrentProfileData.completedMissionIds.Add(-1);
			Profiles.SaveProfileToJson(true);
			CloseTutorial();
		}

		public void CloseTutorial() {
			tutorialPanel.SetActive(false);
			tutorialClosed = true;
		}

		/// <summary>
		/// The Restart mission state is set as soon as the dialog opens, whichever button is then
		/// pressed.
		/// </summary>
		public void ConfirmRestart() {
			DeselectAllButtons();
			savedGamesPanel.Close();
			restartButton.Select();
			confirmWindow.ShowTwoButtons(
				LocalizationStrings.GetUIString("menu_restart_tittle"),
				LocalizationStrings.GetUIString("menu_restart_text"),
				RestartMission, DeselectAllButtons);
			Options.Options.Instance.currentMissionOpenState = MissionOpenState.Restart;
		}

		/// <summary>
		/// Requires a running mission, since GetSingletonEntity needs exactly one
		/// GameRunningSingleton. The RestartData entity carries mission id, difficulty and seed;
		/// seedOverride defaults to 0.
		/// </summary>
		public void StartNewMissionFromGame(int missionId, int difficultyIndex, int seedOverride = 0) {
			entityManager.DestroyEntity(entityManager.GetOrCacheQuery(typeof(GameRunningSingleton))
				.GetSingletonEntity());
			entityManager.SetComponentData(entityManager.CreateEntity(typeof(RestartData)), new RestartData()
			{
				missionId = missionId,
				difficultyIndex = difficultyIndex,
				seedOverride = seedOverride
			});
			entityManager.SetComponentData(entityManager.CreateEntity(typeof(LoadSceneData)), new LoadSceneData()
				{ sceneIndex = 5, sceneLoadMode = LoadSceneMode.Single });
		}

		/// <summary>
		/// Unlike the public overload, this one takes no seed but copies the sandbox and endless
		/// overrides from the current settings, so a restart keeps them.
		/// </summary>
		private void StartNewMissionFromGame(CurrentSettingsSingleton currentSettings) {
			entityManager.DestroyEntity(entityManager.GetOrCacheQuery(typeof(GameRunningSingleton))
				.GetSingletonEntity());
			entityManager.SetComponentData(entityManager.CreateEntity(typeof(RestartData)), new RestartData()
			{
				missionId = currentSettings.missionConfiguration.missionId,
				difficultyIndex = currentSettings.difficultyIndex,
				sandboxOverride = currentSettings.sandboxOverride,
				endlessOverride = currentSettings.endlessOverride
			});
			entityManager.SetComponentData(entityManager.CreateEntity(typeof(LoadSceneData)), new LoadSceneData()
				{ sceneIndex = 5, sceneLoadMode = LoadSceneMode.Single });
		}

		public void RestartMission() {
			// Reads the settings of the mission now running, so the restart repeats the same
			// mission, difficulty and overrides.
			CurrentSettingsSingleton currentSettings =
				entityManager.GetComponentData<CurrentSettingsSingleton>(entityManager.GetOrCacheQuery(
					typeof(CurrentSettingsSingleton)).GetSingletonEntity());
			
			StartNewMissionFromGame(currentSettings);
		}

		public void ShowCredits() {
			_parallax.AnimateForward(ShowCreditsProcess);
			// The credits open at once with ShowAsInitialState as their close callback, while the
			// menu canvas hides only after the parallax animation.
			_credits.Show(() => ShowAsInitialState());
			if (_profileManager != null && _profileManager.Active) {
				_profileManager.CloseProfileList();
				_profileManager.CloseNewProfilePanel();
			}

			savedGamesPanel.Close();
		}

		public void ShowCreditsProcess() {
			_canvas.enabled = false;
		}

		/// <summary>
		/// ShowAsInitialState calls this whenever _credits is assigned, so returning to the root
		/// always closes the credits.
		/// </summary>
		public void HideCredits() {
			_canvas.enabled = true;
			_credits.Hide();
		}

		public void SaveProcessStartHandle() {
			// Save and Load stay disabled until SaveProcessEndHandle, which also refreshes the
			// saves panel and Load button.
			saveButton.Interactable = false;
			loadButton.Interactable = false;
		}

		public void SaveProcessEndHandle(string saveName) {
			savedGamesPanel.SaveProcessEndHandle(saveName);
			UpdateLoadButton();
			saveButton.Interactable = true;
			loadButton.Interactable = true;
		}

		public void OnCancel(BaseEventData eventData) {
			// In a mission, cancel events are ignored here.
			if (!inGame) {
				ShowAsInitialState();
			}
		}

		public void OnDestroy() {
			// KillAll stops every DOTween tween, not only this menu's.
			DOTween.KillAll();

			if (!inGame) {
				LocalizationStrings.OnLocalizationChanged -= UpdateLocalizationHandler;
			}
		}

		public void UpdateLocalizationHandler() {
			// Scans all MonoBehaviours, inactive ones included, and calls OnLocalizationUpdate on
			// each that implements ILocalizationUpdateHandler.
			foreach (var localizable in FindObjectsOfType<MonoBehaviour>(true).OfType<ILocalizationUpdateHandler>()) {
				localizable.OnLocalizationUpdate();
			}
		}

		public void HideHint() {
			if (inGame)
				return;

			UIUpdater.RemoveDelayedTask(_showMouseHintTask);
			_hint.Hide();
		}

		public void ShowHint(HintData hintData, bool withoutDelay) {
			if (inGame)
				return;

			// The pending show is cancelled first. An empty hint without a hotkey then returns
			// without hiding a hint already on screen.
			UIUpdater.RemoveDelayedTask(_showMouseHintTask);
			
			if (string.IsNullOrEmpty(hintData.Description) && string.IsNullOrEmpty(hintData.Tittle) &&
			    !hintData.hotKey) {
				return;
			}

			// Data is applied at once, even when the show itself is delayed.
			_hint.UpdateData(hintData);
			
			if (withoutDelay) {
				_hint.Show(hintData);
				return;
			}

			// Unity's bool conversion makes this false for a missing or destroyed hint, so no
			// delayed show is scheduled then.
			if (_hint) {
				_showMouseHintTask = UIUpdater.CreateDelayedTask(() => { _hint.Show(hintData); },
					defaultSettings.сommonConfiguration.globalSettings.data.uiSettings.mouseHintPreShowTime);
			}
		}

		public void MoveHint(HintType type) {
			if (inGame)
				return;

			// Places the hint rect at the mouse position, kept inside the content rectangle.
			HintableElement.AlignOnScreen(_hint.rectTransform, Input.mousePosition, _uiContentRectTransform.rect);
		}
	}
}
