/*
 * Runs the options screen, which edits a pending copy of the main settings while keeping a second
 * copy of the last saved values to compare against. Start finds both copies through the default
 * settings singleton in the default ECS world, registers refresh handlers on the shared Options
 * instance, and fills the dropdowns and sliders from the pending copy. Each dropdown or slider
 * callback writes one pending field and calls CheckChanges, which shows the confirm buttons
 * whenever the two copies differ. Switching tabs, leaving the screen or opening the controls panel
 * with unsaved edits opens a save-or-discard prompt. Confirming applies and saves through Options,
 * and discarding reloads the saved settings.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Audio;
using Components.SingletonComponents;
using Door407.Integrations.Runtime;
using FMODUnity;
using Options;
using RenderFeature.Silhouette;
using ScriptableObjectDefinitions;
using UI;
using UI.ControlOptions;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.MainMenuScripts;
using UI.New;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using AntialiasingMode = Options.Options.AntialiasingMode;
using Screen = UnityEngine.Screen;

/// <summary>
/// Also handles UI cancel input, localization refreshes, and per-frame UI updates, which are used
/// only while a Twitch login is pending.
/// </summary>
public class MenuOptions : MonoBehaviour, ICancelHandler, ILocalizationUpdateHandler, IUIUpdateHandler
{
    [SerializeField] private MainMenu _mainMenu;
    [SerializeField] private HotkeyOptionPanel _hotkeyOptionPanel;
    /// <summary>
    /// Tab content roots, plus the confirm-button group that CheckChanges shows or hides. _twitch
    /// is null-checked before most uses, so a menu without a Twitch tab can leave it unset.
    /// </summary>
    [SerializeField] GameObject _video, _sound, _game, _twitch, _confirmButtons;
    /// <summary>
    /// GameObject shown or hidden by CheckMSAAState to match the antialiasing mode.
    /// </summary>
    [SerializeField] GameObject _msaaCountDropdown;

    [SerializeField] private MenuSliderItem _commonVolumeSlider;
    [SerializeField] private MenuSliderItem _musicVolumeSlider;
    [SerializeField] private MenuSliderItem _effectVolumeSlider;
    [SerializeField] private MenuSliderItem _notificationsVolumeSlider;
    [SerializeField] private MenuSliderItem _interfaceVolumeSlider;
    [SerializeField] private MenuSliderItem _unitResponseVolumeSlider;
    [SerializeField] private MenuSliderItem _ambienceVolumeSlider;
    [SerializeField] private MenuSliderItem _cutscenesVolumeSlider;
    [SerializeField] private MenuSliderItem _sharpnessSlider;
    [SerializeField] private MenuSliderItem _renderScaleSlider;

    /// <summary>
    /// Tab buttons. Each tab switch deselects every button in both lists and then selects exactly
    /// one of these.
    /// </summary>
    [SerializeField] MainMenuButton _videoOptionsButton, _gameOptionsButton, _soundOptionsButton, _twitchOptionsButton, _backOptionsButton;
    /// <summary>
    /// menuButtons are the normal tab row and controlButtons are the row used while the hotkey
    /// panel is open. ShowControls and HideControls swap which row is active.
    /// </summary>
    [SerializeField] List<MainMenuButton> menuButtons, controlButtons;

    /// <summary>
    /// Shared prompt used for every save-or-discard question. In each ShowTwoButtons call, the
    /// first callback saves and the second discards.
    /// </summary>
    public ConfirmWindow confirmWindow;

    public float animateTextTime;
    /// <summary>
    /// Snapshot of the last saved values, refreshed by UpdateTempValues. Changed compares the
    /// pending settings against this snapshot.
    /// </summary>
    private MainSettings _savedSettings;
    private CommonConfigurationDefinition _commonSettings;
    /// <summary>
    /// The settings asset that every callback edits. Other code reading the same definition sees
    /// edits before they are confirmed.
    /// </summary>
    private MainSettingsDefinition CurrentSettings => _commonSettings.currentMainSettings;
    /// <summary>
    /// Relies on MainSettings.Equals, so it reports a change only for fields that Equals compares.
    /// </summary>
    public bool Changed => !_savedSettings.Equals(CurrentSettings.data);
    public bool Active => _canvas.enabled;
    /// <summary>
    /// A negative level from GetLevel means the current quality data matches no preset.
    /// InitDropDowns then keeps an extra custom entry at the end of the quality list.
    /// </summary>
    private bool IsQualityCustom => CurrentSettings.data.videoSettings.qualityData.GetLevel() < 0;

    /// <summary>
    /// Enabling this canvas is what makes the menu visible, and Active reports that state.
    /// </summary>
    [SerializeField] private Canvas _canvas;
    [SerializeField] private CanvasGroup _soundCanvasGroup;
    /// <summary>
    /// Shown by Start, together with dimming the sound group, when the FMOD runtime is not
    /// initialized.
    /// </summary>
    [SerializeField] private GameObject _soundError;

    /// <summary>
    /// Runs at subsystem registration, so the static Twitch flag starts each play session switched
    /// off, even if static state persists between sessions.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ReloadStaticData()
    {
        _twitchIntegrationEnabled = false;
    }

    /// <summary>
    /// Static so that other menu code can reach the colour set, which Start copies from the global
    /// UI settings.
    /// </summary>
    public static MenuColorSet MenuColorSet;
    /// <summary>
    /// Set true only for the duration of Show's direct ShowGame call, so opening the menu plays no
    /// extra click sound.
    /// </summary>
    private bool _cancelClickSound;

    /// <summary>
    /// Guarded by _inited so that a second call does not register the change handlers again or
    /// reset the snapshot.
    /// </summary>
    public void Start()
    {
        if (_inited)
            return;
        _inited = true;
        // Requires the ECS default world to exist and to contain the default settings singleton
        // before this component starts.
        var settings = Utility.ManualQueryCache.GetObjectSingleton<DefaultSettingsSingleton>(World.DefaultGameObjectInjectionWorld.EntityManager);
        _savedSettings = new MainSettings();
        _commonSettings = settings.сommonConfiguration;
        MenuColorSet = _commonSettings.globalSettings.data.uiSettings.menuColorSet;
        // The snapshot must be filled before CheckChanges, otherwise the fresh empty MainSettings
        // would differ from the pending data and the confirm buttons would appear.
        UpdateTempValues();
        CheckChanges();
        // After this, every settings change raised by Options re-reads the screen state and
        // rebuilds every control.
        Options.Options.Instance.AddChangeHandler(UpdateTempValues);
        Options.Options.Instance.AddChangeHandler(UpdateView);
        // Starts hidden, and the first UpdateView fills the controls so they are ready before
        // Show.
        Hide();
        UpdateView();
        // Without FMOD the sound tab is left visible but dimmed to half alpha, with the error
        // marker shown.
        if (!RuntimeManager.IsInitialized)
        {
            _soundError.SetActive(true);
            _soundCanvasGroup.alpha = .5f;
        }
    }

    /// <summary>
    /// Clears selection on both button rows, including the row that is currently inactive.
    /// </summary>
    public void DeselectAllButtons()
    {
        foreach (var button in controlButtons)
        {
            button.Deselect();
        }
        foreach (var button in menuButtons) 
        {
            button.Deselect();
        }
    }

    /// <summary>
    /// Rebuilds the pending video state from what is actually applied, then copies the pending
    /// values into the saved snapshot so that Changed becomes false.
    /// </summary>
    private void UpdateTempValues()
    {
        // These three values are read before qualityData is replaced and written back afterwards.
        // Without this, they would be lost whenever the quality data is rebuilt from the engine.
        var oldSSAO = CurrentSettings.data.videoSettings.SSAO;
        var oldAntialising = CurrentSettings.data.videoSettings.antialiasingMode;
        var oldMSAA = CurrentSettings.data.videoSettings.msaaSampleCount;
        // Resolution, window mode and display come from the live Screen and Options values, not
        // from earlier pending edits.
        CurrentSettings.data.videoSettings.qualityData = Options.Options.QualitySettingsData.FromCurrentQualitySettings();
        CurrentSettings.data.videoSettings.width = Screen.width;
        CurrentSettings.data.videoSettings.height = Screen.height;
        CurrentSettings.data.videoSettings.fullScreenMode = Screen.fullScreenMode;
        CurrentSettings.data.videoSettings.displayIndex = Options.Options.CurrentDisplayIndex;
        CurrentSettings.data.videoSettings.qualityData.SSAO = oldSSAO;
        CurrentSettings.data.videoSettings.qualityData.antialiasingMode = oldAntialising;
        CurrentSettings.data.videoSettings.qualityData.msaaSampleCount = oldMSAA;
        // Copies each field by hand, so a new MainSettings field that is not added here stays at
        // its default in the snapshot. Changed would then report a difference whenever the pending
        // value is not that default.
        _savedSettings.languageIndex = CurrentSettings.data.languageIndex;
        _savedSettings.autoSaveState = CurrentSettings.data.autoSaveState;
        _savedSettings.commonVolumeLevel = CurrentSettings.data.commonVolumeLevel;
        _savedSettings.musicVolumeLevel = CurrentSettings.data.musicVolumeLevel;
        _savedSettings.effectVolumeLevel = CurrentSettings.data.effectVolumeLevel;
        _savedSettings.notificationsVolumeLevel = CurrentSettings.data.notificationsVolumeLevel;
        _savedSettings.interfaceVolumeLevel = CurrentSettings.data.interfaceVolumeLevel;
        _savedSettings.unitResponseVolumeLevel = CurrentSettings.data.unitResponseVolumeLevel;
        _savedSettings.ambienceVolumeLevel = CurrentSettings.data.ambienceVolumeLevel;
        _savedSettings.cutscenesVolumeLevel = CurrentSettings.data.cutscenesVolumeLevel;
        _savedSettings.soundUnfocus = CurrentSettings.data.soundUnfocus;
        _savedSettings.hasAttackNotificationsSound = CurrentSettings.data.hasAttackNotificationsSound;
        _savedSettings.autoSaveCount = CurrentSettings.data.autoSaveCount;
        _savedSettings.showControlTips = CurrentSettings.data.showControlTips;
        _savedSettings.inputPresetType = CurrentSettings.data.inputPresetType;
        _savedSettings.showMissionInfo = CurrentSettings.data.showMissionInfo;
        _savedSettings.alwaysEnableDamagedBars = CurrentSettings.data.alwaysEnableDamagedBars;
        _savedSettings.alwaysShowSilhouettes = CurrentSettings.data.alwaysShowSilhouettes;
        _savedSettings.alwaysShowAttackRadius = CurrentSettings.data.alwaysShowAttackRadius;
        _savedSettings.showGrass = CurrentSettings.data.showGrass;
        _savedSettings.barsShowMode = CurrentSettings.data.barsShowMode;
        _savedSettings.diplomacyOption = CurrentSettings.data.diplomacyOption;
        // Assigns videoSettings from the pending data, so whether the snapshot gets its own copy
        // depends on whether that type is a struct or a class.
        _savedSettings.videoSettings = CurrentSettings.data.videoSettings;
        _savedSettings.twitchWaves = CurrentSettings.data.twitchWaves;
        _savedSettings.twitchVotes = CurrentSettings.data.twitchVotes;
        _savedSettings.twitchUnits = CurrentSettings.data.twitchUnits;
        CheckChanges();
    }

    /// <summary>
    /// Always opens on the game tab. If there are unsaved edits, ShowGame first opens the prompt,
    /// and the canvas is still enabled at once.
    /// </summary>
    public void Show()
    {
        // The flag is cleared right after the call, so a prompt callback that runs later still
        // plays its click.
        _cancelClickSound = true;
        ShowGame();
        _cancelClickSound = false;
        _canvas.enabled = true; 
        // Gives this object UI focus so that cancel input reaches OnCancel.
        EventSystem.current.SetSelectedGameObject(gameObject);
    }

    /// <summary>
    /// Disables the canvas and every tab root. Pending edits are not touched, so callers that leave
    /// the screen must confirm or discard them first.
    /// </summary>
    public void Hide()
    {
        _canvas.enabled = false;
        _game.SetActive(false);
        _sound.SetActive(false);
        _video.SetActive(false);
        // _twitch is optional, so it is checked here and in every other place that hides it.
        if (_twitch != null)
        {
            _twitch.SetActive(false);
        }
        // The true argument also includes inactive children, so dropdowns on hidden tabs lose
        // their highlight as well.
        foreach (MenuDropDown dropDown in GetComponentsInChildren<MenuDropDown>(true))
            dropDown.UnHighlight();
    }

    /// <summary>
    /// ShowVideo, ShowSound, ShowGame and ShowTwitch share one pattern: switch at once when nothing
    /// is pending, otherwise prompt and switch only after the user saves or discards.
    /// </summary>
    public void ShowVideo()
    {
        if (Changed)
        {
            // The save path switches tabs after ConfirmChanges, and the discard path after
            // DiscardChanges. Closing the prompt any other way leaves the current tab as it is.
            confirmWindow.ShowTwoButtons(LocalizationStrings.GetUIString("options_save_changes_tittle"), null, () =>
            {
                ConfirmChanges();
                InternalShowVideo();
            }, () =>
            {
                DiscardChanges();
                InternalShowVideo();
            });
        }
        else
        {
            InternalShowVideo();
        }
    }

    /// <summary>
    /// Same save-or-discard gate as ShowVideo, but it opens the sound tab.
    /// </summary>
    public void ShowSound()
    {
        if (Changed)
        {
            confirmWindow.ShowTwoButtons(LocalizationStrings.GetUIString("options_save_changes_tittle"), null, () =>
            {
                ConfirmChanges();
                InternalShowSound();
            }, () =>
            {
                DiscardChanges();
                InternalShowSound();
            });
        }
        else
        {
            InternalShowSound();
        }
    }

    /// <summary>
    /// Same gate, but it opens the game tab. InternalShowGame also reads _cancelClickSound.
    /// </summary>
    public void ShowGame()
    {
        if (Changed)
        {
            confirmWindow.ShowTwoButtons(LocalizationStrings.GetUIString("options_save_changes_tittle"), null, () =>
            {
                ConfirmChanges();
                InternalShowGame();
            }, () =>
            {
                DiscardChanges();
                InternalShowGame();
            });
        }
        else
        {
            InternalShowGame();
        }
    }

    /// <summary>
    /// Same gate, but it opens the Twitch tab. InternalShowTwitch activates _twitch without a null
    /// check.
    /// </summary>
    public void ShowTwitch()
    {
        if (Changed)
        {
            confirmWindow.ShowTwoButtons(LocalizationStrings.GetUIString("options_save_changes_tittle"), null, () =>
                {
                    ConfirmChanges();
                    InternalShowTwitch();
                },
                () =>
                {
                    DiscardChanges();
                    InternalShowTwitch();
                });
        }
        else
        {
            InternalShowTwitch();
        }
    }

    /// <summary>
    /// Fills every dropdown below this object, including inactive ones, choosing its options and
    /// callback from the GameObject name. With toTemp false, the display controls read live Screen
    /// and Options state. With toTemp true, they read pending values, so that choices made before
    /// confirming stay visible. Many callbacks call this method again with true, so that dependent
    /// controls follow each change.
    /// </summary>
    private void InitDropDowns(bool toTemp = false)
    {
        var menuDropDows = GetComponentsInChildren<MenuDropDown>(true);
        // Quality preset names are turned into localization keys. For example, a preset named High
        // becomes the key options_video_quality_high.
        var levelNames = QualitySettings.names.Select(n => LocalizationStrings.GetUIString("options_video_quality_" + n.ToLower())).ToList();
        var customSting = LocalizationStrings.GetUIString("options_video_quality_custom");
        // When quality is not custom, the localized custom string is removed from the list if one
        // of the preset names produced it. Remove takes only its first match, and a list without
        // it is left unchanged.
        if (!IsQualityCustom)
        {
            levelNames.Remove(customSting);
        }
        var resolutions = Options.Options.Resolutions;
        foreach (var menuDropDown in menuDropDows)
        {
            // A dropdown whose name matches no case goes to the default branch, which calls Init
            // with only the colour set.
            switch (menuDropDown.gameObject.name)
            {
                // The index is the byte value of the AutoSaveState enum, so entry 0 is off and
                // entries 1 to 7 stand for 1, 5, 10, 15, 20, 25 and 30 units in that order.
                case "AutoSave_Interval":
                    menuDropDown.Init(MenuColorSet, (byte) CurrentSettings.data.autoSaveState,
                        new List<string>()
                        {
                            LocalizationStrings.GetUIString("menu_off"),
                            LocalizationStrings.GetUIString("menu_game_autosaveintervalunits", 1),
                            LocalizationStrings.GetUIString("menu_game_autosaveintervalunits", 5),
                            LocalizationStrings.GetUIString("menu_game_autosaveintervalunits", 10),
                            LocalizationStrings.GetUIString("menu_game_autosaveintervalunits", 15),
                            LocalizationStrings.GetUIString("menu_game_autosaveintervalunits", 20),
                            LocalizationStrings.GetUIString("menu_game_autosaveintervalunits", 25),
                            LocalizationStrings.GetUIString("menu_game_autosaveintervalunits", 30),
                        }, SetAutoSaveState);
                    break;
                // The stored autoSaveCount is the index, so index 0 shows "1" and index 4 shows
                // "5".
                case "AutoSave_Count":
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.autoSaveCount, new List<string>() {"1", "2", "3", "4", "5"}, SetAutoSaveRate);
                    break;
                case "ShowControlTips":
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.showControlTips ? 1 : 0,
                        new List<string>()
                        {
                            LocalizationStrings.GetUIString("menu_no"),
                            LocalizationStrings.GetUIString("menu_yes"),
                        }, SetEnableControlTips);
                    break;
                case "ShowMissionInfo":
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.showMissionInfo ? 1 : 0,
                        new List<string>()
                        {
                            LocalizationStrings.GetUIString("menu_no"),
                            LocalizationStrings.GetUIString("menu_yes"),
                        }, SetEnableMissionInfo);
                    break;
                // The index is the byte value of BarShowMode, matching the order of the two
                // labels.
                case "ShowHealthBars":
                    menuDropDown.Init(MenuColorSet, (byte) CurrentSettings.data.barsShowMode,
                        new List<string>()
                        {
                            LocalizationStrings.GetUIString("menu_health_bars_alt_hold"),
                            LocalizationStrings.GetUIString("menu_health_bars_alt"),
                        }, SetHealthBarsShowMode);
                    break;
                case "AlwaysShowDamaged":
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.alwaysEnableDamagedBars ? 1 : 0,
                        new List<string>()
                        {
                            LocalizationStrings.GetUIString("menu_no"),
                            LocalizationStrings.GetUIString("menu_yes"),
                        }, SetEnableDamagedBars);
                    break;
                case "AlwaysShowSilhouettes":
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.alwaysShowSilhouettes ? 1 : 0,
                        new List<string>()
                        {
                            LocalizationStrings.GetUIString("menu_no"),
                            LocalizationStrings.GetUIString("menu_yes"),
                        }, SetShowSilhouettes);
                    break;
                // The index points into the available locales list, and ChooseLanguage applies the
                // locale at once.
                case "Language":
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.languageIndex,
                        LocalizationSettings.AvailableLocales.Locales.Select(l => l.LocaleName).ToList(),
                        ChooseLanguage);
                    break;
                // The handler changes only the pending size, and Rate is not rebuilt here, so its
                // list keeps the rates of the size it was built with until another rebuild.
                case "Resolution":
                    // When toTemp is true, the pending width and height are looked up in the
                    // resolutions list. Otherwise the index of the current resolution from Options
                    // is used.
                    var resolution = toTemp ? Options.Options.IndexOfResolution(CurrentSettings.data.videoSettings.width, CurrentSettings.data.videoSettings.height) : Options.Options.CurrentResolutionIndex;
                    menuDropDown.Init(MenuColorSet, resolution,
                        resolutions.Select(r => r.width.ToString() + " x " + r.height.ToString()).ToList(),
                        index =>
                        {
                            CurrentSettings.data.videoSettings.width = resolutions[index].width;
                            CurrentSettings.data.videoSettings.height = resolutions[index].height;
                            CheckChanges();
                        });
                    break;
                // Refresh rates are listed for the chosen size, pending or live, and the current
                // rate is looked up in that list.
                case "Rate":
                    var width = toTemp ? CurrentSettings.data.videoSettings.width : Screen.width;
                    var height = toTemp ? CurrentSettings.data.videoSettings.height : Screen.height;
                    var rates = Options.Options.Rates(width, height);
                    var rate = toTemp ? CurrentSettings.data.videoSettings.rate : Screen.currentResolution.refreshRate;
                    menuDropDown.Init(MenuColorSet, Options.Options.IndexOfRate(width, height, rate),
                        rates.Select(r => r.ToString()).ToList(),
                        index =>
                        {
                            CurrentSettings.data.videoSettings.rate = rates[index];
                            CheckChanges();
                        });
                    // Interactable only in exclusive fullscreen, with no multiple monitors, and
                    // with the frame limit off. The pending check is fpsLimit index 2 (the off
                    // entry), and the live check is targetFrameRate -1, which means no cap.
                    menuDropDown.SetInteractableState(Screen.fullScreenMode == FullScreenMode.ExclusiveFullScreen && !Options.Options.MultipleMonitors && 
                                                          (toTemp ? CurrentSettings.data.videoSettings.fpsLimit == 2 : Application.targetFrameRate == -1));
                    break;
                // Rebuilds with pending values after each choice, so Rate can become interactable
                // or not to match the new mode.
                case "WindowMode":
                    var windowMode = toTemp ? CurrentSettings.data.videoSettings.fullScreenMode : Screen.fullScreenMode;
                    // Unity's FullScreenMode values are ExclusiveFullScreen 0, FullScreenWindow 1,
                    // MaximizedWindow 2 and Windowed 3. For example, Windowed (3) is shown as
                    // index 2, and any other mode is shown by its own value.
                    menuDropDown.Init(MenuColorSet, windowMode == FullScreenMode.Windowed ? 2 : (int) windowMode,
                        new List<string>()
                        {
                            LocalizationStrings.GetUIString("ExclusiveFullScreen"),
                            LocalizationStrings.GetUIString("FullScreenWindow"),
                            LocalizationStrings.GetUIString("Windowed"),
                        },
                        index =>
                        {
                            // Maps back the other way: index 2 stores Windowed (3), and indices 0
                            // and 1 are cast directly to their modes.
                            CurrentSettings.data.videoSettings.fullScreenMode = index == 2 ? FullScreenMode.Windowed : (FullScreenMode) index;
                            CheckChanges();
                            InitDropDowns(true);
                        });
                    break;
                // Disabled when there is only one display. The labels are 1-based, so display
                // index 0 is shown as "1".
                case "Display":
                    menuDropDown.SetInteractableState(Options.Options.Displays.Count > 1);
                    var displays = new List<string>();
                    for (var i = 0; i < Options.Options.Displays.Count; i++)
                    {
                        displays.Add((i+1).ToString());
                    }
                    // The stored displayIndex is the zero-based dropdown index.
                    menuDropDown.Init(MenuColorSet, toTemp ? CurrentSettings.data.videoSettings.displayIndex : Options.Options.CurrentDisplayIndex, displays,
                        index =>
                        {
                            CurrentSettings.data.videoSettings.displayIndex = index;
                            CheckChanges();
                            InitDropDowns(true);
                        });
                    break;
                // When quality is custom, the selected entry is the last one, which is the custom
                // label left in levelNames.
                case "Quality":
                    menuDropDown.Init(MenuColorSet, IsQualityCustom ? levelNames.Count - 1 : CurrentSettings.data.videoSettings.qualityData.GetLevel(), levelNames,
                    index =>
                    {
                        // Picking the custom entry itself keeps the current quality data. Any
                        // preset index replaces qualityData with that preset's values, and presets
                        // with antialiasing switch HDR on.
                        if (!IsQualityCustom || index != levelNames.Count - 1)
                        {
                            CurrentSettings.data.videoSettings.qualityData = Options.Options.QualitySettingsData.FromLevelIndex(index);
                            // Keeps the rule that antialiasing needs HDR, the same rule that the
                            // Antialising and HDR handlers enforce.
                            if (CurrentSettings.data.videoSettings.qualityData.antialiasingMode != AntialiasingMode.Disabled)
                                CurrentSettings.data.videoSettings.hdr = true;
                        }
                        
                        CheckChanges();
                        // A preset can change render scale, sharpness and FSR, so the sliders and
                        // MSAA state are refreshed before the dropdowns are rebuilt.
                        InitGraphicSliders();
                        CheckMSAAState();
                        InitDropDowns(true);
                    });
                    break;
                // vSyncCount is used directly as the index, so 0 is off and 1 is on.
                case "VSync":
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.videoSettings.vSyncCount,
                        new List<string> {LocalizationStrings.GetUIString("menu_off"), LocalizationStrings.GetUIString("menu_on")},
                        index =>
                        {
                            CurrentSettings.data.videoSettings.vSyncCount = index;
                            // Turning VSync on sets the frame limit to index 2 (off). The FPSLimit
                            // handler turns VSync off for any other limit, so the two never stay
                            // active together.
                            if (index == 1)
                                CurrentSettings.data.videoSettings.fpsLimit = 2;
                            CheckChanges();
                            InitDropDowns(true);
                        });
                    break;
                // Index 0 is off, and 1 onward are the preset names without the custom label. For
                // example, with three presets, SSAO level 2 shows the second preset name.
                case "SSAO":
                    var list = new List<string>() {LocalizationStrings.GetUIString("menu_off")};
                    list.AddRange(levelNames.Where(a => a != customSting));
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.videoSettings.SSAO, list, index =>
                    {
                        CurrentSettings.data.videoSettings.qualityData.SSAO = index;
                        CheckChanges();
                        InitDropDowns(true);
                    });
                    break;
                // The index is the AntialiasingMode value, in the order off, FXAA, MSAA.
                case "Antialising":
                    menuDropDown.Init(MenuColorSet, (int) CurrentSettings.data.videoSettings.antialiasingMode,
                        new List<string>() {LocalizationStrings.GetUIString("menu_off"), LocalizationStrings.GetUIString("options_video_fxaa"), LocalizationStrings.GetUIString("options_video_msaa"),
                        }, index =>
                        {
                            CurrentSettings.data.videoSettings.qualityData.antialiasingMode = (AntialiasingMode) index;
                            // Any mode other than disabled switches HDR on.
                            if (CurrentSettings.data.videoSettings.antialiasingMode != AntialiasingMode.Disabled)
                                CurrentSettings.data.videoSettings.hdr = true;
                            CheckChanges();
                            CheckMSAAState();
                            InitDropDowns(true);
                        });
                    break;
                // When the sample count is 1, the loop's continue skips this dropdown without
                // calling Init, so it keeps its previous contents.
                case "AntialisingMSAASamples":
                    if (CurrentSettings.data.videoSettings.msaaSampleCount == 1)
                    {
                        continue;
                    }
                    // log2 of the count minus 1 gives the index. For example, 2 samples give 0, 4
                    // give 1 and 8 give 2.
                    menuDropDown.Init(MenuColorSet, (int) Math.Log(CurrentSettings.data.videoSettings.msaaSampleCount, 2) - 1,
                        new List<string>() {"x2", "x4", "x8"},
                        index =>
                        {
                            // The reverse mapping: index 1 gives 2^(1+1) = 4 samples.
                            CurrentSettings.data.videoSettings.qualityData.msaaSampleCount = (int) Math.Pow(2, index + 1);
                            CheckChanges();
                            InitDropDowns(true);
                        });
                    break;
                // Index 0 is off and 1 to 3 are low, medium and high.
                case "Shadows":
                    var levels = new List<string>()
                    {
                        LocalizationStrings.GetUIString("menu_off"),
                        LocalizationStrings.GetUIString("options_video_quality_low"),
                        LocalizationStrings.GetUIString("options_video_quality_medium"),
                        LocalizationStrings.GetUIString("options_video_quality_high"),
                    };
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.videoSettings.shadows, levels,
                        index =>
                        {
                            CurrentSettings.data.videoSettings.qualityData.shadows = index;
                            CheckChanges();
                            InitDropDowns(true);
                        });
                    break;
                // Fog has no off entry, so index 0 is low.
                case "FogOfWar":
                    var fog = new List<string>()
                    {
                        LocalizationStrings.GetUIString("options_video_quality_low"),
                        LocalizationStrings.GetUIString("options_video_quality_medium"),
                        LocalizationStrings.GetUIString("options_video_quality_high"),
                    };
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.videoSettings.fog, fog,
                        index =>
                        {
                            CurrentSettings.data.videoSettings.fog = index;
                            CheckChanges();
                            InitDropDowns(true);
                        });
                    break;
                // Turning HDR off also disables antialiasing, and CheckMSAAState then sets the
                // sample count back to 1.
                case "HDR":
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.videoSettings.hdr ? 1 : 0,
                        new List<string> {LocalizationStrings.GetUIString("menu_off"), LocalizationStrings.GetUIString("menu_on")},
                        index =>
                        {
                            CurrentSettings.data.videoSettings.hdr = index == 1;
                            if (!CurrentSettings.data.videoSettings.hdr)
                                CurrentSettings.data.videoSettings.qualityData.antialiasingMode = AntialiasingMode.Disabled;
                            CheckChanges();
                            CheckMSAAState();
                            InitDropDowns(true);
                        });
                    break;
                // The sharpness slider is shown only while FSR is on, so the sliders are rebuilt
                // after a change.
                case "FSR":
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.videoSettings.fsr ? 1 : 0,
                        new List<string> {LocalizationStrings.GetUIString("menu_off"), LocalizationStrings.GetUIString("menu_on")},
                        index =>
                        {
                            CurrentSettings.data.videoSettings.qualityData.fsr = index == 1;
                            CheckChanges();
                            InitGraphicSliders();
                            InitDropDowns(true);
                        });
                    break;
                case "Grass":
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.showGrass ? 1 : 0,
                        new List<string> {LocalizationStrings.GetUIString("menu_no"), LocalizationStrings.GetUIString("menu_yes")},
                        index =>
                        {
                            CurrentSettings.data.showGrass = index == 1;
                            CheckChanges();
                        });
                    break;
                // The handler runs for every selection, and each one can unlock the achievement
                // when the store integration is ready and the achievement is still locked.
                case "Diplomacy":
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.diplomacyOption,
                        new List<string>
                            {LocalizationStrings.GetUIString("options_diplomacy_option"), LocalizationStrings.GetUIString("menu_off"), LocalizationStrings.GetUIString("menu_no")},
                        index =>
                        {
                            if (StoreAPI.IntegrationEnabledAndReady && !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_NO_DIPLOMACY"))
                            {
                                StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_NO_DIPLOMACY");
                            }
                            CurrentSettings.data.diplomacyOption = index;
                            CheckChanges();
                        });
                    break;
                case "AttackRadiusView":
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.alwaysShowAttackRadius ? 1 : 0,
                        new List<string>
                            {LocalizationStrings.GetUIString("menu_no"), LocalizationStrings.GetUIString("menu_yes")},
                        index =>
                        {
                            CurrentSettings.data.alwaysShowAttackRadius = index == 1;
                            CheckChanges();
                        });
                    break;
                case "AttackNotificationsSound":
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.hasAttackNotificationsSound ? 1 : 0,
                        new List<string>
                            {LocalizationStrings.GetUIString("menu_no"), LocalizationStrings.GetUIString("menu_yes")},
                        index =>
                        {
                            CurrentSettings.data.hasAttackNotificationsSound = index == 1;
                            CheckChanges();
                        });
                    break;
                // Index 1 is labelled with the pending refresh rate and index 2 is off. Any index
                // other than 2 turns VSync off.
                case "FPSLimit":
                    var fpsLimits = new List<string>() {"60", CurrentSettings.data.videoSettings.rate.ToString(), LocalizationStrings.GetUIString("menu_off")};
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.videoSettings.fpsLimit, fpsLimits,
                        index =>
                        {
                            CurrentSettings.data.videoSettings.fpsLimit = index;
                            if (CurrentSettings.data.videoSettings.fpsLimit != 2) 
                                CurrentSettings.data.videoSettings.vSyncCount = 0;
                            CheckChanges();
                            InitDropDowns(true);
                        });
                    break;
                // The on or off state lives in a static field, not in the saved settings, so it
                // bypasses the Changed check and is not saved.
                case "Twitch":
                    menuDropDown.Init(MenuColorSet, _twitchIntegrationEnabled ? 1 : 0,
                        new List<string>
                            {LocalizationStrings.GetUIString("menu_off"), LocalizationStrings.GetUIString("menu_on")},
                        index =>
                        {
                            // Only when the Twitch API reports the integration as enabled does the
                            // choice reach SetIntegration. Otherwise just the static flag changes.
                            if (TwitchAPI.IntegrationEnabled)
                            {
                                TwitchAPI.SetIntegration(index == 1);
                                // Turning Twitch on registers this menu with UIUpdater, so that
                                // OnUiUpdate can poll until the integration is ready. Turning it
                                // off unregisters and locks the three sub-options.
                                _twitchIntegrationLoginInProgress = index == 1;
                                if (_twitchIntegrationLoginInProgress)
                                    UIUpdater.AddElementToUpdate(this);
                                else 
                                {
                                    UIUpdater.RemoveElementFromUpdate(this);
                                    _twitchDropdownWaves.SetInteractableState(false);
                                    _twitchDropdownVotes.SetInteractableState(false);
                                    _twitchDropdownUnits.SetInteractableState(false);
                                }
                            }
                            _twitchIntegrationEnabled = index == 1;
                        });
                    break;
                // TwitchWaves, TwitchVotes and TwitchUnits cache their dropdowns for OnUiUpdate
                // and the Twitch handler. The cached fields stay null until those dropdowns have
                // been seen.
                case "TwitchWaves":
                    _twitchDropdownWaves = menuDropDown;
                    menuDropDown.SetInteractableState(TwitchAPI.IntegrationReady);
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.twitchWaves ? 1 : 0,
                        new List<string>
                            {LocalizationStrings.GetUIString("menu_off"), LocalizationStrings.GetUIString("menu_on")},
                        index =>
                        {
                            CurrentSettings.data.twitchWaves = index == 1;
                            CheckChanges();
                        });
                    break;
                case "TwitchVotes":
                    _twitchDropdownVotes = menuDropDown;
                    menuDropDown.SetInteractableState(TwitchAPI.IntegrationReady);
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.twitchVotes ? 1 : 0,
                        new List<string>
                            {LocalizationStrings.GetUIString("menu_off"), LocalizationStrings.GetUIString("menu_on")},
                        index =>
                        {
                            CurrentSettings.data.twitchVotes = index == 1;
                            CheckChanges();
                        });
                    break;
                case "TwitchUnits":
                    _twitchDropdownUnits = menuDropDown;
                    menuDropDown.SetInteractableState(TwitchAPI.IntegrationReady);
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.twitchUnits ? 1 : 0,
                        new List<string>
                            {LocalizationStrings.GetUIString("menu_off"), LocalizationStrings.GetUIString("menu_on")},
                        index =>
                        {
                            CurrentSettings.data.twitchUnits = index == 1;
                            CheckChanges();
                        });
                    break;
                case "SoundUnfocus":
                    menuDropDown.Init(MenuColorSet, CurrentSettings.data.soundUnfocus ? 1 : 0,
                        new List<string>
                            { LocalizationStrings.GetUIString("menu_off"), LocalizationStrings.GetUIString("menu_on") },
                        index =>
                        {
                            CurrentSettings.data.soundUnfocus = index == 1;
                            CheckChanges();
                        });
                    break;
                // Unlisted dropdowns get only the colour set, with no options or handler from this
                // menu.
                default:
                    menuDropDown.Init(MenuColorSet);
                    break;
            }
        }
    }

    /// <summary>
    /// Called by UIUpdater while a Twitch login is pending. Once the API is ready, it unlocks the
    /// three sub-options, sets soundUnfocus on in the pending settings and unregisters itself.
    /// </summary>
    public void OnUiUpdate()
    {
        // The Unity null check on _twitch stops this from running in a menu without the Twitch
        // tab.
        if(!_twitch || !_twitchIntegrationLoginInProgress || !TwitchAPI.IntegrationReady) return;
        _twitchDropdownWaves.SetInteractableState(true);
        _twitchDropdownUnits.SetInteractableState(true);
        _twitchDropdownVotes.SetInteractableState(true);
        _twitchIntegrationLoginInProgress = false;
        // This write does not call CheckChanges, so the confirm buttons do not update until the
        // next change.
        CurrentSettings.data.soundUnfocus = true;
        UIUpdater.RemoveElementFromUpdate(this);
    }

    /// <summary>
    /// Volume sliders show their levels as percentages, and every setter plays the new level
    /// through AudioManager at once.
    /// </summary>
    private void InitSliderItems()
    {
        _commonVolumeSlider.InitAsPercent(CurrentSettings.data.commonVolumeLevel, SetCommonVolume);
        _musicVolumeSlider.InitAsPercent(CurrentSettings.data.musicVolumeLevel, SetMusicVolume);
        _effectVolumeSlider.InitAsPercent(CurrentSettings.data.effectVolumeLevel, SetSFXVolume);
        _notificationsVolumeSlider.InitAsPercent(CurrentSettings.data.notificationsVolumeLevel, SetNotificationsVolume);
        _interfaceVolumeSlider.InitAsPercent(CurrentSettings.data.interfaceVolumeLevel, SetInterfaceVolume);
        _unitResponseVolumeSlider.InitAsPercent(CurrentSettings.data.unitResponseVolumeLevel, SetUnitResponseVolume);
        _ambienceVolumeSlider.InitAsPercent(CurrentSettings.data.ambienceVolumeLevel, SetAmbienceVolume);
        _cutscenesVolumeSlider.InitAsPercent(CurrentSettings.data.cutscenesVolumeLevel, SetCutscenesVolume);
        InitGraphicSliders();
    }

    /// <summary>
    /// The sharpness slider is shown or hidden to match the pending FSR flag before it is
    /// initialized.
    /// </summary>
    private void InitGraphicSliders()
    {
        // The second argument is passed to InitAsValuePart as given: 2 for render scale and 1 for
        // sharpness.
        _renderScaleSlider.InitAsValuePart(CurrentSettings.data.videoSettings.renderScale, 2, SetRenderScale);
        _sharpnessSlider.gameObject.SetActive(CurrentSettings.data.videoSettings.fsr);
        _sharpnessSlider.InitAsValuePart(CurrentSettings.data.videoSettings.sharpness, 1, SetSharpness);
    }

    /// <summary>
    /// Keeps the sample count consistent with the antialiasing mode, then shows or hides the sample
    /// dropdown.
    /// </summary>
    private void CheckMSAAState()
    {
        // MSAA needs at least 2 samples, and any other mode drops back to 1. For example,
        // switching from MSAA x4 to FXAA sets the count to 1.
        if (CurrentSettings.data.videoSettings.antialiasingMode == AntialiasingMode.MSAA && CurrentSettings.data.videoSettings.msaaSampleCount == 1)
            CurrentSettings.data.videoSettings.qualityData.msaaSampleCount = 2;
        else if (CurrentSettings.data.videoSettings.antialiasingMode != AntialiasingMode.MSAA && CurrentSettings.data.videoSettings.msaaSampleCount != 1)
            CurrentSettings.data.videoSettings.qualityData.msaaSampleCount = 1;
        
        // Disabled hides the sample dropdown and MSAA shows it. FXAA has no case, so the dropdown
        // keeps whatever visibility it already had.
        switch (CurrentSettings.data.videoSettings.qualityData.antialiasingMode)
        {
            case AntialiasingMode.Disabled:
            {
                if (_msaaCountDropdown.activeSelf)
                    _msaaCountDropdown.SetActive(false);
                break;
            }
            case AntialiasingMode.MSAA:
                if (!_msaaCountDropdown.activeSelf)
                    _msaaCountDropdown.SetActive(true);
                break;
        }
    }
    /// <summary>
    /// Discarding reloads the settings through Options, which can trigger the registered handlers
    /// that refresh the snapshot and the controls.
    /// </summary>
    private void LoadAllSaved()
    {
        LoadSavedSettings();
    }

    /// <summary>
    /// Returns to the main menu, asking first when there are unsaved edits.
    /// </summary>
    public void Back()
    {
        // The DisabledClick sound plays on every Back call, whether or not a prompt follows.
        AudioManager.PlayUISound(UIAudioEvent.DisabledClick);
        DeselectAllButtons();
        _backOptionsButton.Select();
        // The save path shows the main menu before hiding this screen. The discard path hides
        // first and reloads before showing the main menu.
        if (Changed)
        {
            confirmWindow.ShowTwoButtons(LocalizationStrings.GetUIString("options_save_changes_tittle"), null, () =>
            {
                ConfirmChanges();
                _mainMenu.ShowAsInitialState(false);
                Hide();
            }, () =>
            {
                Hide();
                DiscardChanges();
                _mainMenu.ShowAsInitialState(false);
            });
        }
        else
        {
            _mainMenu.ShowAsInitialState(false);
            CheckChanges();
            Hide();
        }
    }

    /// <summary>
    /// This is the only place where the confirm buttons are shown or hidden, and every edit calls
    /// it.
    /// </summary>
    private void CheckChanges()
    {
        _confirmButtons.SetActive(Changed);
    }

    /// <summary>
    /// Does nothing when there are no pending edits. Otherwise it applies game, video and sound
    /// settings in that order, and each step saves to JSON.
    /// </summary>
    public void ConfirmChanges()
    {
        if (!Changed) 
            return;
        // The video step applies the pending display settings through Options before saving.
        ConfirmGameChanges();
        ConfirmVideoChanges();
        ConfirmSoundChanges();
        CheckChanges();
        AudioManager.PlayUISound(UIAudioEvent.Click);
    }

    /// <summary>
    /// The snapshot is not reset directly. It refreshes only if reloading raises the change
    /// handlers registered in Start.
    /// </summary>
    public void DiscardChanges()
    {
        LoadAllSaved();
        CheckChanges();
        AudioManager.PlayUISound(UIAudioEvent.DiscardClick);
    }

    /// <summary>
    /// Uses the same save-or-discard gate as the tab switches before opening the hotkey panel.
    /// </summary>
    public void ShowControlsCallback()
    {
        if (Changed)
        {
            confirmWindow.ShowTwoButtons(LocalizationStrings.GetUIString("options_save_changes_tittle"), null, () =>
            {
                ConfirmChanges();
                ShowControls();
            }, () =>
            {
                DiscardChanges();
                ShowControls();
            });
        }
        else
        {
            ShowControls();
        }
    }

    /// <summary>
    /// Ignored while a key is being rebound. Unsaved hotkey edits prompt to apply or revert before
    /// the panel closes.
    /// </summary>
    public void HideControlsCallback()
    {
        if (_hotkeyOptionPanel.HasActiveBinding)
        {
            return;
        }

        if (_hotkeyOptionPanel.HasAnyChanges)
        {
            confirmWindow.ShowTwoButtons(LocalizationStrings.GetUIString("options_save_changes_tittle"), null, () =>
            {
                _hotkeyOptionPanel.OnApplyCallback();
                HideControls();
            }, () =>
            {
                _hotkeyOptionPanel.RevertChanges();
                HideControls();
            });
        }
        else
        {
            HideControls();
        }
    }

    /// <summary>
    /// Public entry that DiscardChanges reaches through LoadAllSaved.
    /// </summary>
    public void LoadSavedSettings()
    {
        Options.Options.Instance.LoadSavedSettings();
    }

    /// <summary>
    /// Rebuilds with toTemp false, so the display dropdowns show the live state. The sliders and
    /// MSAA state follow.
    /// </summary>
    public void UpdateView()
    {
        InitDropDowns(false);
        InitSliderItems();
        CheckMSAAState();
    }

    /// <summary>
    /// The dropdown index is cast through byte to AutoSaveState, so index order must match the enum
    /// values.
    /// </summary>
    public void SetAutoSaveState(int value)
    {
        CurrentSettings.data.autoSaveState = (Utility.EnumsStorage.AutoSaveState) (byte) value;
        CheckChanges();
    }

    public void SetAutoSaveRate(int value)
    {
        CurrentSettings.data.autoSaveCount = value;
        CheckChanges();
    }

    /// <summary>
    /// The same byte cast is used for BarShowMode.
    /// </summary>
    public void SetHealthBarsShowMode(int value)
    {
        CurrentSettings.data.barsShowMode = (Utility.EnumsStorage.BarShowMode) (byte) value;
        CheckChanges();
    }

    public void SetEnableDamagedBars(int value)
    {
        CurrentSettings.data.alwaysEnableDamagedBars = value == 1;
        CheckChanges();
    }

    public void SetShowSilhouettes(int value)
    {
        CurrentSettings.data.alwaysShowSilhouettes = value == 1;
        CheckChanges();
    }

    public void SetEnableControlTips(int value)
    {
        CurrentSettings.data.showControlTips = value == 1;
        CheckChanges();
    }

    public void SetEnableMissionInfo(int value)
    {
        CurrentSettings.data.showMissionInfo = value == 1;
        CheckChanges();
    }

    /// <summary>
    /// Unlike other settings, the language takes effect at once. The pending index is still
    /// compared against the snapshot.
    /// </summary>
    public void ChooseLanguage(int localeIndex)
    {
        LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[localeIndex];
        CurrentSettings.data.languageIndex = localeIndex;
        CheckChanges();
        // The controls are rebuilt only after the string tables reload, so their labels use the
        // new language.
        LocalizationStrings.UpdateTables(() => {
            UpdateView();
            Canvas.ForceUpdateCanvases();
        });
    }

    /// <summary>
    /// Marks the silhouette render feature dirty so it picks up the confirmed silhouette setting,
    /// then saves.
    /// </summary>
    public void ConfirmGameChanges()
    {
        Utility.RenderFeatureUtilities.SetDirty<SilhouetteRenderFeature>();
        Options.Options.Instance.SaveCurrentSettingsToJson();
        CheckChanges();
    }

    /// <summary>
    /// Applies the pending video settings to the display before saving them.
    /// </summary>
    public void ConfirmVideoChanges()
    {
        Options.Options.Instance.VideoAdjustToCurrentSettings();
        Options.Options.Instance.SaveCurrentSettingsToJson();
        CheckChanges();
    }

    /// <summary>
    /// SetSharpness and SetRenderScale rebuild the dropdowns with toTemp false, so unconfirmed
    /// resolution, rate, window and display choices are shown with their live values again.
    /// </summary>
    public void SetSharpness(float value)
    {
        CurrentSettings.data.videoSettings.qualityData.sharpness = value;
        CheckChanges();
        InitDropDowns();
    }

    public void SetRenderScale(float value)
    {
        CurrentSettings.data.videoSettings.qualityData.renderScale = value;
        CheckChanges();
        InitDropDowns();
    }

    /// <summary>
    /// Each volume setter changes the pending level and applies it at once so the user can hear it.
    /// The level is saved only when changes are confirmed.
    /// </summary>
    public void SetCommonVolume(float value)
    {
        CurrentSettings.data.commonVolumeLevel = value;
        AudioManager.SetCommonVolume(CurrentSettings.data.commonVolumeLevel);
        CheckChanges();
    }

    public void SetMusicVolume(float value)
    {
        CurrentSettings.data.musicVolumeLevel = value;
        AudioManager.SetMusicVolume(value);
        CheckChanges();
    }

    public void SetSFXVolume(float value)
    {
        CurrentSettings.data.effectVolumeLevel = value;
        AudioManager.SetSfxVolume(value);
        CheckChanges();
    }

    public void SetNotificationsVolume(float value)
    {
        CurrentSettings.data.notificationsVolumeLevel = value;
        AudioManager.SetNotificationsVolume(value);
        CheckChanges();
    }

    public void SetInterfaceVolume(float value)
    {
        CurrentSettings.data.interfaceVolumeLevel = value;
        AudioManager.SetInterfaceVolume(value);
        CheckChanges();
    }

    public void SetUnitResponseVolume(float value)
    {
        CurrentSettings.data.unitResponseVolumeLevel = value;
        AudioManager.SetUnitResponseVolume(value);
        CheckChanges();
    }

    public void SetAmbienceVolume(float value)
    {
        CurrentSettings.data.ambienceVolumeLevel = value;
        AudioManager.SetAmbienceVolume(value);
        CheckChanges();
    }
    
    public void SetCutscenesVolume(float value)
    {
        CurrentSettings.data.cutscenesVolumeLevel = value;
        AudioManager.SetCutscenesVolume(value);
        CheckChanges();
    }

    /// <summary>
    /// Applies the attack-notification sound flag through Options straight away, as well as storing
    /// it in the pending settings.
    /// </summary>
    public void SetAttackNotifications(bool value)
    {
        CurrentSettings.data.hasAttackNotificationsSound = value;
        Options.Options.Instance.SetAttackNotificationsSound(value);
        CheckChanges();
    }

    /// <summary>
    /// Pushes every pending volume and the notification flag to the audio systems again before
    /// saving, so the live state matches what is stored.
    /// </summary>
    public void ConfirmSoundChanges()
    {
        AudioManager.SetCommonVolume(CurrentSettings.data.commonVolumeLevel);
        AudioManager.SetSfxVolume(CurrentSettings.data.effectVolumeLevel);
        AudioManager.SetNotificationsVolume(CurrentSettings.data.notificationsVolumeLevel);
        AudioManager.SetMusicVolume(CurrentSettings.data.musicVolumeLevel);
        AudioManager.SetUnitResponseVolume(CurrentSettings.data.unitResponseVolumeLevel);
        AudioManager.SetInterfaceVolume(CurrentSettings.data.interfaceVolumeLevel);
        AudioManager.SetAmbienceVolume(CurrentSettings.data.ambienceVolumeLevel);
        AudioManager.SetCutscenesVolume(CurrentSettings.data.cutscenesVolumeLevel);
        Options.Options.Instance.SetAttackNotificationsSound(CurrentSettings.data.hasAttackNotificationsSound);
        Options.Options.Instance.SaveCurrentSettingsToJson();
        CheckChanges();
    }

    /// <summary>
    /// Removes the change handlers from the shared Options instance, which is where Start
    /// registered this menu's two handlers.
    /// </summary>
    private void OnDestroy()
    {
        Options.Options.Instance.ClearChangeHandlers();
    }

    /// <summary>
    /// Cancel closes the hotkey panel when it is open, and otherwise acts like the Back button.
    /// </summary>
    public void OnCancel(BaseEventData eventData)
    {
        if (_hotkeyOptionPanel.Active)
        {
            HideControlsCallback();
        }
        else
        {
            Back();
        }
    }

    /// <summary>
    /// After the layout is rebuilt, the object is switched off and on so that its children run
    /// their disable and enable logic again.
    /// </summary>
    public void OnLocalizationUpdate()
    {
        ContentRebuilder.RebuildContent(GetComponent<RectTransform>());
        gameObject.SetActive(false);
        gameObject.SetActive(true);
    }

    /// <summary>
    /// InternalShowVideo, InternalShowSound, InternalShowGame and InternalShowTwitch each activate
    /// one tab root and deactivate the others, then select that tab's button after clearing all
    /// button selections.
    /// </summary>
    private void InternalShowVideo()
    {
        AudioManager.PlayUISound(UIAudioEvent.Click);
        _game.SetActive(false);
        _sound.SetActive(false);
        if (_twitch != null)
        {
            _twitch.SetActive(false);
        }
        _video.SetActive(true);
        DeselectAllButtons();
        _videoOptionsButton.Select();
    }

    private void InternalShowSound()
    {
        AudioManager.PlayUISound(UIAudioEvent.Click);
        _game.SetActive(false);
        _sound.SetActive(true);
        _video.SetActive(false);
        if (_twitch != null)
        {
            _twitch.SetActive(false);
        }
        DeselectAllButtons();
        _soundOptionsButton.Select();
    }

    /// <summary>
    /// This is the only tab switch that can skip the click sound, which it does while Show has
    /// _cancelClickSound set.
    /// </summary>
    private void InternalShowGame()
    {
        if (!_cancelClickSound)
            AudioManager.PlayUISound(UIAudioEvent.Click);
        DeselectAllButtons();
        _gameOptionsButton.Select();
        _game.SetActive(true);
        _sound.SetActive(false);
        if (_twitch != null)
        {
            _twitch.SetActive(false);
        }
        _video.SetActive(false);
    }

    /// <summary>
    /// Calls SetActive on _twitch without the null check used elsewhere, so it needs the Twitch tab
    /// to be assigned.
    /// </summary>
    private void InternalShowTwitch()
    {
        AudioManager.PlayUISound(UIAudioEvent.Click);
        _game.SetActive(false);
        _sound.SetActive(false);
        _video.SetActive(false);
        _twitch.SetActive(true);
        DeselectAllButtons();
        _twitchOptionsButton.Select();
    }

    /// <summary>
    /// Hides all tabs, swaps the menu buttons for the control buttons, and opens the hotkey panel.
    /// </summary>
    private void ShowControls()
    {
        AudioManager.PlayUISound(UIAudioEvent.Click);
        _game.SetActive(false);
        _sound.SetActive(false);
        _video.SetActive(false);
        if (_twitch != null)
        {
            _twitch.SetActive(false);
        }
        // Swapping the two button rows changes the visible navigation while the hotkey panel is
        // open.
        menuButtons.ForEach(button => button.gameObject.SetActive(false));
        controlButtons.ForEach(button => button.gameObject.SetActive(true));
        DeselectAllButtons();
        _hotkeyOptionPanel.Show();
    }

    /// <summary>
    /// Reverses ShowControls and always lands on the game tab.
    /// </summary>
    private void HideControls()
    {
        AudioManager.PlayUISound(UIAudioEvent.Click);
        menuButtons.ForEach(button => button.gameObject.SetActive(true));
        controlButtons.ForEach(button => button.gameObject.SetActive(false));
        DeselectAllButtons();
        _hotkeyOptionPanel.Hide();
        _gameOptionsButton.Select();
        _game.SetActive(true);
        _sound.SetActive(false);
        _video.SetActive(false);
        if (_twitch != null)
        {
            _twitch.SetActive(false);
        }
    }

    /// <summary>
    /// Set by InitDropDowns and used by the Twitch handler and OnUiUpdate to lock or unlock the
    /// sub-options.
    /// </summary>
    private MenuDropDown _twitchDropdownWaves, _twitchDropdownUnits, _twitchDropdownVotes;
    /// <summary>
    /// Static, and reset by ReloadStaticData at subsystem registration.
    /// </summary>
    private static bool _twitchIntegrationEnabled;
    /// <summary>
    /// True from the moment the user turns Twitch on until OnUiUpdate sees the integration ready.
    /// </summary>
    private bool _twitchIntegrationLoginInProgress;
    /// <summary>
    /// Set by the first Start call so that later calls return at once.
    /// </summary>
    private bool _inited;
}
