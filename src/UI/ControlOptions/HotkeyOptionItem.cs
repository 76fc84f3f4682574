/*
 * Draws one row of the controls menu for a single hotkey option and starts rebinding when one of
 * its key buttons is pressed. Initialize stores the row's data and the owning HotkeyOptionPanel,
 * then UpdateView pulls the shown key names, modifier text and revert-button state from that
 * panel. A key button asks PlayerInputManager's BindingTracker to capture a key, with
 * OnBindingComplete as the callback, and pulses the button text until the capture ends. The
 * captured key, or a revert request, goes back to the panel, which owns all pending changes and
 * conflict handling. Rows flagged IsDisable or IsModifier ignore hover, rebinding and revert
 * input.
 */
using System;
using Audio;
using DG.Tweening;
using Components.SingletonComponents;
using ScriptableObjectDefinitions.Input;
using Systems.InputSystems;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Utility;

namespace UI.ControlOptions
{
    [Serializable]
    public class HotkeyOptionItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private Button buttonHotkeyMain;
        [SerializeField] private Button buttonHotkeyAdditional;
        
        [SerializeField] private LocalizeStringEvent nameStringEvent;
        [SerializeField] private TMPro.TMP_Text nameText;
        [SerializeField] private TMPro.TMP_Text nameHotkeyMain;
        [SerializeField] private TMPro.TMP_Text nameHotkeyAdditional;
        [SerializeField] private TMPro.TMP_Text separatorText;
        [SerializeField] private TMPro.TMP_Text staticIconText;
        [SerializeField] private GameObject backLine;
        [SerializeField] private GameObject revertButtonMain;
        [SerializeField] private GameObject revertButtonAdditional;
        [SerializeField] private GameObject mainHotkeyButton;
        [SerializeField] private GameObject mainHotkeyStatic;
        [SerializeField] private Image staticIcon;

        /// <summary>
        /// Row definition set by Initialize and read without a null check by every other method, so
        /// Initialize has to run before any pointer or button event reaches the row.
        /// </summary>
        private PlayerHotkeyOption _hotkeyItemData;
        /// <summary>
        /// Which key slot the running capture targets; OnBindingComplete reads it to pick the
        /// hotkey id it hands to the panel.
        /// </summary>
        private bool _isMainBindingTarget;
        /// <summary>
        /// Set while this row waits for a key so hover changes leave its highlight alone; cleared
        /// by every UpdateView call.
        /// </summary>
        private bool _isInBinding;
        /// <summary>
        /// Hotkey ids stored by UpdateView and used by the revert buttons and finished captures;
        /// the additional id is Guid.Empty when the row has no additional hotkey.
        /// </summary>
        private Guid _hotkeyMainId;
        private Guid _hotkeyAdditionalId;
        private MenuOptions _menuOptions;
        private HotkeyOptionPanel _hotkeyOptionPanel;
        /// <summary>
        /// Looping fade on the button text during a capture; killing it restores full alpha through
        /// its OnKill handler.
        /// </summary>
        private Sequence _sequence;
        
        public void Initialize(PlayerHotkeyOption hotkeyItemData, MenuOptions menuOptions, HotkeyOptionPanel hotkeyOptionPanel)
        {
            _menuOptions = menuOptions;
            _hotkeyItemData = hotkeyItemData;
            _hotkeyOptionPanel = hotkeyOptionPanel;

            // Resets colours and the background line and stops any leftover pulse, so a reused row
            // starts idle.
            UnHighlight();
            _sequence?.Kill();

            // A static icon replaces the main key button; its label shows the panel's modifier for
            // the main hotkey followed by " + ", or nothing when the modifier is blank.
            if (hotkeyItemData.staticIcon != null)
            {
                mainHotkeyButton.SetActive(false);
                mainHotkeyStatic.SetActive(true);
                
                string modifier = hotkeyOptionPanel.GetModifier(hotkeyItemData.hotkeyMain.HotkeyId);
                staticIconText.text = !string.IsNullOrWhiteSpace(modifier) ? $"{modifier} + " : string.Empty;
                
                staticIconText.color = MenuOptions.MenuColorSet.defaultColor1;
                staticIcon.sprite = hotkeyItemData.staticIcon;
            }
            else
            {
                mainHotkeyButton.SetActive(true);
                mainHotkeyStatic.SetActive(false);
            }

            nameStringEvent.StringReference = hotkeyItemData.hotkeyName;

            // Rows without a second binding slot get a blank separator.
            if (_hotkeyItemData.hotkeyAdditional == null)
                separatorText.text = " ";

            // IsDisable turns off both buttons and AdditionalDisable only the second; the labels
            // get defaultColor2 in the same cases, overriding the colours UnHighlight set above.
            buttonHotkeyMain.enabled = !hotkeyItemData.drawFlag.HasFlag(PlayerHotkeyOptionDrawFlag.IsDisable);
            buttonHotkeyAdditional.enabled = !hotkeyItemData.drawFlag.HasAnyFlag(
                PlayerHotkeyOptionDrawFlag.IsDisable | 
                PlayerHotkeyOptionDrawFlag.AdditionalDisable);
            
            nameHotkeyMain.color = hotkeyItemData.drawFlag.HasFlag(PlayerHotkeyOptionDrawFlag.IsDisable) ?
                MenuOptions.MenuColorSet.defaultColor2 :
                MenuOptions.MenuColorSet.defaultColor1;
            
            nameHotkeyAdditional.color = hotkeyItemData.drawFlag.HasAnyFlag(
                PlayerHotkeyOptionDrawFlag.IsDisable | 
                PlayerHotkeyOptionDrawFlag.AdditionalDisable) ?
                MenuOptions.MenuColorSet.defaultColor2 :
                MenuOptions.MenuColorSet.defaultColor1;

            UpdateView();
        }

        public void UpdateView()
        {
            _isInBinding = false;

            // Rows hidden for the active input preset are deactivated and skip the rest of the
            // refresh.
            if (IsVisible() && !gameObject.activeSelf)
                gameObject.SetActive(true);
            else if(!IsVisible())
            {
                gameObject.SetActive(false);
                return;
            }
            
            // Disabled and modifier rows can't be reverted, so both revert buttons stay hidden;
            // otherwise each shows only while its hotkey differs from its default, and HasChanges
            // gives false for Guid.Empty.
            if (_hotkeyItemData.drawFlag.HasAnyFlag(PlayerHotkeyOptionDrawFlag.IsDisable | 
                                                    PlayerHotkeyOptionDrawFlag.IsModifier))
            {
                revertButtonMain.SetActive(false);
                revertButtonAdditional.SetActive(false);
            }
            else
            {
                revertButtonMain.SetActive(_hotkeyOptionPanel.HasChanges(_hotkeyMainId));
                revertButtonAdditional.SetActive(_hotkeyOptionPanel.HasChanges(_hotkeyAdditionalId));
            }

            if (_hotkeyItemData.hotkeyMain != null && _hotkeyItemData.staticIcon == null)
            {
                _hotkeyMainId = _hotkeyItemData.hotkeyMain.HotkeyId;
                // Modifier rows show the modifier text instead of a key; GetHotkey returns the
                // pending key if one exists, otherwise the current key.
                nameHotkeyMain.text = _hotkeyItemData.drawFlag.HasFlag(PlayerHotkeyOptionDrawFlag.IsModifier)
                    ? _hotkeyOptionPanel.GetModifier(_hotkeyMainId)
                    : _hotkeyOptionPanel.GetHotkey(_hotkeyMainId);
            }
            else
                nameHotkeyMain.text = "";

            if (_hotkeyItemData.hotkeyAdditional != null)
            {
                _hotkeyAdditionalId = _hotkeyItemData.hotkeyAdditional.HotkeyId;
                nameHotkeyAdditional.text = _hotkeyOptionPanel.GetHotkey(_hotkeyAdditionalId);
            }
            else
            {
                _hotkeyAdditionalId = Guid.Empty;
                nameHotkeyAdditional.text = "";
            }

            // Redrawn here as well as in Initialize so the modifier prefix follows changes made
            // while the menu is open.
            if (_hotkeyItemData.staticIcon != null)
            {
                mainHotkeyButton.SetActive(false);
                mainHotkeyStatic.SetActive(true);
                
                string modifier = _hotkeyOptionPanel.GetModifier(_hotkeyItemData.hotkeyMain.HotkeyId);
                staticIconText.text = !string.IsNullOrWhiteSpace(modifier) ? $"{modifier} + " : string.Empty;
                
                staticIconText.color = MenuOptions.MenuColorSet.defaultColor1;
                staticIcon.sprite = _hotkeyItemData.staticIcon;
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Skipping when backLine is already active keeps the highlight sound from replaying
            // for a row that is already highlighted.
            if (_hotkeyItemData.drawFlag.HasAnyFlag(PlayerHotkeyOptionDrawFlag.IsDisable | 
                                                    PlayerHotkeyOptionDrawFlag.IsModifier) || 
                _isInBinding || backLine.activeSelf)
                return;

            Highlight();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // fullyExited is false when the pointer only moves onto a child element, so the row
            // stays highlighted while the pointer is still inside it.
            if (_hotkeyItemData.drawFlag.HasAnyFlag(PlayerHotkeyOptionDrawFlag.IsDisable | 
                                                    PlayerHotkeyOptionDrawFlag.IsModifier) || 
                _isInBinding || !eventData.fullyExited)
                return;

            UnHighlight();
        }

        public void OnMainHotkeyButton()
        {
            OnHotkeyButton(nameHotkeyMain, true);
        }

        public void OnAdditionalHotkeyButton()
        {
            OnHotkeyButton(nameHotkeyAdditional, false);
        }

        public void OnRevertMainBinding()
        {
            // Reverts are ignored while any key capture is running, in this row or another.
            if (_hotkeyItemData.drawFlag.HasAnyFlag(
                    PlayerHotkeyOptionDrawFlag.IsDisable | 
                    PlayerHotkeyOptionDrawFlag.IsModifier) || 
                PlayerInputManager.Instance.BindingTracker.IsActive)
                return;

            _hotkeyOptionPanel.OnRevertRebinding(_hotkeyMainId);
        }

        public void OnRevertAdditionalBinding()
        {
            if (_hotkeyItemData.drawFlag.HasAnyFlag(
                    PlayerHotkeyOptionDrawFlag.IsDisable | 
                    PlayerHotkeyOptionDrawFlag.IsModifier) || 
                PlayerInputManager.Instance.BindingTracker.IsActive)
                return;

            _hotkeyOptionPanel.OnRevertRebinding(_hotkeyAdditionalId);
        }

        private void Highlight()
        {
            nameText.color = MenuOptions.MenuColorSet.highlightedColor1;
            nameHotkeyMain.color = MenuOptions.MenuColorSet.highlightedColor2;
            nameHotkeyAdditional.color = MenuOptions.MenuColorSet.highlightedColor2;
            backLine.SetActive(true);
            Audio.AudioManager.PlayUISound(UIAudioEvent.Highlight);
        }

        private void UnHighlight()
        {
            nameText.color = MenuOptions.MenuColorSet.defaultColor1;
            nameHotkeyMain.color = MenuOptions.MenuColorSet.defaultColor2;
            nameHotkeyAdditional.color = MenuOptions.MenuColorSet.defaultColor2;
            backLine.SetActive(false);
        }

        private void OnHotkeyButton(TMPro.TMP_Text buttonText, bool isMain)
        {
            if (_hotkeyItemData.drawFlag.HasAnyFlag(
                    PlayerHotkeyOptionDrawFlag.IsDisable | 
                    PlayerHotkeyOptionDrawFlag.IsModifier))
                return;

            // Only one capture runs at a time, so one already running, possibly for another row,
            // is cancelled and the whole panel redrawn, which resets that row's text.
            if (PlayerInputManager.Instance.BindingTracker.IsActive)
            {
                PlayerInputManager.Instance.BindingTracker.Cancel();
                _hotkeyOptionPanel.UpdateView();
            }

            _isInBinding = true;
            Highlight();

            // TrackKeyCode returns false when it refuses the capture; the method then logs and
            // stops before changing the button text.
            if (!PlayerInputManager.Instance.BindingTracker.TrackKeyCode(OnBindingComplete))
            {
                Debug.LogError("Try track binding but already binding has track.");
                return;
            }

            // The target slot's revert button is hidden during the capture, and the slot is
            // recorded for OnBindingComplete.
            if (isMain)
                revertButtonMain.SetActive(false);
            else
                revertButtonAdditional.SetActive(false);
            _isMainBindingTarget = isMain;

            buttonText.color = MenuOptions.MenuColorSet.pressedColor;
            buttonText.text = LocalizationStrings.GetUIString("options_controls_press");

            // Fades the prompt to 40% alpha and back, each step taking animateTextTime;
            // SetLoops(-1) repeats it until the sequence is killed.
            _sequence = DOTween.Sequence();
            _sequence.Append(buttonText.DOFade(0.4f, _menuOptions.animateTextTime));
            _sequence.Append(buttonText.DOFade(1f, _menuOptions.animateTextTime));
            _sequence.OnKill(() =>
            {
                buttonText.alpha = 1f;
            });
            _sequence.SetLoops(-1);
            _sequence.Play();
        }

        /// <summary>
        /// Capture callback; killing the sequence first puts the prompt text back to full alpha.
        /// </summary>
        private void OnBindingComplete()
        {
            UnHighlight();
            
            _sequence?.Kill();

            // No result means the capture ended without a key, so the row just redraws its stored
            // bindings; otherwise the key goes to the panel for the slot recorded in
            // _isMainBindingTarget.
            if (!PlayerInputManager.Instance.BindingTracker.Result.HasValue)
            {
                UpdateView();
                return;
            }

            _hotkeyOptionPanel.OnBindingComplete(_isMainBindingTarget ? _hotkeyMainId : _hotkeyAdditionalId);
        }

        /// <summary>
        /// HideDefault hides the row under the Default preset and HideAlternative under the
        /// Alternative preset; with neither flag the row is shown under any preset.
        /// </summary>
        private bool IsVisible()
        {
            if (_hotkeyItemData.drawFlag.HasFlag(PlayerHotkeyOptionDrawFlag.HideDefault) && 
                PlayerInputManager.Instance.PresetType == global::Utility.EnumsStorage.InputPresetType.Default)
                return false;

            if (_hotkeyItemData.drawFlag.HasFlag(PlayerHotkeyOptionDrawFlag.HideAlternative) &&
                PlayerInputManager.Instance.PresetType == global::Utility.EnumsStorage.InputPresetType.Alternative)
                return false;

            return true;
        }
    }
}
