/*
 * Shows a single button for the first squad slot that has no units, so units can be grouped into
 * it. On each state update with hotkey or squad changes, it scans the squad slots in order, shows
 * itself for the first one with zero or fewer units and rebuilds its hint. It hides itself when
 * every slot has units. A click queues a group-squad action for the first empty slot, found again
 * at click time.
 */
using Systems.GameStateSystems;
using Systems.InputSystems;
using Systems.InputSystems.PlayerActionGroups;
using ScriptableObjectDefinitions.Input;
using UI.HelpersStorage;
using Utility.EnumsStorage;
using UnityEngine;

namespace UI
{
    public class SquadEmptyItem : HintableElement, IGameStateUpdateConsumer, InterfacesStorage.ILocalizationUpdateHandler
    {
        /// <summary>
        /// Indexed by squad slot, so this array needs at least as many entries as there are squad
        /// slots.
        /// </summary>
        [SerializeField] private PlayerHotkey[] playerHotkeys;
        /// <summary>
        /// Index of the empty slot found by the last state update; the hint uses it.
        /// </summary>
        private int _hotKeyIndex;

        public void StartInit()
        {
            gameObject.SetActive(false);
        }

        public void GameStateUpdateConsume()
        {
            // Updates that carry neither hotkey nor squad changes are ignored, so visibility and
            // hint stay unchanged.
            if (GameStateUpdateTasksUtility.HasAnyFlags(GameState.UpdateFlag, GameStateUpdateFlag.HotkeySettings | GameStateUpdateFlag.Squads) == false) { return; }

            for (int i = 0; i < GameState.SquadState.Length; i++)
            {
                if (GameState.SquadState[i].unitCount <= 0)
                {
                    gameObject.SetActive(true);
                    _hotKeyIndex = i;
                    UpdateHint();
                    return;
                }
            }
            gameObject.SetActive(false);
        }

        public void ClickAction()
        {
            // The first empty slot is searched again rather than reusing _hotKeyIndex. If every
            // slot has units, nothing is queued.
            for (int i = 0; i < GameState.SquadState.Length; i++)
            {
                if (GameState.SquadState[i].unitCount <= 0)
                {
                    var squadMarkerType = (int)GetSquadMarkerType(i);

                    UIInputHandler.PlayerActionContainer.Add(PlayerActionType.GroupSquad, squadMarkerType);
                    return;
                }
            }
        }

        private SquadMarkerType GetSquadMarkerType(int squadIndex)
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
            var playerHotkey = playerHotkeys[_hotKeyIndex];
            var currentHotkey = PlayerInputManager.Instance.HotkeyStrings[playerHotkey.HotkeyId];

            var hintData = new HintData
            {
                type = HintType.Mouse,
                Tittle = LocalizationStrings.GetHintsString("hint_create_group_name", _hotKeyIndex + 1),
                Description = LocalizationStrings.GetHintsString("hint_create_group_description", currentHotkey),
            };

            Init(hintData);
        }

        public void OnLocalizationUpdate()
        {
            UpdateHint();
        }
    }
}
