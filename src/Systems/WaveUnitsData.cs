/*
 * One wave unit entry: a prefab identifier, a count and a health increase multiplier.
 */
using Attributes;
using UnityEngine;


namespace Systems
{
	[System.Serializable]
	public struct WaveUnitsData
	{
		[UniqueIdentifierReference(true)] public int prefab;
		public int count;
		public float increaseHealthMultiplier;
	}
}
