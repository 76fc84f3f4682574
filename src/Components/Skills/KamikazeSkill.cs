/*
 * Serializable area-damage settings: damage, radius, a falloff coefficient limited to 0.01–1, and
 * an effect id.
 */
using System;
using Attributes;
using UnityEngine;

namespace Components.Skills {
	[Serializable]
	public struct KamikazeSkill {
		public float damage;
		public float radius;
		[Range(.01f,1)]
		public float attenuationCoefficient;
		[UniqueIdentifierReference]
		public int effect;
	}
}
