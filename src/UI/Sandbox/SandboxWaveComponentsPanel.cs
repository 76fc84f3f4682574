/*
 * Extends the faction unit panel with per-faction presets, so the player can add either individual
 * units or a whole preset to a wave. Each faction change rebuilds the preset toggles, sorted by
 * uiIndex. _presetSelectedLast records whether a preset or a unit was chosen most recently.
 * Selecting one kind clears the other, and AddSelected uses the flag to decide what to add.
 * Hovering a preset or a unit swaps the shared info display. Unhovering restores the info for
 * whichever kind was chosen last.
 */
using System.Collections.Generic;
using System.Linq;
using Audio;
using ScriptableObjectDefinitions.ConfigOverrides;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UI.Sandbox
{
    public class SandboxWaveComponentsPanel : SandboxUnitFactionPanel
    {
        [SerializeField] private SandboxWavePresetInfo _presetInfo;
        [SerializeField] private Transform _presetButtonsContainer;
        [SerializeField] private SandboxToggle _presetTogglePrefab;
        [SerializeField] private ToggleGroup _presetToggleGroup;
        [SerializeField] private SandboxWavesPanel _wavePanel;
        
        private List<SandboxToggle> _presetToggles = new List<SandboxToggle>();
        /// <summary>
        /// Holds the chosen preset even after a unit selection clears _presetSelectedLast. That
        /// flag, not this field, decides what AddSelected adds.
        /// </summary>
        private SandboxPresetDefinition? _selectedPreset;
        private bool _presetSelectedLast;

        protected override void Start()
        {
            base.Start();
            
            // Picking a unit in the grid makes units the active choice, which turns off every
            // preset toggle.
            _unitGrid.SetSelectUnitCallback(() =>
            {
                SetLastSelection(false);
            });

            _unitGrid.SetUnitHoverCallback(() =>
            {
                _presetInfo.Hide();
            });

            _unitGrid.SetUnitUnhoverCallback(PresetUnhover);
        }

        protected override void SetCurrentFaction(SandboxUnitsGroupDefinition definition)
        {
            // The base runs first so the unit grid is rebuilt before the presets are replaced.
            base.SetCurrentFaction(definition);
            
            UnselectPreset();
            //destroy presets
            foreach (var toggle in _presetToggles)
            {
                // Detaching from the group before Destroy unregisters the toggle, so the group no
                // longer counts it in AnyTogglesOn.
                toggle.group = null;
                Destroy(toggle.gameObject);
            }
            
            _presetToggles.Clear();
            
            //create preset
            var presets = definition.presets.ToList();
            // Sorts a copy made by ToList, so the definition's own presets array keeps its order.
            presets.Sort((x,y)=> x.uiIndex.CompareTo(y.uiIndex));
            foreach (var preset in presets)
            {
                var toggle = Instantiate(_presetTogglePrefab, _presetButtonsContainer);
                toggle.group = _presetToggleGroup;
                toggle.Init(LocalizationStrings.GetUIString(preset.presetName), selected =>
                {
                    if (selected)
                    {
                        SelectPreset(preset);
                    }
                    else if (!_presetToggleGroup.AnyTogglesOn())
                    {                           
                        UnselectPreset();
                    }
                });
                toggle.SetOnPointerEnterCallback(() => PresetHover(preset));
                toggle.SetOnPointerExitCallback(PresetUnhover);
                
                _presetToggles.Add(toggle);
            }

            if (presets.Count == 0)
            {
                _presetInfo.Hide();
            }
        }

        /// <summary>
        /// The button is enabled when units are selected or a preset is held, even if units were
        /// chosen after the preset.
        /// </summary>
        protected override void UpdateAddButton()
        {
            _addButton.interactable = _unitGrid.GetSelectedUnits().Length != 0 || _selectedPreset != null;
        }

        private void UnselectPreset()
        {
            _selectedPreset = null;
            _presetInfo.Hide();
            SetLastSelection(false);
        }

        private void SelectPreset(SandboxPresetDefinition preset)
        {
            _selectedPreset = preset;
            _presetInfo.Show(preset);
            // Clearing the unit grid keeps units and a preset from both being selected.
            _unitGrid.HideInfo();
            _unitGrid.Clear();
            SetLastSelection(true);
        }

        private void PresetHover(SandboxPresetDefinition preset)
        {
            _presetInfo.Show(preset);
            _unitGrid.HideInfo();
        }

        private void PresetUnhover()
        {
            // Shows the selected preset again only when a preset was chosen last. When units were
            // chosen last, the grid shows its last selected unit's info instead.
            if (_selectedPreset != null && _presetSelectedLast)
            {
                _presetInfo.Show((SandboxPresetDefinition) _selectedPreset);
                _unitGrid.HideInfo();
            }
            else
            {
                if (!_presetSelectedLast)
                {
                    _unitGrid.ShowLastSelectedInfo();
                }

                _presetInfo.Hide();
            }
        }

        private void SetLastSelection(bool presetSelectedLast)
        {
            _presetSelectedLast = presetSelectedLast;

            if (!presetSelectedLast)
            {
                _presetInfo.Hide();

                foreach (var presetToggle in _presetToggles)
                {
                    // SetIsOnWithoutNotify bypasses the toggle's listener, so SetSelected is
                    // called directly to reset the label colour and selection visuals.
                    presetToggle.SetIsOnWithoutNotify(false);
                    presetToggle.SetSelected(false);
                }
            }
            
            UpdateAddButton();
        }

        private void AddSelectedPreset()
        {
            if (_selectedPreset != null)
            {
                _wavePanel.AddPreset((SandboxPresetDefinition) _selectedPreset);
            }

            AudioManager.PlayUISound(UIAudioEvent.Click);
        }

        /// <summary>
        /// The units path already hides the panel through AddSelectedUnits. The second Hide then
        /// returns early because the canvas is disabled.
        /// </summary>
        public void AddSelected()
        {
            if (_presetSelectedLast)
            {
                AddSelectedPreset();
            }
            else
            {
                AddSelectedUnits();
            }
            
            Hide();
        }

        public override void Show(int[] usedUnitIds, UnityAction<int[]> addSelectedAction)
        {
            // Clears any preset before the base Show switches on the first faction and rebuilds
            // the grid.
            UnselectPreset();
            base.Show(usedUnitIds, addSelectedAction);
        }
    }
}
