/*
 * Stores input settings as an asset: interaction thresholds, several hotkey lists, and key
 * overwrites that pair a key code with a string. InteractionSettings turns its thresholds into an
 * InteractionProcessData value for a given zoom and screen factor.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ScriptableObjectDefinitions.Input
{
	[CreateAssetMenu(fileName = "playerInputSettings", menuName = "DNO/Input/Player Input Settings", order = 3)]
	[System.Serializable]
	public class PlayerInputSettings : UnityEngine.ScriptableObject
	{
		public InteractionSettings interactionSettings;

		public List<PlayerHotkey> playerHotkeys;

		public List<PlayerHotkey> gridHotkeys;

		public List<PlayerHotkey> gridAlternativeHotkeys;

		public List<KeyOverwrite> keyOverwrites;
	}

	[System.Serializable]
	public class InteractionSettings
	{
		public float tapDuration;

		public float holdMinDuration;

		public float doubleTapTapDuration;

		public float tapDistance;

		public AnimationCurve tapZoomDistanceCurve;

		/// <summary>
		/// The curve scales tap distance by zoom, and the result is squared. For example,
		/// tapDistance 10, a curve value of 0.5 at this zoom and screenFactor 2 give (10*0.5*2)^2 =
		/// 100, so maxTapDistance holds a squared distance.
		/// </summary>
		public InteractionProcessData GetProcessData(float zoomValue, float screenFactor)
		{
			float t = tapZoomDistanceCurve.Evaluate(zoomValue);
			return new InteractionProcessData
			{
				tapDuration = tapDuration,
				holdMinDuration = holdMinDuration,
				doubleTapTapDuration = doubleTapTapDuration,
				maxTapDistance = Unity.Mathematics.math.pow(tapDistance * t * screenFactor, 2)
			};
		}
	}

	[System.Serializable]
	public struct InteractionProcessData
	{
		public float tapDuration;

		public float holdMinDuration;

		public float doubleTapTapDuration;

		public float maxTapDistance;

		/// <summary>
		/// Returns a copy with maxTapDistance squared, so 3 becomes 9. The value it is called on is
		/// unchanged.
		/// </summary>
		public InteractionProcessData ToSqSetting()
		{
			InteractionProcessData result = this;
			result.maxTapDistance = maxTapDistance * maxTapDistance;
			return result;
		}
	}

	[System.Serializable]
	public class KeyOverwrite
	{
		public KeyCode keyCode;

		public string overwrite;
	}
}
