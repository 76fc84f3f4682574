/*
 * Binds one raw input, a source type plus button id, to a player action with an integer parameter,
 * and carries interaction and ctrl/shift delay settings. The stored id string is turned into a
 * Guid on demand.
 */
using System;
using Attributes;
using Systems.InputSystems.Interactions;
using Systems.InputSystems.PlayerActionGroups;
using Systems.InputSystems.Raw;
using UnityEngine;

namespace ScriptableObjectDefinitions.Input
{
	[Serializable]
	[CreateAssetMenu(fileName = "playerHotkey", menuName = "DNO/Input/Player Hotkey", order = 2)]
	public class PlayerHotkey : ScriptableObject
	{
		public string hotkeyIdStore;

		[BetterEnum(typeof(PlayerActionType), null, false, false)]
		public PlayerActionType playerAction;

		public int actionParameter;

		public int buttonId;

		public RawSourceType sourceType;

		public InteractionEventType interactionEventType;

		public InteractionModificationType modificationType;

		public bool overrideCtrlDelay;

		public bool overrideShiftDelay;

		public float ctrlDelay;

		public float shiftDelay;

		/// <summary>
		/// Parses on every read, so a null or malformed hotkeyIdStore throws here.
		/// </summary>
		public Guid HotkeyId => Guid.Parse(hotkeyIdStore);

		/// <summary>
		/// Both builders return new values made from the current fields on each call.
		/// </summary>
		public RawKeyBinding GetRawBinding()
		{
			return new RawKeyBinding
			{
				sourceType = sourceType,
				buttonId = buttonId
			};
		}

		public PlayerActionCallback GetCallback()
		{
			return new PlayerActionCallback(playerAction, actionParameter);
		}
	}
}
