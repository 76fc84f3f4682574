/*
 * Shows a panel where the player picks an enemy faction and then units from a grid, and reports
 * the chosen unit ids through a callback. Start builds one faction toggle per configured enemy
 * army and wires the grid's selection changes to the Add button state. Show stores the excluded
 * ids and callback, resets the grid and switches on the first faction toggle. That fires
 * SetCurrentFaction, which rebuilds the grid. AddSelectedUnits hands the grid's selection to the
 * stored callback and hides the panel.
 */
using Audio;
using ScriptableObjectDefinitions.ConfigOverrides;
using Systems.GameStateSystems;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Utility.EnumsStorage;

namespace UI.Sandbox
{
    public class SandboxUnitFactionPanel : MonoBehaviour
    {
        /// <summary>
        /// Starts as an empty array so any grid Init that runs before the first Show receives a
        /// non-null list.
        /// </summary>
        private int[] _usedUnitIds = new int[0];
        
        [SerializeField] private Canvas _canvas;
        [SerializeField] protected SandboxComponentUnitGrid _unitGrid;
        [SerializeField] private Transform _factionTogglesContainer;
        [SerializeField] private SandboxToggle _factionTogglePrefab;
        [SerializeField] private ToggleGroup _factionToggleGroup;
        [SerializeField] protected Button _addButton;
        private SandboxUnitsGroupDefinition[] EnemyFactions =>
            GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.availableEnemyArmy;
        
        private UnityAction<int[]> _addSelectedAction;
        private UnitFaction _currentFaction;
        /// <summary>
        /// Set by Show so the next SetCurrentFaction rebuilds the grid even when the same faction
        /// is picked again. SetCurrentFaction clears it.
        /// </summary>
        protected bool _redrawGrid;


        public bool Showed => _canvas.enabled;
        
        protected virtual void Start()
        {
            for (int i = 0; i < EnemyFactions.Length; i++)
            {
                var faction = EnemyFactions[i];
                var toggle = Instantiate(_factionTogglePrefab, _factionTogglesContainer);
                toggle.group = _factionToggleGroup;
                // The faction enum's integer value indexes both factionIcons and
                // factionHintLocales, so both arrays must be ordered by that enum. The toggle's
                // bool is ignored, and because the group is assigned, SetCurrentFaction runs on
                // every value change of that toggle. The prefab must carry a HintableElement.
                toggle.Init(GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.factionIcons[(int) faction.faction],
                    _ => SetCurrentFaction(faction));
                toggle.GetComponent<HintableElement>().data.Tittle = GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.factionHintLocales[(int) faction.faction];
            }

            _unitGrid.SetSelectionChangeCallback(UpdateAddButton);
        }

        public virtual void Show(int[] usedUnitIds, UnityAction<int[]> addSelectedAction)
        {
            _usedUnitIds = usedUnitIds;
            _canvas.enabled = true;
            
            _addSelectedAction = addSelectedAction;
            _unitGrid.Clear();
            _unitGrid.HideInfo();

            _redrawGrid = true;
            
            // Takes the first SandboxToggle found under the container, normally the first faction
            // created in Start. Setting isOn to true on a toggle that is already on raises no
            // event, so the listener is invoked by hand to force the redraw.
            var first = _factionTogglesContainer.GetComponentInChildren<SandboxToggle>();
            if (first.isOn)
            {
                first.onValueChanged?.Invoke(true);
            }
            else
            {
                first.isOn = true;
            }
            
            UpdateAddButton();
            GameState.UIState.sandboxSubPanelOpened = true;
        }
        
        public void Hide()
        {
            // Leaves sandboxSubPanelOpened untouched when the panel is already hidden.
            if (!Showed) return;
            
            _canvas.enabled = false;
            GameState.UIState.sandboxSubPanelOpened = false;
        }

        protected virtual void SetCurrentFaction(SandboxUnitsGroupDefinition definition)
        {
            // Rebuilds only when the faction changes or a redraw is pending. Otherwise the grid's
            // current selection survives.
            if (_currentFaction != definition.faction || _redrawGrid)
                _unitGrid.Init(definition, _usedUnitIds);

            _currentFaction = definition.faction;
            
            UpdateAddButton();
            _redrawGrid = false;
        }

        protected virtual void UpdateAddButton()
        {
            _addButton.interactable = _unitGrid.GetSelectedUnits().Length != 0;
        }

        public void AddSelectedUnits()
        {
            _addSelectedAction?.Invoke(_unitGrid.GetSelectedUnits());
            AudioManager.PlayUISound(UIAudioEvent.Click);
            
            Hide();
        }
    }
}
