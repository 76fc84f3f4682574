/*
 * Shows one rebindable hotkey in a grid cell and drives its rebinding through the shared
 * PlayerInputManager binding tracker. Initialize must run first: it stores the owning panel and
 * the hotkey id, and every later call reads the label text and change state back from that panel.
 * A click starts a key capture, and the tracker then calls OnBindingComplete. That either restores
 * the view when nothing was captured or hands the result to the panel.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using ScriptableObjectDefinitions.Input;
using Systems.InputSystems;
using TMPro;
using UnityEngine;


namespace UI.ControlOptions
{
    [Serializable]
    public class GridHotkeyItem : MonoBehaviour
    {
        private Guid _mainHotkey;
        
        [SerializeField] private TMP_Text hotkeyName;
        [SerializeField] private GameObject revertButton;
        [SerializeField] private GameObject buttonBorder;

        [Header("Font size")]
        [SerializeField] private int middleSizeThreshold;
        [SerializeField] private float minLenSize;
        [SerializeField] private float middleLenSize;

        private HotkeyOptionPanel _hotkeyOptionPanel;

        public void Initialize(HotkeyOptionPanel hotkeyOptionPanel, HotkeyGridItemData hotkeyGridItemData)
        {
            _hotkeyOptionPanel = hotkeyOptionPanel;
            _mainHotkey = hotkeyGridItemData.hotkey.HotkeyId;

            UpdateView();
        }

        public void UpdateView()
        {
            hotkeyName.text = _hotkeyOptionPanel.GetHotkey(_mainHotkey);
            revertButton.SetActive(_hotkeyOptionPanel.HasChanges(_mainHotkey));
        }

        public void OnBinding()
        {
            // A capture already running, from this cell or any other, blocks a new one and blocks
            // reverting.
            if (PlayerInputManager.Instance.BindingTracker.IsActive)
            {
                return;
            }

            if (!PlayerInputManager.Instance.BindingTracker.TrackKeyCode(OnBindingComplete))
            {
                Debug.LogError("Try track binding but already binding has track.");
                return;
            }
            
            revertButton.SetActive(false);
            buttonBorder.SetActive(true);
            // The label stays empty while the tracker waits for a key.
            hotkeyName.text = "";
        }
        
        public void OnRevertBinding()
        {
            if (PlayerInputManager.Instance.BindingTracker.IsActive)
            {
                return;
            }

            _hotkeyOptionPanel.OnRevertRebinding(_mainHotkey);
        }
        
        private void OnBindingComplete()
        {
            buttonBorder.SetActive(false);
            
            // A null result means no key was captured, so the cell just reloads its text and
            // revert button from the panel.
            if (PlayerInputManager.Instance.BindingTracker.Result == null)
            {
                UpdateView();
                return;
            }

            _hotkeyOptionPanel.OnBindingComplete(_mainHotkey);
        }
    }
}
