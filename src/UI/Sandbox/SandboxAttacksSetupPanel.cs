/*
 * Drives the sandbox attack editor: a list of planned enemy attacks, each shown as a drag item
 * paired by list index with a time item, which the player edits through a quick panel or an
 * advanced waves panel, or fills from faction-filtered presets. StartInit must run first; it
 * normalizes the stored attack set, builds the faction toggles and wires the child panels'
 * callbacks. Edits change only the on-screen items and set _changed. ApplyChanges then renumbers
 * the attacks after lastAttackIndex, stores them in GameState.SandboxAttackSet and rebuilds the
 * native waves array, keeping the waves that are still active. SpawnNextWave requests an autosave.
 * Polling on each UI update then fires a wave trigger after that save ends and trims attacks whose
 * waves have become active.
 */
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using static Systems.InputSystems.PlayerActionGroups.PlayerActionType;
using UI.New;
using UI.Utility;
using UI.InterfacesStorage;
using UnityEngine.EventSystems;
using static ScriptableObjectDefinitions.MissionConfiguration;
using Unity.Entities;
using Audio;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.ConfigOverrides;
using Systems;
using TMPro;
using Utility.EnumsStorage;
using Components;
using Components.RawComponents;
using System;
using UI.HelpersStorage;

namespace UI.Sandbox
{
    public class SandboxAttacksSetupPanel : MonoBehaviour, IPointerClickHandler, IGameStateUpdateConsumer, IUIUpdateHandler, ILocalizationUpdateHandler
    {
        [Header("Panels")]
        [SerializeField] private Canvas _canvas;

        /// <summary>
        /// Advanced editor for the selected attack; StartInit passes it OnAdvancedDataChange and
        /// UndoAdvancedChange as callbacks.
        /// </summary>
        [SerializeField] private SandboxWavesPanel _wavesPanel;
        /// <summary>
        /// Simple editor for the selected attack; StartInit passes it OnQuickDataChange as its
        /// change callback.
        /// </summary>
        [SerializeField] private SandboxAttackQuickSetupPanel _quickSetupPanel;
        
        [SerializeField] private ConfirmWindow _confirmWindow;

        /// <summary>
        /// Shown only while no attack is selected (_selectedItem below zero).
        /// </summary>
        [SerializeField] private GameObject _warningSelectItem;
        /// <summary>
        /// Shown only while the list holds no attacks.
        /// </summary>
        [SerializeField] private GameObject _warningCreateItem;
        
        [SerializeField] private SandboxToggle _quickTab;
        [SerializeField] private SandboxToggle _advancedTab;
        
        [SerializeField] private Image _advancedIcon;
        [SerializeField] private Sprite _advancedPressedSprite;
        [SerializeField] private Sprite _advancedUnressedSprite;
        
        [SerializeField] private Button _undoChangesButton;
        [SerializeField] private Button _applyChangesButton;

        [SerializeField] private Scrollbar _scrollbar;
        
        [Header("Repeat wave")]
        [SerializeField] private GameObject _repeatWaveBlock;
        [SerializeField] private Toggle _repeatToggle;
        [SerializeField] private TMP_InputField _repeatInterval;
        
        [Header("Attack list")]
        [SerializeField] private Transform _sandboxAttackItemRoot;
        /// <summary>
        /// Time items live under this root, separate from the drag items, so reordering attacks by
        /// drag does not move the times; ApplyChanges pairs the i-th time with the i-th attack.
        /// </summary>
        [SerializeField] private Transform _sandboxAttackTimeItemRoot;
        [SerializeField] private SandboxAttackItem _sandboxAttackItemPrefab;
        [SerializeField] private SandboxAttackTimeItem _sandboxAttackTimeItemPrefab;
        [SerializeField] private DragItemsPanel _dragItemsPanel;
        [SerializeField] private Button _addItemButton;
        
        [SerializeField, Header("Attack presets")] private SandboxToggle _factionToggle;
        [SerializeField] private Canvas _attackPresetsPanelCanvas;
        
        [SerializeField] private Transform _factionButtonsContainer;
        [SerializeField] private Transform _presetButtonsContainer;
        [SerializeField] private SandboxToggle _presetTogglePrefab;
        
        [SerializeField] private ToggleGroup _presetsToggleGroup;
        [SerializeField] private ToggleGroup _factionToggleGroup;
        
        [SerializeField] private Image[] _presetEnemyIcons;
        [SerializeField] private GameObject[] _presetEnemyLines;
        [SerializeField] private TMP_Text _presetWaveCount;

        [SerializeField] private Image _presetEnemyDensity;
        [SerializeField] private Sprite[] _densitySprites;

        /// <summary>
        /// Kept parallel to _dragItemsPanel.Items by index. RemoveAttackAtIndex and ApplyChanges
        /// both index the two lists with the same i. Time items are added at once, but drag items
        /// arrive three frames later, so for a short while this list can be longer.
        /// </summary>
        private List<SandboxAttackTimeItem> _attackTimeItems = new List<SandboxAttackTimeItem>();

        private List<SandboxToggle> _factionButtons = new List<SandboxToggle>();
        private List<SandboxToggle> _attackPresetButtons = new List<SandboxToggle>();

        /// <summary>
        /// Index into the drag items of the attack open in an editor, or -1 when none; every editor
        /// callback that writes back through SetAttackAtIndex needs it to be valid.
        /// </summary>
        private int _selectedItem;
        /// <summary>
        /// Set by any edit and cleared by Show, SetAttacksFromState and ApplySetToConfig; it
        /// enables the apply and undo buttons and makes TogglePanelState ask before closing.
        /// </summary>
        private bool _changed;

        /// <summary>
        /// Throws for _selectedItem -1, so callers check the selection first.
        /// </summary>
        private AttackData CurrentAttack => CurrentAttacks[_selectedItem];

        private UnitFaction _faction;
        /// <summary>
        /// Index into the full attackPresets array, not into the faction-filtered list, so it stays
        /// valid when the faction filter changes.
        /// </summary>
        private int _presetIndex = 0;

        /// <summary>
        /// True from SpawnNextWave until CheckLastWave sees active waves; while set, the panel
        /// cannot be reopened.
        /// </summary>
        private bool _inSpawnWaveProcess;
        /// <summary>
        /// Set when the autosave begins and cleared when it ends, so the wave trigger fires in the
        /// single update where the save has just finished.
        /// </summary>
        private bool _triggerSaveStarted;
        
        /// <summary>
        /// Rebuilt from the drag items on every access, in their current drag order. An edit to an
        /// element read from here is stored by passing it to SetAttackAtIndex, as OnQuickDataChange
        /// does.
        /// </summary>
        private AttackData[] CurrentAttacks => _dragItemsPanel.Items.Select(i => ((SandboxAttackItem)i).Data).ToArray();
        
        private SandboxWaveAttackPresetDefinition CurrentPreset => GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.attackPresets[_presetIndex];
        
        public void StartInit()
        {
            // Outside sandbox missions the panel stays uninitialized; OnLocalizationUpdate uses
            // the same guard.
            if (GameState.Settings.missionConfiguration.type != MissionType.Sandbox) return;
            // Replaces a set whose attack array is null, so CheckStateData and later loops can
            // read attacks.Length.
            if(GameState.SandboxAttackSet.attacks == null) GameState.SandboxAttackSet = SandboxAttackSet.Empty;

            CheckStateData();
            _quickSetupPanel.Init(OnQuickDataChange);
            _changed = false;

            // Registered before InitDragItems so reorders made through the drag panel keep
            // _selectedItem and _changed in step.
            _dragItemsPanel.onChangeCallback.AddListener(OnAttackItemSwitch);
            _selectedItem = -1;
            
            _dragItemsPanel.InitDragItems();

            UpdateView();

            // The first faction toggle is the "all factions" filter, using icon and hint slot 6 of
            // the config arrays; it starts switched on, matching _faction's default only if that
            // default is UnitFaction.All.
            var customToggle = Instantiate(_factionToggle, _factionButtonsContainer);
            customToggle.Init(GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.factionIcons[6], v => SetCurrentFaction(UnitFaction.All));
            customToggle.group = _factionToggleGroup;
            customToggle.GetComponent<HintableElement>().data.Tittle = GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.factionHintLocales[6];
            
            _factionButtons.Add(customToggle);
            customToggle.isOn = true;
            
            // One toggle per faction that appears as a primary faction in at least one preset, in
            // first-seen order; the faction's enum value indexes the icon and hint arrays.
            var uniqueFactions = GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.attackPresets
                .Select(p => p.faction).Distinct().ToArray();

            for (var i = 0; i < uniqueFactions.Length; i++)
            {
                var faction = uniqueFactions[i];
                
                var factionToggle = Instantiate(_factionToggle, _factionButtonsContainer);
                factionToggle.Init(GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.factionIcons[(int)faction], v => SetCurrentFaction(faction));
                factionToggle.group = _factionToggleGroup;
                factionToggle.GetComponent<HintableElement>().data.Tittle = GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.factionHintLocales[(int)faction];
                
                _factionButtons.Add(factionToggle);
            }
            
            UpdatePresets();
            UpdateChangesButtons();

            _wavesPanel.Init(OnAdvancedDataChange, UndoAdvancedChange);
            
            // When a wave is already running but no previous attack is recorded, the first
            // configured wave becomes lastAttack. New attacks then start from it, and numbering
            // continues after its waveId. Example: an active first wave with id 3 makes the next
            // added attack show index 4.
            if (GameState.ActiveWavesId.Count > 0 && !GameState.SandboxAttackSet.lastAttack.HasValue &&
                GameState.WavesConfig.waves.Length > 0 &&
                GameState.ActiveWavesId.ContainsKey(GameState.WavesConfig.waves[0].waveId))
            {
                var wave = GameState.WavesConfig.waves[0];
                var newAttack = new AttackData(GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.DefaultQuickData);

                newAttack.wave.waveId = wave.waveId;
                newAttack.wave.spawnTime = wave.spawnTime;
                GameState.SandboxAttackSet.lastAttack = newAttack;
                GameState.SandboxAttackSet.lastAttackIndex = newAttack.wave.waveId;
            }
        }

        public void GameStateUpdateConsume() { }

        public void HidePanels() => _wavesPanel.HidePanels();
        
        /// <summary>
        /// Discards unsaved edits by reloading the view from the stored set before showing the
        /// canvas.
        /// </summary>
        public void Show()
        {
            _changed = false;
            SetAttacksFromState();
            _canvas.enabled = true;
            // The canvas flag is mirrored into UI state so Toggle can choose the open or close
            // sound.
            GameState.UIState.sandboxWavePanelOpened = _canvas.enabled;
        }

        public void Hide()
        {
            _canvas.enabled = false;
            GameState.UIState.sandboxWavePanelOpened = _canvas.enabled;
        }
        
        public void ShowPresetsPanel()
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            _attackPresetsPanelCanvas.enabled = true;
        }
        
        public void HidePresetPanel()
        {
            AudioManager.PlayUISound(UIAudioEvent.DiscardClick);
            _attackPresetsPanelCanvas.enabled = false;
        }

        /// <summary>
        /// Replaces the whole list with the selected preset, dropping attacks that would already be
        /// in the past.
        /// </summary>
        public void ApplyPreset()
        {
            _attackPresetsPanelCanvas.enabled = false;
            
            AudioManager.PlayUISound(UIAudioEvent.Click);
            MarkAsChanged();
            
            var preset = SandboxAttackSet.FromConfig(CurrentPreset.config);
            
            var clippedPreset = preset.attacks.Where(
                    a =>
                    {
                        // Keeps only preset attacks after the current half of the current day. For
                        // an attack on the current day, it is kept only when it is in the night
                        // half and it is day now.
                        var time = a.WaveTime / GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength;
                        var count = GameState.CommonState.dayCount;

                        var presetIsNight = math.frac(time) >= GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.cycleLengthOffset;
                        var days = (int)time;
                        return (days > count) || (days == count && presetIsNight && GameState.CommonState.isDay);
                    }).ToArray();

            preset.attacks = clippedPreset;

            SetAttacksView(preset);
            
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }

        /// <summary>
        /// Rebuilds the list items from a set without touching GameState; the stored repeat
        /// interval in seconds is shown in whole day cycles, so 1200 with a 600 cycle shows "2".
        /// </summary>
        public void SetAttacksView(SandboxAttackSet preset)
        {
            ClearAttacks();
            
            foreach (var attack in preset.attacks)
            {
                AddAttackFromData(attack);
            }

            _repeatInterval.SetTextWithoutNotify(((int)(preset.repeatInterval / GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength)).ToString());
            _repeatToggle.SetIsOnWithoutNotify(preset.repeatLast);
            // UpdateView runs next and sets this block again from _attackTimeItems.Count, which
            // already counts the time items just added.
            _repeatWaveBlock.SetActive(preset.attacks.Length > 0);
            
            UpdateView();
            UpdateChangesButtons();
        }

        public void SetAttacksFromState()
        {
            _changed = false;
            SetAttacksView(GameState.SandboxAttackSet);
        }

        /// <summary>
        /// Runs once in StartInit. When an infinite repeating wave has already spawned, an attack
        /// is moved to that wave's next spawn time. This applies to an attack whose id equals the
        /// wave's id plus spawnsCount minus one, or to the only attack of a set that repeats its
        /// last attack. Example: wave 5 spawned three times matches attack id 7.
        /// </summary>
        private void CheckStateData()
        {
            foreach (var wave in GameState.WavesConfig.waves)
            {
                if (wave.repeatMode != RepeatType.Infinite || wave.waveDynamicData.spawnsCount == 0) continue;
                for (var i = 0; i < GameState.SandboxAttackSet.attacks.Length; i++)
                {
                    var attack = GameState.SandboxAttackSet.attacks[i];
                    if (attack.wave.waveId != wave.waveId + wave.waveDynamicData.spawnsCount - 1 &&
                        (GameState.SandboxAttackSet.attacks.Length > 1 || !GameState.SandboxAttackSet.repeatLast)) continue;
                    
                    attack.wave.spawnTime = wave.GetNextSpawnTime();
                    // The changed copy is stored back into the array slot.
                    GameState.SandboxAttackSet.attacks[i] = attack;
                }
            }
        }

        #region CONTROLS

        public void CancelChanges()
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            // Confirming reloads the view from the stored set; declining does nothing.
            _confirmWindow.ShowTwoButtons(LocalizationStrings.GetUIString("menu_sandbox_wavewindow_cancel_changes_title"), string.Empty, SetAttacksFromState, null);
        }

        /// <summary>
        /// Commits the on-screen list to GameState and the waves config, then closes the panel.
        /// </summary>
        public void ApplyChanges()
        {
            // Pushes the open advanced editor's state into the selected attack before the attacks
            // are read below.
            if (_wavesPanel.Showed)
            {
                _wavesPanel.UpdateView();
                _wavesPanel.OnChange();
            }

            var resultAttacks = new List<AttackData>();
            
            var repeatLast = _repeatToggle.isOn;
            var repeatInterval = float.Parse(_repeatInterval.text);

            // A repeat interval that would pass day 9999 counted from the current day falls back
            // to one day cycle.
            if (GameState.CommonState.dayCount + repeatInterval >= 9999f)
            {
                repeatInterval = 1;
            }
                
            // Converted from days to seconds, e.g. 2 days with a 600 cycle gives 1200.
            var defaultRepeat = repeatInterval * GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength;

            var waveIdSet = new HashSet<int>();
            
            // Commits any half-typed time before GetWaveTime is read below.
            foreach (var attT in _attackTimeItems)
            {
                attT.OnEndEdit();
            }

            for (var i = 0; i < CurrentAttacks.Length; i++)
            {
                var atTimeItem = _attackTimeItems[i];
                var attItem = CurrentAttacks[i];

                attItem.isChanged = false;

                // Quick attacks regenerate their wave from the quick settings, so only advanced
                // attacks keep a hand-edited wave.
                if (attItem.quickData != null)
                {
                    var data = attItem.quickData.Value;
                    attItem.wave = data.GetWaveData();
                }

                // Ids continue after the last spawned attack, so with lastAttackIndex 4 three
                // attacks get ids 5, 6 and 7; the time item supplies the spawn time by position,
                // not by the attack's former time.
                attItem.wave.waveId = GameState.SandboxAttackSet.lastAttackIndex + 1 + i;
                attItem.wave.spawnTime = atTimeItem.GetWaveTime();
                // Every attack is first reset to a single non-repeating spawn; only the last one
                // may be turned into an infinite repeat below.
                attItem.wave.repeatMode = RepeatType.None;
                attItem.wave.increaseHealthMode = HealthIncreaseMode.None;
                attItem.wave.repeatInterval = 0;

                if (repeatLast && i == CurrentAttacks.Length - 1)
                {
                    // Checked again against the last attack's own day, e.g. an attack on day 9990
                    // with interval 20 falls back to a one-cycle repeat.
                    if (attItem.wave.spawnTime / GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength + repeatInterval >= 9999)
                    {
                        repeatInterval = 1;
                        defaultRepeat = repeatInterval * GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength;
                    }
                    
                    attItem.wave.repeatMode = RepeatType.Infinite;
                    attItem.wave.repeatInterval = defaultRepeat;
                }

                // Every component gets a fresh random id, with one shared set so ids do not repeat
                // within this apply.
                for (var j = 0; j < attItem.wave.waveComponents.Length; j++)
                {
                    var waveComponent = attItem.wave.waveComponents[j];
                    waveComponent.waveComponentId = GetNewId(waveIdSet);
                    attItem.wave.waveComponents[j] = waveComponent;
                }
                
                resultAttacks.Add(attItem);
            }

            // Only lastAttackIndex is carried over; lastAttack is left at the struct default, and
            // CheckLastWave sets it again once waves spawn.
            GameState.SandboxAttackSet = new SandboxAttackSet()
            {
                attacks = resultAttacks.ToArray(),
                repeatLast = repeatLast,
                repeatInterval = defaultRepeat,
                lastAttackIndex = GameState.SandboxAttackSet.lastAttackIndex
            };

            ApplySetToConfig();
            
            // The wave state is refreshed five frames later, after the config rebuilt below is in
            // place.
            UIUpdater.CreateDelayedTaskForFrames(UIViewManager.UpdateWaveState, 5);
            Hide();

            AudioManager.PlayUISound(UIAudioEvent.Click);
        }

        /// <summary>
        /// Draws random ints until one is absent from the set, with at most 100 tries via the loop
        /// breaker. The last id drawn is added to the set and returned either way.
        /// </summary>
        private int GetNewId(HashSet<int> ids)
        {
            var id = 0;
            InfiniteLoopBreaker.Create(out var breaker, 100);
            while (breaker.MoveNext())
            {
                id = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
                if (!ids.Contains(id)) break;
            }
            ids.Add(id);

            return id;
        }

        /// <summary>
        /// Rebuilds GameState.WavesConfig.waves from the stored set. Waves still active are kept,
        /// and inactive ones are disposed.
        /// </summary>
        private void ApplySetToConfig()
        {
            UIViewManager.RemoveAllNotActiveWavesInConfigIndicators();
            // Rebuilds the on-screen list from the set ApplyChanges just stored; this also clears
            // _changed.
            SetAttacksFromState();
            
            // The wave counter runs infinitely exactly when the last attack repeats.
            GameState.WavesConfig.waveCounterMode = GameState.SandboxAttackSet.repeatLast ? WavesMode.Infinite : WavesMode.Finite;

            // Attacks with no wave components produce no wave.
            var filteredAttacks = GameState.SandboxAttackSet.attacks.Where(
                    a => a.wave.waveComponents.Length > 0).ToArray();
            
            // Sized for every active wave id plus the new attacks; the persistent allocation is
            // owned by the config, and the next apply disposes it.
            var newLength = GameState.ActiveWavesId.Count + filteredAttacks.Length;
            var resultArray = new NativeArray<WaveNative>(newLength, Allocator.Persistent);

            var index = 0;

            if (GameState.WavesConfig.IsCreated)
            {
                foreach (var wave in GameState.WavesConfig.waves)
                {
                    if (GameState.ActiveWavesId.ContainsKey(wave.waveId))
                    {
                        // Kept active waves lose any repeat, and their next spawn time is set 10
                        // seconds in the past so they are not scheduled again later.
                        var activeWave = new WaveNative(wave, RepeatType.None, 0)
                        {
                            waveDynamicData =
                            {
                                nextSpawnTime = GameState.CommonState.elapsedTime - 10
                            }
                        };
                        
                        resultArray[index] = activeWave;
                        
                        index++;
                    }
                    else
                    {
                        // Each inactive wave is disposed before the array that holds it.
                        wave.Dispose();
                    }
                }
                
                GameState.WavesConfig.waves.Dispose();
            }

            foreach (var attackData in filteredAttacks)
            {
                resultArray[index] = new WaveNative(attackData.wave, false);
                index++;
            }

            GameState.WavesConfig.waves = resultArray;
            // The indicator is updated now and again after a delay.
            World.DefaultGameObjectInjectionWorld.GetOrCreateSystem<WavesSpawnSystem>().UpdateIndicator();
            
            UIUpdater.CreateDelayedTask(() => World.DefaultGameObjectInjectionWorld.GetOrCreateSystem<WavesSpawnSystem>().UpdateIndicator(), 3);
            
            _changed = false;
        }

        /// <summary>
        /// Ignored while the panel is open. Otherwise it requests an autosave named "AutoSave_wave"
        /// unless a save request already exists. The wave trigger is then left to OnUiUpdate and
        /// CheckLastWave.
        /// </summary>
        public void SpawnNextWave()
        {
            if (_canvas.enabled) return;

            var world = World.DefaultGameObjectInjectionWorld;
            var entityManager = world.EntityManager;
            
            if (ManualQueryCache.GetOrCacheQuery(entityManager, new ComponentType[] { typeof(SaveRequest) }).IsEmpty)
            {
                var entity = entityManager.CreateEntity(typeof(SaveRequest));
                entityManager.SetComponentData(entity, new SaveRequest
                {
                    SaveName = "AutoSave_wave"
                });
            }

            _inSpawnWaveProcess = true;
            
            // Registers this panel for per-UI-update polling through OnUiUpdate.
            UpdateWaveState();
        }

        /// <summary>
        /// Converts the selected quick attack to an advanced one after confirmation; it does
        /// nothing when nothing is selected or the advanced panel is already open.
        /// </summary>
        public void ShowAdvancedSettings()
        {
            if (_selectedItem < 0 || _wavesPanel.Showed) return;
            
            _confirmWindow.ShowTwoButtons(LocalizationStrings.GetUIString("menu_sandbox_wavewindow_toggle_settings_title"),
                LocalizationStrings.GetUIString("menu_sandbox_wavewindow_toggle_settings_description"),
                () =>
                {
                    _quickSetupPanel.Hide();
                    
                    var attack = CurrentAttack;
                    // Reads quickData.Value, so this is only valid for an attack that still has
                    // quick settings.
                    var data = attack.quickData.Value.GetWaveData();

                    // Spawn sides are spread across components. Each picked side is removed from
                    // the list, so later components get different sides. With more than one
                    // component the draw leaves out the list's last remaining entry, and a single
                    // component may get any of the four.
                    var availableSides = new List<WaveSide>() { WaveSide.North, WaveSide.South, WaveSide.West, WaveSide.East };

                    if (data.waveComponents.Length > 1)
                    {
                        availableSides.Remove(WaveSide.All);
                    }
                    
                    for (var i = 0; i < data.waveComponents.Length; i++)
                    {
                        var waveComonent = data.waveComponents[i];

                        waveComonent.spawnSide = availableSides[UnityEngine.Random.Range(0, availableSides.Count - (data.waveComponents.Length > 1 ? 1 : 0))];

                        data.waveComponents[i] = waveComonent;
                        
                        availableSides.Remove(waveComonent.spawnSide);
                    }
                    
                    _wavesPanel.ShowAsNew(data);
                    // The tabs are refreshed two frames later, after the advanced panel has shown.
                    UIUpdater.CreateDelayedTaskForFrames(UpdateView, 2);

                    var newAttack = CurrentAttack;
                    // The new wave becomes the undo baseline that UndoAdvancedChange restores.
                    newAttack.startWave = newAttack.wave;
                    
                    SetAttackAtIndex(_selectedItem, newAttack);
                },
                () =>
                {
                    UpdateView();
                });
        }

        /// <summary>
        /// Converts the selected advanced attack back to quick settings after confirmation; it does
        /// nothing when nothing is selected or the quick panel is already open.
        /// </summary>
        public void ShowQuickSettings()
        {
            if (_selectedItem < 0 || _quickSetupPanel.Showed) return;
            
            _confirmWindow.ShowTwoButtons(LocalizationStrings.GetUIString("menu_sandbox_wavewindow_toggle_settings_title"),
                LocalizationStrings.GetUIString("menu_sandbox_wavewindow_toggle_settings_description"),
                () =>
                {
                    var waveData = QuickWaveAttackData.GetFromWave(CurrentAttack.wave);
                    
                    _quickSetupPanel.Show(waveData);
                    
                    // Stores the converted quick data into the selected attack through the same
                    // path the quick panel uses.
                    OnQuickDataChange(waveData);
                    _wavesPanel.Hide();
                    
                    UpdateView();
                },
                () =>
                {
                    UpdateView();
                });
        }

        /// <summary>
        /// Ignored while a drag is in progress. Clicking another attack opens the editor that fits
        /// it: the advanced panel with its changed flag, or the quick panel with its quick data.
        /// Clicking the selected attack only refreshes the highlight.
        /// </summary>
        private void ClickItem(int index)
        {
            if (!_dragItemsPanel.InCompletedState) return;
            
            if (_selectedItem != index)
            {
                var item = CurrentAttacks[index];

                if (item.IsAdvanced)
                {
                    _wavesPanel.Show(item.wave, item.isChanged);
                    UIUpdater.CreateDelayedTaskForFrames(UpdateView, 3);
                    _quickSetupPanel.Hide();
                }
                else
                {
                    _quickSetupPanel.Show(item.quickData.Value);
                    _wavesPanel.Hide();
                }

                _selectedItem = index;
            }

            // Exactly the item at _selectedItem is highlighted; all others are unselected.
            for (var i = 0; i < _dragItemsPanel.Items.Count; i++)
            {
                var el = _dragItemsPanel.Items[i];

                if (i == _selectedItem)
                {
                    ((SandboxAttackItem) el).Select();
                    continue;
                }
                
                ((SandboxAttackItem)el).Unselect();
            }

            AudioManager.PlayUISound(UIAudioEvent.Click);
            UpdateView();
        }

        /// <summary>
        /// Takes the selection from the items' own Selected flags, giving the first selected index
        /// or -1; used after drags and removals move items.
        /// </summary>
        private void CheckSelectedItem()
        {
            _selectedItem = _dragItemsPanel.Items.Any(i => ((SandboxAttackItem)i).Selected)
                    ? _dragItemsPanel.Items.FindIndex(i => ((SandboxAttackItem) i).Selected) : -1;
        }

        /// <summary>
        /// Syncs warnings, tabs and blocks with the selection and item count. The editors can only
        /// be open while an item is selected.
        /// </summary>
        private void UpdateView()
        {
            _warningSelectItem.SetActive(_selectedItem < 0);
            _warningCreateItem.SetActive(_attackTimeItems.Count == 0);
            
            if (_selectedItem < 0)
            {
                _quickSetupPanel.Hide();
                _wavesPanel.Hide();
            }

            _quickTab.SetIsOnWithoutNotify(_quickSetupPanel.Showed);
            _quickTab.SetSelected(_quickSetupPanel.Showed);
            _advancedIcon.sprite = (_wavesPanel.Showed ? _advancedPressedSprite : _advancedUnressedSprite);
            _advancedTab.SetIsOnWithoutNotify(_wavesPanel.Showed);
            _advancedTab.SetSelected(_wavesPanel.Showed);
            
            _advancedTab.interactable = _selectedItem >= 0;
            _quickTab.interactable = _selectedItem >= 0;
            
            _repeatWaveBlock.SetActive(_attackTimeItems.Count > 0);
            
            // The interval field is hidden unless the last attack repeats.
            _repeatInterval.transform.parent.gameObject.SetActive(_repeatToggle.isOn);
            
            CheckAddAttackButton();
            
            ContentRebuilder.RebuildContent(transform);
        }
        
        /// <summary>
        /// Re-initializes the list item with new data and marks the panel changed. For the selected
        /// advanced attack, a missing startWave is taken from the current item. This keeps the undo
        /// baseline when OnAdvancedDataChange builds a fresh AttackData.
        /// </summary>
        private void SetAttackAtIndex(int index, AttackData data)
        {
            if (_selectedItem == index && data.IsAdvanced)
            {
                if (data.startWave == null)
                {
                    data.startWave = CurrentAttack.startWave;
                }
            }
            
            ((SandboxAttackItem)_dragItemsPanel.Items[index]).Init(data, RemoveAttackAtIndex, ClickItem);
            
            MarkAsChanged();
        }
        
        /// <summary>
        /// Callback from the quick panel; the new quick data replaces the selected attack's quick
        /// data.
        /// </summary>
        public void OnQuickDataChange(QuickWaveAttackData quickWaveAttackData)
        {
            var curAttack = CurrentAttack;
            curAttack.quickData = quickWaveAttackData;

            SetAttackAtIndex(_selectedItem, curAttack);
        }

        /// <summary>
        /// Callback from the advanced panel. The selected attack is replaced by one holding only
        /// the edited wave, flagged as changed. Its startWave is restored in SetAttackAtIndex.
        /// </summary>
        public void OnAdvancedDataChange(SandboxWave waveData)
        {
            if (_selectedItem < 0) return;

            var newAttack = new AttackData()
            {
                wave = waveData,
                isChanged = true
            };

            SetAttackAtIndex(_selectedItem, newAttack);
        }

        /// <summary>
        /// Adds an attack one day cycle after the last one in the list, copying that attack. With
        /// an empty list, it starts from the last spawned attack or the config default.
        /// </summary>
        public void AddNewAttack()
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            
            // Current time in day cycles; a fraction below cycleLengthOffset is day.
            var currentTime = GameState.CommonState.elapsedTime / GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength;
            var isDay = math.frac(currentTime) < GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.cycleLengthOffset;
            // Default spawn time: the start of the next cycle, moved to its night half when it is
            // night now. Example: cycle 600, offset 0.5, elapsed 900 gives time 1.5. That is
            // night, so the attack is set to 2*600+300 = 1500.
            var day = ((int)currentTime + 1) * GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength + (isDay ? 0 : GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.cycleLengthOffset * GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength);

            AttackData newAttack;
            
            if (_attackTimeItems.Count > 0)
            {
                // Time items exist but their drag items are still waiting on AddAttackFromData's
                // delayed task, so there is no last attack to copy yet.
                if (_dragItemsPanel.ItemsCount == 0) return;
            
                newAttack = CurrentAttacks[_dragItemsPanel.ItemsCount - 1];

                var lastItem = _attackTimeItems[^1];
                day = lastItem.GetWaveTime() + 1 * GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength;
            }
            else
            {
                newAttack = GameState.SandboxAttackSet.lastAttack ?? new AttackData(GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.DefaultQuickData);
                if (GameState.SandboxAttackSet.lastAttack != null) day = GameState.SandboxAttackSet.lastAttack.Value.WaveTime + 1 * GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength;
            }
             
            newAttack.wave.spawnTime = day;

            AddAttackFromData(newAttack);
            
            MarkAsChanged();
            UpdateView();
        }

        /// <summary>
        /// Creates a time item and a drag item for one attack and records its wave as the undo
        /// baseline. The shown index is lastAttackIndex+1 plus the list position, matching the ids
        /// ApplyChanges assigns.
        /// </summary>
        private void AddAttackFromData(AttackData data)
        {
            var index = GameState.SandboxAttackSet.lastAttackIndex + 1 + _attackTimeItems.Count;
            
            var newAttackTimeItem = Instantiate(_sandboxAttackTimeItemPrefab, _sandboxAttackTimeItemRoot);
            var newAttackItem = Instantiate(_sandboxAttackItemPrefab, _sandboxAttackItemRoot);
            
            data.startWave = data.wave;
            
            newAttackTimeItem.Init(index, 
                data.WaveTime,
                TimeChange);
            
            newAttackItem.Init(data, RemoveAttackAtIndex, ClickItem);
            newAttackItem.Unselect();
            
            newAttackItem.transform.SetAsLastSibling();
            _attackTimeItems.Add(newAttackTimeItem);

            // The drag item is added three frames later, then the scrollbar is reset to 0.
            UIUpdater.CreateDelayedTaskForFrames(() =>
            {
                _dragItemsPanel.AddDragItem(newAttackItem);
                _scrollbar.value = 0;
            }, 3);
        }

        /// <summary>
        /// Maps the shown index back to a list position, then clamps the time between its
        /// neighbours. With neighbours on days 3 and 6 and dayCount 2, the allowed range is 4 to 5.
        /// The first item starts no earlier than the day after today, and the last ends by day
        /// 9998.
        /// </summary>
        private void TimeChange(int attackIndex)
        {
            var index = attackIndex - (GameState.SandboxAttackSet.lastAttackIndex >= 0 ? GameState.SandboxAttackSet.lastAttackIndex + 1 : 0);
            
            _attackTimeItems[index].ClampTime(
                math.max(index > 0 ? _attackTimeItems[index - 1].Day + 1 : 0, GameState.CommonState.dayCount + 1),
                index < _attackTimeItems.Count - 1 ? _attackTimeItems[index + 1].Day - 1 : 9998);
            
            CheckAddAttackButton();
            MarkAsChanged();
        }

        private void CheckAddAttackButton()
        {
            // A new attack lands one day after the last, so adding stays allowed only while every
            // time is before day 9998.
            _addItemButton.interactable = _attackTimeItems.Count == 0 || _attackTimeItems.All(i => i.Day < 9998);
        }

        /// <summary>
        /// Time item and drag item are removed at the same index, relying on the two lists staying
        /// aligned; ignored while a drag is in progress.
        /// </summary>
        public void RemoveAttackAtIndex(int index)
        {
            if (!_dragItemsPanel.InCompletedState) return;
            
            var obj = _attackTimeItems[index];
            
            _attackTimeItems.RemoveAt(index);
            _dragItemsPanel.RemoveDragItemAt(index, true);
            Destroy(obj.gameObject);

            RecalculateIndexes();
            
            // The selection is cleared here, then CheckSelectedItem takes it again from the
            // remaining items' Selected flags.
            if (_selectedItem == index) _selectedItem = -1;
            
            UpdateView();
            MarkAsChanged();

            CheckSelectedItem();
        }

        /// <summary>
        /// Destroys all time items and drag items.
        /// </summary>
        private void ClearAttacks()
        {
            for (var i = 0; i < _attackTimeItems.Count; i++)
            {
                Destroy(_attackTimeItems[i].gameObject);
            }
            
            _dragItemsPanel.ClearItems(true);

            _attackTimeItems.Clear();
            
            RecalculateIndexes();
        }

        /// <summary>
        /// Re-numbers time items after a removal or clear so the shown indices stay consecutive
        /// from lastAttackIndex+1. Each item keeps its current time.
        /// </summary>
        private void RecalculateIndexes()
        {
            for (var i = 0; i < _attackTimeItems.Count; i++)
            {
                var attTimeItem = _attackTimeItems[i];
                attTimeItem.Init(GameState.SandboxAttackSet.lastAttackIndex + 1 + i, attTimeItem.GetWaveTime(), TimeChange);
            }

            if (_attackTimeItems.Count == 0)
            {
                _selectedItem = -1;
            }
        }

        /// <summary>
        /// Called after a drag reorder; the times stay in place, so the reorder counts as a change.
        /// </summary>
        private void OnAttackItemSwitch()
        {
            CheckSelectedItem();
            MarkAsChanged();
        }

        #endregion
        
        /// <summary>
        /// Closes one layer per call while open. Open subpanels of the waves panel go first when
        /// HidePanels reports true, then the presets panel. With unsaved changes it asks to apply
        /// or discard, and otherwise it hides. While closed, it opens unless a wave spawn is
        /// pending.
        /// </summary>
        public void TogglePanelState()
        {
            if (_canvas.enabled)
            {
                if (_wavesPanel.HidePanels()) return;

                if (_attackPresetsPanelCanvas.enabled)
                {
                    _attackPresetsPanelCanvas.enabled = false;
                    
                    return;
                }
                
                if (_changed)
                {
                    _confirmWindow.ShowTwoButtons( LocalizationStrings.GetUIString("menu_sandbox_wavewindow_save_changes_title"), string.Empty, ApplyChanges, Hide);
                    return;
                }
                
                Hide();
                
                return;
            }

            if (_inSpawnWaveProcess) return;
            Show();
        }

        public void Toggle()
        {
            AudioManager.PlayUISound(GameState.UIState.sandboxWavePanelOpened ? UIAudioEvent.CloseClick : UIAudioEvent.Click);

            // The toggle is queued as a player action rather than applied directly.
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(SandboxWavePanel, -1));
        }
        
        /// <summary>
        /// A click on the panel background ends editing in every time field.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            foreach (var el in _attackTimeItems)
            {
                el.Unfocus();
            }
        }
        
        /// <summary>
        /// Rebuilds the preset toggles for the chosen faction filter.
        /// </summary>
        private void SetCurrentFaction(UnitFaction faction)
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            _faction = faction;
            UpdatePresets();
        }

        public void MarkAsChanged()
        {
            _changed = true;
            UpdateChangesButtons();
        }

        /// <summary>
        /// Restores the selected attack's wave from its startWave baseline when present, clears the
        /// baseline and reopens the advanced panel.
        /// </summary>
        public void UndoAdvancedChange()
        {
            var curAttack = CurrentAttack;
            if (curAttack.startWave != null) curAttack.wave = curAttack.startWave.Value;
            curAttack.startWave = null;
            
            SetAttackAtIndex(_selectedItem, curAttack);
            
            _wavesPanel.Show(curAttack.wave, false);
        }

        public void UpdateChangesButtons()
        {
            _applyChangesButton.interactable = _changed;
            _undoChangesButton.interactable = _changed;
        }

        /// <summary>
        /// Unparsable text reads as 0, and the value is clamped to 2 to 100 days. "abc" and "1"
        /// become "2", and "250" becomes "100".
        /// </summary>
        public void OnRepeatDataChange()
        {
            int.TryParse(_repeatInterval.text, out var interval);

            _repeatInterval.text = math.clamp(interval, 2, 100).ToString();

            MarkAsChanged();
            UpdateView();
        }
        
        /// <summary>
        /// Recreates one toggle per preset matching the faction filter. A preset matches if the
        /// filter is All or the faction is its primary or an additional faction. If no preset
        /// matches, the old toggles are removed and nothing else changes.
        /// </summary>
        private void UpdatePresets()
        {
            var globalSandboxConfig = GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig;
            
            foreach (var el in _attackPresetButtons)
            {
                // Detached from the group before destroying so the group does not keep the
                // destroyed toggle.
                el.group = null;
                Destroy(el.gameObject);
            }
            
            _attackPresetButtons.Clear();

            var presets = globalSandboxConfig.attackPresets.Where(
                p => _faction == UnitFaction.All || p.faction == _faction || p.additionalFactions.Length > 0 && p.additionalFactions.Contains(_faction)).ToArray();

            if (presets.Length == 0) return;

            var presetsList = globalSandboxConfig.attackPresets.ToList();
            
            // When the selected preset is filtered out, the first visible preset becomes selected.
            if (!presets.Contains(CurrentPreset))
            {
                _presetIndex = presetsList.IndexOf(presets[0]);
            }

            for (var i = 0; i < presets.Length; i++)
            {
                var preset = presets[i];
                var presetIndex = presetsList.IndexOf(preset);

                var newToggle = Instantiate(_presetTogglePrefab, _presetButtonsContainer);
                
                var icon = preset.alternativeIcon != null ? preset.alternativeIcon : globalSandboxConfig.factionIcons[(int)preset.faction];

                // The first callback shows this preset's info and the second shows the info of the
                // preset at _presetIndex again. Changing the toggle stores this preset's full-list
                // index.
                newToggle.Init(icon, LocalizationStrings.GetMissionsString(preset.name),
                    () => ShowPresetInfo(GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.attackPresets[presetIndex]), 
                    () => ShowPresetInfo(GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.attackPresets[_presetIndex]),
                    _ => _presetIndex = presetIndex);
                
                _attackPresetButtons.Add(newToggle);

                newToggle.group = _presetsToggleGroup;
                newToggle.SetIsOnWithoutNotify(presetIndex == _presetIndex);
                newToggle.SetSelected(presetIndex == _presetIndex);
            }
            
            ShowPresetInfo(CurrentPreset);
        }
        
        /// <summary>
        /// Fills the info area for a preset: wave count, enemy icons with hints, icon rows and a
        /// density sprite.
        /// </summary>
        private void ShowPresetInfo(SandboxWaveAttackPresetDefinition preset)
        {
            _presetWaveCount.text = preset.config.waves.Length.ToString();

            var infoForPlayerDefinition = preset.infoForPlayerConfig;

            var enemyTypesCount = 0;
            
            for (var i = 0; i < _presetEnemyIcons.Length; i++)
            {
                // An icon slot is shown only when the preset has an icon for it; its hint is set
                // only when both names and descriptions cover the slot.
                var enemyIcon = infoForPlayerDefinition != null && i < infoForPlayerDefinition.enemyIcons.Length;
                var enemyInfo = infoForPlayerDefinition != null && infoForPlayerDefinition.enemyNames != null && infoForPlayerDefinition.enemyDescriptions != null && i < infoForPlayerDefinition.enemyNames.Length && i < infoForPlayerDefinition.enemyDescriptions.Length;
                
                _presetEnemyIcons[i].gameObject.SetActive(enemyIcon);
                
                if (enemyIcon)
                {
                    _presetEnemyIcons[i].sprite = infoForPlayerDefinition.enemyIcons[i];
                    enemyTypesCount++;
                }

                if (enemyInfo)
                {
                    _presetEnemyIcons[i].gameObject.GetComponent<HintableElement>().data = new HintData()
                    {
                        Tittle = LocalizationStrings.GetUnitsString(infoForPlayerDefinition.enemyNames[i]),
                        Description = LocalizationStrings.GetUnitsString(infoForPlayerDefinition.enemyDescriptions[i]),
                    };
                }
            }

            // Eight icons per row: 10 icons give 1, so rows 0 and 1 are shown; 5 icons show only
            // row 0.
            var enemyLines = enemyTypesCount / 8;
            
            for (var i = 0; i < _presetEnemyLines.Length; i++)
            {
                _presetEnemyLines[i].SetActive(i <= enemyLines);
            }

            var densityHint = _presetEnemyDensity.GetComponentInChildren<HintableElement>();
            // An unknown density keeps the hint's current title.
            densityHint.data.Tittle = LocalizationStrings.GetHintsString(infoForPlayerDefinition.enemyDensity switch
            {
                EnemyDensity.Undefined => "menu_sandbox_filter_all",
                EnemyDensity.Low => "menu_sandbox_wavewindow_presets_enemies_low_hint",
                EnemyDensity.Medium => "menu_sandbox_wavewindow_presets_enemies_medium_hint",
                EnemyDensity.High => "menu_sandbox_wavewindow_presets_enemies_high_hint",
                _ => _presetEnemyDensity.GetComponentInChildren<HintableElement>().data.Tittle
            });
            
            // The density enum value indexes the sprite array directly.
            _presetEnemyDensity.sprite = _densitySprites[(int)infoForPlayerDefinition.enemyDensity];
        }

        public void UpdateWaveState()
        {
            UIUpdater.AddElementToUpdate(this);
        }

        /// <summary>
        /// Runs each UI update while registered. The save flag is raised when a save starts and
        /// lowered only after CheckLastWave runs. CheckLastWave therefore sees the save's end
        /// exactly once.
        /// </summary>
        public void OnUiUpdate()
        {
            if (!_triggerSaveStarted && GameState.CommonState.inSaveProcess)
            {
                _triggerSaveStarted = true;
            }
            
            CheckLastWave();
            
            if (_triggerSaveStarted && !GameState.CommonState.inSaveProcess)
            {
                _triggerSaveStarted = false;
            }
        }
        
        /// <summary>
        /// Once waves are active, it raises lastAttackIndex to the highest spawned id, updates the
        /// stored set and stops polling. Until then it creates a spawn trigger entity in the update
        /// where the autosave has finished.
        /// </summary>
        private void CheckLastWave()
        {
            if (GameState.ActiveWavesId.Count != 0)
            {
                var maxIndex = Mathf.Clamp(GameState.SandboxAttackSet.lastAttackIndex, 0, int.MaxValue);

                var hasInfinite = false;
                var infiniteWaveTime = 0f;
                
                foreach (var wave in GameState.WavesConfig.waves)
                {
                    if (!GameState.ActiveWavesId.Keys.Contains(wave.waveId)) continue;

                    var waveId = wave.waveId;
                    if (wave.repeatMode == RepeatType.Infinite)
                    {
                        hasInfinite = true;
                        // An infinite wave counts each repeat as a further id: wave 7 spawned
                        // three times counts as 9.
                        waveId += Mathf.Clamp(wave.waveDynamicData.spawnsCount - 1, 0, int.MaxValue);
                        infiniteWaveTime = wave.GetNextSpawnTime();
                    }
                    maxIndex = Mathf.Max(waveId, maxIndex);
                }
                
                if (GameState.SandboxAttackSet.lastAttackIndex < maxIndex)
                {
                    var newSandboxSet = GameState.SandboxAttackSet;
                    
                    newSandboxSet.lastAttackIndex = maxIndex;
                    newSandboxSet.lastAttack = newSandboxSet.attacks.Any(a => a.wave.waveId == maxIndex)
                        ? newSandboxSet.attacks.First(a => a.wave.waveId == maxIndex)
                        : null;

                    // A single repeating attack is kept as the next repeat, with id maxIndex+1 and
                    // the infinite wave's next spawn time. Otherwise, attacks that have already
                    // spawned are removed.
                    if (hasInfinite && newSandboxSet.repeatLast && newSandboxSet.attacks.Length == 1)
                    {
                        var lastAttack = newSandboxSet.lastAttack ?? newSandboxSet.attacks[0];
                        lastAttack.wave.waveId = maxIndex + 1;
                        lastAttack.wave.spawnTime = infiniteWaveTime;
                        
                        newSandboxSet.attacks = new[] { lastAttack };
                    }
                    else
                    {
                        newSandboxSet.attacks = newSandboxSet.attacks.Where(a => a.wave.waveId > maxIndex).ToArray();
                    }

                    GameState.SandboxAttackSet = newSandboxSet;
                    
                    // Reloads the list so the panel shows the trimmed set.
                    SetAttacksFromState();
                }
                
                UIUpdater.RemoveElementFromUpdate(this);
                _inSpawnWaveProcess = false;
                
                return;
            }
            
            if (!GameState.CommonState.inSaveProcess && _inSpawnWaveProcess && _triggerSaveStarted)
            {
                World.DefaultGameObjectInjectionWorld.EntityManager.CreateEntity(typeof(SpawnWaveTrigger));
            }
        }
        
        /// <summary>
        /// Preset names are localized strings, so the preset toggles are rebuilt on a language
        /// change.
        /// </summary>
        public void OnLocalizationUpdate()
        {
            if (GameState.Settings.missionConfiguration.type != MissionType.Sandbox) return;
            
            UpdatePresets();
            ContentRebuilder.RebuildContent(transform);
        }
    }
}
