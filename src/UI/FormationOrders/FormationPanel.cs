/*
 * Runs the formation orders panel. StartInit wires the buttons, the preset slots and the items
 * panel, and turns the configured unit groups into lookup maps keyed by one chosen unit per group.
 * Loading a preset goes from GetPresetData through InitializePresetData into
 * itemsPanel.GroupUnitMap. Edits go back through SavePreset, which merges the panel's order with
 * stored entries and writes the profile JSON. After the active preset is loaded, reset or edited,
 * an ApplyFormationPreset action is queued for the input handler. _unitGroupMap and _groupUnitMap
 * are built once in StartInit and read in both directions, while _tempUnitMap is a shared scratch
 * buffer.
 */
using System.Collections.Generic;
using System.Linq;
using Audio;
using ScriptableObjectDefinitions.Structs;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.New;
using UI.Utility;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility;
using Screen = UnityEngine.Screen;
using math = Unity.Mathematics.math;

namespace UI.FormationOrders
{
    [System.Serializable]
    public class FormationPanel : DragablePanel, Systems.GameStateSystems.IGameStateUpdateConsumer,
                                  IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler,
                                  IResolutionUpdateHandler, ILocalizationUpdateHandler
    {
        #region FormationPanelFields

        #region SerializeFields

        [SerializeField] private Canvas canvas;
        [SerializeField] private Toggle alignToggle;
        [SerializeField] private Sprite alignCheckMark;
        [SerializeField] private Sprite alignBackground;
        [SerializeField] private Button closeButton;
        [SerializeField] private Button defaultButton;
        [SerializeField] private TMPro.TMP_Text additionalInfo;

        [SerializeField] private RectTransform uiContent;
        [SerializeField] private HintableElement alignToggleHintableElement;

        [SerializeField] private List<RectTransform> rebuildContent;
        [SerializeField] private FormationItemsPanel itemsPanel;
        /// <summary>
        /// Preset slot buttons; each slot's presetId is matched against presetIndex of the
        /// profile's stored presets.
        /// </summary>
        [SerializeField] private FormationPresetItem[] presets;

        /// <summary>
        /// Each group is shown as a single item keyed by one member unit; a unit listed in two
        /// groups stays in the first one.
        /// </summary>
        [Header("Unit Groups")]
        [SerializeField] private List<UnitGroup> unitGroups;

        #endregion

        #region PrivateFields

        /// <summary>
        /// Stays -1 until StartInit loads the profile's current preset; after that it names the
        /// slot that edits are saved to and applied from.
        /// </summary>
        private int _currentPreset = -1;
        /// <summary>
        /// Unit objectId to the key of the group it belongs to.
        /// </summary>
        private Dictionary<int, int> _unitGroupMap = new Dictionary<int, int>();
        /// <summary>
        /// Group key to its member objectIds in the order configured in unitGroups; the key is the
        /// value picked in StartInit.
        /// </summary>
        private Dictionary<int, List<int>> _groupUnitMap = new Dictionary<int, List<int>>();
        /// <summary>
        /// Scratch buckets of units per groupId, shared by SavePreset and InitializePresetData;
        /// each of them clears the lists instead of reallocating them.
        /// </summary>
        private Dictionary<int, List<SortedUnitData>> _tempUnitMap = new Dictionary<int, List<SortedUnitData>>();
        /// <summary>
        /// Localization key of the info text currently shown, kept so OnLocalizationUpdate can
        /// translate it again; null until a unit or group is first selected.
        /// </summary>
        private string _currentAdditionalInfo;

        /// <summary>
        /// Handle of the pending AlignOnScreen task; AlignOnScreen removes it and sets it back to
        /// null.
        /// </summary>
        private DelayedTask _updateTask;

        #endregion
        
        #endregion
        
        #region FormationPanelMethods
        
        #region PublicMethods

        /// <summary>
        /// Sets the panel up once: registers listeners, initializes the slots and the items panel,
        /// builds the group maps, then loads the profile's current preset and builds the unit view.
        /// A second call would add every listener again and log each grouped unit as a duplicate.
        /// </summary>
        public void StartInit()
        {
            closeButton.onClick.AddListener(OnCloseCallback);
            defaultButton.onClick.AddListener(OnDefaultCallback);
            itemsPanel.onFormationChange.AddListener(OnChangeCallback);
            alignToggle.onValueChanged.AddListener(OnAlignToggleChangeCallback);
            
            foreach (FormationPresetItem presetItem in presets)
            {
                presetItem.Initialize();
                presetItem.onClick.AddListener(OnSelectPresetCallback);
                presetItem.onRightClick.AddListener(OnStorePresetCallback);
                // Slot hints join the items panel's hint list, as does the default button's hint
                // further down.
                itemsPanel.hintableElements.Add(presetItem.Hintable);
            }
            
            if (!itemsPanel.IsInitialized)
            {
                itemsPanel.Initialize();
            }

            itemsPanel.hintableElements.Add(defaultButton.gameObject.GetComponent<HintableElement>());
            itemsPanel.onUnitSelected.AddListener(OnUnitSelectedCallback);
            itemsPanel.onGroupSelected.AddListener(OnGroupSelectedCallback);

            var groupIndex = 0;
            foreach (UnitGroup unitGroup in unitGroups)
            {
                if (unitGroup.units == null || unitGroup.units.Count <= 0)
                {
                    continue;
                }
                
                // Picks the group key as the member with the lowest default priority, and on a tie
                // the later member, because only a strictly higher priority is skipped. Example:
                // members with priorities 3, 1, 1 give the third unit's objectId as the key.
                var sortedUnit = int.MaxValue;
                foreach (var unitObject in unitGroup.units)
                {
                    // A unit missing from the default formation state is logged and cannot become
                    // the key. ObjectsUIDataMap is indexed directly, so the id must exist there.
                    if (!GameState.FormationDefaultState.ContainsKey(unitObject.objectId))
                    {
                        var unitName = GameState.ObjectsUIDataMap[unitObject.objectId].Name;
                        Debug.Log($"Incorrect unit object id '{unitObject.objectId}':'{unitName}'.");
                        continue;
                    }

                    var unitPriority = GameState.FormationDefaultState[unitObject.objectId].priority;
                    if (sortedUnit < unitPriority)
                    {
                        continue;
                    }

                    sortedUnit = unitPriority;
                    groupIndex = unitObject.objectId;
                }

                itemsPanel.GroupIconMap[groupIndex] = unitGroup.groupIcon;
                foreach (var unitObject in unitGroup.units)
                {
                    // A unit already claimed by an earlier group keeps that group; this later
                    // listing is logged and ignored.
                    if (_unitGroupMap.ContainsKey(unitObject.objectId))
                    {
                        Debug.LogError($"Duplicate unit '{unitObject.objectId}' in group '{groupIndex}' and " +
                                       $"'{_unitGroupMap[unitObject.objectId]}'.");
                        continue;
                    }

                    if (!_groupUnitMap.ContainsKey(groupIndex))
                    {
                        _groupUnitMap.Add(groupIndex, new List<int>());
                    }
                    _groupUnitMap[groupIndex].Add(unitObject.objectId);

                    _unitGroupMap[unitObject.objectId] = groupIndex;
                }

                groupIndex++;
            }
            
            // Must run after the maps above are filled, because InitializePresetData filters units
            // through _unitGroupMap.
            LoadPreset(Profiles.CurrentProfileData.currentPresetId);
            itemsPanel.InitializeUnitView();
        }


        #endregion

        #region GameStateConsumeMethods

        

        public void GameStateUpdateConsume()
        {
            
            
        }

        #endregion

        /// <summary>
        /// Re-aligns only while the canvas is visible. The work is deferred by one frame through
        /// UIUpdater.
        /// </summary>
        public void OnResolutionUpdate()
        {
            if (!canvas.enabled)
            {
                return;
            }

            _updateTask = UIUpdater.CreateDelayedTaskForFrames(AlignOnScreen, 1);
        }

        public void Show()
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            canvas.enabled = true;
            // Goes through the resolution path so that the panel is scaled and clamped each time
            // it opens.
            OnResolutionUpdate();
        }

        public void Hide()
        {
            canvas.enabled = false;
            itemsPanel.CleanState();
            AudioManager.PlayUISound(UIAudioEvent.CloseClick);
            // Clears the hover flag so the closed panel is no longer reported as hovered.
            GameState.UIState.formationPanelHovered = false;
        }
        
        #region PrivateMethods

        /// <summary>
        /// Scales the panel to 0.9 on screens narrower than 3:2 and clamps anchoredPosition to
        /// bounds symmetric around zero, which keep the scaled panel within uiContent's rect when
        /// measured from its centre. Example: 1280x1024 has an aspect of 1.25 and gets 0.9, while
        /// 1920x1080 has 1.78 and keeps 1.
        /// </summary>
        private void AlignOnScreen()
        {
            var screenMutation = 1f;
            if (Screen.width / (float)Screen.height < 1.5f)
            {
                screenMutation = 0.9f;
            }

            _rectTransform.localScale = new Vector3(screenMutation, screenMutation, screenMutation);
            var panelSize = _rectTransform.sizeDelta;
            var position = _rectTransform.anchoredPosition;
            var panelSizeFactor = new float2
            {
                x = panelSize.x / 2f,
                y = panelSize.y / 2f
            };
            // sizeDelta is unscaled, so the half size is multiplied by the scale. Example: an
            // 800x600 panel at 0.9 has halves of 360x270; a 1920x1080 content area has halves of
            // 960x540, so x is clamped to [-600, 600] and y to [-270, 270].
            panelSizeFactor *= screenMutation;
            var contentSize = uiContent.rect;
            var contentSizeFactor = new float2(contentSize.width, contentSize.height) / 2f;
            
            position.x = math.clamp(position.x, panelSizeFactor.x-contentSizeFactor.x, contentSizeFactor.x-panelSizeFactor.x);
            position.y = math.clamp(position.y, panelSizeFactor.y - contentSizeFactor.y,contentSizeFactor.y - panelSizeFactor.y);

            _rectTransform.anchoredPosition = position;

            // Layouts are rebuilt after the move and scale change.
            rebuildContent.ForEach(ContentRebuilder.RebuildContent);

            UIUpdater.RemoveDelayedTask(_updateTask);
            _updateTask = null;
        }
        
        /// <summary>
        /// While a unit is selected, the subgroup reminder replaces the default button; deselecting
        /// brings the button back. The key is stored for later retranslation.
        /// </summary>
        private void OnUnitSelectedCallback(bool state)
        {
            additionalInfo.gameObject.SetActive(state);
            defaultButton.gameObject.SetActive(!state);
            _currentAdditionalInfo = "formation_subgroup_reminder";
            additionalInfo.text = LocalizationStrings.GetUIString(_currentAdditionalInfo);
        }

        /// <summary>
        /// Same swap as for a unit, but with the group reminder text.
        /// </summary>
        private void OnGroupSelectedCallback(bool state)
        {
            additionalInfo.gameObject.SetActive(state);
            defaultButton.gameObject.SetActive(!state);
            _currentAdditionalInfo = "formation_group_reminder";
            additionalInfo.text = LocalizationStrings.GetUIString(_currentAdditionalInfo);
        }

        private void ChangeBlockState(bool state)
        {
            _dragBlocked = state;
        }

        /// <summary>
        /// The panel's new order is saved into the active preset before the apply action is queued,
        /// so the stored and the applied formation match.
        /// </summary>
        private void OnChangeCallback()
        {
            SavePreset(_currentPreset);
            
            var applyPatternAction = new PlayerActionCallback(PlayerActionType.ApplyFormationPreset, _currentPreset);
            UIInputHandler.PlayerActionContainer.Add(applyPatternAction);
        }

        /// <summary>
        /// A user toggle: updates the visuals and the panel flag, redraws the items, then saves and
        /// applies the active preset, as after an item change.
        /// </summary>
        private void OnAlignToggleChangeCallback(bool isOn)
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            ChangeAlignToggleChangeCallback(isOn);
            
            itemsPanel.UpdateView();
            
            SavePreset(_currentPreset);
            
            var applyPatternAction = new PlayerActionCallback(PlayerActionType.ApplyFormationPreset, _currentPreset);
            UIInputHandler.PlayerActionContainer.Add(applyPatternAction);
        }

        /// <summary>
        /// Sets the toggle without firing onValueChanged, so loading a preset does not re-enter
        /// OnAlignToggleChangeCallback and save or apply again. It also updates the sprite, the
        /// hint text and itemsPanel.isAlignOn.
        /// </summary>
        private void ChangeAlignToggleChangeCallback(bool isOn)
        {
            alignToggle.SetIsOnWithoutNotify(isOn);
            alignToggle.image.sprite = isOn ? alignCheckMark : alignBackground;
            
            var alignToggleKey = isOn
                                     ? "formation_order_group_type_wide"
                                     : "formation_order_group_type_normal";
            alignToggleHintableElement.data.Tittle = LocalizationStrings.GetHintsString(alignToggleKey);
            alignToggleHintableElement.data.Description = LocalizationStrings.GetHintsString("formation_order_group_type_description");
            // A hint that is already open is refreshed so it shows the new title at once.
            if (alignToggleHintableElement.IsShowing)
            {
                alignToggleHintableElement.Refresh();
            }

            itemsPanel.isAlignOn = isOn;
        }

        /// <summary>
        /// Resets the active preset to defaults: align off, no disabled align groups, and every
        /// entry of FormationDefaultState. It then reloads the panel, saves the profile, redraws
        /// and queues the apply action.
        /// </summary>
        private void OnDefaultCallback()
        {
            GetPresetData(_currentPreset, out var formationPreset);
            
            formationPreset.isAlignOn = false;
            (formationPreset.disableAlignGroups ?? (formationPreset.disableAlignGroups = new List<int>())).Clear();
            
            formationPreset.unitItemMap.Clear();
            foreach (var unitItem in GameState.FormationDefaultState)
            {
                formationPreset.unitItemMap.Add(unitItem.Value);
            }
            
            InitializePresetData(formationPreset);

            Profiles.SaveProfileToJson(false);

            itemsPanel.UpdateView();
            AudioManager.PlayUISound(UIAudioEvent.Click);

            var applyPatternAction = new PlayerActionCallback(PlayerActionType.ApplyFormationPreset, _currentPreset);
            UIInputHandler.PlayerActionContainer.Add(applyPatternAction);
        }

        private void OnCloseCallback()
        {
            UIViewManager.HideFormationOrderPanel();
        }

        /// <summary>
        /// Picking the active slot again only plays the sound; otherwise the selection is cleared,
        /// the preset is loaded and the view is redrawn.
        /// </summary>
        private void OnSelectPresetCallback(int presetId)
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            if (_currentPreset == presetId)
            {
                return;
            }

            itemsPanel.CleanState();
            LoadPreset(presetId);
            itemsPanel.UpdateView();
        }

        /// <summary>
        /// A right-click copies the current panel layout into that slot through SavePreset. The
        /// active slot is skipped, and _currentPreset does not change, so the stored slot is not
        /// selected.
        /// </summary>
        private void OnStorePresetCallback(int presetId, FormationPresetItem presetItem)
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            if (_currentPreset == presetId)
            {
                return;
            }
            
            presetItem.AnimateStore();
            SavePreset(presetId);
        }

        /// <summary>
        /// Highlights the matching slot, records the id in the field and in the profile, fills an
        /// empty preset from FormationDefaultState, pushes it into the panel, queues the apply
        /// action and saves.
        /// </summary>
        private void LoadPreset(int presetId)
        {
            foreach (var presetItem in presets)
            {
                presetItem.Select(presetItem.presetId == presetId);
            }

            _currentPreset = presetId;
            Profiles.CurrentProfileData.currentPresetId = presetId;

            GetPresetData(presetId, out var formationPreset);
            
            if (formationPreset.unitItemMap.Count <= 0)
            {
                foreach (var unitItem in GameState.FormationDefaultState)
                {
                    formationPreset.unitItemMap.Add(unitItem.Value);
                }
            }

            InitializePresetData(formationPreset);

            var applyPatternAction = new PlayerActionCallback(PlayerActionType.ApplyFormationPreset, presetId);
            UIInputHandler.PlayerActionContainer.Add(applyPatternAction);
            Profiles.SaveProfileToJson(false);
        }

        /// <summary>
        /// Writes the current panel state into the preset with this id. The align flag comes from
        /// the toggle and the disabled groups from itemsPanel. The unit order merges the panel's
        /// groups with stored entries of units that are not in FormationAvailableState, so those
        /// keep a place even though the panel does not show them.
        /// </summary>
        private void SavePreset(int presetId)
        {
            GetPresetData(presetId, out var formationPreset);
            
            formationPreset.disableAlignGroups ??= new List<int>();
            formationPreset.isAlignOn = alignToggle.isOn;
            formationPreset.disableAlignGroups.Clear();
            foreach (var group in itemsPanel.disableAlignGroupMap)
            {
                formationPreset.disableAlignGroups.Add(group);
            }
            itemsPanel.disableAlignGroupMap.Clear();

            if (formationPreset.disableAlignGroups is { Count: > 0 })
            {
                foreach (var group in formationPreset.disableAlignGroups)
                {
                    itemsPanel.disableAlignGroupMap.Add(group);
                }
            }

            // Empties the scratch buckets left over from the last load or save.
            foreach (var sortedUnits in _tempUnitMap.Values)
            {
                sortedUnits.Clear();
            }

            // Entries currently shown in the panel are flagged false.
            foreach (var unitItem in itemsPanel.GroupUnitMap.SelectMany(a => a.Value))
            {
                if (!_tempUnitMap.ContainsKey(unitItem.groupId))
                {
                    _tempUnitMap.Add(unitItem.groupId, new List<SortedUnitData>());
                }

                _tempUnitMap[unitItem.groupId].Add(new SortedUnitData(unitItem, false));
            }

            // Entries from the stored preset, or from the defaults if nothing is stored, are
            // flagged true. Members other than the group key are skipped, because the key's entry
            // is expanded into the whole group below.
            if (formationPreset.unitItemMap is { Count: > 0 })
            {
                foreach (var unitItem in formationPreset.unitItemMap)
                {
                    // Available units already come from the panel, so only entries of units
                    // outside FormationAvailableState are taken here.
                    if (GameState.FormationAvailableState.Contains(unitItem.objectId))
                    {
                        continue;
                    }

                    if (_unitGroupMap.ContainsKey(unitItem.objectId)
                     && _unitGroupMap[unitItem.objectId] != unitItem.objectId)
                    {
                        continue;
                    }

                    if (!_tempUnitMap.ContainsKey(unitItem.groupId))
                    {
                        _tempUnitMap.Add(unitItem.groupId, new List<SortedUnitData>());
                    }

                    _tempUnitMap[unitItem.groupId].Add(new SortedUnitData(unitItem, true));
                }
            }
            else
            {
                foreach (var unitItem in GameState.FormationDefaultState)
                {
                    var unitData = unitItem.Value;
                    if (GameState.FormationAvailableState.Contains(unitData.objectId))
                    {
                        continue;
                    }

                    if (_unitGroupMap.ContainsKey(unitData.objectId)
                     && _unitGroupMap[unitData.objectId] != unitData.objectId)
                    {
                        continue;
                    }

                    if (!_tempUnitMap.ContainsKey(unitData.groupId))
                    {
                        _tempUnitMap.Add(unitData.groupId, new List<SortedUnitData>());
                    }

                    _tempUnitMap[unitData.groupId].Add(new SortedUnitData(unitData, true));
                }
            }
            
            // Each bucket is sorted by SortedUnitData, and priorities are renumbered from 0 within
            // that bucket.
            formationPreset.unitItemMap.Clear();
            foreach (var sortedUnit in _tempUnitMap.Values)
            {
                var priority = 0;
                foreach (var unitItem in sortedUnit.OrderBy(a => a))
                {
                    // A group key expands into all of its members in configured order with
                    // consecutive priorities. Example: a three-member group whose key is reached
                    // at priority 2 takes priorities 2, 3 and 4, and the next unit gets 5.
                    if (_groupUnitMap.ContainsKey(unitItem.UnitItem.objectId))
                    {
                        foreach (var groupItem in _groupUnitMap[unitItem.UnitItem.objectId])
                        {
                            formationPreset.unitItemMap.Add(new FormationGroupObject(unitItem.UnitItem.groupId,
                                                                                     groupItem, priority));
                            priority += 1;
                        }

                        continue;
                    }
                    formationPreset.unitItemMap.Add(unitItem.UnitItem.MovePriority(priority));
                    priority += 1;
                }
            }

            Profiles.SaveProfileToJson(false);
        }

        /// <summary>
        /// Rebuilds itemsPanel from a preset. It sets the toggle silently, clears the panel's unit
        /// lists and the scratch buckets, restores the disabled align groups, then fills each
        /// groupId with available units, sorted and renumbered. It does not redraw; callers follow
        /// with UpdateView or InitializeUnitView.
        /// </summary>
        private void InitializePresetData(ProfileData.FormationPresetData formationPreset)
        {
            ChangeAlignToggleChangeCallback(formationPreset.isAlignOn);

            foreach (var unitItemGroup in itemsPanel.GroupUnitMap.Values)
            {
                unitItemGroup.Clear();
            }

            foreach (var sortedUnits in _tempUnitMap.Values)
            {
                sortedUnits.Clear();
            }

            itemsPanel.disableAlignGroupMap.Clear();
            if (formationPreset.disableAlignGroups is { Count: > 0 })
            {
                foreach (var group in formationPreset.disableAlignGroups)
                {
                    itemsPanel.disableAlignGroupMap.Add(group);
                }
            }

            foreach (var unitItem in formationPreset.unitItemMap)
            {
                // The bucket is created before the availability check, so a groupId whose units
                // are all unavailable still gets an empty list in GroupUnitMap.
                if (!_tempUnitMap.ContainsKey(unitItem.groupId))
                {
                    _tempUnitMap.Add(unitItem.groupId, new List<SortedUnitData>());
                }

                if (!GameState.FormationAvailableState.Contains(unitItem.objectId))
                {
                    continue;
                }

                // Only the group key is kept; it stands for the other members of its group.
                if (_unitGroupMap.ContainsKey(unitItem.objectId)
                 && _unitGroupMap[unitItem.objectId] != unitItem.objectId)
                {
                    continue;
                }

                _tempUnitMap[unitItem.groupId].Add(new SortedUnitData(unitItem, true));
            }

            foreach (var sortedGroup in _tempUnitMap)
            {
                if (!itemsPanel.GroupUnitMap.ContainsKey(sortedGroup.Key))
                {
                    itemsPanel.GroupUnitMap.Add(sortedGroup.Key, new List<FormationGroupObject>());
                }

                // Example: stored priorities 4, 7, 9 become 0, 1, 2.
                var prior = 0;
                foreach (var unitItem in sortedGroup.Value.OrderBy(a => a))
                {
                    itemsPanel.GroupUnitMap[sortedGroup.Key].Add(unitItem.UnitItem.MovePriority(prior));
                    prior += 1;
                }
            }
        }

        /// <summary>
        /// Returns the profile's preset object whose presetIndex matches. It creates the presets
        /// list, the unitItemMap or the preset itself when any of them is missing, and appends a
        /// new preset to the profile list. The returned object is the stored one, so callers edit
        /// profile data directly and persist it with SaveProfileToJson.
        /// </summary>
        private void GetPresetData(int presetId, out ProfileData.FormationPresetData formationPreset)
        {
            var presets = Profiles.CurrentProfileData.formationPresets ?? (Profiles.CurrentProfileData.formationPresets =
                                                                               new List<ProfileData.
                                                                                    FormationPresetData>());
            formationPreset = presets.FirstOrDefault(a => a.presetIndex == presetId);
            if (formationPreset?.unitItemMap != null)
            {
                return;
            }

            if (formationPreset != null)
            {
                formationPreset.unitItemMap = new List<ProfileData.FormationGroupData>();
                return;
            }

            formationPreset = new ProfileData.FormationPresetData
            {
                presetIndex = presetId,
                unitItemMap = new List<ProfileData.FormationGroupData>()
            };
            
            presets.Add(formationPreset);
        }
        
        #endregion

        #region IPointerMethods
        
        /// <summary>
        /// Pointer hover is mirrored into GameState.UIState.formationPanelHovered.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            GameState.UIState.formationPanelHovered = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            GameState.UIState.formationPanelHovered = false;
        }

        /// <summary>
        /// A right-click anywhere on the panel clears the unit selection; a left click does nothing
        /// here.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                itemsPanel.CleanUnitItemSelectionState();
            }
        }

        #endregion
        
        #region ReadonlyStrucs
        
        /// <summary>
        /// Pairs an entry with a flag used only for ordering: a lower priority comes first. On
        /// equal priorities an item flagged true sorts before and one flagged false after, so in
        /// SavePreset stored entries precede panel entries of the same priority.
        /// </summary>
        private readonly struct SortedUnitData : System.IComparable<SortedUnitData>
        {
            private readonly bool _isAvailable;

            public readonly FormationGroupObject UnitItem;
            
            public SortedUnitData(FormationGroupObject unitItem, bool isAvailable)
            {
                UnitItem = unitItem;
                _isAvailable = isAvailable;
            }

            public int CompareTo(SortedUnitData other)
            {
                if (UnitItem.priority != other.UnitItem.priority)
                {
                    return UnitItem.priority.CompareTo(other.UnitItem.priority);
                }

                if (!_isAvailable)
                {
                    return 1;
                }
                
                return -1;
            }
        }
        
        #endregion

        /// <summary>
        /// Inspector data for one group: its icon and member units, which StartInit turns into the
        /// group maps.
        /// </summary>
        [System.Serializable]
        public class UnitGroup
        {
            public Sprite groupIcon;
            public List<ObjectReference> units;
        }

        /// <summary>
        /// Re-aligns the panel if it is visible, translates the stored info key again, and rebuilds
        /// the toggle hint text from itemsPanel.isAlignOn.
        /// </summary>
        public void OnLocalizationUpdate()
        {
            if (canvas.enabled)
            {
                _updateTask = UIUpdater.CreateDelayedTaskForFrames(AlignOnScreen, 1);
            }
            
            if (_currentAdditionalInfo != null)
            {
                additionalInfo.text = LocalizationStrings.GetUIString(_currentAdditionalInfo);
            }

            var alignToggleKey = itemsPanel.isAlignOn
                                     ? "formation_order_group_type_wide"
                                     : "formation_order_group_type_normal";
            alignToggleHintableElement.data.Tittle = LocalizationStrings.GetHintsString(alignToggleKey);
            alignToggleHintableElement.data.Description = LocalizationStrings.GetHintsString("formation_order_group_type_description");
        }

        #endregion
    }
}
