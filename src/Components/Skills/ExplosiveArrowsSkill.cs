/*
 * Serializable tuning data for an explosive-arrows skill: how long it lasts, its cooldown, an
 * explosion prefab id, and the blast radius and falloff coefficient.
 */
using System;
using Attributes;
using UnityEngine;

namespace Components.Skills {
	[Serializable]
	public struct ExplosiveArrowsSkill {
		public float duration;
		public float cooldown;
		[UniqueIdentifierReference]
		public int explosionPrefab;
		public float affectRadius;
		[Range(.01f,1)]
		public float explosionAttenuationCoefficient;
	}
}
