/*
 * Serializable splash settings: an area radius and a 2D offset for the splash centre.
 */
using System;
using Unity.Mathematics;

namespace Components.Skills {
	[Serializable]
	public struct SplashSkill {
		public float splashRadius;
		public float2 splashOffset;
	}
}
