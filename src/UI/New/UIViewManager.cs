/*
 * Runs the in-game interface as a single scene-wide hub: one instance registers itself in
 * StartInit, and then most static methods reach the panels, hints, minimap, warnings and message
 * chains through that instance. Each frame the UI updater calls OnUiUpdate, which re-applies
 * render-feature settings and resolution changes, and GameStateUpdateConsume reacts to the
 * game-state update flags (overlay, link lines, market, pause). Toggle methods show or hide a
 * panel and then flip the matching flag in GameState.UIState, often setting GameState.UpdateFromUI
 * so game-side systems notice the change. Win and lose run as chains of delayed tasks that fade
 * audio, close the HUD for good and then open the end panel. Hints share one pending delayed task,
 * so any new show or hide cancels a hint that is still waiting to appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Components.RawComponents;
using Components.SingletonComponents;
using Components.Structs;
using DG.Tweening;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using UI.CartIndicators;
using UI.ControlTips;
using UI.FormationOrders;
using UI.HelpersStorage;
using UI.Indicators;
using UI.InterfacesStorage;
using UI.MainMenuScripts;
using UI.MissionInfo;
using UI.Research;
using UI.Sandbox;
using UI.Twitch;
using UI.Tutorial;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using Utility.EnumsStorage;
using ILocalizationUpdateHandler = UI.InterfacesStorage.ILocalizationUpdateHandler;

namespace UI.New
{
    public class UIViewManager : MonoBehaviour, IGameStateUpdateConsumer, IUIUpdateHandler, IHintManager
    {
        [SerializeField] private MeshRenderer _buildOverlay;
        [SerializeField] private MarketPanel _marketPanel;
        [SerializeField] private TwitchPollPanel _twitchPollPanel;
        [SerializeField] private Minimap _minimap;
        [SerializeField] private WinPanel _winPanel;
        [SerializeField] private MainPanel _mainPanel;
        [SerializeField] private IndicatorsPanel _indicatorsPanel;
        [SerializeField] private ControlTipsPanel _controlTipsPanel;
        [SerializeField] public ResearchPanel _researchPanel;
        [SerializeField] private MissionPanel _missionPanel;
        [SerializeField] private MissionInfoPanel missionPanelInfo;
        [SerializeField] private WarningsManager _warningsManager;
        [SerializeField] private Canvas _losePanel;
        [SerializeField] private EndlessGameLeaderboard _leaderBoard;
        [SerializeField] private MainMenu _mainMenu;
        [SerializeField] private StatisticPanel _statisticPanel;
        [SerializeField] private ResourcesPanel _resourcePanel;
        [SerializeField] private ConfirmWindow _confirmWindow;
        [SerializeField] private RectTransform _topPanel;
        [SerializeField] private GameObject _pausePanel;
        /// <summary>
        /// Canvas groups that photo mode hides together: SetUiToPhotomodState sets their alpha to 0
        /// and turns off their interaction and raycast blocking as a group.
        /// </summary>
        [SerializeField] private CanvasGroup[] _photomodAffectedCanvasGroups;
        [SerializeField] private CustomResourcePanel _customResourcePanel;
        [SerializeField] private BossHp _bossHp;
        [SerializeField] private FormationPanel formationOrderPanel;
        [SerializeField] private UndeadStatisticPanel _undeadStatisticPanel;
        [SerializeField] private ResourcesPanelUndead _undeadResourcesPanel;
        [SerializeField] private UndeadZombieConvertPanel _undeadZombieConvertPanel;
        [SerializeField] private MouseImage _mouseImage;
        [SerializeField] private PriceHint _priceHint;
        [SerializeField] private MouseHint _mouseHint;
        [SerializeField] private ResearchHint _mouseResearchHint;
        [SerializeField] private ResearchIndicatorHint _researchIndicatorHint;
        [SerializeField] private RectTransform _uiContent;
        [SerializeField] private RectTransform _selectionFrame;
        [SerializeField] private TutorialAndMessageChain _tutorialAndMessageChain;
        [SerializeField] private MessageChain messageChain;
        [SerializeField] private MeshFilter _linkLineMeshFilter;
        [SerializeField] private CanvasGroup _mainGroup;
        [SerializeField] private GameObject _loseSkipButton;
        [SerializeField] private GameObject _winSkipButton;
        /// <summary>
        /// StartInit sets each image's alphaHitTestMinimumThreshold to 1, so only fully opaque
        /// pixels of these images receive pointer events.
        /// </summary>
        [SerializeField] private List<Image> _imagesForAlphaMinimumThreshold;
        /// <summary>
        /// Switched on while a save runs outside the main menu, and switched off when the save ends
        /// (see SaveProcessStartHandle and SaveProcessEndHandle).
        /// </summary>
        [SerializeField] private GameObject _chicken;
        [SerializeField] private SandboxAttacksSetupPanel _sandboxWavePanel;
        [SerializeField] private PickableIndicatorPanel pickableIndicatorPanel;
        [SerializeField] private SandboxSidePanel _sandboxSidePanel;
        [SerializeField] private DisasterCircle _disasterCircle;

        private static readonly int _MainTex = Shader.PropertyToID("_MainTex");
        /// <summary>
        /// Stays null when the grayscale render feature can't be found; ShowLose checks for null
        /// before tweening it.
        /// </summary>
        private GrayScaleOverlayFeature _grayscaleFeature;
        /// <summary>
        /// One pixel per playable map cell, filled from GameState.OverlayPixelArray whenever the
        /// overlay is active.
        /// </summary>
        private Texture2D _overlayTextureMask;

        /// <summary>
        /// The pending delayed hint show. It is kept so the next ShowHint or HideHint can cancel it
        /// before it fires.
        /// </summary>
        private UI.HelpersStorage.DelayedTask _showMouseHintTask = null;
        
        /// <summary>
        /// Set in StartInit and cleared in OnDestroy; the static members all go through it, so they
        /// need StartInit to have run first.
        /// </summary>
        private static UIViewManager _instance = null;
        
        /// <summary>
        /// Set only by ShowWin; SkipWinLose reads it to choose between the end cutscene and going
        /// straight to the menu.
        /// </summary>
        private bool _inWin = false;
        /// <summary>
        /// Extra seconds added to the win panel and win sound delays; ChangeAdditionalWinDelay sets
        /// it before ShowWin reads it.
        /// </summary>
        public float _additionalWinDelay = 0;
        /// <summary>
        /// Extra seconds added only to the delay before ShowWin closes the HUD.
        /// </summary>
        public float _additionalWinUiHideDelay = 0;

        public static bool Exist => _instance != null;
        public static UIViewManager Instance => _instance;

        /// <summary>
        /// Reads through _instance with no null check, so it can only be used after StartInit.
        /// </summary>
        public static ConfirmWindow ConfirmWindow => _instance._confirmWindow;
        public static bool IsUndead => GameState.IsUndead;

        /// <summary>
        /// Global shader property set to 1 while photo mode is on, so shaders can hide their own
        /// interface-like elements as well.
        /// </summary>
        private static readonly int GlobalHideInterface = Shader.PropertyToID("_GlobalHideInterface");

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private void ReloadStaticData()
        {
            _instance = null;
        }

        /// <summary>
        /// Sets up the view and the opening flow of a mission. _instance is assigned first because
        /// HideHint, ShowUIWithFade and other static calls below go through it. The overlay texture
        /// must exist before GameStateUpdateConsume can upload pixels into it. Missions opened from
        /// the menu, a restart or a trigger start with the mission panel queued and, when
        /// configured, the start cutscene. Any other open state fades the UI in right away and
        /// queues a GameTimeControl action.
        /// </summary>
        public void StartInit()
        {
            _instance = this;
            
            InitOverlay();
            // The tutorial chain gets the mission's event list and the shared configuration; this
            // call has to come before any ShowCharacterMessage call in a tutorial mission.
            _tutorialAndMessageChain.Init(GameState.Settings.missionDifficultyConfiguration.missionEvents, GameState.DefaultSettings.сommonConfiguration);
            // Passing UpdateViewState as a callback lets the message chain refresh the mission
            // info panel each time its messages change.
            messageChain.Init(missionPanelInfo.UpdateViewState);
            // Starts with every hint hidden and clears any stale pending hint task.
            HideHint();
            _warningsManager.Init();
            _indicatorsPanel.Init();
            _controlTipsPanel.OnLocalizationUpdate();
            // A fresh UIState is created for every mission, so every open-panel flag and the photo
            // mode flag start at their defaults.
            GameState.UIState = new UIState();
            if (Options.Options.Instance.currentMissionOpenState == MissionOpenState.Menu || Options.Options.Instance.currentMissionOpenState == MissionOpenState.Restart ||
                Options.Options.Instance.currentMissionOpenState == MissionOpenState.Trigger)
            {
                // Queues the mission panel action. Because ToggleMissionPanel flips
                // missionPanelOpened, the panel ends up open when the game begins in these states.
                UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.MissionPanel, -1));
                if (GameState.Settings.missionDifficultyConfiguration.cutScenesConfig.startScene.Exist)
                {
                    // When the cutscene ends, a one-second delayed task removes the scene hider,
                    // shows the UI at once, clears cutsceneIsPlaying and restores the mission's
                    // audio volumes and ambience.
                    CutScene.CreateShowTask(GameState.Settings.missionDifficultyConfiguration.cutScenesConfig.startScene, () =>
                    {
                        UIUpdater.CreateDelayedTask(() =>
                        {
                            HideWorldSceneHider();
                            ShowUIWithFade(0);
                            GameState.UIState.cutsceneIsPlaying = false;
                            Audio.AudioManager.SetVolumeToGameStateSettings();
                            Audio.AudioManager.SetAmbientToData();
                        }, 1);
                    });
                }
                else
                {
                    HideWorldSceneHider();
                    if (GameState.Settings.missionDifficultyConfiguration.HasCutScenes)
                    {
                        // With no start scene but with cutscenes configured, the cutscene objects
                        // are disabled so they can't appear during play.
                        CutScene.CreateDisableTask();
                    }
                    // Fades the main canvas group to full alpha over 0.4 s.
                    ShowUIWithFade(0.4f);
                }
            }
            else
            {
                ShowUIWithFade(0.4f);
                HideWorldSceneHider();
                if (GameState.Settings.missionDifficultyConfiguration.HasCutScenes)
                {
                    CutScene.CreateDisableTask();
                }
                UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.GameTimeControl,3));
            }

            // Unsubscribed in OnDestroy, so a destroyed manager no longer receives language
            // changes.
            LocalizationStrings.OnLocalizationChanged += UpdateLocalizationHandler;
            // Pushes the current resolution to every resolution handler once, before the per-frame
            // size check in OnUiUpdate begins.
            UpdateResolutionHandler();
            // From now on OnUiUpdate runs each UI tick until OnDestroy removes this element.
            UIUpdater.AddElementToUpdate(this);
            
            foreach (var image in _imagesForAlphaMinimumThreshold)
            {
                image.alphaHitTestMinimumThreshold = 1;
            }
            
            // The dirty results are discarded here; both features are refreshed directly on the
            // next two lines.
            global::Utility.RenderFeatureUtilities.IsDirty<GrayScaleOverlayFeature>();
            global::Utility.RenderFeatureUtilities.IsDirty<RenderFeature.Silhouette.SilhouetteRenderFeature>();
            
            RefreshGrayscaleOverlayRenderFeature();
            RefreshSilhouetteRenderer();
            
            _missionPanel.UpdateInfoState();
            missionPanelInfo.UpdateViewState();
            
            // The sandbox side panel is shown only in Sandbox missions and hidden in all others.
            _sandboxSidePanel.gameObject.SetActive(GameState.Settings.missionConfiguration.type == ScriptableObjectDefinitions.MissionConfiguration.MissionType.Sandbox);

            // The disaster circle is only ever switched on here, and only when the difficulty
            // lists at least one optional disaster; otherwise it keeps its scene state.
            if (GameState.Settings.missionDifficultyConfiguration.optionalDisastersConfig != null && GameState.Settings.missionDifficultyConfiguration.optionalDisastersConfig.disasters.Length != 0)
            {
                _disasterCircle.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Applies the player's always-show-silhouettes setting to the silhouette render feature,
        /// if one is found. OnUiUpdate calls it again whenever that feature is flagged dirty.
        /// </summary>
        private void RefreshSilhouetteRenderer()
        {
            if (global::Utility.RenderFeatureUtilities.TryGetRenderFeature<RenderFeature.Silhouette.SilhouetteRenderFeature>(out var feature))
            {
                feature.SetSilhouettesState(GameState.DefaultSettings.сommonConfiguration.currentMainSettings.data.alwaysShowSilhouettes);
            }
        }

        /// <summary>
        /// Looks up the grayscale feature, caches it in _grayscaleFeature and resets it to no
        /// grayscale. OnUiUpdate repeats this when the feature is flagged dirty, which also undoes
        /// a lose tween still in progress.
        /// </summary>
        private void RefreshGrayscaleOverlayRenderFeature()
        {
            if (global::Utility.RenderFeatureUtilities.TryGetRenderFeature(out _grayscaleFeature))
            {
                _grayscaleFeature.SetGrayscale(0);
            }
        }

        /// <summary>
        /// Runs when the game state reports changes, and handles only the parts whose
        /// GameState.UpdateFlag bits are set. This way the overlay texture upload, a copy of width
        /// times height pixels, happens only on selection or overlay changes.
        /// </summary>
        public void GameStateUpdateConsume()
        {
            if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Selection) || GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Overlay))
            {
                // Pixels are uploaded only while the overlay is active; a hidden overlay keeps its
                // last texture.
                if (GameState.CommonState.overlayIsActive)
                {
                    // The byte size matches because InitOverlay gives the array one Color32 per
                    // texel of an RGBA32 texture (4 bytes each). Example: a 256 map size gives
                    // 65536 pixels, or 262144 bytes.
                    _overlayTextureMask.LoadRawTextureData(GameState.OverlayPixelArray);
                    _overlayTextureMask.Apply();
                }

                _buildOverlay.gameObject.SetActive(GameState.CommonState.overlayIsActive);
            }

            if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.LinkFlag) || GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Selection))
            {
                // Link lines are shown only when a link line exists and the selection has at least
                // one building with a work-target link or at least one unit trainer.
                var showLines = GameState.CommonState.hasLinkLine && (GameState.SelectedBuildingsState.workTargetLinkEnabledCount > 0 || GameState.SelectedBuildingsState.unitTrainersCount > 0);

                // SetActive is called only when the state actually changes.
                if (LinkLineMeshFilter.gameObject.activeSelf != showLines)
                {
                    LinkLineMeshFilter.gameObject.SetActive(showLines);
                }
            }
            
            // Closes the living faction's market panel by itself when a building change leaves no
            // market, so the panel can't stay open with no market. ToggleMarketPanel also clears
            // marketWindowOpened.
            if (!IsUndead && GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Buildings) && !GameState.CommonState.hasMarket &&
                _marketPanel.Opened)
            {
                ToggleMarketPanel();
            }

            if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.TimeScale))
            {
                // The pause panel appears only at time speed 0, outside the win/lose process and
                // while the mission panel is closed. It is re-evaluated only when the time scale
                // flag is set.
                _pausePanel.SetActive(GameState.CommonState.timeSpeed == 0 && !GameState.CommonState.inWinOrLoseProcess && !GameState.UIState.missionPanelOpened);
            }
        }

        /// <summary>
        /// Undoes the registrations StartInit made and clears _instance. Static calls after this
        /// point have no instance to use.
        /// </summary>
        public void OnDestroy()
        {
            LocalizationStrings.OnLocalizationChanged -= UpdateLocalizationHandler;
            UIUpdater.RemoveElementFromUpdate(this);
            Audio.AudioManager.ClearWorldSounds();
            _instance = null;
        }

        /// <summary>
        /// Cancels the pending delayed hint first, so a hint can't appear after it has been hidden,
        /// then hides all five hint views.
        /// </summary>
        public void HideHint()
        {
            UIUpdater.RemoveDelayedTask(_showMouseHintTask);
            _mouseHint.Hide();
            _priceHint.Hide();
            _mouseImage.Hide();
            _mouseResearchHint.Hide();
            _researchIndicatorHint.Hide();
        }

        public static void HideHintStatic()
        {
            _instance.HideHint();
        }

        /// <summary>
        /// Shows one kind of hint and hides the others. Any delayed show still pending is always
        /// cancelled first. Mouse and research hints can wait mouseHintPreShowTime seconds unless
        /// withoutDelay is set, and the waiting task is stored in _showMouseHintTask so the next
        /// call can cancel it. Price and image hints show at once. A hint type not listed throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void ShowHint(HintData hintData, bool withoutDelay)
        {
            UIUpdater.RemoveDelayedTask(_showMouseHintTask);
            
            switch (hintData.type)
            {
                case HintType.MarketMouse:
                case HintType.Mouse:
                {
                    _priceHint.Hide();
                    _mouseImage.Hide();
                    _mouseResearchHint.Hide();
                    _researchIndicatorHint.Hide();
                    
                    // The other views are already hidden, so a mouse hint with no description, no
                    // title and no hot key leaves no hint showing. The mouse hint itself is not
                    // hidden here.
                    if (string.IsNullOrEmpty(hintData.Description) && string.IsNullOrEmpty(hintData.Tittle) && hintData.hotKey == null) return;

                    // Data is loaded into the mouse hint even when it is shown later, so the view
                    // has its content before the delayed Show call.
                    _mouseHint.UpdateData(hintData);

                    if (withoutDelay)
                    {
                        _mouseHint.Show(hintData);
                    }
                    else
                    {
                        // Unity's bool conversion of the component is false once it has been
                        // destroyed; in that case no delayed task is created.
                        if (_mouseHint)
                        {
                            _showMouseHintTask = UIUpdater.CreateDelayedTask(() => _mouseHint.Show(hintData),
                                GameState.Settings.globalSettings.data.uiSettings.mouseHintPreShowTime);
                        }
                    }
                    break;
                }
                case HintType.MouseResearchShortcut:
                {
                    _mouseHint.Hide();
                    _priceHint.Hide();
                    _mouseImage.Hide();
                    _researchIndicatorHint.Hide();
                    
                    // A shortcut hint needs a title or description; the hot key plays no part
                    // here, unlike the mouse hint.
                    if (string.IsNullOrEmpty(hintData.Description) && string.IsNullOrEmpty(hintData.Tittle)) return;

                    if (withoutDelay)
                    {
                        _mouseResearchHint.ShowShortcut(hintData);
                    }
                    else
                    {
                        if (_mouseResearchHint)
                        {
                            _showMouseHintTask = UIUpdater.CreateDelayedTask(() => _mouseResearchHint.ShowShortcut(hintData),
                                GameState.Settings.globalSettings.data.uiSettings.mouseHintPreShowTime);
                        }
                    }
                    break;
                }
                case HintType.MouseResearchFull:
                {
                    _mouseHint.Hide();
                    _priceHint.Hide();
                    _mouseImage.Hide();
                    _researchIndicatorHint.Hide();
                    
                    if (string.IsNullOrEmpty(hintData.Description) && string.IsNullOrEmpty(hintData.Tittle)) return;

                    if (withoutDelay)
                    {
                        // Gets the current resources so the full research hint can show costs
                        // against what the player has; the delayed version reads them only when it
                        // fires.
                        _mouseResearchHint.ShowFull(hintData, GameState.ResourceState.AsResourcesContainer);
                    }
                    else
                    {
                        if (_mouseResearchHint)
                        {
                            _showMouseHintTask = UIUpdater.CreateDelayedTask(() => _mouseResearchHint.ShowFull(hintData, GameState.ResourceState.AsResourcesContainer),
                                GameState.Settings.globalSettings.data.uiSettings.mouseHintPreShowTime);
                        }
                    }
                    break;
                }
                case HintType.Image:
                {
                    // An image hint with no sprite returns before anything is hidden, so the hint
                    // that was showing stays.
                    if (hintData.sprite == null) return;
                    
                    _mouseImage.Show(hintData.sprite);
                    _mouseHint.Hide();
                    _priceHint.Hide();
                    _mouseResearchHint.Hide();
                    _researchIndicatorHint.Hide();
                    break;
                }
                case HintType.ResearchIndicator:
                {
                    // With no text this returns before hiding the other hints, so whatever was
                    // showing stays visible.
                    if (string.IsNullOrEmpty(hintData.Description) && string.IsNullOrEmpty(hintData.Tittle)) return;
                    
                    _researchIndicatorHint.ShowHint(hintData);
                    
                    _mouseHint.Hide();
                    _priceHint.Hide();
                    _mouseImage.Hide();
                    _mouseResearchHint.Hide();
                    break;
                }
                case HintType.MarketMain:
                case HintType.MainButtonsFull:
                case HintType.Full:
                {
                    // Price-style hints show at once; withoutDelay is ignored for these types.
                    _priceHint.Show(hintData, GameState.ResourceState.AsResourcesContainer);
                    _mouseHint.Hide();
                    _mouseImage.Hide();
                    _mouseResearchHint.Hide();
                    _researchIndicatorHint.Hide();
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Reaches the instance through _instance, with withoutDelay false by default.
        /// </summary>
        public static void ShowHintStatic(HintData hintData, bool withoutDelay = false)
        {
            _instance.ShowHint(hintData, withoutDelay);
        }

        /// <summary>
        /// Moves a hint to follow the mouse for the given type. Mouse-following hints go to
        /// Input.mousePosition, the image hint gets its own offset placement, and the price and
        /// research-indicator hints stay where they are. Unknown types throw.
        /// </summary>
        public void MoveHint(HintType type)
        {
            switch (type)
            {
                case HintType.MarketMouse:
                case HintType.Mouse:
                case HintType.MouseResearchFull:
                case HintType.MouseResearchShortcut:
                {
                    MoveMouseHint(Input.mousePosition);
                    break;
                }
                case HintType.Image:
                {
                    MoveMouseImage(Input.mousePosition);
                    break;
                }
                case HintType.MarketMain:
                case HintType.MainButtonsFull:
                case HintType.Full:
                case HintType.ResearchIndicator:
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Moves both the mouse hint and the research hint, whichever is visible, so they stay in
        /// step when one replaces the other.
        /// </summary>
        public static void MoveMouseHint(Vector2 screenPosition)
        {
            AlignOnScreen(_instance._mouseHint.rectTransform, screenPosition);
            AlignOnScreen(_instance._mouseResearchHint.rectTransform, screenPosition);
        }
    
        /// <summary>
        /// Turns screen pixels into canvas units by the width ratio alone, then adds a 25-unit
        /// offset. Example: content 1920 wide on a 3840-pixel screen with the mouse at (1000, 500)
        /// gives (500, 250) + (25, 25) = (525, 275).
        /// </summary>
        public static void MoveMouseImage(Vector2 screenPosition)
        {
            _instance._mouseImage.rectTransform.anchoredPosition = screenPosition * _instance._uiContent.rect.width / Screen.width + 
                                                                   new Vector2(25, 25);
        }

        /// <summary>
        /// Keeps the rect inside the UI content rect at the given screen position; other hint
        /// elements use it as a shared helper.
        /// </summary>
        public static void AlignOnScreen(RectTransform rect, Vector2 screenPosition)
        {
            HintableElement.AlignOnScreen(rect, screenPosition, _instance._uiContent.rect);
        }

        /// <summary>
        /// Builds one warning from (resource, missing amount) pairs: each pair becomes the icon
        /// from the UI settings plus the amount as text, under the localized not-enough heading.
        /// People uses the zombie icon in undead missions. A resource type not listed throws
        /// ArgumentOutOfRangeException, even if earlier pairs were valid.
        /// </summary>
        public static void ShowWarningNotEnoughResource(IEnumerable<(ResourceType resource, int value)> tuples, float? overrideLifetime = null)
        {
            var text = LocalizationStrings.GetUIString("warning_not_enough");
            

            var list = new List<(Sprite sprite, string text)>();

            foreach (var (tupleType, tupleValue) in tuples)
            {
                switch (tupleType)
                {
                    case ResourceType.Food: list.Add((GameState.Settings.globalSettings.data.uiSettings.Food, tupleValue.ToString())); break;
                    case ResourceType.Wood: list.Add((GameState.Settings.globalSettings.data.uiSettings.Wood, tupleValue.ToString())); break;
                    case ResourceType.Stone: list.Add((GameState.Settings.globalSettings.data.uiSettings.Stone, tupleValue.ToString())); break;
                    case ResourceType.Iron: list.Add((GameState.Settings.globalSettings.data.uiSettings.Iron, tupleValue.ToString())); break;
                    case ResourceType.Money: list.Add((GameState.Settings.globalSettings.data.uiSettings.Money, tupleValue.ToString())); break;
                    case ResourceType.Souls: list.Add((GameState.Settings.globalSettings.data.uiSettings.Souls, tupleValue.ToString())); break;
                    case ResourceType.People:
                        Sprite peopleSprite = IsUndead ? GameState.Settings.globalSettings.data.uiSettings.Zombie : GameState.Settings.globalSettings.data.uiSettings.People;
                        list.Add((peopleSprite, tupleValue.ToString()));
                        break;
                    case ResourceType.Spirit: list.Add((GameState.Settings.globalSettings.data.uiSettings.Spirit, tupleValue.ToString())); break;
                    case ResourceType.Bones: list.Add((GameState.Settings.globalSettings.data.uiSettings.Bones, tupleValue.ToString())); break;
                    case ResourceType.Allowance: list.Add((GameState.Settings.globalSettings.data.uiSettings.Allowance, tupleValue.ToString())); break;
                    case ResourceType.Spreader: list.Add((GameState.Settings.globalSettings.data.uiSettings.Spreader, tupleValue.ToString())); break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        
            _instance._warningsManager.SetWarning(text, list, overrideLifetime:overrideLifetime);
        }
        

        /// <summary>
        /// singleAtTime and overrideLifetime are passed unchanged to the warnings manager, which
        /// decides what they do.
        /// </summary>
        public static void ShowWarningMessage(string message, bool singleAtTime = false, float? overrideLifetime = null)
        {
            _instance._warningsManager.SetWarning(message, singleAtTime: singleAtTime, overrideLifetime: overrideLifetime);
        }

        public static void ShowDisasterWarning(PredefinedWarningMessageType type)
        {
            _instance._warningsManager.ShowDisasterWarning(type);
        }

        /// <summary>
        /// Compares a price with the current stock and reports each shortfall as a missing amount.
        /// Example: 30 wood against a price of 50 adds (Wood, 20). It returns true and shows one
        /// combined warning if anything is short, otherwise false with no warning.
        /// </summary>
        public static bool ShowPriceWarnings(PriceBaseData price)
        {
            var list = new List<(ResourceType type, int value)>();
            var resources = GameState.ResourceState.AsResourcesContainer;
            if (resources.Wood < price.woodPrice) list.Add((ResourceType.Wood, price.woodPrice - resources.Wood));
            if (resources.Stone < price.stonePrice) list.Add((ResourceType.Stone, price.stonePrice - resources.Stone));
            if (resources.Iron < price.ironPrice) list.Add((ResourceType.Iron, price.ironPrice - resources.Iron));
            if (resources.Food < price.foodPrice) list.Add((ResourceType.Food, price.foodPrice - resources.Food));
            if (resources.Money < price.moneyPrice) list.Add((ResourceType.Money, price.moneyPrice - resources.Money));
            if (resources.Souls < price.soulsPrice) list.Add((ResourceType.Souls, price.soulsPrice - resources.Souls));
            if (resources.Bones < price.bonesPrice) list.Add((ResourceType.Bones, price.bonesPrice - resources.Bones));
            if (resources.Spirit < price.spiritPrice) list.Add((ResourceType.Spirit, price.spiritPrice - resources.Spirit));
            
            // The free allowance is capped below at 0, so a count above the maximum doesn't
            // inflate the shortfall. Example: max 10 and used 12 give 0 free, so a price of 3
            // reports 3 missing.
            int freeArmyZombieAllowance = math.max(0, GameState.CommonState.undeadArmyMaxAllowance - GameState.CommonState.undeadArmyAllowance);
            if (freeArmyZombieAllowance < price.allowancePrice) list.Add((ResourceType.Allowance, price.allowancePrice - freeArmyZombieAllowance));

            int freeSpreader = math.max(0, GameState.CommonState.undeadMaxSpreader - GameState.CommonState.undeadSpreader);
            if (freeSpreader < price.spreaderPrice) list.Add((ResourceType.Spreader, price.spreaderPrice - freeSpreader));
                
            // Only unemployed citizens count as available people, not the whole population.
            if (resources.UnemployedCitizens < price.peoplePrice) list.Add((ResourceType.People, price.peoplePrice - resources.UnemployedCitizens));
            
            if (list.Count > 0)
            {
                ShowWarningNotEnoughResource(list);
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Same check against a tracked resource set, but only for the six basic resources;
        /// allowance, spreader, people, bones and spirit are not compared here.
        /// </summary>
        public static bool ShowPriceWarnings(PriceBaseData price, global::Utility.ResourcesChangeTracker resources)
        {
            var list = new List<(ResourceType type, int value)>();
            if (resources.Wood < price.woodPrice) list.Add((ResourceType.Wood, price.woodPrice - resources.Wood));
            if (resources.Stone < price.stonePrice) list.Add((ResourceType.Stone, price.stonePrice - resources.Stone));
            if (resources.Iron < price.ironPrice) list.Add((ResourceType.Iron, price.ironPrice - resources.Iron));
            if (resources.Food < price.foodPrice) list.Add((ResourceType.Food, price.foodPrice - resources.Food));
            if (resources.Money < price.moneyPrice) list.Add((ResourceType.Money, price.moneyPrice - resources.Money));
            if (resources.Souls < price.soulsPrice) list.Add((ResourceType.Souls, price.soulsPrice - resources.Souls));
            
            if (list.Count > 0)
            {
                ShowWarningNotEnoughResource(list); 
                return true;
            }

            return false;
        }

        public static void UpdateMissionPanelInfoViewState()
        {
            _instance.missionPanelInfo.UpdateViewState();
        }

        /// <summary>
        /// A missionId of -1 sends messages to the tutorial chain; any other mission uses the
        /// normal message chain and then refreshes the mission info panel. The returned container
        /// is what HideCharacterMessage takes later.
        /// </summary>
        public static CharacterMessageHideContainer ShowCharacterMessage(ScriptableObjectDefinitions.CharacterMessageContainer data)
        {
            if (GameState.Settings.missionConfiguration.missionId == -1)
            {
                return _instance._tutorialAndMessageChain.ShowNewDialog(data);
            }
            
            var result = _instance.messageChain.ShowNewDialog(data);
            UpdateMissionPanelInfoViewState();
            return result;
        }

        /// <summary>
        /// Shows the message after data.timeDelay seconds through a delayed task. The chain is
        /// picked now, but _instance is read only when the task runs.
        /// </summary>
        public static void ShowCharacterMessage(ScriptableObjectDefinitions.CharacterMessageData data)
        {
            if (GameState.Settings.missionConfiguration.missionId == -1)
            {
                UIUpdater.CreateDelayedTask(() => _instance._tutorialAndMessageChain.ShowNewDialog(data.data), data.timeDelay);
                return;
            }
            
            UIUpdater.CreateDelayedTask(() => _instance.messageChain.ShowNewDialog(data.data), data.timeDelay);
        }

        /// <summary>
        /// Must be sent to the same chain that showed the message, so it uses the same missionId
        /// test as ShowCharacterMessage.
        /// </summary>
        public static void HideCharacterMessage(CharacterMessageHideContainer hideContainer)
        {
            if (GameState.Settings.missionConfiguration.missionId == -1)
            {
                _instance._tutorialAndMessageChain.HideMessage(hideContainer);
                return;
            }
            
            _instance.messageChain.HideMessage(hideContainer);
        }

        public static void HideCharacterMessages()
        {
            if (GameState.Settings.missionConfiguration.missionId == -1)
            {
                _instance._tutorialAndMessageChain.Hide();
                return;
            }

            _instance.messageChain.Hide();
        }

        /// <summary>
        /// Always clears the normal message chain, even in tutorial missions (missionId -1).
        /// </summary>
        public static void ClearCharacterMessages()
        {
            _instance.messageChain.HideAll();
        }

        public static void ShowCharacterMessages()
        {
            if (GameState.Settings.missionConfiguration.missionId == -1)
            {
                _instance._tutorialAndMessageChain.Show();
                return;
            }
            
            _instance.messageChain.Show();
        }

        public static void UpdateTutorialStep(int check1Value = 0, int check2Value = 0)
        {
            _instance._tutorialAndMessageChain.UpdateTutorialStep(check1Value, check2Value);
        }

        /// <summary>
        /// Refreshes the mission info panel after the step so its layout accounts for the tutorial
        /// message.
        /// </summary>
        public static void ShowTutorialMessage(TutorialMessageData data)
        {
            _instance._tutorialAndMessageChain.ShowNewTutorialStep(data);
            _instance.missionPanelInfo.UpdateViewState();
        }

        public static void HideTutorialMessage()
        {
            _instance._tutorialAndMessageChain.HideTutorial();
            _instance.missionPanelInfo.UpdateViewState();
        }

        public static void SetTutorialAsCampaign()
        {
            _instance._tutorialAndMessageChain.SetTutorialAsCampaign();
        }

        public static bool IsTutorialMessageStatic => _instance._tutorialAndMessageChain.IsTutorialMessageStatic;

        /// <summary>
        /// Finds the first AutoHider in the scene each call; FindObjectOfType without the true
        /// argument skips inactive objects, so an inactive hider is left alone.
        /// </summary>
        public static void HideWorldSceneHider()
        {
            UnityEngine.Object.FindObjectOfType<AutoHider>()?.Hide();
        }

        /// <summary>
        /// Includes inactive objects, so a hider that was switched off can still be found and
        /// shown. The callback runs when the hider's Show invokes it; win, lose and cutscene flows
        /// use this to cover the world before leaving.
        /// </summary>
        public static void ShowWorldSceneHider(Action showCallback = null)
        {
            UnityEngine.Object.FindObjectOfType<AutoHider>(true)?.Show(showCallback);
        }

        /// <summary>
        /// A fade time of 0 makes the main group fully visible at once; StartInit uses 0.4 s for a
        /// soft fade.
        /// </summary>
        public static void ShowUIWithFade(float fadeTime)
        {
            _instance._mainGroup.DOFade(1, fadeTime);
        }

        public static void ChangeAdditionalWinDelay(float delay)
        {
            _instance._additionalWinDelay = delay;
        }
        
        public static void ChangeAdditionalWinUiHideDelay(float delay)
        {
            _instance._additionalWinUiHideDelay = delay;
        }

        /// <summary>
        /// Ends a mission with a win through delayed steps timed from the global settings. The HUD
        /// closes after winLoseUiHideDelay plus the extra hide delay. The win panel opens after
        /// winLoseUiShowDelay plus the extra win delay. The win sound plays after winLoseSoundDelay
        /// plus the extra win delay, and music fades out starting at half the sound delay.
        /// </summary>
        public static void ShowWin()
        {
            // Marks the end state as a win for SkipWinLose before any delayed step runs.
            _instance._inWin = true;
            
            Audio.AudioManager.SetNotificationsVolume(0, 0.7f);
            Audio.AudioManager.SetAllEffectsVolume(0.2f, 1f);

            UIUpdater.CreateDelayedTask(() =>
            {
                CloseAllIrreversibly();
            }, GameState.Settings.globalSettings.data.winLoseUiHideDelay + _instance._additionalWinUiHideDelay);

            // The kill and population counts are read now, so the panel shows the values from the
            // moment of winning, not from when it opens.
            var killedEnemies = GameState.CommonState.enemyDeathCount;
            var collectedPeople = GameState.CommonState.populationValue;

            UIUpdater.CreateDelayedTask(() =>
            {
                // Queues a GameTimeControl action with value 2 before the panel appears.
                UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.GameTimeControl, 2));
                switch (GameState.Settings.missionConfiguration.endScreenType)
                {
                    case ScriptableObjectDefinitions.MissionConfiguration.MissionEndScreenType.KilledEnemies:
                        _instance._winPanel.Show(killedEnemies, ScriptableObjectDefinitions.MissionConfiguration.MissionEndScreenType.KilledEnemies);
                        break;
                    case ScriptableObjectDefinitions.MissionConfiguration.MissionEndScreenType.CollectedPopulation:
                        _instance._winPanel.Show(collectedPeople, ScriptableObjectDefinitions.MissionConfiguration.MissionEndScreenType.CollectedPopulation);
                        break;
                    default:
                        // End-screen types other than killed enemies and collected population
                        // throw inside the delayed task.
                        throw new ArgumentOutOfRangeException();
                }
                    
                GameState.UIState.winLosePanelOpened = true;
                _instance._winSkipButton.gameObject.SetActive(true);
                // Photo mode is forced off so the end panel and HUD groups can't stay hidden.
                GameState.UIState.photoModActive = false;
                SetUiToPhotomodState();
            }, GameState.Settings.globalSettings.data.winLoseUiShowDelay + _instance._additionalWinDelay);
                
            UIUpdater.CreateDelayedTask(() =>
            {
                Audio.AudioManager.StopMusic();
                Audio.AudioManager.TryPlayNotification(Audio.NotificationAudioEventType.Win);
            }, GameState.Settings.globalSettings.data.winLoseSoundDelay + _instance._additionalWinDelay);

            // Starts at half the sound delay and fades over the same half. Example: a 4 s sound
            // delay begins the fade at 2 s, so the music is silent by 4 s.
            UIUpdater.CreateDelayedTask(() =>
            {
                Audio.AudioManager.SetMusicVolume(0, GameState.Settings.globalSettings.data.winLoseSoundDelay * 0.5f);
            }, GameState.Settings.globalSettings.data.winLoseSoundDelay * 0.5f);
        }
        
        /// <summary>
        /// Ends a mission with a loss. It schedules the HUD close, prepares the lose canvas at zero
        /// alpha, tweens the scene to grayscale, and later opens the panel set for the mission
        /// type. Unlike ShowWin, no extra delays are added and _inWin stays false, so SkipWinLose
        /// goes straight back to the menu.
        /// </summary>
        public static void ShowLose()
        {
            Audio.AudioManager.SetNotificationsVolume(0, 0.7f);
            Audio.AudioManager.SetAllEffectsVolume(0.2f, 2f);
            

            // Scheduled before the null check below, so the HUD is still closed when there is no
            // lose panel.
            UIUpdater.CreateDelayedTask(() =>
            {
                CloseAllIrreversibly();
            }, GameState.Settings.globalSettings.data.winLoseUiHideDelay);

            if (_instance == null || _instance._losePanel == null) return;
            
            // The first CanvasGroup under the lose panel is faded in later; it starts at alpha 0
            // so enabling the canvas doesn't show it at once.
            var losingCanvasGroup =_instance._losePanel.transform.GetComponentInChildren<CanvasGroup>();
            losingCanvasGroup.alpha = 0;
            _instance._losePanel.enabled = true;
            
            if (_instance._grayscaleFeature != null)
            {
                var grayscale = 0f;
                // Tweens a local value from 0 to 1 over loseHidingTime and passes each step to the
                // render feature.
                DOTween.To(() => grayscale, x => grayscale = x, 1, GameState.Settings.globalSettings.data.uiSettings.loseHidingTime).OnUpdate(() =>
                {
                    _instance._grayscaleFeature.SetGrayscale(grayscale);
                });
            }
            
            if (GameState.Settings.missionConfiguration.type == ScriptableObjectDefinitions.MissionConfiguration.MissionType.Endless)
            {
                // Endless missions switch off the lose panel's first grandchild; the leaderboard
                // is shown in its place below.
                _instance._losePanel.transform.GetChild(0).GetChild(0).gameObject.SetActive(false);
            }

            UIUpdater.CreateDelayedTask(() =>
            {
                GameState.UIState.winLosePanelOpened = true;
                UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.GameTimeControl, 2));
                // Fades the lose panel in over a fifth of loseHidingTime. Example: 5 s gives a 1 s
                // fade.
                losingCanvasGroup.DOFade(1, GameState.Settings.globalSettings.data.uiSettings.loseHidingTime / 5);

                // Each mission type sets the main menu state that applies after the loss; types
                // not listed throw inside the delayed task.
                switch (GameState.Settings.missionConfiguration.type)
                {
                    case ScriptableObjectDefinitions.MissionConfiguration.MissionType.Endless:
                        _instance._leaderBoard.Show();
                        Options.Options.Instance.currentMenuOpenState = MenuOpenState.Default;
                        break;
                    case ScriptableObjectDefinitions.MissionConfiguration.MissionType.Campaign:
                    case ScriptableObjectDefinitions.MissionConfiguration.MissionType.None:
                    case ScriptableObjectDefinitions.MissionConfiguration.MissionType.Tutorial:
                        _instance._loseSkipButton.SetActive(true);
                        Options.Options.Instance.currentMenuOpenState = MenuOpenState.CampaignLose;
                        break;
                    case ScriptableObjectDefinitions.MissionConfiguration.MissionType.Block:
                        _instance._loseSkipButton.SetActive(true);
                        Options.Options.Instance.currentMenuOpenState = MenuOpenState.BlockMission;
                        break;
                    case ScriptableObjectDefinitions.MissionConfiguration.MissionType.Sandbox:
                        _instance._loseSkipButton.SetActive(true);
                        Options.Options.Instance.currentMenuOpenState = MenuOpenState.Sandbox;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                
                GameState.UIState.photoModActive = false;
                SetUiToPhotomodState();
            }, GameState.Settings.globalSettings.data.winLoseUiShowDelay);

            UIUpdater.CreateDelayedTask(() =>
                    {
                        Audio.AudioManager.TryPlayNotification(Audio.NotificationAudioEventType.Lose);
                    },
                    GameState.Settings.globalSettings.data.winLoseSoundDelay);

            UIUpdater.CreateDelayedTask(() =>
            {
                Audio.AudioManager.SetMusicVolume(0, GameState.Settings.globalSettings.data.winLoseSoundDelay * 0.5f);
            }, GameState.Settings.globalSettings.data.winLoseSoundDelay * 0.5f);
        }

        public static void HideMainPanel()
        {
            _instance._mainPanel.Hide();
        }
        
        /// <summary>
        /// Hides the HUD for the rest of the mission. Message chains, mission targets, main panel,
        /// warnings, hints, indicators and the faction's own panels are all closed, and the top
        /// panel slides off. Nothing here brings them back.
        /// </summary>
        public static void CloseAllIrreversibly()
        {
            HideCharacterMessages();
            HideMissionTargets();

            // Moves the top panel by minus twice rect.y on the vertical axis over 0.8 s. Example:
            // rect.y of -100 moves it 200 units up.
            _instance._topPanel.DOAnchorPos(_instance._topPanel.anchoredPosition - (Vector2.up * (_instance._topPanel.rect.y * 2.0f)), 0.8f).SetEase(Ease.InOutCirc);

            _instance.missionPanelInfo.AnimatedHide();
            HideMainPanel();

            _instance._warningsManager.gameObject.SetActive(false);
            HideHintStatic();

            _instance._indicatorsPanel.Hide();

            // Only the panels of the mission's faction are hidden; a faction that is neither
            // Default nor undead leaves these panels alone.
            if (GameState.Settings.missionConfiguration.faction == ScriptableObjectDefinitions.MissionConfiguration.GameFaction.Default)
            {
                _instance._statisticPanel.Hide();
                _instance._resourcePanel.Hide();
                _instance._marketPanel.Hide();
            }
            else if (IsUndead)
            {
                _instance._undeadStatisticPanel.Hide();
                _instance._undeadResourcesPanel.Hide();
                _instance._undeadZombieConvertPanel.Hide();
            }
            
            UpdateControlTips(ControlTipsType.Non);
            _instance._pausePanel.gameObject.SetActive(false);
            _instance._sandboxSidePanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Photo mode can't be switched while the mission panel, research window, main menu or
        /// win/lose panel is open, so those screens can't be hidden by it.
        /// </summary>
        public static void ToggleUIPhotomod()
        {
            if (GameState.UIState.missionPanelOpened || GameState.UIState.researchWindowOpened || GameState.UIState.mainMenuOpened || GameState.UIState.winLosePanelOpened)
            {
                return;
            }
            
            GameState.UIState.photoModActive = !GameState.UIState.photoModActive;
            SetUiToPhotomodState();
        }

        /// <summary>
        /// Applies photoModActive to every listed canvas group and to the global shader flag. Win
        /// and lose call it after clearing the flag to make sure the UI is visible.
        /// </summary>
        private static void SetUiToPhotomodState()
        {
            foreach (var canvasGroup in _instance._photomodAffectedCanvasGroups)
            {
                canvasGroup.alpha = GameState.UIState.photoModActive ? 0 : 1;
                canvasGroup.interactable = !GameState.UIState.photoModActive;
                canvasGroup.blocksRaycasts = !GameState.UIState.photoModActive;
            }

            Shader.SetGlobalInt(GlobalHideInterface, GameState.UIState.photoModActive ? 1 : 0);
        }

        /// <summary>
        /// The mission info panel is refreshed even when the frame was already hidden.
        /// </summary>
        public static void HideSelectionFrame()
        {
            if (_instance._selectionFrame != null && _instance._selectionFrame.gameObject.activeSelf)
            {
                _instance._selectionFrame.gameObject.SetActive(false);
            }
            _instance.missionPanelInfo.UpdateViewState();
        }

        /// <summary>
        /// Draws the drag-selection rectangle between two screen-space corners in any order: min
        /// and max pick the lower-left and upper-right corners, and each axis is scaled from pixels
        /// to canvas units.
        /// </summary>
        public static void ShowSelectionFrame(float2 from, float2 to)
        {
            if(!_instance._selectionFrame.gameObject.activeSelf) _instance._selectionFrame.gameObject.SetActive(true);
            var r = _instance._uiContent.rect;
            var scale = new Vector2(r.width / Screen.width, r.height / Screen.height);
            _instance._selectionFrame.offsetMin = (Vector2)math.min(from, to) * scale;
            // Subtracting the content size turns the upper-right corner into an offset from the
            // parent's upper-right edge, which suits a frame anchored across the whole content.
            // Example: a 1920x1080 screen and content with corners (100, 800) and (300, 200) give
            // offsetMin (100, 200) and offsetMax (-1620, -280).
            _instance._selectionFrame.offsetMax = (Vector2)math.max(from, to) * scale - new Vector2(r.width, r.height);

            _instance.missionPanelInfo.UpdateViewState();
        }

        public static void AddAlertIndicator(float2 worldPos)
        {
            _instance._minimap.AddAlertIndicator(worldPos);
        }

        /// <summary>
        /// The int2 pairs a wave id with a wave component id and is the key for later updates and
        /// removal of that front.
        /// </summary>
        public static void AddMinimapFront(float2 worldPos, int2 waveIdAndWaveComponentId)
        {
            _instance._minimap.AddMinimapFront(worldPos, waveIdAndWaveComponentId);
        }

        public static void RemoveMinimapFront(int2 waveIdAndWaveComponentId)
        {
            _instance._minimap.RemoveMinimapFront(waveIdAndWaveComponentId);
        }

        /// <summary>
        /// Passes the position to the minimap's TryAddWaveIndicator, keyed by the same wave id
        /// pair.
        /// </summary>
        public static void AddOrUpdateWaveMinimapIndicator(float2 worldPos, int2 waveIdAndWaveComponentId)
        {
            _instance._minimap.TryAddWaveIndicator(worldPos, waveIdAndWaveComponentId);
        }

        public static void RemoveWaveIndicator(int2 waveIdAndWaveComponentId)
        {
            _instance._minimap.RemoveWaveIndicator(waveIdAndWaveComponentId);
        }
        
        public static void AddOrUpdateEntityMinimapIndicator(Entity entity, float2 worldPos, MapIndicatorData data)
        {
            _instance._minimap.AddOrUpdateEntityIndicator(entity, worldPos, data);
        }
        
        public static void RemoveObsoleteWaveIndicatorsAndFronts()
        {
            _instance._minimap.RemoveObsoleteWaveIndicatorsAndFronts();
        }

        public static void RemoveAllNotActiveWavesInConfigIndicators()
        {
            _instance._minimap.RemoveAllNotActiveWavesInConfigIndicators();
        }

        public static void RemoveDestroyedEntitiesIndicators()
        {
            _instance._minimap.RemoveDestroyedEntityIndicators();
        }

        /// <summary>
        /// The callback is passed to the mission panel's Hide; ToggleMissionPanel uses it to bring
        /// back character messages.
        /// </summary>
        public static void HideMissionTargets(Action callback = null)
        {
            _instance._missionPanel.Hide(callback);
        }

        /// <summary>
        /// Refreshes the targets in both the mission panel and the mission info panel so they stay
        /// consistent.
        /// </summary>
        public static void UpdateMissionTargets()
        {
            _instance._missionPanel.UpdateTargets();
            _instance.missionPanelInfo.UpdateTargets();
        }

        /// <summary>
        /// Sandbox missions also refresh the sandbox wave panel; other mission types only update
        /// the main panel.
        /// </summary>
        public static void UpdateWaveState()
        {
            _instance._mainPanel.UpdateWaveState();

            if (GameState.Settings.missionConfiguration.type == ScriptableObjectDefinitions.MissionConfiguration.MissionType.Sandbox)
            {
                _instance._sandboxWavePanel.UpdateWaveState();
            }
        }
        
        public static void SetWaveCountersInactive()
        {
            _instance._mainPanel.SetWaveIndicatorInactive();
        }

        /// <summary>
        /// Opens or closes the faction's market-style panel: the zombie convert panel in undead
        /// missions, the market otherwise. The flag is flipped after the call, so the panel's state
        /// and marketWindowOpened change together.
        /// </summary>
        public static void ToggleMarketPanel()
        {
            if (IsUndead)
            {
                if (!GameState.UIState.marketWindowOpened)
                {
                    _instance._undeadZombieConvertPanel.Show();
                }
                else
                {
                    _instance._undeadZombieConvertPanel.Hide();
                }
            }
            else
            {
                if (!GameState.UIState.marketWindowOpened)
                {
                    _instance._marketPanel.Show();
                }
                else
                {
                    _instance._marketPanel.Hide();
                }
            }

            GameState.UIState.marketWindowOpened = !GameState.UIState.marketWindowOpened;
            GameState.UpdateFromUI = true;
        }

        /// <summary>
        /// Twitch poll calls do nothing in undead missions or when the manager or poll panel is
        /// missing, so they can be made safely outside a living-faction mission.
        /// </summary>
        public static void ShowTwitchPoll(float duration, string typeOneName, string typeTwoName, Sprite typeOneIcon, Sprite typeTwoIcon)
        {
            if (IsUndead || _instance == null || _instance._twitchPollPanel == null)
            {
                return;
            }
            
            _instance._twitchPollPanel.Show(duration, typeOneName, typeTwoName, typeOneIcon, typeTwoIcon);
        }
        
        public static void UpdateTwitchPoll(float timeLeft, int voteOne, int voteTwo)
        {
            if (IsUndead || _instance == null || _instance._twitchPollPanel == null)
            {
                return;
            }
            
            _instance._twitchPollPanel.UpdateVotes(timeLeft, voteOne, voteTwo);
        }
        
        public static void ShowWinnerTwitchPoll(string winnerName, string winnerDescription, Sprite typeOneWinner, params object[] args)
        {
            if (IsUndead || _instance == null || _instance._twitchPollPanel == null)
            {
                return;
            }
            
            _instance._twitchPollPanel.ShowWinner(winnerName, winnerDescription, typeOneWinner, args);
        }

        public static void HideTwitchPoll()
        {
            if (IsUndead || _instance == null || _instance._twitchPollPanel == null)
            {
                return;
            }
            
            _instance._twitchPollPanel.Hide();
        }

        /// <summary>
        /// The open flag takes the value returned by the research panel's toggle instead of being
        /// flipped, so it matches the panel's real state.
        /// </summary>
        public static void ToggleResearchPanel()
        {
            GameState.UIState.researchWindowOpened = _instance._researchPanel.ToggleShowHide();
        }

        /// <summary>
        /// The flag is read back from _mainMenu.Active because TryOuterHide may leave the menu
        /// open. The mission panels refresh only once the menu has really closed.
        /// </summary>
        public static void ToggleMainMenu()
        {
            if (!GameState.UIState.mainMenuOpened)
            {
                _instance._mainMenu.ShowAsInitialState(true);
            }
            else
            {
                _instance._mainMenu.TryOuterHide();
            }
            GameState.UIState.mainMenuOpened = _instance._mainMenu.Active;
            if (!GameState.UIState.mainMenuOpened)
            {
                _instance._missionPanel.UpdateInfoState();
                _instance.missionPanelInfo.UpdateViewState();
            }
        }

        /// <summary>
        /// Shows or hides the mission panel; missionPanelOpened is flipped at the end whichever way
        /// it went. On close, character messages reappear after the hide animation. Campaign and
        /// Block missions showing mission info also refresh the mission info panel in that
        /// callback.
        /// </summary>
        public static void ToggleMissionPanel()
        {
            if (!GameState.UIState.missionPanelOpened)
            {
                _instance._missionPanel.Show();
                _instance.missionPanelInfo.UpdateViewState();
            }
            else
            {
                switch (GameState.Settings.missionConfiguration.type)
                {
                    case ScriptableObjectDefinitions.MissionConfiguration.MissionType.Campaign:
                    case ScriptableObjectDefinitions.MissionConfiguration.MissionType.Block:
                        if (_instance._missionPanel.ShowMissionInfo)
                        {
                            _instance._missionPanel.Hide(() =>
                            {
                                ShowCharacterMessages();
                                _instance.missionPanelInfo.UpdateViewState();
                            });
                        }
                        else
                        {
                            _instance._missionPanel.Hide(ShowCharacterMessages);
                        }
                        break;
                    default:
                        _instance._missionPanel.Hide(ShowCharacterMessages);
                        break;
                }
                
            }
            GameState.UIState.missionPanelOpened = !GameState.UIState.missionPanelOpened;
        }
        
        public static void ToggleFormationOrderPanel()
        {
            if (GameState.UIState.formationOrderPanelOpened)
            {
                _instance.formationOrderPanel.Hide();
            }
            else
            {
                _instance.formationOrderPanel.Show();
            }
            
            GameState.UIState.formationOrderPanelOpened = !GameState.UIState.formationOrderPanelOpened;
            GameState.UpdateFromUI = true;
        }

        /// <summary>
        /// Returns early when the panel is closed; otherwise the flip below always clears
        /// formationOrderPanelOpened.
        /// </summary>
        public static void HideFormationOrderPanel()
        {
            if (!GameState.UIState.formationOrderPanelOpened)
            {
                return;
            }
            
            _instance.formationOrderPanel.Hide();
            GameState.UIState.formationOrderPanelOpened = !GameState.UIState.formationOrderPanelOpened;
            GameState.UpdateFromUI = true;
        }
        
        public static void MissionPanelToggleAction()
        {
            _instance._missionPanel.ToggleMissionInfoAction();
        }

        public static void ShowMissionBranchInMissionPanel(ChangeMissionBranchPanel.ChangeMissionPanelData anotherBranchMissionPanelData)
        {
            _instance._missionPanel.ShowMissionBranch(anotherBranchMissionPanelData);
        }

        /// <summary>
        /// Handles only the Default faction and undead missions; for any other faction nothing
        /// changes, not even statisticPanelOpened.
        /// </summary>
        public static void ToggleStatisticPanel()
        {
            if (GameState.Settings.missionConfiguration.faction == ScriptableObjectDefinitions.MissionConfiguration.GameFaction.Default)
            {
                if (!GameState.UIState.statisticPanelOpened)
                {
                    _instance._statisticPanel.Show();
                }
                else
                {
                    _instance._statisticPanel.Hide();
                }
                
                GameState.UIState.statisticPanelOpened = !GameState.UIState.statisticPanelOpened;
                GameState.UpdateFromUI = true;
            }
            else if (IsUndead)
            {
                if (!GameState.UIState.statisticPanelOpened)
                {
                    _instance._undeadStatisticPanel.Show();
                }
                else
                {
                    _instance._undeadStatisticPanel.Hide();
                }
                
                GameState.UIState.statisticPanelOpened = !GameState.UIState.statisticPanelOpened;
                GameState.UpdateFromUI = true;
            }
        }

        /// <summary>
        /// Does nothing outside Sandbox missions.
        /// </summary>
        public static void ToggleSandboxWavePanel()
        {
            if (GameState.Settings.missionConfiguration.type != ScriptableObjectDefinitions.MissionConfiguration.MissionType.Sandbox)
            {
                return;
            }
            
            _instance._sandboxWavePanel.TogglePanelState();
        }

        public static void HideSandboxSubPanels()
        {
            _instance._sandboxWavePanel.HidePanels();
        }

        public static void SetSandboxWaveButton(bool value)
        {
        }

        public static void SkipCutScene()
        {
        }

        /// <summary>
        /// The int is cast straight to Audio.UIAudioEvent, so callers must pass that enum's numeric
        /// values.
        /// </summary>
        public static void PlaySound(int uiAudioEvent)
        {
            Audio.AudioManager.PlayUISound((Audio.UIAudioEvent)uiAudioEvent);
        }
        
        /// <summary>
        /// Has an effect only once a win or lose panel is open. After a win with an end scene, the
        /// cutscene plays; otherwise the world is covered and the game returns to the menu. The win
        /// panel is hidden in every case that gets this far.
        /// </summary>
        public static void SkipWinLose()
        {
            if (!GameState.UIState.winLosePanelOpened)
            {
                return;
            }
            
            if (_instance._inWin)
            {
                if (GameState.Settings.missionDifficultyConfiguration.cutScenesConfig.endScene.Exist)
                {
                    ShowWinCutscene();
                }
                else
                {
                    ShowWorldSceneHider(()=> QuitToMenu());
                }
            }
            else
            {
                ShowWorldSceneHider(()=> QuitToMenu());
            }
                
            _instance._winPanel.Hide();
        }

        /// <summary>
        /// Covers the world first, then plays the end scene. When it ends, audio volumes are
        /// restored, a one-second task re-shows the UI, and QuitToMenu is called straight away
        /// without waiting for that task.
        /// </summary>
        public static void ShowWinCutscene()
        {
            if (GameState.Settings.missionDifficultyConfiguration.cutScenesConfig.endScene.Exist)
            {
                ShowWorldSceneHider(() =>
                {
                    CutScene.CreateShowTask(GameState.Settings.missionDifficultyConfiguration.cutScenesConfig.endScene, () =>
                    {
                        Audio.AudioManager.SetVolumeToGameStateSettings();
                        UIUpdater.CreateDelayedTask(() =>
                        {
                            HideWorldSceneHider();
                            ShowUIWithFade(0);
                            GameState.UIState.cutsceneIsPlaying = false;
                        }, 1);
                        
                        QuitToMenu();
                    });
                });
            }
        }

        public static void QuitToMenu()
        {
            _instance._mainMenu.QuitToMenu();
        }

        /// <summary>
        /// Shared by GameStateUpdateConsume and the show/hide helpers, so all of them act on one
        /// object.
        /// </summary>
        public static MeshFilter LinkLineMeshFilter => _instance._linkLineMeshFilter;

        public static void ShowLinkMesh()
        {
            LinkLineMeshFilter.gameObject.SetActive(true);
        }
    
        public static void HideLinkMesh()
        {
            LinkLineMeshFilter.gameObject.SetActive(false);
        }

        public static void RedrawIndicators()
        {
            _instance._indicatorsPanel.RedrawIndicators();
        }
        
        /// <summary>
        /// The chicken object is shown during a save only while the main menu is closed; the menu
        /// gets the start notice in both cases.
        /// </summary>
        public static void SaveProcessStartHandle()
        {
            if (!_instance._mainMenu.Active)
            {
                _instance._chicken.SetActive(true);
            }
            _instance._mainMenu.SaveProcessStartHandle();
        }
        
        public static void SaveProcessEndHandle(string saveName)
        {
            _instance._mainMenu.SaveProcessEndHandle(saveName);
            _instance._chicken.SetActive(false);
        }

        public static void UpdateControlTips(ControlTipsType controlTipsType)
        {
            _instance._controlTipsPanel.ShowControlTips(controlTipsType);
        }
        
        /// <summary>
        /// Searches every MonoBehaviour in the scene, inactive ones included, and calls
        /// OnLocalizationUpdate on those that implement the handler. The search runs on each
        /// language change, then sets UpdateFromUI.
        /// </summary>
        public void UpdateLocalizationHandler()
        {
            FindObjectsOfType<MonoBehaviour>(true).OfType<ILocalizationUpdateHandler>().ToList().ForEach(j => j.OnLocalizationUpdate());
            GameState.UpdateFromUI = true;
        }

        /// <summary>
        /// Uses the same scene-wide search as localization; it is called at start and whenever
        /// OnUiUpdate sees a new screen size.
        /// </summary>
        public static void UpdateResolutionHandler()
        {
            FindObjectsOfType<MonoBehaviour>(true).OfType<IResolutionUpdateHandler>().ToList().ForEach(j => j.OnResolutionUpdate());
        }

        /// <summary>
        /// Reparents the object under the UI content with SetParent's default behaviour, which
        /// keeps its world position.
        /// </summary>
        public static void AddCustomUIToCanvas(GameObject go)
        {
            go.transform.SetParent(_instance._uiContent);
        }

        public static void SetCustomResourceValue(int value, int maxValue)
        {
            _instance._customResourcePanel.SetValue(value, maxValue);
        }

        public static void ShowPickableView(PickableViewEvent viewEvent)
        {
            _instance.pickableIndicatorPanel.ShowIndicator(viewEvent);
        }

        public static void ShowBossHP(Sprite bossIcon, string bossName, int bossMaxHP, int bossHp)
        {
            _instance._bossHp.Show(bossIcon, bossName, bossMaxHP, bossHp);
        }

        public static void SetBossHP(int bossHp)
        {
            _instance._bossHp.SetHP(bossHp);
        }

        public static void HideBossHP()
        {
            _instance._bossHp.Hide();
        }

        /// <summary>
        /// Builds the build-overlay mask as a square texture, playableMapSize texels per side, with
        /// point filtering so each map cell stays a sharp block. It also creates a zeroed
        /// persistent pixel array of the same size in GameState for game systems to write into. The
        /// overlay mesh is scaled to GlobalFieldSize and uses the mask as its main texture.
        /// </summary>
        private void InitOverlay()
        {
            _overlayTextureMask = new Texture2D(GameState.Settings.missionDifficultyConfiguration.mapGenerator.data.common.playableMapSize,
                GameState.Settings.missionDifficultyConfiguration.mapGenerator.data.common.playableMapSize, TextureFormat.RGBA32, false);
            _overlayTextureMask.filterMode = FilterMode.Point;
            GameState.OverlayPixelArray = new NativeArray<Color32>(_overlayTextureMask.width * _overlayTextureMask.height, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            _buildOverlay.transform.localScale = new Vector3(GameState.Settings.missionDifficultyConfiguration.GlobalFieldSize, GameState.Settings.missionDifficultyConfiguration.GlobalFieldSize);
            _buildOverlay.sharedMaterial.SetTexture(_MainTex, _overlayTextureMask);
        }

        /// <summary>
        /// Called each UI tick. It re-applies render features that were flagged dirty and re-runs
        /// resolution handlers when the screen size changes. Because _lastScreenSize starts at
        /// zero, the first tick always counts as a change and calls the handlers once more after
        /// StartInit.
        /// </summary>
        public void OnUiUpdate()
        {
            if (global::Utility.RenderFeatureUtilities.IsDirty<GrayScaleOverlayFeature>())
            {
                RefreshGrayscaleOverlayRenderFeature();
            }

            if (global::Utility.RenderFeatureUtilities.IsDirty<RenderFeature.Silhouette.SilhouetteRenderFeature>())
            {
                RefreshSilhouetteRenderer();
            }

            Vector2 currentScreenSize = new Vector2(Screen.width, Screen.height);
            if (_lastScreenSize != currentScreenSize)
            {
                _lastScreenSize = currentScreenSize;
                UpdateResolutionHandler();
            }
        }
        
        /// <summary>
        /// Screen size from the last resolution broadcast; compared with the current size on every
        /// OnUiUpdate.
        /// </summary>
        private Vector2 _lastScreenSize;
    }
}
