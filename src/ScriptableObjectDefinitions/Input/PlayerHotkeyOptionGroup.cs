/*
 * Gathers hotkey option assets under one localized name, in list order.
 */
using System.Collections.Generic;
using Attributes;
using UnityEngine;
using UnityEngine.Localization;

namespace ScriptableObjectDefinitions.Input
{
	[CreateAssetMenu(fileName = "player_hotkey_option_group", menuName = "DNO/Input/Player Hotkey Option Group", order = 4)]
	[System.Serializable]
	public class PlayerHotkeyOptionGroup : UnityEngine.ScriptableObject
	{
		public LocalizedString nameReference;

		public List<PlayerHotkeyOption> hotkeyItems;
	}
}
