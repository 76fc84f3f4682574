/*
 * Serializable footprint of a navigation obstacle, as a width and length.
 */
using System;

namespace Components.Structs {
	[Serializable]
	public struct NavigationObstacleBaseData {
		public float width;
		public float length;
	}
}
