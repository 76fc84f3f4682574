/*
 * Shows the copy-building hint with the key currently bound to the copy hotkey. It is visible for
 * both CopyBuilding and CopyBuildingAndSetFlag. The CopyBuildingAndSetFlag type also shows
 * SetFlagControlTips, so both hints appear together.
 */
using ScriptableObjectDefinitions.Input;
using Systems.InputSystems;
using TMPro;
using UnityEngine;
using Utility.EnumsStorage;

namespace UI.ControlTips
{
    public class CopyBuildingTips : MonoBehaviour
    {
        [SerializeField] private TMP_Text descriptionText = default;
        [SerializeField] private TMP_Text hotkeyText = default;
        [SerializeField] private PlayerHotkey copyHotkey = default;
        
        public void UpdateLocalization()
        {
            descriptionText.text = LocalizationStrings.GetUIString("control_tips_section_copy_building_01");
        }
        
        public void UpdateView(ControlTipsType controlTipsType)
        {
            if (controlTipsType == ControlTipsType.CopyBuilding 
                || controlTipsType == ControlTipsType.CopyBuildingAndSetFlag)
            {
                // SetActive runs only when the visibility must change.
                if (!gameObject.activeSelf)
                {
                    gameObject.SetActive(true);
                }
            }
            else if (controlTipsType != ControlTipsType.CopyBuilding 
                     && controlTipsType != ControlTipsType.CopyBuildingAndSetFlag
                     && gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
            
            var inputManager = Systems.InputSystems.PlayerInputManager.Instance;
            var keyCode = inputManager.CurrentKeyCodes[copyHotkey.HotkeyId];
            // Written on every call, whether visible or not; an unbound key shows a single space.
            hotkeyText.text = keyCode != KeyCode.None ? inputManager.KeyCodeName[keyCode] : " ";
        }
    }
}
