/*
 * Combat, targeting and presentation settings for a unit; inspector attributes limit or hide some
 * fields, and Equals compares most fields one by one.
 */
using System;
using Attributes;
using Unity.Mathematics;
using UnityEngine;
using Utility.EnumsStorage;

namespace Components.Structs
{
	[Serializable]
	public struct UnitBaseData
	{
		public float damage;
		public float minAttackRange;
		public float maxAttackRange;
		public float maxTargetSearchRange;
		public float attackRate;
		public float applyDelay;
		/// <summary>
		/// The inspector limits this to 0 through 1.
		/// </summary>
		[Range(0, 1f)]
		public float fightCollisionResistance;
		public bool disbandDisabled;


		[BetterEnum(typeof(UnitType), null)]
		public UnitType type;
		[BetterEnum(typeof(WeaponType), null)]
		public WeaponType weaponType;
		[UniqueIdentifierReference(false)]
		public int towerViewObjectId;
		[UniqueIdentifierReference(false)]
		[Header("Additional corpses view object id (used only if people price greater than 1)")]
		[Tooltip("Additional corpses view object id (used only if people price greater than 1)")]
		public int ghostCorpseModel;
		[UniqueIdentifierReference(false)]
		public int resurrectedPrefab;
		public float2 hungryAddition;
		public float3 effectPoint;
		public float deadToZombieTime;

		[Header("ONLY FOR MELEE HIT VISUALS")]
		public float2 hitEffectOffset;
		[UniqueIdentifierReference(false)]
		public int hitEffect;

		/// <summary>
		/// The inspector limits the angle below to 0 through 360.
		/// </summary>
		[Header("UTILITY")]
		[Range(0, 360f)]
		public float rangeUnitDefendDetectionAngle;
		[HideInInspector]
		public float rangeUnitDefendDetectionAngleHalf;
		public float rangeUnitSearchRangeDelta;
		[HideInInspector]
		public float rangeUnitSearchRangeDeltaSquared;
		[Header("ONLY FOR ENEMIES")]
		public float attackTriggerRadius;

		public int powerLevel;
		/// <summary>
		/// Uses float.Equals, so values must match exactly and NaN equals NaN, unlike ==.
		/// fightCollisionResistance, disbandDisabled and resurrectedPrefab are not compared, so a
		/// field only affects the result once it has a clause here. This overload does not override
		/// object.Equals, so boxed comparisons fall back to ValueType.Equals.
		/// </summary>
		public bool Equals (UnitBaseData other) {
			return damage.Equals(other.damage) &&
				   minAttackRange.Equals(other.minAttackRange) &&
				   maxAttackRange.Equals(other.maxAttackRange) &&
				   maxTargetSearchRange.Equals(other.maxTargetSearchRange) &&
				   attackRate.Equals(other.attackRate) &&
				   applyDelay.Equals(other.applyDelay) &&
				   type == other.type &&
				   weaponType == other.weaponType &&
				   towerViewObjectId == other.towerViewObjectId &&
				   ghostCorpseModel == other.ghostCorpseModel &&
				   hungryAddition.Equals(other.hungryAddition) &&
				   effectPoint.Equals(other.effectPoint) &&
				   deadToZombieTime.Equals(other.deadToZombieTime) &&
				   hitEffectOffset.Equals(other.hitEffectOffset) &&
				   hitEffect == other.hitEffect &&
				   rangeUnitDefendDetectionAngle.Equals(other.rangeUnitDefendDetectionAngle) &&
				   rangeUnitDefendDetectionAngleHalf.Equals(other.rangeUnitDefendDetectionAngleHalf) &&
				   rangeUnitSearchRangeDelta.Equals(other.rangeUnitSearchRangeDelta) &&
				   rangeUnitSearchRangeDeltaSquared.Equals(other.rangeUnitSearchRangeDeltaSquared) &&
				   attackTriggerRadius.Equals(other.attackTriggerRadius) &&
				   powerLevel == other.powerLevel;
		}
	}
}
