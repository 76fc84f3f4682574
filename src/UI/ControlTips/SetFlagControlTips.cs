/*
 * Shows the set-flag hint for SetFlag and for CopyBuildingAndSetFlag, which it shares with
 * CopyBuildingTips, and hides it for any other type. SetActive runs only when the state must
 * change.
 */
using TMPro;
using UnityEngine;
using Utility.EnumsStorage;

namespace UI.ControlTips
{
    public class SetFlagControlTips : MonoBehaviour
    {
        [SerializeField] private TMP_Text setText = default;
        
        public void UpdateLocalization()
        {
            // This single label is set only here, so it must be refreshed after each language
            // change.
            setText.text = LocalizationStrings.GetUIString("control_tips_setflag_setflag_01");
        }
        
        public void UpdateView(ControlTipsType controlTipsType)
        {
            if (controlTipsType == ControlTipsType.SetFlag || controlTipsType == ControlTipsType.CopyBuildingAndSetFlag)
            {
                if (!gameObject.activeSelf)
                {
                    gameObject.SetActive(true);
                }
            }
            else if (controlTipsType != ControlTipsType.SetFlag 
                  && controlTipsType != ControlTipsType.CopyBuildingAndSetFlag
                  && gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
        }
    }
}
