/*
 * Serializable meteorite spell settings: cost and obelisk level, spawn height, 3D speed, damage
 * with radius and a 0.01–1 falloff coefficient, and four prefab ids. Two AnimationCurve fields
 * hold managed references, so copies of this struct share the same curve objects.
 */
using System;
using Attributes;
using Unity.Mathematics;
using UnityEngine;

namespace Components.Structs {
	[Serializable]
	public struct MeteoriteSpellData {
		public int meteoriteCost;
		public int meteoriteObeliskLevel;
		public float meteoriteHeight;
		public float3 meteoriteSpeed;
		public float meteoriteRadius;
		public float meteoriteDamage;
		/// <summary>
		/// Range limits the falloff coefficient to 0.01–1 in the inspector.
		/// </summary>
		[Range(.01f,1)] 
		public float meteoriteAttenuationCoefficient;
		[UniqueIdentifierReference]
		public int meteoriteTarget;
		[UniqueIdentifierReference]
		public int meteoriteFinalTarget;
		[UniqueIdentifierReference]
		public int meteorite;
		[UniqueIdentifierReference]
		public int meteoriteExplosion;
		
		public AnimationCurve meteoriteFlyCameraShakeCurve;
		public AnimationCurve meteoriteExplosionCameraShakeCurve;
	}
}
