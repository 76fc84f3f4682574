/*
 * Sandbox spawn-brush hints. UpdateLocalization fills the three labels. UpdateView shows this
 * object only for the SandboxBrush hint type and hides it for any other, calling SetActive only
 * when the state changes.
 */
using System;
using TMPro;
using UnityEngine;
using Utility.EnumsStorage;

namespace UI.ControlTips
{
    [Serializable]
    public class SandboxSpawnBrushTips : MonoBehaviour
    {
        [SerializeField] private TMP_Text spawnText = default;
        [SerializeField] private TMP_Text multiplySpawnText = default;
        [SerializeField] private TMP_Text cancelSpawnText = default;
        
        /// <summary>
        /// The labels are set only here, so this must run after each language change.
        /// </summary>
        public void UpdateLocalization()
        {
            spawnText.text = LocalizationStrings.GetUIString("sandbox_sidepanel_painter_control_tip_1");
            multiplySpawnText.text = LocalizationStrings.GetUIString("sandbox_sidepanel_painter_control_tip_2");
            cancelSpawnText.text = LocalizationStrings.GetUIString("sandbox_sidepanel_painter_control_tip_3");
        }

        public void UpdateView(ControlTipsType controlTipsType)
        {
            if (controlTipsType == ControlTipsType.SandboxBrush && !gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            else if (controlTipsType != ControlTipsType.SandboxBrush && gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
        }
    }
}
