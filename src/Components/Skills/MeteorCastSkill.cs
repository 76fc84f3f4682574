/*
 * Serializable settings for a meteor cast skill, in three parts: cast timing with a minimum and
 * maximum range and an animation type; the falling meteor, given as an explosion prefab id, 3D
 * speed, spawn height, damage, radius and falloff; and a target marker effect id.
 */
using System;
using Attributes;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components.Skills {
	[Serializable]
	public struct MeteorCastSkill {
		public float castDuration;
		public float applyDelay;
		public float cooldown;
		/// <summary>
		/// castRangeMin and castRangeMax bound the cast distance from both sides, so keep min no
		/// greater than max.
		/// </summary>
		public float castRangeMin;
		public float castRangeMax;
		public EnumsStorage.AnimationType animationType;
		[UniqueIdentifierReference]
		[Space(10)]
		public int explosionPrefab;
		public float3 speed;
		public float spawnHeight;
		public float damage;
		public float damageRadius;
		/// <summary>
		/// Range keeps the inspector value between 0.01 and 1, so a zero coefficient cannot be
		/// chosen there.
		/// </summary>
		[Range(.01f,1)]
		public float attenuationCoefficient;
		[Space(10)]
		[UniqueIdentifierReference]
		public int targetEffect;
	}
}
