/*
 * Holds weather settings as an asset: wind driven by a noise texture, precipitation particles,
 * snow cover and related colors. Field initializers give the values for a newly created asset,
 * while assets already saved keep their own values. Range and Min attributes bound only inspector
 * edits, not values written by code.
 */
using System;
using Attributes;
using Components.SingletonComponents;
using Systems;
using UnityEngine;
using Unity.Mathematics;

namespace ScriptableObjectDefinitions
{
	[Serializable]
	[CreateAssetMenu(fileName = "weatherConfiguration", menuName = "DNO/Settings/Weather Configuration", order = 0)]
	public class WeatherConfig : ScriptableObject
	{
		public bool enableWind;

		public Texture2D windNoiseTexture;

		/// <summary>
		/// Min keeps the scale above zero in the inspector.
		/// </summary>
		[Min(0.001f)]
		public float windScale = 0.025f;

		[Range(0f, 1f)]
		[Tooltip("Wind median defines negative offset for wind texture value (regular noise texture is between 0 and 1), this value will be subtracted from result wind texture sample")]
		public float windMedian = 0.3f;

		[Range(0f, 10f)]
		public float windMinimumSpeed;

		/// <summary>
		/// With windMinimumSpeed defaulting to 0, the default speed span is 0 to 5. Nothing here
		/// keeps the minimum below the maximum.
		/// </summary>
		[Range(0f, 10f)]
		public float windMaximumSpeed = 5f;

		[Range(0.1f, 1f)]
		public float windNightSpeedMultiplier = 0.2f;

		public float windDirectionChangeMaxAngle = 10f;

		[Tooltip("Angles per second")]
		public float windDirectionChangeSpeed = 1f;

		/// <summary>
		/// Time range describing how long wind direction should stay before changing again
		/// </summary>
		public float2 windDirectionChangeTimeRange;

		public float windStrengthChangeSpeed = 1f;

		/// <summary>
		/// Time range describing how long wind strength should stay before changing again
		/// </summary>
		public float2 windStrengthChangeTimeRange;

		public float smokeParticlesStrengthMultiplier = 1f;

		public float grassStrengthMultiplier = 1f;

		public bool enablePrecipitation;

		public PrecipitationType precipitationType;

		/// <summary>
		/// The float 1 converts to float2, so both components start at 1.
		/// </summary>
		public float2 precipitationScale = 1f;

		[Range(0f, 1f)]
		public float precipitationInitialDensity = 1f;

		[Range(0.01f, 1f)]
		public float precipitationMoveFadePercent = 0.3f;

		/// <summary>
		/// With hdr enabled, ColorUsage lets these colors go above 1, and alpha is shown.
		/// </summary>
		[ColorUsage(showAlpha: true, hdr: true)]
		public Color snowCoverGlobalColor;

		[ColorUsage(showAlpha: true, hdr: true)]
		public Color precipitationColorTint;

		[ColorUsage(showAlpha: true, hdr: true)]
		public Color precipitationNightColorTint;

		public float precipitationMinSpeed = 5f;

		public float precipitationMaxSpeed = 15f;

		[ColorUsage(showAlpha: true, hdr: true)]
		public Color coldUnitsColor;

		public float snowflakeRotationSpeed = 1f;

		public Texture2D precipitationTexture;

		public Texture2D precipitationNoiseTexture;

		[Range(0f, 20f)]
		public float precipitationFlutterFrequency = 1f;

		[Range(0f, 20f)]
		public float precipitationFlutterSpeed = 1f;

		[Range(0f, 20f)]
		public float precipitationFlutterMagnitude = 1f;

		[Range(0f, 20f)]
		public float precipitationWindAffectStrength = 10f;

		/// <summary>
		/// The inspector keeps both near widths at 0.01 or more. The defaults are 10 for clipping
		/// and 20 for alpha.
		/// </summary>
		[Range(0.01f, 20f)]
		public float precipitationNearClipWidth = 10f;

		[Range(0.01f, 20f)]
		public float precipitationNearAlphaWidth = 20f;

		/// <summary>
		/// Range on an int gives a whole-number slider from 20 to 200, and the default of 20 sits
		/// at the low end.
		/// </summary>
		[Range(20f, 200f)]
		public int precipitationDrawCellSize = 20;

		public bool snowEnableScreenPixelIntensityAffect;

		[Range(0f, 10f)]
		public float snowGlobalHeightMultiplier = 1f;

		[Range(0f, 10f)]
		public float snowGlobalPowerMultiplier = 1f;

		public float snowScreenPixelAffectMultiplier = 1f;

		public float snowScreenPixelAffectOffset;

		public float snowInterfaceAlpha = 1f;

		[Range(0f, 1f)]
		public float precipitationInitialPower;

		public bool enableDebug;
	}
}
