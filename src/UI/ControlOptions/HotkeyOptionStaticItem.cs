/*
 * Fills a read-only row of the controls menu for one hotkey, showing its localized name, an
 * optional modifier prefix and a fixed icon taken from the HotkeyItemData.
 */
using ScriptableObjectDefinitions.Input;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace UI.ControlOptions
{
    public class HotkeyOptionStaticItem : MonoBehaviour
    {
        [SerializeField] private LocalizeStringEvent nameStringEvent;
        [SerializeField] private TMP_Text            nameHotkeyMain;
        [SerializeField] private Image               icon;

        public void Initialize(HotkeyItemData hotkeyItemData, MenuOptions menuOptions, HotkeyOptionPanel hotkeyOptionPanel)
        {
            nameStringEvent.StringReference = hotkeyItemData.hotkeyName;

            // The panel looks up the modifier by the main hotkey's id.
            string modifier = hotkeyOptionPanel.GetModifier(hotkeyItemData.hotkeyMain.HotkeyId);
            // A null or blank modifier hides the label instead of showing a bare "+".
            if (!string.IsNullOrWhiteSpace(modifier))
            {
                nameHotkeyMain.text = modifier + " + ";
            }
            else
            {
                nameHotkeyMain.gameObject.SetActive(false);
            }
            // The text colour comes from the static MenuOptions.MenuColorSet, not from the
            // menuOptions argument.
            nameHotkeyMain.color  = MenuOptions.MenuColorSet.defaultColor1;
            icon.sprite = hotkeyItemData.staticIcon;
        }
    }
}
