/*
 * Toggles the unit-control tips panel and fills in its text. UpdateLocalization writes the
 * translated labels into the text fields. UpdateView acts only on a change of state: it shows the
 * panel when the unit-control tips type arrives while the panel is hidden, and hides it when
 * another type arrives while it is shown. The bound key names are read only at the moment the
 * panel is shown.
 */
using ScriptableObjectDefinitions.Input;
using Systems.GameStateSystems;
using Systems.InputSystems;
using TMPro;
using UnityEngine;
using Utility.EnumsStorage;

namespace UI.ControlTips
{
	public class UnitControlTips : MonoBehaviour
	{
		[SerializeField] private TMP_Text changeFormationCommandText;
		[SerializeField] private TMP_Text changeDensityCommandText;
		[SerializeField] private TMP_Text addNewCommandText;
		[SerializeField] private TMP_Text addCommandText;

		[SerializeField] private TMP_Text orSeparatorText1;
		[SerializeField] private TMP_Text orSeparatorText2;
		[SerializeField] private TMP_Text holdSeparatorText1;
		[SerializeField] private TMP_Text holdSeparatorText2;

		[SerializeField] private TMP_Text decreaseButtonText;
		[SerializeField] private TMP_Text decreaseButtonText2;
		[SerializeField] private TMP_Text increaseButtonText;
		[SerializeField] private TMP_Text increaseButtonText2;

		[SerializeField] private PlayerHotkey decreaseFormationHotkey;
		[SerializeField] private PlayerHotkey increaseFormationHotkey;

		public void UpdateLocalization()
		{
			changeFormationCommandText.text = LocalizationStrings.GetUIString("control_tips_unit_change_01");
			changeDensityCommandText.text = LocalizationStrings.GetUIString("control_tips_unit_change_03");

			addNewCommandText.text = LocalizationStrings.GetUIString("control_tips_unit_addcommand_02");
			addCommandText.text = LocalizationStrings.GetUIString("control_tips_unit_addcommand_03");

			orSeparatorText1.text = LocalizationStrings.GetUIString("control_tips_unit_change_02");
			// Both "or" separators use the same key, so they always show the same text.
			orSeparatorText2.text = LocalizationStrings.GetUIString("control_tips_unit_change_02");

			holdSeparatorText1.text = LocalizationStrings.GetUIString("control_tips_unit_addcommand_01");
			holdSeparatorText2.text = LocalizationStrings.GetUIString("control_tips_unit_addcommand_01");
		}

		public void UpdateView(ControlTipsType controlTipsType)
		{
			// Key names are refreshed only in this branch, so rebinding a key while the panel is
			// visible takes effect the next time it is hidden and shown again.
			if (controlTipsType == ControlTipsType.UnitControl && !gameObject.activeSelf)
			{
				// The local variable shadows the field, so the field is reached through this.
				var decreaseFormationHotkey = PlayerInputManager.Instance.CurrentKeyCodes[this.decreaseFormationHotkey.HotkeyId];
				// An unbound hotkey (KeyCode.None) shows a single space instead of a key name.
				decreaseButtonText.text = decreaseFormationHotkey != KeyCode.None ? PlayerInputManager.Instance.KeyCodeName[decreaseFormationHotkey] : " ";
				decreaseButtonText2.text = decreaseFormationHotkey != KeyCode.None ? PlayerInputManager.Instance.KeyCodeName[decreaseFormationHotkey] : " ";

				var increaseFormationHotkey = PlayerInputManager.Instance.CurrentKeyCodes[this.increaseFormationHotkey.HotkeyId];
				increaseButtonText.text = increaseFormationHotkey != KeyCode.None ? PlayerInputManager.Instance.KeyCodeName[increaseFormationHotkey] : " ";
				increaseButtonText2.text = increaseFormationHotkey != KeyCode.None ? PlayerInputManager.Instance.KeyCodeName[increaseFormationHotkey] : " ";
				
				gameObject.SetActive(true);
			}
			else if (controlTipsType != ControlTipsType.UnitControl && gameObject.activeSelf)
			{
				gameObject.SetActive(false);
			}
		}
	}
}
