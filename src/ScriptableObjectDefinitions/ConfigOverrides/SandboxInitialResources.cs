/*
 * Serializable starting amounts for a sandbox game: people, food, wood, stone, iron, money and
 * souls.
 */
using System;

namespace ScriptableObjectDefinitions.ConfigOverrides {
	[Serializable]
	public struct SandboxInitialResources {
		public int initialPeople;
		public int food;
		public int wood;
		public int stone;
		public int iron;
		public int money;
		public int souls;
	}
}
