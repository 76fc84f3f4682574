/*
 * Describes one entry in the hotkey options: a localized name, an icon, a main and an additional
 * hotkey, and lists of further hotkeys linked to each. drawFlag can hold several flags at once,
 * because the inspector allows picking more than one.
 */
using System.Collections.Generic;
using Attributes;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Serialization;

namespace ScriptableObjectDefinitions.Input
{
	[CreateAssetMenu(fileName = "player_hotkey_option", menuName = "DNO/Input/Player Hotkey Option", order = 3)]
	[System.Serializable]
	public class PlayerHotkeyOption : UnityEngine.ScriptableObject
	{
		[BetterEnum(typeof(PlayerHotkeyOptionDrawFlag), isMultiple = true)]
		public PlayerHotkeyOptionDrawFlag drawFlag;

		public Sprite staticIcon;

		public LocalizedString hotkeyName;

		public PlayerHotkey hotkeyMain;

		public PlayerHotkey hotkeyAdditional;

		public List<PlayerHotkey> hotkeyMainLinks;

		public List<PlayerHotkey> hotkeyAdditionalLinks;
	}
}
