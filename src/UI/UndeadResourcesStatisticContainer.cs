/*
 * Serializable set of undead resource counts; Zombies sums the three zombie sources, e.g. 2, 3 and
 * 1 give 6.
 */
using System;

namespace UI
{
	[Serializable]
	public struct UndeadResourcesStatisticContainer
	{
		public int zombiesByBurial;
		public int zombiesByCorpses;
		public int zombiesByCemetery;
		public int spirit;
		public int bones;
		public int zombieToBones;
		public int Zombies => zombiesByBurial + zombiesByCorpses + zombiesByCemetery;
	}
}
