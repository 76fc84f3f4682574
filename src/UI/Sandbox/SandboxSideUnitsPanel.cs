/*
 * An enemy spawn panel for the sandbox. One button is built per configured enemy faction, and
 * picking a faction rebuilds a grid of unit items sorted by uiIndex. Counts entered in the items
 * are stored in GameState.SandboxCheatState.spawnMap, keyed by prefab id, and that map keeps
 * counts for every faction, not only the one on screen. Each faction button turns on an indicator
 * child when any of its units has a count. The paint toggle and hiding the panel queue
 * SandboxSpawnBrushSwitchState player actions, while the button visuals follow isSpawnEnable on
 * each game-state update.
 */
using System.Collections.Generic;
using System.Linq;
using ScriptableObjectDefinitions.ConfigOverrides;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using TMPro;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.Utility;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace UI.Sandbox
{
    public class SandboxSideUnitsPanel : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IGameStateUpdateConsumer, ILocalizationUpdateHandler
    {
        [SerializeField] private Canvas _canvas;

        [SerializeField] private Transform _factionButtonsContainer;
        [SerializeField] private ExtendedButton _factionButton;
        [SerializeField] private TMP_Text _spawnUnitsCountText;
        [SerializeField] private TMP_Text _spawnSpecialUnitsCountText;

        [SerializeField] private SandBoxOption _goToTownhallOptions;
        [SerializeField] private TMP_InputField _shiftMultiplier;

        [SerializeField] private SandboxUnitSpawnItem _unitItemPrefab;
        [SerializeField] private Transform _unitItemsGrid;

        [SerializeField]
        private SandboxToggle _drawButton;
        [SerializeField]
        private TMP_Text _drawButtonText;
        [SerializeField]
        private Image _drawButtonIcon;
        [SerializeField]
        private Color _drawButtonIconActiveColor;
        [SerializeField]
        private Color _drawButtonIconInactiveColor;

        /// <summary>
        /// The index here matches the index in availableEnemyArmy. UpdateFactions relies on that to
        /// pair each button with its faction.
        /// </summary>
        private List<ExtendedButton> _factionButtons = new List<ExtendedButton>();
        /// <summary>
        /// Holds only the items of the faction on screen. SetCurrentFaction clears and refills it.
        /// </summary>
        private Dictionary<int, SandboxUnitSpawnItem> _itemByID = new Dictionary<int, SandboxUnitSpawnItem>();

        private SandboxGlobalConfig globalSandboxConfig => GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig;

        private void Start()
        {
            for (int i = 0; i < GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.availableEnemyArmy.Length; i++)
            {
                SandboxUnitsGroupDefinition faction = GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.availableEnemyArmy[i];
                ExtendedButton button = Instantiate(_factionButton, _factionButtonsContainer);
                // Child 0 holds the icon, picked by casting the faction enum to an index into
                // factionIcons.
                button.transform.GetChild(0).GetComponent<Image>().sprite = GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.factionIcons[(int)faction.faction];
                // button and faction are declared inside the loop body, so each listener captures
                // its own pair.
                button.onClick.AddListener(() =>
                {
                    DeselectFactionButtons();
                    button.OnSelect(null);
                    SetCurrentFaction(faction);
                });
                // A right click clears every count of that faction, even when another faction is
                // on screen.
                button.onRightClick.AddListener(() =>
                {
                    ClearFaction(faction);
                });
                _factionButtons.Add(button);
            }

            UIUpdateHandler.GameStateUpdateAddConsumer(this);

            // Invoking the first button selects the first faction and builds its grid. This needs
            // at least one configured faction, or the index throws.
            _factionButtons[0].onClick?.Invoke();
            UpdateFactions();
          
            // Seeds the multiplier text so that UpdateUnitDrawShift stores 5 at startup.
            _shiftMultiplier.text = "5";
            UpdateUnitDrawShift();

            SetSpawnTownhallState();
        }

        private void UnfocusItems()
        {
            foreach (SandboxUnitSpawnItem item in _itemByID.Values)
                item.StopEdit();
        }

        private void DeselectFactionButtons()
        {
            foreach (ExtendedButton factionButton in _factionButtons)
                factionButton.OnDeselect(null);
        }

        /// <summary>
        /// The map only gains ids with a positive count, and a count of 0 removes an entry. For
        /// example, id 7 absent with value 3 is added as 3, and a later value of 0 removes it.
        /// </summary>
        private static void ChangeUnitValue(int id, int value)
        {
            if (GameState.SandboxCheatState.spawnMap.ContainsKey(id))
            {
                if (value == 0)
                {
                    GameState.SandboxCheatState.spawnMap.Remove(id);
                }
                else
                {
                    GameState.SandboxCheatState.spawnMap[id] = value;
                }
            }
            else
            {
                if (value > 0)
                    GameState.SandboxCheatState.spawnMap.TryAdd(id, value);
            }
        }

        /// <summary>
        /// Passed to every item as its change callback. It updates the map first, then the item,
        /// then the faction indicators, so both views read the new map.
        /// </summary>
        private void OnUnitCountChange(int id, int value)
        {
            ChangeUnitValue(id, value);
            UpdateUnitItem(id);
            UpdateFactions();
        }

        /// <summary>
        /// Ids of factions that are not on screen have no item and are skipped, while their map
        /// entries stay as they are.
        /// </summary>
        private void UpdateUnitItem(int id)
        {
            if (!_itemByID.ContainsKey(id))
                return;
            // An item is marked selected only when its id is in the map, and its count falls back
            // to 0 when it is absent.
            _itemByID[id].SetSelectState(GameState.SandboxCheatState.spawnMap.ContainsKey(id));
            _itemByID[id].Count = GameState.SandboxCheatState.spawnMap.ContainsKey(id) ? GameState.SandboxCheatState.spawnMap[id] : 0;
        }

        /// <summary>
        /// For each faction button i, the indicator (child 1) is shown when any spawn-map key is
        /// one of that faction's unit prefab ids. The keys array uses Temp allocation and is
        /// disposed at the end.
        /// </summary>
        private void UpdateFactions()
        {
			var keys = GameState.SandboxCheatState.spawnMap.GetKeyArray(Unity.Collections.Allocator.Temp);
			HashSet<int> keysSet = keys.ToHashSet();
            for (int i = 0; i < _factionButtons.Count; i++)
            {
                HashSet<int> units = GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.availableEnemyArmy[i].units.Select(u => u.prefabId).ToHashSet();
                _factionButtons[i].transform.GetChild(1).gameObject.SetActive(keysSet.Any(v => units.Contains(v)));
            }
            keys.Dispose();
        }

        private void ClearFaction(SandboxUnitsGroupDefinition faction)
        {
            foreach (SandboxUnitDefinition unit in faction.units)
            {
                ChangeUnitValue(unit.prefabId, 0);
                UpdateUnitItem(unit.prefabId);
            }
            UpdateFactions();
        }

        /// <summary>
        /// Destroys the old items, then builds one item per unit sorted by ascending uiIndex. Each
        /// item gets its prefab id, the change callback and this panel's GraphicRaycaster.
        /// UpdateUnitItem reloads counts from the map, so switching factions keeps the counts
        /// already entered.
        /// </summary>
        private void SetCurrentFaction(SandboxUnitsGroupDefinition groupDefinition)
        {
            foreach (SandboxUnitSpawnItem item in _itemByID.Values)
            {
                Destroy(item.gameObject);
            }

            _itemByID.Clear();

            List<SandboxUnitDefinition> sortedUnits = groupDefinition.units.ToList();
            sortedUnits.Sort((x, y) => x.uiIndex.CompareTo(y.uiIndex));

            GraphicRaycaster graphic = GetComponent<GraphicRaycaster>();
            foreach (SandboxUnitDefinition unit in sortedUnits)
            {
                SandboxUnitSpawnItem item = Instantiate(_unitItemPrefab, _unitItemsGrid);
                item.Init(unit.prefabId, OnUnitCountChange, graphic);
                _itemByID[unit.prefabId] = item;
                UpdateUnitItem(unit.prefabId);
            }
            UnfocusItems();
        }
        #region Interface Methods

        /// <summary>
        /// Refreshes the localized townhall options and the townhall flag before the canvas becomes
        /// visible.
        /// </summary>
        public void Show()
        {
            OnLocalizationUpdate();
            SetSpawnTownhallState();
            _canvas.enabled = true;
        }

        /// <summary>
        /// If the canvas is already hidden, nothing happens. Otherwise the hover and editing flags
        /// are cleared and the same -1 action that SetUnitDrawState sends when turning the toggle
        /// off is queued.
        /// </summary>
        public void Hide()
        {
            if (!_canvas.enabled)
                return;
            _canvas.enabled = false;
            GameState.UIState.sandboxSideHovered = false;

            UnfocusItems();

            UIInputHandler.PlayerActionContainer.Add(PlayerActionType.SandboxSpawnBrushSwitchState, -1);
            UpdateDrawButton();
            GameState.UIState.sandboxSideEditing = false;
        }
        #endregion

        #region Events Handlers

        public void OnPointerEnter(PointerEventData eventData)
        {
            GameState.UIState.sandboxSideHovered = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            GameState.UIState.sandboxSideHovered = false;
        }

        public void SetUnitDrawState(UnityEngine.UI.Toggle toggle)
        {
            // Returning when the toggle already matches isSpawnEnable means only a real change
            // queues an action.
            if(toggle.isOn == GameState.SandboxCheatState.isSpawnEnable)
                    return;

            PlayerActionContainer container = UIInputHandler.PlayerActionContainer;
            // 0 is queued for on and -1 for off. The state flag itself is not written here.
            container.Add(PlayerActionType.SandboxSpawnBrushSwitchState, toggle.isOn ? 0 : -1);

            UpdateDrawButton();
        }

        private void UpdateDrawButton()
        {
            // The label offers the opposite of the current state: when spawning is enabled, it
            // shows the "off" text.
            _drawButtonText.text = LocalizationStrings.GetUIString(GameState.SandboxCheatState.isSpawnEnable ? "sandbox_sidepanel_painter_button_off" : "sandbox_sidepanel_painter_button_on");
            _drawButtonIcon.color = !GameState.SandboxCheatState.isSpawnEnable ? _drawButtonIconActiveColor : _drawButtonIconInactiveColor;
            _drawButton.SetSelected(!GameState.SandboxCheatState.isSpawnEnable);
        }

        public void UpdateUnitDrawShift()
        {
            // Unparsable text falls back to 1, and the clamp then raises it to 2. For example,
            // "abc" becomes 2, "15" becomes 10, and "7" stays 7. The clamped value is written back
            // to the input field.
            if(!int.TryParse(_shiftMultiplier.text, out int value))
                value = 1;

            value = Mathf.Clamp(value, 2, 10);

            _shiftMultiplier.text = value.ToString();

            GameState.SandboxCheatState.shiftModifier = value;
        }

        public void SetSpawnTownhallState()
        {
            // Option 0 is the first entry that OnLocalizationUpdate fills in, the "menu_yes"
            // string.
            GameState.SandboxCheatState.toTownhall = _goToTownhallOptions.value == 0;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            UnfocusItems();
        }

        public void StartInit()
        {
        }

        public void GameStateUpdateConsume()
        {
            if(!_canvas.enabled)
                return;

            // Shows the remaining spawn capacity, clamped at 0. For example, a maximum of 200 with
            // 250 enemies shows 0.
            _spawnUnitsCountText.text = string.Format("{0}", Mathf.Clamp(this.globalSandboxConfig.maxEnemyUnits - GameState.CommonState.enemyCount, 0,  this.globalSandboxConfig.maxEnemyUnits));
            _spawnSpecialUnitsCountText.text = string.Format("{0}", Mathf.Clamp(this.globalSandboxConfig.maxEnemySpecialsUnits - GameState.CommonState.specialEnemyCount, 0, this.globalSandboxConfig.maxEnemyUnits));
            // Syncs the toggle and button visuals to isSpawnEnable on every update while the panel
            // is visible.
            _drawButton.isOn = GameState.SandboxCheatState.isSpawnEnable;
            UpdateDrawButton();
        }

        public void OnLocalizationUpdate()
        {
            // Re-initializing with new strings keeps the selected index. The yes/no order is
            // fixed, so index 0 still means yes.
            int currentValue = _goToTownhallOptions.value;
            _goToTownhallOptions.Init(new List<string>{LocalizationStrings.GetUIString("menu_yes"), LocalizationStrings.GetUIString("menu_no")});
            _goToTownhallOptions.SetValueWithoutNotify(currentValue);
            GetComponent<RectTransform>().RebuildContent();
        }

        #endregion
    }
}
