/*
 * Drives one research button in the research tree, identified by researchId. StartInit wires the
 * click handler and looks up this id in the mission's research configuration to take its name,
 * description and icons. It then builds a hover hint and marks the item initialized only when the
 * research has no parent or its parent also exists in the configuration. On each game state update
 * carrying resource or research flags, GetState reads the research state map. The item then
 * redraws its icon, border, right-click binding and hint when the state changed or research data
 * was updated. A left click queues a RunResearch action for this id; the right click, bound only
 * while the research is in progress, queues CloseResearch.
 */
using System.Linq;
using Components.Structs;
using TMPro;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.New;
using UI.Utility;
using Unity.Mathematics;
using UnityEngine;
using Systems.GameStateSystems;
using Audio;
using ScriptableObjectDefinitions;
using Systems.InputSystems;
using UnityEngine.UI;

namespace UI.Research
{
    public class ResearchItemBehaviour : HintableElement, ILocalizationUpdateHandler, IGameStateUpdateConsumer
    {
        /// <summary>
        /// The last state drawn. Starting at NotImplemented means a first update that finds the
        /// same state, with no Researches flag, draws nothing.
        /// </summary>
        private ResearchState _researchState = ResearchState.NotImplemented;
        /// <summary>
        /// Stays false when the id is negative, missing from the configuration, or its parent is
        /// absent. GetState then reports NotImplemented without touching the state map.
        /// </summary>
        private bool _initialized;
        private string _researchName;
        private string _researchDescription;
        private HintData _hintData;

        private Image _mainIcon;
        private Sprite _lockIcon;
        private Sprite _monoIcon;
        private Sprite _completeIcon;


        // Controllers from code.
        [SerializeField]
        public ResearchPanel researchPanel;
        [SerializeField]
        public Image stateBorder;
        [SerializeField]
        public ExtendedButton button;
        /// <summary>
        /// Matched against researchSetting.id in the configuration, the key of the research state
        /// map, and ResearchPanel's current research id.
        /// </summary>
        public int researchId;

        public void StartInit()
        {
            // Init image component on button game object.
            _mainIcon = button.GetComponent<Image>();

            // Init listener on button to router callback.
            button.onClick.AddListener(OnClickCallback);
            
            // Right click is left unbound here; SetProgressView is the only place that binds it.
            button.onRightClick.RemoveAllListeners();
            
            // The panel's default icon fills all three sprites, so the item has images even if the
            // lookup below fails.
            _lockIcon = researchPanel.defaultResearchIcon;
            _monoIcon = researchPanel.defaultResearchIcon;
            _completeIcon = researchPanel.defaultResearchIcon;

            // Check if init works.
            if (researchId < 0)
            {
                // A negative id leaves the item with default icons, no hint and _initialized
                // false.
                return;
            }
            
            var researches = GameState.Settings.missionDifficultyConfiguration.researchConfig.researches;

            // Find setting that match current researchId.
            var setting =
                researches.FirstOrDefault(setting => (setting.researchSetting.id == researchId));

            // An unknown id gets the same fallback as a negative one.
            if (setting == null)
            {
                return;
            }
            
            _researchName = setting.researchName;
            _researchDescription = setting.researchDescription;
            
            _lockIcon = setting.lockIcon;
            _monoIcon = setting.monoIcon;
            _completeIcon = setting.icon;

            // Initial set sprite to default value.
            _mainIcon.sprite = _lockIcon;
            
            // Set fixed hint data.
            _hintData = new HintData()
            {
                type = HintType.MouseResearchShortcut,
                Tittle = LocalizationStrings.GetResearchesString(_researchName),
                Description = LocalizationStrings.GetResearchesString(_researchDescription),
                price = setting.researchSetting.price
            };

            // The hint starts in the short form; UpdateFullHint later switches it to the full form
            // with a time.
            Init(_hintData);
            
            // Setup handler object state.
            if (setting.researchSetting.parentId < 0 ||
                researches.Any(research => (research.researchSetting.id == setting.researchSetting.parentId)))
            {
                // A parentId below zero marks a root research; otherwise the parent's id must
                // appear in the same list. Failing both, the item always reports NotImplemented.
                _initialized = true;
            }
        }

        public void GameStateUpdateConsume()
        {
            // Only resource and research changes can alter the state or the hint; other updates
            // are ignored.
            if (!GameStateUpdateTasksUtility.HasAnyFlags(GameState.UpdateFlag,
                    GameStateUpdateFlag.Resources | GameStateUpdateFlag.Researches | GameStateUpdateFlag.ResearchesProgress))
            {
                return;
            }

            var currentResearchState = GetState();

            // An unchanged state is skipped unless research data itself changed. In that case the
            // view and hint are redrawn anyway.
            if (_researchState == currentResearchState &&
                !GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Researches))
            {
                return;
            }

            // Locked and available states show the full hint with its time, while completed and
            // in-progress states show the short one. NotImplemented draws the lock view with the
            // short hint.
            switch (currentResearchState)
            {
                case ResearchState.NotImplemented:
                    SetLockView();
                    UpdateShortHint();
                    break;
                case ResearchState.MissingOwner:
                case ResearchState.ParentNotResearched:
                    SetLockView();
                    UpdateFullHint();
                    break;
                case ResearchState.Completed:
                    SetDoneView();
                    UpdateShortHint();
                    break;
                case ResearchState.InProcess:
                    SetProgressView();
                    UpdateShortHint();
                    break;
                case ResearchState.Active:
                case ResearchState.NoEnoughResources:
                    SetActiveView();
                    UpdateFullHint();
                    break;
            }

            // Stored after drawing so OnClickCallback picks its sound from the state on screen.
            _researchState = currentResearchState;
            
            // Color overlay
            _mainIcon.color = currentResearchState == ResearchState.NoEnoughResources ? Color.gray : Color.white;
        }

        /// <summary>
        /// Функция для получения текущего состояния исследования.
        /// </summary>
        /// <returns>Состояние исследования.</returns>
        private ResearchState GetState()
        {
            // Checked first so uninitialized items never index the state map.
            if (!_initialized)
            {
                return ResearchState.NotImplemented;
            }

            // Get current state of researches.
            var stateMap = GameState.ResearchesState.ResearchStateMap;

            if (!stateMap.ContainsKey(researchId))
            {
                Debug.LogError($"Missing research state for id '{researchId}'.");
            }

            return stateMap[researchId];
        }
        
        #region Button callbacks
        /// <summary>
        /// Метод обратного вызова для нажатия на кнопку.
        /// </summary>
        private void OnClickCallback()
        {
            // The action is queued in every state; only the sound differs, Click when Active and
            // DiscardClick otherwise.
            AudioManager.PlayUISound(_researchState == ResearchState.Active ? UIAudioEvent.Click : UIAudioEvent.DiscardClick);

            UIInputHandler.PlayerActionContainer.Add(Systems.InputSystems.PlayerActionGroups.PlayerActionType.RunResearch, researchId);
        }

        /// <summary>
        /// Метод обратного вызова для нажатия на кнопку отмены текущего исследования.
        /// </summary>
        private void OnRightClickCallback()
        {
            // Ignored when no research is running (current id zero or below). The action carries
            // -1, not this item's id.
            if (GameState.ResearchesState.currentResearchId <= 0)
            {
                return;
            }
            
            AudioManager.PlayUISound(UIAudioEvent.DiscardClick);

            UIInputHandler.PlayerActionContainer.Add(Systems.InputSystems.PlayerActionGroups.PlayerActionType.CloseResearch, -1);
        }
        #endregion
        
        #region View management
        /// <summary>
        /// Функция обновления визуального состояния для недоступного исследования.
        /// </summary>
        private void SetLockView()
        {
            // Each view setter clears right-click listeners, so at most the one added by
            // SetProgressView is ever bound.
            button.transition = Selectable.Transition.ColorTint;
            _mainIcon.sprite = _lockIcon;
            stateBorder.sprite = researchPanel.researchCloseBorder;
            button.onRightClick.RemoveAllListeners();
        }
        
        /// <summary>
        /// Функция обновления визуального состояния для завершённого исследования.
        /// </summary>
        private void SetDoneView()
        {
            // With no transition, a completed item gets no color tint on hover or press.
            button.transition = Selectable.Transition.None;
            _mainIcon.sprite = _completeIcon;
            stateBorder.sprite = researchPanel.researchCompleteBorder;
            button.onRightClick.RemoveAllListeners();
        }

        /// <summary>
        /// Функция обновления визуального состояния для доступного исследования.
        /// </summary>
        private void SetActiveView()
        {
            // Base.
            button.transition = Selectable.Transition.ColorTint;
            _mainIcon.sprite = _monoIcon;
            stateBorder.sprite = researchPanel.researchOpenBorder;
            button.onRightClick.RemoveAllListeners();
        }

        /// <summary>
        /// Функция обновления визуального состояния для исследования в процессе.
        /// </summary>
        private void SetProgressView()
        {
            // Base.
            button.transition = Selectable.Transition.ColorTint;
            _mainIcon.sprite = _monoIcon;
            stateBorder.sprite = researchPanel.researchOpenBorder;
            button.onRightClick.RemoveAllListeners();
            
            // Added after clearing, so repeated progress redraws never stack listeners.
            button.onRightClick.AddListener(OnRightClickCallback);
        }
        #endregion
        
        /// <summary>
        /// Метод обновления коротких подсказок.
        /// </summary>
        private void UpdateShortHint()
        {
            // Check if init works.
            if (researchId < 0)
            {
                // Items without a valid id never built a hint.
                return;
            }

            // Only the type changes. Title, description and price come from StartInit or the last
            // localization update.
            _hintData.type = HintType.MouseResearchShortcut;

            Init(_hintData);

            if (IsShowing)
            {
                // An open hint is redrawn with the new data right away.
                UIViewManager.ShowHintStatic(_hintData, false);
            }
        }

        /// <summary>
        /// Метод обновления полных подсказок.
        /// </summary>
        private void UpdateFullHint()
        {
            // Check if init works.
            if (researchId < 0)
            {
                return;
            }

            var setting = GameState.Settings.missionDifficultyConfiguration.researchConfig.researches
                .FirstOrDefault(research => research.researchSetting.id == researchId);

            if (setting == null)
            {
                // The error is logged and the hint keeps its previous data.
                Debug.LogError($"Missing research setting '{researchId}'.");
                return;
            }

            var currentProgress = GameState.ResearchesState.researchSpeed;
            
            // Setup dynamic hint.
            _hintData.type = HintType.MouseResearchFull;
            // Shown time is researchTime divided by the current research speed, rounded: 120 at
            // speed 1.5 gives 80.
            _hintData.time = (int) math.round(setting.researchSetting.researchTime / currentProgress);

            Init(_hintData);

            if (IsShowing)
            {
                UIViewManager.ShowHintStatic(_hintData, false);
            }
        }
        
        public void OnLocalizationUpdate()
        {
            // Negative ids have no name keys to resolve.
            if (researchId < 0)
            {
                return;
            }
            
            // Update localized strings.
            _hintData.Tittle = LocalizationStrings.GetResearchesString(_researchName);
            _hintData.Description = LocalizationStrings.GetResearchesString(_researchDescription);
            
            // Unlike the two hint updaters, this does not redraw a hint that is already showing.
            Init(_hintData);
        }
    }
}
