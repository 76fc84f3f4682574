/*
 * Describes enemy waves as an asset. Each wave sets its spawn time, prediction and notification,
 * repeats, and growth of unit count and health, and splits into components by spawn side. Each
 * component holds units and timed sub-waves. Wave, WaveComponent and SubWave are classes, so all
 * code holding one of them shares a single instance.
 */
using System;
using Systems;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
	[Serializable]
	[CreateAssetMenu(fileName = "wavesConfigDefinition", menuName = "DNO/Settings/Waves Config", order = 0)]
	public class WavesConfig : ScriptableObject
	{
		public WavesMode waveCounterMode;

		public Vector2 wavesTarget;

		public Wave[] waves;
	}

	[Serializable]
	public class Wave
	{
		public int waveId;

		public WaveType waveType;

		public float spawnTime;

		public PredictionMode predictionMode;

		public float predictionTimerOffset;

		public WaveNotificationType notificationType;

		public RepeatType repeatMode;

		public int repeatCount;

		public float repeatInterval;

		public bool preserveSpawnPoint;

		public RepeatType increaseCountMode;

		public int increaseCountInterval;

		public int increaseCountWaveStart;

		public int increaseCountWaveEnd;

		public float increaseCountMultiplier;

		/// <summary>
		/// EndlessOverride turns Infinite into None here, on an instantiated copy, unless its
		/// waveUnitsHealthIncrease flag is set.
		/// </summary>
		public HealthIncreaseMode increaseHealthMode;

		public int increaseHealthInterval;

		public int increaseHealthWaveStart;

		public float increaseHealthPowerMultiplier;

		public WaveComponent[] waveComponents;
	}

	[Serializable]
	public class WaveComponent
	{
		public int waveComponentId;

		public WaveSide spawnSide;

		public int maximumFrontLength;

		public bool usePointsFromAnotherWaveComponent;

		public int inheritPointsFromWave;

		public int inheritPointsFromWaveComponent;

		public WaveUnitsData[] unitsInWave;

		public SubWave[] subWaves;
	}

	[Serializable]
	public class SubWave
	{
		public int subWaveId;

		public float spawnOffset;

		public WaveUnitsData[] unitsInWave;
	}
}
