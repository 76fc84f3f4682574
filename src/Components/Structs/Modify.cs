/*
 * Modifier structs that stack by addition and are then applied by multiplication to base stats.
 * The float constructors fill every field with one value, and adding a plain number adds it to
 * every field. Each * operator takes the base record by value, scales the modified fields and
 * returns that copy, so the caller's record is not changed. CitizensLifecycleModify multiplies two
 * modifiers instead of a base record, and TowerUnitModify offers tolerance-based equality instead
 * of an apply step.
 */
using System;
using System.Runtime.CompilerServices;
using Attributes;
using Unity.Mathematics;

namespace Components.Structs
{
	[Serializable]
	public struct UnitModify
	{
		public float damage;
		public float maxAttackRange;
		public float maxTargetSearchRange;
		public float attackRate;

		/// <summary>
		/// Sets all four factors to value; new UnitModify(1) leaves stats unchanged when applied
		/// with *.
		/// </summary>
		public UnitModify(float value) {
			this = default;
			damage = value;
			maxAttackRange = value;
			maxTargetSearchRange = value;
			attackRate = value;
		}
		/// <summary>
		/// Field-wise sum, so modifiers of 0.2 and 0.3 stack to 0.5 rather than compounding.
		/// </summary>
		[ExcludeFromDocs]
		public static UnitModify operator + (UnitModify a, UnitModify b) {
			return new UnitModify {
				damage = a.damage + b.damage,
				maxAttackRange = a.maxAttackRange + b.maxAttackRange,
				maxTargetSearchRange = a.maxTargetSearchRange + b.maxTargetSearchRange,
				attackRate = a.attackRate + b.attackRate
			};
		}

		/// <summary>
		/// Adding 0.1 raises each of the four fields by 0.1.
		/// </summary>
		[ExcludeFromDocs]
		public static UnitModify operator + (UnitModify a, float b) {
			return a + new UnitModify(b);
		}
		/// <summary>
		/// Scales damage and both ranges by their own factors, while the attackRate factor scales
		/// both attackRate and applyDelay, so a factor of 2 doubles each; other fields are copied
		/// from a unchanged.
		/// </summary>
		[ExcludeFromDocs]
		public static UnitBaseData operator * (UnitBaseData a, UnitModify b) {
			var newAttackRate = a.attackRate * b.attackRate;
			var newApplyDelay = a.applyDelay * b.attackRate;
			var result = a;
			result.damage = a.damage * b.damage;
			result.maxAttackRange = a.maxAttackRange * b.maxAttackRange;
			result.maxTargetSearchRange = a.maxTargetSearchRange * b.maxTargetSearchRange;
			result.attackRate = newAttackRate;
			result.applyDelay = newApplyDelay;
			return result;
		}
    }

	[Serializable]
	public struct MoveSpeedModify
	{
		public float speedModify;
		public float rotationSpeedModify;
		public float accelerationModify;
		public float speedRotationSlowdownModify;

		/// <summary>
		/// Sets all four factors to value; 1 is the neutral factor for the * operator below.
		/// </summary>
		public MoveSpeedModify(float value) {
			this = default;
			speedModify = value;
			rotationSpeedModify = value;
			accelerationModify = value;
			speedRotationSlowdownModify = value;
		}
		/// <summary>
		/// Field-wise sum of two modifiers, so stacked bonuses add rather than multiply.
		/// </summary>
		[ExcludeFromDocs]
		public static MoveSpeedModify operator + (MoveSpeedModify a, MoveSpeedModify b) {
			return new MoveSpeedModify() {
				speedModify = a.speedModify + b.speedModify,
				rotationSpeedModify = a.rotationSpeedModify + b.rotationSpeedModify,
				accelerationModify = a.accelerationModify + b.accelerationModify,
				speedRotationSlowdownModify = a.speedRotationSlowdownModify + b.speedRotationSlowdownModify
			};
		}
		[ExcludeFromDocs]
		public static MoveSpeedModify operator + (MoveSpeedModify a, float b) {
			return a + new MoveSpeedModify(b);
		}
		/// <summary>
		/// Scales the four movement fields of the copy a and returns it; a speed of 4 with
		/// speedModify 1.5 gives 6.
		/// </summary>
		[ExcludeFromDocs]
		public static NavigationAgentBaseData operator * (NavigationAgentBaseData a, MoveSpeedModify b) {
			a.speed *= b.speedModify;
			a.rotationSpeed *= b.rotationSpeedModify;
			a.acceleration *= b.accelerationModify;
			a.speedRotationSlowdown *= b.speedRotationSlowdownModify;
			return a;
		}
    }

	[Serializable]
	public struct ProducerModify
	{
		public float produceSpeed;

		/// <summary>
		/// A value of 1 leaves produceSpeed unchanged when applied.
		/// </summary>
		public ProducerModify(float value) {
			this = default;
			produceSpeed = value;
		}
		[ExcludeFromDocs]
		public static ProducerModify operator + (ProducerModify a, ProducerModify b) {
			return new ProducerModify() {
				produceSpeed = a.produceSpeed + b.produceSpeed
			};
		}
		[ExcludeFromDocs]
		public static ProducerModify operator + (ProducerModify a, float b) {
			return a + new ProducerModify(b);
		}
		
		/// <summary>
		/// Scales only produceSpeed and passes the other producer fields through; speed 2 with
		/// factor 0.5 gives 1.
		/// </summary>
		[ExcludeFromDocs]
		public static ProducerBaseData operator * (ProducerBaseData a, ProducerModify b) {
			a.produceSpeed *= b.produceSpeed;
			return a;
		}
    }

	[Serializable]
	public struct CitizensLifecycleModify
	{
		public float bornCoefficient;
		public float consumeFoodCountPerTick;
		public float workersPerformancePerSecond;

		/// <summary>
		/// Sets all three fields to value; new CitizensLifecycleModify(1) is the neutral factor for
		/// the * below.
		/// </summary>
		public CitizensLifecycleModify (float value) {
			this = default;
			bornCoefficient = value;
			consumeFoodCountPerTick = value;
			workersPerformancePerSecond = value;
		}
		
		public static CitizensLifecycleModify operator + (CitizensLifecycleModify a, CitizensLifecycleModify b) {
			return new CitizensLifecycleModify() {
				bornCoefficient = a.bornCoefficient + b.bornCoefficient,
				consumeFoodCountPerTick = a.consumeFoodCountPerTick + b.consumeFoodCountPerTick,
				workersPerformancePerSecond = a.workersPerformancePerSecond + b.workersPerformancePerSecond
			};
		}
		public static CitizensLifecycleModify operator + (CitizensLifecycleModify a, float b) {
			return a + new CitizensLifecycleModify(b);
		}
		/// <summary>
		/// Field-wise product, so factors compose: 1.2 times 0.5 gives 0.6 in each field.
		/// </summary>
		public static CitizensLifecycleModify operator * (CitizensLifecycleModify a, CitizensLifecycleModify b) {
			return new CitizensLifecycleModify() {
				bornCoefficient = a.bornCoefficient * b.bornCoefficient,
				consumeFoodCountPerTick = a.consumeFoodCountPerTick * b.consumeFoodCountPerTick,
				workersPerformancePerSecond = a.workersPerformancePerSecond * b.workersPerformancePerSecond
			};
		}
	}

	[Serializable]
	public struct ResourceSourceModify
	{
		public int initialAmount;

		public ResourceSourceModify (int value) {
			initialAmount = value;
		}
		
		public static ResourceSourceModify operator + (ResourceSourceModify a, ResourceSourceModify b) {
			return new ResourceSourceModify() {
				initialAmount = a.initialAmount + b.initialAmount,
			};
		}
		/// <summary>
		/// Adds b straight to initialAmount, the only field.
		/// </summary>
		public static ResourceSourceModify operator + (ResourceSourceModify a, int b) {
			return new ResourceSourceModify() {
				initialAmount = a.initialAmount + b
			};
		}
		/// <summary>
		/// Integer multiply: initialAmount 100 with factor 2 gives 200, and a factor of 0 gives 0.
		/// </summary>
		public static ResourceSourceBaseData operator * (ResourceSourceBaseData a, ResourceSourceModify b) {
			a.initialAmount *= b.initialAmount;
			return a;
		}
	}

	[Serializable]
	public struct TowerUnitModify
	{
		public float damage;
		public float range;
		public float fogAffect;

		/// <summary>
		/// All three fields take the same value.
		/// </summary>
		public TowerUnitModify (float value) {
			damage = value;
			range = value;
			fogAffect = value;
		}

		public static TowerUnitModify operator + (TowerUnitModify a, TowerUnitModify b) {
			return new TowerUnitModify {
				damage = a.damage + b.damage,
				range = a.range + b.range,
				fogAffect = a.fogAffect + b.fogAffect
			};
		}
		
		/// <summary>
		/// Unequal when any field differs by more than float.Epsilon, the smallest positive float,
		/// so practically any difference counts; == is the negation.
		/// </summary>
		public static bool operator != (TowerUnitModify a, TowerUnitModify b) {
			return math.abs(a.damage - b.damage) > float.Epsilon ||
				   math.abs(a.range - b.range) > float.Epsilon ||
				   math.abs(a.fogAffect - b.fogAffect) > float.Epsilon;
		}
		public static bool operator == (TowerUnitModify a, TowerUnitModify b) {
			return !(a != b);
		}
	}
}
