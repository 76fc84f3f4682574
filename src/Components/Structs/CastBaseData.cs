/*
 * Serializable caster settings: search and cast radii, cast rate, apply delay, and effect ids with
 * lifetimes for the caster itself and for the target.
 */
using System;
using Attributes;

namespace Components.Structs {
	[Serializable]
	public struct CastBaseData {
		public float searchRadius;
		public float castRadius;
		public float castRate;
		public float applyDelay;
		[UniqueIdentifierReference]
		public int selfCastEffect;
		public float selfEffectLifetime;
		[UniqueIdentifierReference]
		public int targetCastEffect;
		public float targetEffectLifetime;
		
	}
}
