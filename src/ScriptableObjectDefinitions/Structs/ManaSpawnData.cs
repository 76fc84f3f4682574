/*
 * Carries mana spawn settings that research effects stack by addition.
 */
using System;
using Utility.InterfacesStorage;

namespace ScriptableObjectDefinitions.Structs
{
	[System.Serializable]
	public struct ManaSpawnData : IResearchEffect<ManaSpawnData>
	{
		[UnityEngine.Range(1, 20)]
		public int maxCount;

		[UnityEngine.Range(0, 1)]
		public float chance;

		public int manaPerGroupCount;

		public int minGroupCount;

		public int maxGroupCount;

        /// <summary>
        /// Adds each field into this value in place, so sums can pass the inspector limits:
        /// maxCount 15 plus 10 gives 25, and chance 0.7 plus 0.5 gives 1.2.
        /// </summary>
        public void Aggregate(ManaSpawnData value)
        {
			maxCount += value.maxCount;
			chance += value.chance;
			manaPerGroupCount += value.manaPerGroupCount;
			minGroupCount += value.minGroupCount;
			maxGroupCount += value.maxGroupCount;
        }
    }
}
