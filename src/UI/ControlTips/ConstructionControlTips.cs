/*
 * Shows the construction control hints and keeps them in step with the language, the input preset
 * and the key bindings. UpdateLocalization fills the labels from the localization tables.
 * UpdateView receives the active hint type from the control-tips panel, toggles the
 * preset-specific elements, shows this object only for the Construction type and writes the
 * current key names for the two rotate hotkeys.
 */
using System.Collections.Generic;
using ScriptableObjectDefinitions.Input;
using TMPro;
using UnityEngine;
using Utility.EnumsStorage;

namespace UI.ControlTips
{
    public class ConstructionControlTips : MonoBehaviour
    {
        [SerializeField] private TMP_Text holdText = default;
        [SerializeField] private TMP_Text holdAdditionalText = default;
        [SerializeField] private TMP_Text orSeparateText = default;
        [SerializeField] private TMP_Text rotateText = default;
        [SerializeField] private TMP_Text rotate2Text = default;
        [SerializeField] private TMP_Text placeText = default;
        [SerializeField] private TMP_Text placeAdditionalText = default;
        [SerializeField] private TMP_Text cancelText = default;

        [SerializeField] private TMP_Text firstRotateButtonText = default;
        [SerializeField] private TMP_Text secondRotateButtonText = default;
        [SerializeField] private PlayerHotkey rotateLeftHotkey = default;
        [SerializeField] private PlayerHotkey rotateRightHotkey = default;

        [SerializeField] private List<GameObject> alternativeElements = default;

        /// <summary>
        /// Both hold labels take the same hint string, and the texts are set only here, so this
        /// must run again after each language change.
        /// </summary>
        public void UpdateLocalization()
        {
            holdText.text = LocalizationStrings.GetHintsString("hint_hold");
            holdAdditionalText.text = LocalizationStrings.GetHintsString("hint_hold");
            orSeparateText.text = LocalizationStrings.GetUIString("control_tips_unit_change_02");
            rotateText.text = LocalizationStrings.GetUIString("control_tips_construction_rotation_01");
            rotate2Text.text = LocalizationStrings.GetUIString("control_tips_construction_rotation_02");
            placeText.text = LocalizationStrings.GetUIString("control_tips_construction_place_01");
            placeAdditionalText.text = LocalizationStrings.GetHintsString("hint_multiple_shift_placement");
            cancelText.text = LocalizationStrings.GetUIString("control_tips_construction_cancel_01");
        }

        public void UpdateView(ControlTipsType controlTipsType)
        {
            // Elements in alternativeElements show only under the Alternative input preset and
            // hide under any other preset; a null list is skipped.
            if (Systems.InputSystems.PlayerInputManager.Instance.PresetType == InputPresetType.Alternative)
            {
                alternativeElements?.ForEach(a => a.SetActive(true));
            }
            else
            {
                alternativeElements?.ForEach(a => a.SetActive(false));
            }
            
            // SetActive is called only when the state must change, so repeated calls with the same
            // type leave the object as it is.
            if (controlTipsType == ControlTipsType.Construction && !gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            else if (controlTipsType != ControlTipsType.Construction && gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }

            // Key names are written even when this panel stays hidden, so they are current when it
            // next shows.
            var inputManager = Systems.InputSystems.PlayerInputManager.Instance;
            var keyCode = inputManager.CurrentKeyCodes[rotateLeftHotkey.HotkeyId];
            // A hotkey bound to KeyCode.None shows a single space; any other key shows the label
            // from the input manager's KeyCodeName lookup.
            firstRotateButtonText.text = keyCode != KeyCode.None ? inputManager.KeyCodeName[keyCode] : " ";
            keyCode = inputManager.CurrentKeyCodes[rotateRightHotkey.HotkeyId];
            secondRotateButtonText.text = keyCode != KeyCode.None ? inputManager.KeyCodeName[keyCode] : " ";
        }
    }
}
