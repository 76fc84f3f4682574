/*
 * Holds the controls menu's pending key changes and resolves conflicts between them before they
 * are applied. Hotkeys passed to RegisterHotkey go into _hotkeyInfoMap; InitializeBindingMaps
 * empties _changeMap and builds _keyCodeMap, a reverse map from each bound key to its owner, from
 * PlayerInputManager's current key codes. A key captured by a row, or a revert to default, passes
 * through Binding: a free key is taken by ChangeBinding, while a key owned by another hotkey needs
 * confirmation, after which the old owner is unset first. Apply hands _changeMap to
 * PlayerInputManager and rebuilds the maps; cancel, reset and preset switches also end by
 * rebuilding them.
 */
using System;
using System.Collections.Generic;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Input;
using Systems.GameStateSystems;
using Systems.InputSystems;
using UI.InterfacesStorage;
using UnityEngine;
using UnityEngine.Localization;
using Utility;
using Unity.Entities;
using EnumsStorage = Utility.EnumsStorage;

namespace UI.ControlOptions
{
    [Serializable]
    public class HotkeyOptionPanel : MonoBehaviour, ILocalizationUpdateHandler
    {
        private bool _isInitialized;

        [SerializeField] private MainMenuButton generalMenuButton;
        [SerializeField] private MainMenuButton actionGridMenuButton;
        [SerializeField] private MainMenuButton mainPanelMenuButton;
        [SerializeField] private MainMenuButton advancedMenuButton;
        [SerializeField] private HotkeyOptionTab generalControls;
        [SerializeField] private HotkeyOptionTab actionGridControls;
        [SerializeField] private HotkeyOptionTab mainPanelControls;
        [SerializeField] private HotkeyOptionTab advancedControls;
        [SerializeField] private LocalizedString rebindingMessageTitle;
        [SerializeField] private LocalizedString rebindingMessageText;
        [SerializeField] private LocalizedString rebindGridMessageText;
        [SerializeField] private LocalizedString unsetControlOptionText;
        [SerializeField] private GameObject cancelButton;
        [SerializeField] private GameObject applyButton;
        [SerializeField] private MenuDropDown inputTypeOption;

        /// <summary>
        /// Pending edits, mapping hotkey id to the key it gets on apply; KeyCode.None marks a
        /// hotkey being unset. An entry exists only while the key differs from the current one.
        /// </summary>
        private readonly Dictionary<Guid, KeyCode> _changeMap = new Dictionary<Guid, KeyCode>();
        /// <summary>
        /// Key to the registered hotkey holding it, pending keys included; KeyCode.None is never
        /// entered. Used to detect conflicts.
        /// </summary>
        private readonly Dictionary<KeyCode, Guid> _keyCodeMap = new Dictionary<KeyCode, Guid>();
        /// <summary>
        /// Registered hotkeys with their grid flag, display name and linked ids.
        /// </summary>
        private readonly Dictionary<Guid, HotkeyInfo> _hotkeyInfoMap = new Dictionary<Guid, HotkeyInfo>();
        
        public MenuOptions menuOptions;
        public HotkeyGroupHeader groupHeaderPrefab;
        public GameObject groupContentPrefab;
        public HotkeyOptionItem hotkeyItemPrefab;
        public GridHotkeyItem gridHotkeyItemPrefab;
        public bool HasAnyChanges => _changeMap.Count > 0;
        public bool HasActiveBinding => PlayerInputManager.Instance.BindingTracker.IsActive;
        public bool Active => gameObject.activeSelf;
        
        private void Start()
        {
            InitializeInputPresetOption();
        }

        public void Show()
        {
            // Tabs are set up and the maps built only on the first Show; later calls just refresh,
            // so pending edits made before a Hide are kept.
            if (!_isInitialized)
            {
                generalControls.Initialize(this, generalMenuButton);
                actionGridControls.Initialize(this, actionGridMenuButton);
                mainPanelControls.Initialize(this, mainPanelMenuButton);
                advancedControls.Initialize(this, advancedMenuButton);
                InitializeBindingMaps();
                _isInitialized = true;
            }

            gameObject.SetActive(true);
            generalControls.UpdateShow();
            actionGridControls.UpdateShow();
            mainPanelControls.UpdateShow();
            advancedControls.UpdateShow();
            InitializeInputPresetOption();
            UpdateView();
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public void OnGeneralCallback()
        {
            generalControls.Show();
            actionGridControls.Hide();
            mainPanelControls.Hide();
            advancedControls.Hide();
        }

        public void OnGridCallback()
        {
            generalControls.Hide();
            actionGridControls.Show();
            mainPanelControls.Hide();
            advancedControls.Hide();
        }

        public void OnMainPanelCallback()
        {
            generalControls.Hide();
            actionGridControls.Hide();
            mainPanelControls.Show();
            advancedControls.Hide();
        }

        public void OnAdvancedCallback()
        {
            generalControls.Hide();
            actionGridControls.Hide();
            mainPanelControls.Hide();
            advancedControls.Show();
        }

        public void OnDefaultCallback()
        {
            string text = LocalizationStrings.GetUIString("options_reset_to_default");
            // The reset runs only if the confirmation's first button is chosen; the other action
            // is null.
            menuOptions.confirmWindow.ShowTwoButtons(text, string.Empty, RevertSettings, null);
        }

        public void OnCancelCallback()
        {
            string text = LocalizationStrings.GetUIString("options_cancel_changes");
            menuOptions.confirmWindow.ShowTwoButtons(text, string.Empty, RevertChanges, null);
        }

        public void RevertChanges()
        {
            // Any running capture is cancelled before the maps are rebuilt, which discards all
            // pending edits.
            PlayerInputManager.Instance.BindingTracker.Cancel();
            InitializeBindingMaps();
        }

        public void OnApplyCallback()
        {
            // After ApplyChangeSettings the current key codes hold the edits, so rebuilding the
            // maps leaves no pending changes.
            PlayerInputManager.Instance.BindingTracker.Cancel();
            PlayerInputManager.Instance.ApplyChangeSettings(_changeMap);
            InitializeBindingMaps();
        }
        
        public void RegisterHotkey(PlayerHotkey hotkey, LocalizedString localizedString, List<PlayerHotkey> links, bool isGrid = false)
        {
            // Links are kept as ids, and a null list becomes an empty one; registering the same id
            // again replaces its entry. InitializeBindingMaps covers only ids registered before it
            // runs.
            Guid keyId = hotkey.HotkeyId;
            List<Guid> linkIds = new List<Guid>();
            links?.ForEach(link => { linkIds.Add(link.HotkeyId); });
            
            _hotkeyInfoMap[keyId] = new HotkeyInfo(isGrid, localizedString, linkIds);
        }
        
        public string GetHotkey(Guid hotkeyId)
        {
            // A pending key wins over the current one, and KeyCode.None in either place shows the
            // localized unset text.
            if (_changeMap.ContainsKey(hotkeyId))
                return _changeMap[hotkeyId] == KeyCode.None
                    ? LocalizationStrings.GetUIString(unsetControlOptionText)
                    : PlayerInputManager.Instance.KeyCodeName[_changeMap[hotkeyId]];

            var keyCode = PlayerInputManager.Instance.CurrentKeyCodes[hotkeyId];
            if (keyCode == KeyCode.None)
                return LocalizationStrings.GetUIString(unsetControlOptionText);
                
            return PlayerInputManager.Instance.KeyCodeName[keyCode];
        }

        public string GetModifier(Guid hotkeyId)
        {
            // Null or whitespace-only modifiers come back as string.Empty.
            var modifier = PlayerInputManager.Instance.GetHotkeyModifier(hotkeyId);
            if (!string.IsNullOrWhiteSpace(modifier))
                return modifier;

            return string.Empty;
        }

        public bool HasChanges(Guid hotkeyId)
        {
            // Changed here means different from the default, not from the saved binding, which is
            // what revert-to-default buttons need. Example: current F, default E, no pending entry
            // gives true; a pending E then gives false.
            if (hotkeyId == default)
                return false;
            
            if (_changeMap.ContainsKey(hotkeyId))
                return _changeMap[hotkeyId] !=  PlayerInputManager.Instance.DefaultKeyCodes[hotkeyId];
            
            return PlayerInputManager.Instance.DefaultKeyCodes[hotkeyId] != PlayerInputManager.Instance.CurrentKeyCodes[hotkeyId];
        }
        
        public void OnBindingComplete(Guid hotkeyId)
        {
            // Returns quietly if the capture ended without a key.
            if (!PlayerInputManager.Instance.BindingTracker.Result.HasValue)
                return;

            Binding(hotkeyId, PlayerInputManager.Instance.BindingTracker.Result.Value);
        }

        /// <summary>
        /// Reverting goes through the same conflict check as a captured key, so a default key held
        /// by another hotkey asks for confirmation.
        /// </summary>
        public void OnRevertRebinding(Guid hotkeyId)
            => Binding(hotkeyId, PlayerInputManager.Instance.DefaultKeyCodes[hotkeyId]);

        public void UpdateView()
        {
            // Apply and cancel buttons show only while edits are pending.
            applyButton.SetActive(HasAnyChanges);
            cancelButton.SetActive(HasAnyChanges);
            generalControls.UpdateView();
            actionGridControls.UpdateView();
            mainPanelControls.UpdateView();
            advancedControls.UpdateView();
        }

        private void RevertSettings()
        {
            // Defaults are written to the input manager before the maps are rebuilt from its
            // current key codes.
            PlayerInputManager.Instance.ResetSettingsDefault();
            PlayerInputManager.Instance.BindingTracker.Cancel();
            InitializeBindingMaps();
        }

        private void Binding(Guid hotkeyId, KeyCode keyCode)
        {
            // A key nobody holds is assigned directly; a key this hotkey already holds only
            // redraws.
            if (!_keyCodeMap.ContainsKey(keyCode))
            {
                ChangeBinding(hotkeyId, keyCode);
                return;
            }

            Guid rebindId = _keyCodeMap[keyCode];
            if (rebindId == hotkeyId)
            {
                UpdateView();
                return;
            }

            string title = LocalizationStrings.GetUIString(rebindingMessageTitle);
            string message;
            // Grid hotkeys get a generic message; others get the holder's localized name inserted
            // on a new line, wrapped in rich-text size and colour tags.
            if (_hotkeyInfoMap[rebindId].IsGrid)
                message = LocalizationStrings.GetUIString(rebindGridMessageText);
            else
            {
                string rebindAction = LocalizationStrings.GetUIString(_hotkeyInfoMap[rebindId].LocalizedString);
                message = string.Format(LocalizationStrings.GetUIString(rebindingMessageText),  $"\r\n<size=56><color=#BB9372>{rebindAction}</color></size>");
            }

            // Confirming unsets the holder and then assigns the key; declining just redraws, which
            // resets the row's prompt text.
            menuOptions.confirmWindow.ShowTwoButtons(title, message, () => RebindAction(hotkeyId, rebindId, keyCode), DiscardAction);
        }

        private void ChangeBinding(Guid hotkeyId, KeyCode keyCode)
        {
            // Guards for registered hotkeys: a key held by another id is refused with an error,
            // and a key it already holds is left as is. An id not in _hotkeyInfoMap passes both
            // and gets the key without being entered in _keyCodeMap.
            bool isKeyLocked = _keyCodeMap.ContainsKey(keyCode);
            if (isKeyLocked && _keyCodeMap[keyCode] != hotkeyId && _hotkeyInfoMap.ContainsKey(hotkeyId))
            {
                Debug.LogError($"Try rebind locked key '{keyCode}' from '{_keyCodeMap[keyCode]}' to '{hotkeyId}'.");
                return;
            }

            if (isKeyLocked && _hotkeyInfoMap.ContainsKey(hotkeyId))
                return;

            // The hotkey's previous key is released from the reverse map: the pending one if an
            // edit exists, otherwise the current one.
            KeyCode bindedCode = PlayerInputManager.Instance.CurrentKeyCodes[hotkeyId];
            if (_changeMap.ContainsKey(hotkeyId))
            {
                _keyCodeMap.Remove(_changeMap[hotkeyId]);
                _changeMap.Remove(hotkeyId);
            }
            else
                _keyCodeMap.Remove(bindedCode);

            // Choosing the current key again leaves no entry, so the edit cancels itself. Example:
            // current Q; pressing W stores W and maps W to this id; pressing Q then drops the W
            // entry and maps Q back, leaving HasAnyChanges false.
            if (bindedCode != keyCode)
                _changeMap[hotkeyId] = keyCode;

            // Only registered hotkeys claim the key, and each linked id gets the same key through
            // a recursive call; UpdateView runs after every call, the recursive ones included.
            if (_hotkeyInfoMap.ContainsKey(hotkeyId))
            {
                if (keyCode != KeyCode.None)
                    _keyCodeMap[keyCode] = hotkeyId;

                foreach (Guid link in _hotkeyInfoMap[hotkeyId].Links)
                    ChangeBinding(link, keyCode);
            }
            
            UpdateView();
        }

        private void RebindAction(Guid hotkeyId, Guid rebindHotkeyId, KeyCode keyCode)
        {
            // The holder is unset first; assigning first would hit the held-key guard in
            // ChangeBinding and be refused.
            ChangeBinding(rebindHotkeyId, KeyCode.None);
            ChangeBinding(hotkeyId, keyCode);
        }

        private void DiscardAction()
        {
            UpdateView();
        }

        private void InitializeBindingMaps()
        {
            // Discards pending edits and rebuilds ownership from the current key codes; the Source
            // check skips registered ids the input manager has no code for. If two hotkeys share a
            // key, the one enumerated later owns it.
            _changeMap.Clear();
            _keyCodeMap.Clear();
            foreach (KeyValuePair<Guid, HotkeyInfo> info in _hotkeyInfoMap)
            {
                if (PlayerInputManager.Instance.CurrentKeyCodes.Source.ContainsKey(info.Key))
                {
                    KeyCode keyCode = PlayerInputManager.Instance.CurrentKeyCodes[info.Key];
                    if (keyCode != KeyCode.None)
                        _keyCodeMap[keyCode] = info.Key;
                }
            }

            UpdateView();
        }

        public void OnLocalizationUpdate()
        {
            // Rebuilds the preset dropdown so its labels use the new language.
            InitializeInputPresetOption();
            UpdateView();
        }

        private void InitializeInputPresetOption()
        {
            // Default is always listed; Alternative is added unless a game is running a Tutorial
            // mission, and it is also added when the settings chain is null. The selected index is
            // the saved preset cast to int.
            bool isInGame = ManualQueryCache.HasSingleton<GameRunningSingleton>(World.DefaultGameObjectInjectionWorld.EntityManager);
            List<string> presetOptions = new List<string> { 
                LocalizationStrings.GetUIString("options_controls_input_type_default") };
            
            if (!isInGame || GameState.Settings?.missionConfiguration?.type != MissionConfiguration.MissionType.Tutorial)
                presetOptions.Add(LocalizationStrings.GetUIString("options_controls_input_type_alternative"));

            var inputPresetType = GameState.DefaultSettings.сommonConfiguration.currentMainSettings.data.inputPresetType;
            inputTypeOption.Init(
                MenuOptions.MenuColorSet, (int)inputPresetType, presetOptions, OnInputPresetChange);
        }

        private void OnInputPresetChange(int value)
        {
            // The dropdown index becomes a preset through a byte cast; picking the active preset
            // does nothing.
            var inputPresetType = (EnumsStorage.InputPresetType) (byte) value;
            if (PlayerInputManager.Instance.PresetType == inputPresetType)
                return;

            // With pending edits the switch waits for confirmation that they are discarded;
            // rejecting puts the dropdown back without raising its event.
            if (HasAnyChanges)
            {
                menuOptions.confirmWindow.ShowTwoButtons(
                    LocalizationStrings.GetUIString("options_cancel_changes"),
                    string.Empty,
                    () => OnInputPresetChangeCallback(inputPresetType),
                    OnRejectInputPresetChangeCallback);

                return;
            }

            OnInputPresetChangeCallback(inputPresetType);
        }

        private void OnInputPresetChangeCallback(EnumsStorage.InputPresetType inputPresetType)
        {
            // Pending edits are dropped before the preset changes; the new preset is stored in
            // Options, saved as JSON, and the maps are rebuilt from its key codes.
            if (HasAnyChanges)
                RevertChanges();

            PlayerInputManager.Instance.SetPresetType(inputPresetType);
            Options.Options.Instance.ChangeInputPresetType(PlayerInputManager.Instance.PresetType);
            Options.Options.Instance.SaveCurrentSettingsToJson();
            
            InitializeBindingMaps();
            UpdateView();
        }

        private void OnRejectInputPresetChangeCallback()
        {
            inputTypeOption.SetValueWithoutEvents((byte)PlayerInputManager.Instance.PresetType);
        }
        
        /// <summary>
        /// Read-only record of a registered hotkey; Links exposes the list built in RegisterHotkey
        /// through a read-only interface.
        /// </summary>
        private class HotkeyInfo
        {
            public bool IsGrid { get; }
            public LocalizedString LocalizedString { get; }
            public IReadOnlyList<Guid> Links { get; }
            
            public HotkeyInfo(bool isGrid, LocalizedString localizedString, List<Guid> links)
            {
                IsGrid = isGrid;
                LocalizedString = localizedString;
                Links = links;
            }
        }
    }
}
