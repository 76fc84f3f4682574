/*
 * Lets the player pick sandbox units from the category groups of the configured player army, and
 * returns the chosen prefab ids to a caller. Start builds one category toggle per army group and
 * wires the two add buttons. Show stores the caller's callbacks and disabled ids, then rebuilds
 * the grid for the last used category through SetCurrentUnitGroupIndex and Init. Clicking a unit
 * toggles it in the selected set. Either add button passes ids to the choose callback and then
 * hides the panel, which runs the close callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Audio;
using Components;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.ConfigOverrides;
using Systems.GameStateSystems;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Sandbox
{
    public class SandboxArmyPanel : MonoBehaviour, ILocalizationUpdateHandler, ICancelHandler
    {
        [SerializeField] private Canvas _canvas;

        [SerializeField] private Transform _buttonContainer;
        [SerializeField] private SandboxToggle _categorySandboxTogglePrefab;
        [SerializeField] private ToggleGroup _categoryToggleGroup;

        [SerializeField] private Button _addAllButton;
        [SerializeField] private Button _addSelectedButton;

        [SerializeField] private SandboxComponentUnitGridItem _unitItemPrefab;
        [SerializeField] private Transform _itemsContainer;

        [SerializeField] private GameObject[] _dotDividers;

        /// <summary>
        /// Holds one toggle per army group, in ArmyList order; OnLocalizationUpdate indexes it in
        /// parallel with ArmyList.
        /// </summary>
        private List<SandboxToggle> _categoryToggles = new List<SandboxToggle>();
        /// <summary>
        /// Maps prefab id to its grid item for the current category only; Init destroys and
        /// rebuilds it on every category switch.
        /// </summary>
        private Dictionary<int, SandboxComponentUnitGridItem> _itemByID = new Dictionary<int, SandboxComponentUnitGridItem>();
        /// <summary>
        /// Init clears this, so switching category or reopening the panel drops the selection.
        /// </summary>
        private HashSet<int> _selectedIds = new HashSet<int>();

        private UnityAction _closeAction;
        private UnityAction<int[]> _chooseGroupAction;
        private int[] _disabledIds;
        /// <summary>
        /// Starts at 0 and is updated by every category switch, so reopening the panel shows the
        /// category that was last viewed.
        /// </summary>
        private int _previousCategoryIndex;
        /// <summary>
        /// This is read from GameState on every access rather than cached.
        /// </summary>
        private SandboxUnitsGroupDefinition[] ArmyList => GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.availablePlayerArmy;

        /// <summary>
        /// The canvas's enabled flag is the panel's only open state; Show and Hide flip it.
        /// </summary>
        public bool Opened {  get { return _canvas.enabled; } }

        private void Start()
        {
            _categoryToggles.Clear();

            for (int i = 0; i < ArmyList.Length; i++)
            {
                SandboxToggle categoryButton = Instantiate(_categorySandboxTogglePrefab, _buttonContainer);
                // A for loop shares one variable across iterations, so this copy gives each
                // closure its own category index instead of the final loop value.
                int index = i;
                categoryButton.SetOnSelectCallback((_) =>
                {
                    // Category switches run only while the panel is open, because Init uses the
                    // disabled ids that only Show sets.
                    if(!Opened)
                    {
                        return;
                    }
                    SetCurrentUnitGroupIndex(index);
                });
                categoryButton.group = _categoryToggleGroup;

                _categoryToggles.Add(categoryButton);
                if (i < ArmyList.Length)
                {
                    // _dotDividers needs at least as many entries as there are army groups.
                    _dotDividers[i].SetActive(true);
                }
            }
            _addSelectedButton.onClick.AddListener(() =>
            {
                AudioManager.PlayUISound(UIAudioEvent.Click);
                // These are the ids the player toggled on; their order follows the HashSet, not
                // the grid.
                _chooseGroupAction?.Invoke(_selectedIds.ToArray());
                Hide();
            });
            _addAllButton.onClick.RemoveAllListeners();
            _addAllButton.onClick.AddListener(() =>
            {
                AudioManager.PlayUISound(UIAudioEvent.Click);
                // This sends every id in the current category except the disabled ones. For
                // example, items 3, 5 and 8 with 5 disabled send [3, 8].
                _chooseGroupAction.Invoke((_itemByID.Keys.Where((k) => !_disabledIds.Contains(k)).Select((k) => k)).ToArray());
                Hide();
            });

            OnLocalizationUpdate();
        }

        public void Show(UnityAction closeAction, int[] disabledIds, UnityAction<int[]> chooseGroupAction)
        {
            _canvas.enabled = true;

            _closeAction = closeAction;
            _disabledIds = disabledIds;
            _chooseGroupAction = chooseGroupAction;

            // Init clears the selection here, so the next line leaves add-selected disabled until
            // a unit is clicked.
            SetCurrentUnitGroupIndex(_previousCategoryIndex);

            // Selecting this object routes the EventSystem's cancel events to OnCancel.
            EventSystem.current.SetSelectedGameObject(gameObject);
            _addSelectedButton.interactable = _selectedIds.Count > 0;
        }

        public void Init(SandboxUnitsGroupDefinition groupDefinition)
        {
            // Grid items from the previous category are destroyed before the new ones are spawned.
            foreach (KeyValuePair<int, SandboxComponentUnitGridItem> pair in _itemByID)
                Destroy(pair.Value.gameObject);

            _itemByID.Clear();
            _selectedIds.Clear();
            List<SandboxUnitDefinition> definitions = groupDefinition.units.ToList();
            // Units are ordered by ascending uiIndex, not by their order in the group definition.
            definitions.Sort((SandboxUnitDefinition x, SandboxUnitDefinition y) => { return x.uiIndex.CompareTo(y.uiIndex); });
            foreach (SandboxUnitDefinition unitDefinition in definitions)
            {
                SandboxComponentUnitGridItem unitItem = Instantiate(_unitItemPrefab, _itemsContainer);

                // The last argument enables the item only when its prefab id is not in the
                // disabled list.
                unitItem.Init(unitDefinition.prefabId, OnUnitClick, null, null, !_disabledIds.Contains(unitDefinition.prefabId));
                // The indexer is used, so a prefab id repeated in a group replaces the earlier map
                // entry.
                _itemByID[unitDefinition.prefabId] = unitItem;
                
                unitItem.SetSelectState(false);

                // The hint is attached to the item's first child, and its texts are resolved once,
                // in the current language.
                HintableElement hintable = unitItem.transform.GetChild(0).gameObject.AddComponent<HintableElement>();
                hintable.data = new HintData
                {
                    Tittle = LocalizationStrings.GetUnitsString(GameState.ObjectsUIDataMap[unitDefinition.prefabId].Name),
                    Description = LocalizationStrings.GetUnitsString(GameState.ObjectsUIDataMap[unitDefinition.prefabId].Description)
                };
            }

            // Add-all is enabled only if at least one unit in this category is not disabled.
            _addAllButton.interactable = definitions.Any(u => !_disabledIds.Contains(u.prefabId));
        }

        /// <summary>
        /// Each click flips the unit's membership in the selection and its highlight; add-selected
        /// is enabled while anything is selected.
        /// </summary>
        private void OnUnitClick(int id)
        {
            if (_selectedIds.Contains(id))
            {
                _selectedIds.Remove(id);
                _itemByID[id].SetSelectState(false);
            }
            else
            {
                _selectedIds.Add(id);
                _itemByID[id].SetSelectState(true);
            }

            _addSelectedButton.interactable = _selectedIds.Count > 0;
        }

        public void SetCurrentUnitGroupIndex(int index)
        {
            _previousCategoryIndex = index;
            // The index must be a valid position in ArmyList.
            Init(ArmyList[index]);
        }

        public void Hide()
        {
            _canvas.enabled = false;
            _closeAction?.Invoke();
        }

        public void ClickSound()
        {
            AudioManager.PlayUISound(UIAudioEvent.CloseClick);
        }

        public void OnLocalizationUpdate()
        {
            for (int i = 0; i < ArmyList.Length; i++)
            {
                _categoryToggles[i].SetText(LocalizationStrings.GetUIString(ArmyList[i].groupName));
            }
        }

        public void OnCancel(BaseEventData eventData)
        {
            // Once the game has started, cancel no longer closes the panel.
            if (GameState.GameStarted) return;

            Hide();
        }
    }
}
