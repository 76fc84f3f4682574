/*
 * Builds one tab of the hotkey options screen. Initialize creates a header and a content block for
 * each option group, with an item for each hotkey, plus a grid item for each grid entry, and
 * registers those hotkeys with the owning HotkeyOptionPanel. Each item's UpdateView is stored so
 * that UpdateView can refresh all of them at once. Show and Hide toggle the tab's GameObject and
 * select or deselect the matching menu button, so Initialize must run first to store that button.
 */
using System;
using System.Collections.Generic;
using ScriptableObjectDefinitions.Input;
using Systems.InputSystems;
using UnityEngine;
using UnityEngine.UI;
using Utility;

namespace UI.ControlOptions
{
    [Serializable]
    public class HotkeyOptionTab : MonoBehaviour
    {
        [SerializeField] private GameObject content;
        [SerializeField] private GameObject contentGrid;
        [SerializeField] private List<PlayerHotkeyOptionGroup> optionGroups;
        [SerializeField] private List<HotkeyGridItemData> hotkeyGridItems;

        private MainMenuButton _mainMenuButton;

        /// <summary>
        /// Holds the UpdateView callbacks of the list items and then the grid items, in the order
        /// they were created.
        /// </summary>
        private List<Action> _updateActions = new List<Action>();

        public void Initialize(HotkeyOptionPanel hotkeyOptionPanel, MainMenuButton mainMenuButton)
        {
            _mainMenuButton = mainMenuButton;
            InitializeHotkeys(hotkeyOptionPanel);
            InitializeGridHotkeys(hotkeyOptionPanel);
        }

        public void Show()
        {
            // Cancels any key binding the BindingTracker has in progress before the tab becomes
            // visible.
            PlayerInputManager.Instance.BindingTracker.Cancel();
            gameObject.SetActive(true);
            _mainMenuButton.Select();
        }

        public void Hide()
        {
            gameObject.SetActive(false);
            _mainMenuButton.Deselect();
        }

        /// <summary>
        /// Reselects the menu button only when this tab's own GameObject is active.
        /// </summary>
        public void UpdateShow()
        {
            if (gameObject.activeSelf)
            {
                _mainMenuButton.Select();
            }
        }

        public void UpdateView()
        {
            _updateActions.ForEach(a => a());
        }

        private void InitializeHotkeys(HotkeyOptionPanel hotkeyOptionPanel)
        {
            // If either the group list or its content parent is unassigned, the tab gets no list
            // section and nothing is instantiated.
            if (optionGroups == null || content == null)
            {
                return;
            }

            foreach (var optionGroup in optionGroups)
            {
                // The header and the group's content block are both added directly under content,
                // so each header comes just before its items in sibling order.
                HotkeyGroupHeader groupHeader =
                    Instantiate(hotkeyOptionPanel.groupHeaderPrefab, content.transform);
                groupHeader.Initialize(optionGroup.nameReference);
                GameObject     groupContent   =
                    Instantiate(hotkeyOptionPanel.groupContentPrefab, content.transform);
                foreach (var hotkeyItem in optionGroup.hotkeyItems)
                {
                    HotkeyOptionItem item = Instantiate(
                        hotkeyOptionPanel.hotkeyItemPrefab, groupContent.transform);
                    // Every item is created and refreshed, including disabled and modifier ones;
                    // the flag check below only decides whether it is registered.
                    item.Initialize(hotkeyItem, hotkeyOptionPanel.menuOptions, hotkeyOptionPanel);
                    _updateActions.Add(item.UpdateView);

                    // Only items whose drawFlag has neither IsDisable nor IsModifier set are
                    // registered with the panel.
                    if (!hotkeyItem.drawFlag.HasAnyFlag(PlayerHotkeyOptionDrawFlag.IsDisable |
                                                        PlayerHotkeyOptionDrawFlag.IsModifier))
                    {
                        // The main hotkey is registered only when it exists and the item has no
                        // static icon. The additional hotkey below is registered whenever it
                        // exists.
                        if (hotkeyItem.hotkeyMain != null && hotkeyItem.staticIcon == null)
                        {
                            hotkeyOptionPanel.RegisterHotkey(
                                hotkeyItem.hotkeyMain, 
                                hotkeyItem.hotkeyName, 
                                hotkeyItem.hotkeyMainLinks);
                        }

                        if (hotkeyItem.hotkeyAdditional != null)
                        {
                            hotkeyOptionPanel.RegisterHotkey(
                                hotkeyItem.hotkeyAdditional, 
                                hotkeyItem.hotkeyName, 
                                hotkeyItem.hotkeyAdditionalLinks);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Grid entries go under contentGrid. If it or the grid data list is unassigned, nothing is
        /// built.
        /// </summary>
        private void InitializeGridHotkeys(HotkeyOptionPanel hotkeyOptionPanel)
        {
            if (contentGrid == null || hotkeyGridItems == null)
            {
                return;
            }

            foreach (var gridHotkeyData in hotkeyGridItems)
            {
                var gridHotkeyItem = Instantiate(
                    hotkeyOptionPanel.gridHotkeyItemPrefab, contentGrid.transform);
                gridHotkeyItem.Initialize(hotkeyOptionPanel, gridHotkeyData);
                // The entry's hold, alternative and press hotkeys are passed as the links of its
                // main hotkey, with no name and the final flag set to true.
                var hotkeys = new List<PlayerHotkey>() {
                        gridHotkeyData.hotkeyHold,
                        gridHotkeyData.hotkeyAlternative,
                        gridHotkeyData.hotkeyPress
                    
                };
                hotkeyOptionPanel.RegisterHotkey(gridHotkeyData.hotkey, null, hotkeys, true);
                _updateActions.Add(gridHotkeyItem.UpdateView);
            }
        }
    }
}
