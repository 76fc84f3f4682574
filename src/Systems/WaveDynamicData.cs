/*
 * Runtime wave state: next spawn time, spawn count, count and health increases, and an Entity for
 * the active wave.
 */
using Unity.Entities;
using UnityEngine;

namespace Systems
{
	[System.Serializable]
	public struct WaveDynamicData
	{
		public float nextSpawnTime;
		public int spawnsCount;
		public float countIncrease;
		public int healthIncrease;
		public Entity activeWaveReference;
	}
}
