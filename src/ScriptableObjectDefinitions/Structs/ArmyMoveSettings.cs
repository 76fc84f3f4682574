/*
 * Serializable army movement settings. Every field carries FormerlySerializedAs with an older
 * name, several of them with spaces, so assets saved under those names keep their values. Fields
 * cover the formation factor and density with a scroll step, three AnimationCurve fields for
 * radius, thickness and alpha scaling, and two preset sprites.
 */
using System;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;

namespace ScriptableObjectDefinitions.Structs {
	[Serializable]
	public struct ArmyMoveSettings {
		/// <summary>
		/// Removing any of these attributes would drop values still stored under the old names.
		/// </summary>
		[FormerlySerializedAs("FormationFactor")]
		public int2 formationFactor;
		[FormerlySerializedAs("Formation Density")]
		public float formationDensity;
		[FormerlySerializedAs("Formation Density Scroll Step")]
		public float formationDensityStep;
		[FormerlySerializedAs("Radius scale curve")]
		public AnimationCurve radiusScale;
		[FormerlySerializedAs("Thickness scale curve")]
		public AnimationCurve thicknessScale;
		[FormerlySerializedAs("Alpha mul curve")]
		public AnimationCurve alphaMul;
		[FormerlySerializedAs("Free Preset Sprite")]
		public Sprite freePresetSprite;
		[FormerlySerializedAs("Stored Preset Sprite")]
		public Sprite storedPresetSprite;
	}
}
