/*
 * Section-construction hints. UpdateLocalization fills five labels from the UI and hints tables.
 * UpdateView shows the preset-specific elements only under the Alternative input preset, then
 * shows this object only for the SectionConstruction hint type. Unlike the construction and trap
 * hints, it writes no hotkey names.
 */
using System.Collections.Generic;
using TMPro;
using UI.ControlTips;
using UnityEngine;
using Utility.EnumsStorage;

namespace UI.ControlTips
{
    public class SectionConstructionControlTips : MonoBehaviour
    {
        [SerializeField] private TMP_Text setPoint = default;
        [SerializeField] private TMP_Text finishText = default;
        [SerializeField] private TMP_Text cancelText = default;
        [SerializeField] private TMP_Text holdText = default;
        [SerializeField] private TMP_Text finishAdditionalText = default;
        
        [SerializeField] private List<GameObject> alternativeElements = default;

        public void UpdateLocalization()
        {
            setPoint.text = LocalizationStrings.GetUIString("control_tips_section_setpoint_01");
            finishText.text = LocalizationStrings.GetUIString("control_tips_section_finish_01");
            cancelText.text = LocalizationStrings.GetUIString("control_tips_section_cancel_01");
            holdText.text = LocalizationStrings.GetHintsString("hint_hold");
            finishAdditionalText.text = LocalizationStrings.GetHintsString("hint_multiple_shift_placement");
        }
        
        public void UpdateView(ControlTipsType controlTipsType)
        {
            // The preset elements are toggled on every call, even when this object ends up hidden,
            // so they are already right when it is shown again.
            if (Systems.InputSystems.PlayerInputManager.Instance.PresetType == InputPresetType.Alternative)
            {
                alternativeElements?.ForEach(a => a.SetActive(true));
            }
            else
            {
                alternativeElements?.ForEach(a => a.SetActive(false));
            }
            
            // SetActive runs only on a change of state; any type other than SectionConstruction
            // hides the object.
            if (controlTipsType == ControlTipsType.SectionConstruction && !gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            else if (controlTipsType != ControlTipsType.SectionConstruction && gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
        }
    }
}
