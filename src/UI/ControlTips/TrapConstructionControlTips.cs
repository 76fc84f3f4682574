/*
 * Trap-construction hints, built like the construction hints. It fills localized labels, shows
 * preset-specific elements only under the Alternative input preset, and writes the key names of
 * the rotate-left and rotate-right hotkeys. UpdateView shows this object only for the
 * TrapsConstruction type.
 */
using System;
using System.Collections.Generic;
using ScriptableObjectDefinitions.Input;
using Systems.InputSystems;
using TMPro;
using UnityEngine;
using Utility.EnumsStorage;

namespace UI.ControlTips
{
    [Serializable]
    public class TrapConstructionControlTips : MonoBehaviour
    {
        [SerializeField] private TMP_Text holdText = default;
        [SerializeField] private TMP_Text orSeparateText = default;
        [SerializeField] private TMP_Text rotateText = default;
        [SerializeField] private TMP_Text rotate2Text = default;
        [SerializeField] private TMP_Text placeText = default;
        [SerializeField] private TMP_Text holdText2 = default;
        [SerializeField] private TMP_Text multiplePlaceText = default;
        [SerializeField] private TMP_Text cancelText = default;
        
        [SerializeField] private TMP_Text firstRotateButtonText = default;
        [SerializeField] private TMP_Text secondRotateButtonText = default;
        [SerializeField] private PlayerHotkey rotateLeftHotkey = default;
        [SerializeField] private PlayerHotkey rotateRightHotkey = default;

        [SerializeField] private List<GameObject> alternativeElements = default;

        /// <summary>
        /// Both hold labels use the same hint string, and the placement hint uses the
        /// multiple-placement text.
        /// </summary>
        public void UpdateLocalization()
        {
            orSeparateText.text = LocalizationStrings.GetUIString("control_tips_unit_change_02");
            rotateText.text = LocalizationStrings.GetUIString("control_tips_construction_rotation_01");
            rotate2Text.text = LocalizationStrings.GetUIString("control_tips_construction_rotation_02");
            placeText.text = LocalizationStrings.GetUIString("control_tips_construction_place_01");
            holdText.text = LocalizationStrings.GetHintsString("hint_hold");
            holdText2.text = LocalizationStrings.GetHintsString("hint_hold");
            multiplePlaceText.text = LocalizationStrings.GetHintsString("hint_multiple_placement");
            cancelText.text = LocalizationStrings.GetUIString("control_tips_construction_cancel_01");
        }
        
        public void UpdateView(ControlTipsType controlTipsType)
        {
            // Preset elements are set before the visibility check, so they are right whichever way
            // that check goes.
            if (PlayerInputManager.Instance.PresetType == InputPresetType.Alternative)
            {
                alternativeElements?.ForEach(a => a.SetActive(true));
            }
            else
            {
                alternativeElements?.ForEach(a => a.SetActive(false));
            }
            
            if (controlTipsType == ControlTipsType.TrapsConstruction && !gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            else if (controlTipsType != ControlTipsType.TrapsConstruction && gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }

            // Key names are refreshed only while the object is active, so a hidden panel keeps the
            // names it last showed. ControlTipsPanel calls UpdateView each time it shows a new
            // type, so the names are current once TrapsConstruction is shown.
            if (!gameObject.activeSelf)
            {
                return;
            }

            var inputManager = Systems.InputSystems.PlayerInputManager.Instance;
            var keyCode = inputManager.CurrentKeyCodes[rotateLeftHotkey.HotkeyId];
            // A hotkey bound to KeyCode.None shows a single space; any other key shows the input
            // manager's KeyCodeName label.
            firstRotateButtonText.text = keyCode != KeyCode.None ? inputManager.KeyCodeName[keyCode] : " ";
            keyCode = inputManager.CurrentKeyCodes[rotateRightHotkey.HotkeyId];
            secondRotateButtonText.text = keyCode != KeyCode.None ? inputManager.KeyCodeName[keyCode] : " ";
        }
    }
}
