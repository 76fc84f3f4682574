/*
 * Edits a sandbox enemy wave as a list of SandboxWaveItem rows, each with a spawn side and groups
 * of units, within the unit and special-unit limits of the global sandbox config. Rows receive
 * this panel in their Init and call back into it for removal, change notification and remaining
 * capacity. Edits end in UpdateView, which refreshes totals, button states and layout, and in
 * OnChange, which turns the rows into a SandboxWave through CalculateWave and hands it to the
 * callback given to Init. The Show overloads discard all rows and rebuild them from a wave or a
 * preset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Audio;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.ConfigOverrides;
using Systems;
using Systems.GameStateSystems;
using Unity.Mathematics;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.New;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;

namespace UI.Sandbox
{
    public class SandboxWavesPanel : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Read from GameState on every access, so the limits follow the current default settings.
        /// </summary>
        private SandboxGlobalConfig sandboxGlobalConfig =>
            GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig;

        [SerializeField] private Canvas _canvas;
        [SerializeField] private SandboxWaveItem _itemPrefab;
        [SerializeField] private Transform _itemsGrid;
        [SerializeField] private SandboxUnitFactionPanel _sandboxUnitFactionPanel;
        [SerializeField] private TMPro.TMP_Text _totalUnitText;
        [SerializeField] private TMPro.TMP_Text _totalSpecialUnitText;
        [SerializeField] private Color _redColor;
        [SerializeField] private Color _normalColor;
        [SerializeField] private Button _addSideButton;
        [SerializeField] private Button _clearButton;
        [SerializeField] private Button _undoChangesButton;
        [SerializeField] private SandboxWaveComponentsPanel _sandboxWaveComponentsPanel;
        [SerializeField] private GameObject _chicken;
        [SerializeField] private Scrollbar _scrollbar;
        /// <summary>
        /// Caps the rows added through the add button and AddWaveItemWithIdsRandomSide. The preset
        /// and Show paths stop adding once more than 11 rows exist.
        /// </summary>
        private const int MAX_WAVES_COUNT = 12;

        public bool Showed => _canvas.enabled;
        public bool SubPanelsShowed => _sandboxUnitFactionPanel.Showed || _sandboxWaveComponentsPanel.Showed;

        /// <summary>
        /// Marks edits since the last reset. It drives the undo button's interactable state and is
        /// reset by ClearAll and the Show overloads.
        /// </summary>
        private bool _changed = false;
        private Action<SandboxWave> _onDataChange;
        private Action _undoChanges;

        private List<SandboxWaveItem> _items = new List<SandboxWaveItem>();

        /// <summary>
        /// Must run before editing. OnChange and the Show overloads call _onDataChange only if it
        /// is set, while ClearAll invokes _undoChanges without a null check.
        /// </summary>
        public void Init(Action<SandboxWave> onDataChange, Action undoChanges)
        {
            _onDataChange = onDataChange;
            _undoChanges = undoChanges;
        }

        public void AddWaveItem()
        {
            // The components panel receives the ids from GetDisabledUnits and hands the chosen ids
            // to AddWaveItemWithIdsRandomSide.
            _sandboxWaveComponentsPanel.Show(GetDisabledUnits(), AddWaveItemWithIdsRandomSide);
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }

        public void AddWaveItemWithIdsRandomSide(int[] ids)
        {
            if (_items.Count > MAX_WAVES_COUNT)
            {
                return;
            }

            // New rows spawn on a random side. The row is kept even when TryCreateGroupOfUnitItems
            // returns false, unlike the preset and Show paths, which destroy such rows.
            SandboxWaveItem waveItem = Instantiate(_itemPrefab, _itemsGrid);
            waveItem.Init(WaveSide.Random, this, _sandboxUnitFactionPanel, _redColor, _normalColor);
            _items.Add(waveItem);
            // Delayed two frames so the scrollbar reset takes effect after the grid has laid out
            // the new row.
            UIUpdater.CreateDelayedTaskForFrames(() => { _scrollbar.value = 0; }, 2);
            waveItem.TryCreateGroupOfUnitItems(ids);
            UpdateView();
            OnChange();
        }

        /// <summary>
        /// Collects the prefab ids the player may not add at the current totals. The first flag is
        /// true while total units are below maxEnemyUnits. The second is true only when that holds
        /// and specials are also below maxEnemySpecialsUnits. A unit is listed when the first flag
        /// is false, or when it is special and the second flag is false. Example: at 100/100 units
        /// every id is listed, while at 40/100 units and 5/5 specials only special ids are listed.
        /// </summary>
        private int[] GetDisabledUnits()
        {
            List<int> list = new List<int>();
            bool isNegativeEnemyUnits = sandboxGlobalConfig.maxEnemyUnits -
                                        _items.Sum(i => i.GetUnitCount()) > 0;
            bool isNegativeEnemySpecialsUnits = isNegativeEnemyUnits &&
                                                GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig
                                                         .maxEnemySpecialsUnits -
                                                _items.Sum(i => i.GetSpecialUnitCount()) >
                                                0;
            SandboxUnitsGroupDefinition[] availableEnemyArmy =
                GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.availableEnemyArmy;
            for (int i = 0; i < availableEnemyArmy.Length; i++)
            {
                foreach (SandboxUnitDefinition unit in availableEnemyArmy[i].units)
                {
                    if (!isNegativeEnemyUnits || (GameState.IsUnitSpecial(unit.prefabId) && !isNegativeEnemySpecialsUnits))
                    {
                        if (!list.Contains(unit.prefabId))
                        {
                            list.Add(unit.prefabId);
                        }
                    }
                }
            }

            return list.Distinct().ToArray();
        }

        public void OnChange()
        {
            // The wave is recalculated from scratch on every change and sent before _changed is
            // set.
            _onDataChange?.Invoke(CalculateWave());
            _changed = true;
            _undoChangesButton.interactable = _changed;
        }

        private void AddPresetComponent(SandboxPresetWaveComponent component)
        {
            // Skips components once more than 11 rows exist, matching the limit used in the Show
            // overloads.
            if (_items.Count > 11)
            {
                return;
            }

            SandboxWaveItem waveItem = Instantiate(_itemPrefab, _itemsGrid);
            waveItem.Init(component.side, this, _sandboxUnitFactionPanel, _redColor, _normalColor);
            // Rows whose unit groups could not be created are destroyed instead of kept.
            // UpdateView and OnChange are left to AddPreset, which runs them once after all
            // components.
            if (waveItem.TryCreateGroupOfUnitItems(component.units))
            {
                _items.Add(waveItem);
            }
            else
            {
                Destroy(waveItem.gameObject);
            }

            UIUpdater.CreateDelayedTaskForFrames(() => { _scrollbar.value = 0; }, 2);
        }

        public void AddPreset(SandboxPresetDefinition preset)
        {
            foreach (SandboxPresetWaveComponent component in preset.waveComponents)
            {
                AddPresetComponent(component);
            }

            UpdateView();
            OnChange();
        }

        public void UpdateView()
        {
            // A total at or above its limit turns that counter red. Reaching the unit limit also
            // disables the add buttons on each row and on the panel.
            int totalNumberOfEnemies = GetTotalNumberOfEnemies();
            int totalNumberOfSpecialEnemies = GetTotalNumberOfSpecialEnemies();
            bool greatEqualNumberOfEnemies = totalNumberOfEnemies >= sandboxGlobalConfig.maxEnemyUnits;
            bool greatEqualNumberOfSpecialEnemies = totalNumberOfSpecialEnemies >= sandboxGlobalConfig.maxEnemySpecialsUnits;

            _totalUnitText.text = string.Format("{0}/{1}", totalNumberOfEnemies, sandboxGlobalConfig.maxEnemyUnits);

            _totalSpecialUnitText.text = string.Format("{0}/{1}", totalNumberOfSpecialEnemies,
                sandboxGlobalConfig.maxEnemySpecialsUnits);

            _totalUnitText.color = greatEqualNumberOfEnemies ? _redColor : _normalColor;

            _totalSpecialUnitText.color = greatEqualNumberOfSpecialEnemies ? _redColor : _normalColor;

            foreach (SandboxWaveItem waveItem in _items)
            {
                waveItem.UpdateItemsView();
                waveItem.SetAddButtonInteractableState(!greatEqualNumberOfEnemies);
            }

            _addSideButton.interactable = _items.Count < MAX_WAVES_COUNT && (!greatEqualNumberOfEnemies);
            _clearButton.interactable = _items.Count > 0;

            // Deactivating and then reactivating the panel's GameObject reruns the enable
            // callbacks across its children.
            gameObject.SetActive(false);
            gameObject.SetActive(true);
            UIUpdater.CreateDelayedTaskForFrames(
                () =>
                {
                    // The callback runs a frame later, when the panel may have been destroyed.
                    // Unity's overloaded null check on this skips the rebuild in that case.
                    if (this != null)
                    {
                        ContentRebuilder.RebuildContent(transform as RectTransform);
                        ContentRebuilder.RedrawGraphics(transform);
                    }
                },
                1
            );
            _undoChangesButton.interactable = _changed;
        }

        private int GetTotalNumberOfEnemies()
        {
            return _items.Sum(i => i.GetUnitCount());
        }

        private int GetTotalNumberOfSpecialEnemies()
        {
            return _items.Sum(i => i.GetSpecialUnitCount());
        }

        /// <summary>
        /// Remaining unit capacity for one row is the limit minus all other rows' units, clamped
        /// between 0 and the limit. With a limit of 100, others holding 70 gives 30, and others
        /// holding 120 gives 0.
        /// </summary>
        public int GetAvailableNumberOfEnemiesForItem(SandboxWaveItem item)
        {
            return math.clamp(sandboxGlobalConfig.maxEnemyUnits -
                              _items.Where(i => i != item).Sum(i => i.GetUnitCount()), 0,
                sandboxGlobalConfig.maxEnemyUnits);
        }

        /// <summary>
        /// Same rule for special units, measured against maxEnemySpecialsUnits.
        /// </summary>
        public int GetAvailableNumberOfSpecialEnemiesForItem(SandboxWaveItem item)
        {
            return math.clamp(
                sandboxGlobalConfig.maxEnemySpecialsUnits - _items.Where(i => i != item).Sum(i => i.GetSpecialUnitCount()), 0,
                sandboxGlobalConfig.maxEnemySpecialsUnits);
        }

        private SandboxWave CalculateWave()
        {
            // Rows with no units are left out, so component ids stay consecutive: rows holding 3,
            // 0 and 5 units give two components with ids 1 and 2.
            SandboxWaveItem[] test = _items.Where(i => i.GetUnitsInWaveCount() > 0).ToArray();
            // The wave always has id 1 and spawns one second after the current elapsed time.
            SandboxWave wave = new SandboxWave
            {
                waveId = 1,
                spawnTime = GameState.CommonState.elapsedTime + 1,
                waveComponents = new SandboxWaveComponent[test.Length],
            };
            for (int i = 0; i < test.Length; i++)
            {
                WaveUnitsData[] waveUnitsDatas = test[i].GetUnitsInWave();
                wave.waveComponents[i] =
                    new SandboxWaveComponent()
                    {
                        waveComponentId = i + 1,
                        spawnSide = test[i].WaveSide,
                        unitsInWave = waveUnitsDatas,
                    };
            }

            return wave;
        }

        public void RemoveItem(SandboxWaveItem item)
        {
            // The row leaves the list before UpdateView, so totals and button states exclude it.
            _items.Remove(item);
            Destroy(item.gameObject);
            UpdateView();
            AudioManager.PlayUISound(UIAudioEvent.DiscardClick);
            OnChange();
        }

        public void ClearAll()
        {
            // Rows are not removed here. Restoring them is left to the undo callback, after which
            // _changed is reset to false.
            _undoChanges.Invoke();
            _changed = false;
            AudioManager.PlayUISound(UIAudioEvent.DiscardClick);
        }

        private void Clear()
        {
            // Each row is cleared before its GameObject is destroyed. The list is emptied only
            // after the loop, since it cannot change while being enumerated.
            foreach (SandboxWaveItem item in _items)
            {
                item.Clear();
                Destroy(item.gameObject);
            }

            _items.Clear();
        }

        public void Hide()
        {
            UnselectAll();
            _canvas.enabled = false;

            _sandboxUnitFactionPanel.Hide();
            _sandboxWaveComponentsPanel.Hide();
            _chicken.SetActive(false);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            UnselectAll();
        }

        /// <summary>
        /// Called from Hide and from any click on the panel, so no row's input field keeps focus.
        /// </summary>
        private void UnselectAll()
        {
            foreach (SandboxWaveItem waveItem in _items)
            {
                waveItem.UnselectInputFields();
            }
        }

        /// <summary>
        /// Returns whether any sub-panel was open, so callers can tell whether this call hid
        /// something.
        /// </summary>
        public bool HidePanels()
        {
            if (!SubPanelsShowed)
            {
                return false;
            }

            _sandboxUnitFactionPanel.Hide();
            _sandboxWaveComponentsPanel.Hide();
            return true;
        }

        public void Show(SandboxWave wave, bool changed = false)
        {
            // The canvas stays hidden and _chicken stays shown while rows are rebuilt. Two frames
            // later the delayed task reveals the canvas and hides _chicken.
            _canvas.enabled = false;
            Clear();
            _chicken.SetActive(true);
            foreach (SandboxWaveComponent sandboxWave in wave.waveComponents)
            {
                // Components beyond 12 are skipped; the _changed, UpdateView and delayed reveal
                // steps below still run.
                if (_items.Count > 11)
                {
                    break;
                }

                SandboxWaveItem waveItem = Instantiate(_itemPrefab, _itemsGrid);
                waveItem.Init(sandboxWave.spawnSide, this, _sandboxUnitFactionPanel, _redColor, _normalColor);
                // Wave unit data is converted to preset units, copying count and mapping prefab to
                // prefabId, so rows are built the same way as from presets.
                if (waveItem.TryCreateGroupOfUnitItems(sandboxWave.unitsInWave.Select(u =>
                            new SandboxPresetWaveUnit()
                            {
                                count = u.count,
                                prefabId = u.prefab,
                            })
                            .ToArray())
                   )
                {
                    _items.Add(waveItem);
                }
                else
                {
                    Destroy(waveItem.gameObject);
                }
            }

            // Unlike the preset overload, this one does not call _onDataChange; ShowAsNew adds
            // that step.
            _changed = changed;
            UpdateView();
            UIUpdater.CreateDelayedTaskForFrames(
                () =>
                {
                    _canvas.enabled = true;
                    _chicken.SetActive(false);
                },
                2
            );
        }

        public void ShowAsNew(SandboxWave wave)
        {
            // The wave that is sent is recalculated from the rows actually created, so dropped or
            // empty components are absent from it.
            Show(wave);
            _onDataChange?.Invoke(CalculateWave());
        }

        /// <summary>
        /// Unlike the wave overload, the canvas is enabled right away, _changed is always reset and
        /// the recalculated wave is sent to _onDataChange.
        /// </summary>
        public void Show(SandboxPresetDefinition preset)
        {
            Clear();
            foreach (SandboxPresetWaveComponent component in preset.waveComponents)
            {
                // Components beyond 12 are skipped; the view update and data callback still run.
                if (_items.Count > 11)
                {
                    break;
                }

                SandboxWaveItem waveItem = Instantiate(_itemPrefab, _itemsGrid);
                waveItem.Init(component.side, this, _sandboxUnitFactionPanel, _redColor, _normalColor);
                if (waveItem.TryCreateGroupOfUnitItems(component.units))
                {
                    _items.Add(waveItem);
                }
                else
                {
                    Destroy(waveItem.gameObject);
                }
            }

            UIUpdater.CreateDelayedTaskForFrames(() => { _scrollbar.value = 0; }, 2);
            _canvas.enabled = true;

            _changed = false;
            UpdateView();
            _onDataChange?.Invoke(CalculateWave());
        }
    }
}
