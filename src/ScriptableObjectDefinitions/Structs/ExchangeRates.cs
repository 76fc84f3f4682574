/*
 * Holds five float rates, one per resource type, with lookup by type and element-wise addition,
 * multiplication and comparison.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace ScriptableObjectDefinitions.Structs
{
	[Serializable]
	public struct ExchangeRates
	{
		public float foodRate;
		
		public float woodRate;

		public float stoneRate;

		public float ironRate;

		public float moneyRate;

		// we need a redundant parameter to circumvent editor only constructor with 0 arguments
		public ExchangeRates(float value)
		{
			// Every field is then set to value, so new ExchangeRates(2) has all five rates at 2.
			this = default;
			foodRate = value;
			woodRate = value;
			stoneRate = value;
			ironRate = value;
			moneyRate = value;
		}

		/// <summary>
		/// Throws ArgumentOutOfRangeException for a ResourceType outside these five.
		/// </summary>
		public float GetByType(Utility.EnumsStorage.ResourceType type)
		{
			switch (type)
			{
				case Utility.EnumsStorage.ResourceType.Food:
					return foodRate;
				case Utility.EnumsStorage.ResourceType.Wood:
					return woodRate;
				case Utility.EnumsStorage.ResourceType.Stone:
					return stoneRate;
				case Utility.EnumsStorage.ResourceType.Iron:
					return ironRate;
				case Utility.EnumsStorage.ResourceType.Money:
					return moneyRate;
				default:
					throw new ArgumentOutOfRangeException(nameof(type), type, null);
			}
		}

		/// <summary>
		/// The tolerance is float.Epsilon, the smallest positive float, so in practice any
		/// difference counts: 0.1f and 0.1000001f are unequal. == is the plain negation.
		/// </summary>
		public static bool operator !=(ExchangeRates a, ExchangeRates b)
		{
			return math.abs(a.foodRate - b.foodRate) > float.Epsilon ||
			       math.abs(a.woodRate - b.woodRate) > float.Epsilon ||
			       math.abs(a.stoneRate - b.stoneRate) > float.Epsilon ||
			       math.abs(a.ironRate - b.ironRate) > float.Epsilon ||
			       math.abs(a.moneyRate - b.moneyRate) > float.Epsilon;
		}

		public static bool operator ==(ExchangeRates a, ExchangeRates b)
		{
			return !(a != b);
		}

		public static ExchangeRates operator +(ExchangeRates a, ExchangeRates b)
		{
			return new ExchangeRates
			{
				foodRate = a.foodRate + b.foodRate,
				woodRate = a.woodRate + b.woodRate,
				stoneRate = a.stoneRate + b.stoneRate,
				ironRate = a.ironRate + b.ironRate,
				moneyRate = a.moneyRate + b.moneyRate
			};
		}

		/// <summary>
		/// Adds b to every rate: all rates at 1 plus 0.25 gives all rates at 1.25.
		/// </summary>
		public static ExchangeRates operator +(ExchangeRates a, float b)
		{
			return a + new ExchangeRates(b);
		}

		/// <summary>
		/// Multiplies matching rates only: food 2 times food 0.5 gives food 1.
		/// </summary>
		public static ExchangeRates operator *(ExchangeRates a, ExchangeRates b)
		{
			return new ExchangeRates
			{
				foodRate = a.foodRate * b.foodRate,
				woodRate = a.woodRate * b.woodRate,
				stoneRate = a.stoneRate * b.stoneRate,
				ironRate = a.ironRate * b.ironRate,
				moneyRate = a.moneyRate * b.moneyRate
			};
		}
	}
}
