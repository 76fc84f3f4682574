/*
 * Shows one squad slot in the squad bar: its 1-based number, unit count and an icon. After a state
 * update with hotkey or squad changes, it hides when the slot has no units. Otherwise it shows the
 * unit count and the icon looked up from the squad's view object id, and rebuilds the hint with
 * the slot's current hotkey. Clicks are not handled directly. Each one queues a player action for
 * the slot's marker in UIInputHandler's action container, and the chosen action depends on the
 * button and the Ctrl and Shift keys held.
 */
using TMPro;
using UI.HelpersStorage;
using Systems.GameStateSystems;
using Systems.InputSystems;
using Systems.InputSystems.PlayerActionGroups;
using ScriptableObjectDefinitions.Input;
using Utility.EnumsStorage;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class SquadItem : HintableElement, IGameStateUpdateConsumer, InterfacesStorage.ILocalizationUpdateHandler
    {
        /// <summary>
        /// Fixed slot index set in the inspector; it selects the squad state and the marker, and
        /// must be 0 to 7 for a valid marker.
        /// </summary>
        [SerializeField] private int squadIndex;
        [SerializeField] private Image _icon;
        [SerializeField] private TMP_Text _count;
        [SerializeField] private TMP_Text _index;
        [SerializeField] private PlayerHotkey hotkey;

        public void StartInit()
        {
            // Starts hidden and empty; the first qualifying state update fills it in.
            _count.text = string.Empty;
            _icon.sprite = null;
            gameObject.SetActive(false);
            // The slot number label is 1-based: slot 0 shows 1.
            _index.text = (squadIndex + 1).ToString();
        }

        public void GameStateUpdateConsume()
        {
            // Updates that carry neither hotkey nor squad changes are ignored.
            if (GameStateUpdateTasksUtility.HasAnyFlags(GameState.UpdateFlag, GameStateUpdateFlag.HotkeySettings | GameStateUpdateFlag.Squads) == false) { return; }

            var squadState = GameState.SquadState[squadIndex];

            // Any slot with zero or fewer units is cleared and hidden.
            if (squadState.unitCount <= 0)
            {
                _icon.sprite = null;
                gameObject.SetActive(false);
                _count.text = string.Empty;
                return;
            }

            if (gameObject.activeSelf == false)
            {
                gameObject.SetActive(true);
            }

            UpdateHint();
            _count.text = $"{squadState.unitCount}";
            // The icon comes from the UI data for the squad's view object id, so that id must be
            // present in the map.
            _icon.sprite = GameState.ObjectsUIDataMap[squadState.viewObjectId].Icon;
        }

        public void DoubleClickAction()
        {
            // A double click queues two actions in order: select the squad, then select and focus
            // it.
            var squadMarkerType = (int)GetSquadMarkerType();

            UIInputHandler.PlayerActionContainer.Add(PlayerActionType.SelectSquad, squadMarkerType);
            UIInputHandler.PlayerActionContainer.Add(PlayerActionType.SelectFocusSquad, squadMarkerType);
        }

        public void LeftClickAction()
        {
            var squadMarkerType = (int)GetSquadMarkerType();

            // Ctrl+Shift is tested first because the Ctrl-only branch below would otherwise take
            // it. Ctrl+Shift removes, Ctrl groups, Shift adds, and no modifier selects.
            if (PlayerInputSystem.PlayerInputState.isCtrlPress && PlayerInputSystem.PlayerInputState.isShiftPress)
            {
                UIInputHandler.PlayerActionContainer.Add(PlayerActionType.RemoveSquad, squadMarkerType);
            }
            else if (PlayerInputSystem.PlayerInputState.isCtrlPress)
            {
                UIInputHandler.PlayerActionContainer.Add(PlayerActionType.GroupSquad, squadMarkerType);
            }
            else if (PlayerInputSystem.PlayerInputState.isShiftPress)
            {
                UIInputHandler.PlayerActionContainer.Add(PlayerActionType.AddSquad, squadMarkerType);
            }
            else
            {
                UIInputHandler.PlayerActionContainer.Add(PlayerActionType.SelectSquad, squadMarkerType);
            }
        }

        public void RightClickAction()
        {
            var squadMarkerType = (int)GetSquadMarkerType();

            // A right click always groups, whatever modifier keys are held.
            UIInputHandler.PlayerActionContainer.Add(PlayerActionType.GroupSquad, squadMarkerType);
        }

        private SquadMarkerType GetSquadMarkerType()
        {
            // Only slots 0 to 7 have markers; any other index logs an error and returns the enum's
            // default value.
            switch (squadIndex)
            {
                case 0: return SquadMarkerType.Squad0;
                case 1: return SquadMarkerType.Squad1;
                case 2: return SquadMarkerType.Squad2;
                case 3: return SquadMarkerType.Squad3;
                case 4: return SquadMarkerType.Squad4;
                case 5: return SquadMarkerType.Squad5;
                case 6: return SquadMarkerType.Squad6;
                case 7: return SquadMarkerType.Squad7;
                default:
                    Debug.LogError($"Incorrect squad index '{squadIndex}'.");
                    return default;
            }
        }

        private void UpdateHint()
        {
            // The hotkey string is read again on each call, so hotkey setting updates and
            // localization updates both refresh the hint text.
            var currentHotkey = PlayerInputManager.Instance.HotkeyStrings[hotkey.HotkeyId];

            var hintData = new HintData
            {
                type = HintType.Mouse,
                Tittle = LocalizationStrings.GetHintsString("hint_group_name", squadIndex + 1),
                Description = LocalizationStrings.GetHintsString("hint_group_description", currentHotkey),
            };

            Init(hintData);
        }

        public void OnLocalizationUpdate()
        {
            UpdateHint();
        }
    }
}
