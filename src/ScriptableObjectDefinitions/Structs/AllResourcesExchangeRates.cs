/*
 * Groups one ExchangeRates row per resource (food, wood, stone, iron and money), giving five by
 * five rates. GetByType picks the row for a resource. The operators work row by row by delegating
 * to ExchangeRates, so comparison tolerance and element-wise math come from there.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace ScriptableObjectDefinitions.Structs
{
	[Serializable]
	public struct AllResourcesExchangeRates
	{
		public ExchangeRates foodRates;
		
		public ExchangeRates woodRates;
		
		public ExchangeRates stoneRates;
		
		public ExchangeRates ironRates;
		
		public ExchangeRates moneyRates;

		// we need a redundant parameter to circumvent editor only constructor with 0 arguments
		public AllResourcesExchangeRates(float value)
		{
			// Zeroes every field first, then fills each row with the same value, so new
			// AllResourcesExchangeRates(1) sets all 25 rates to 1.
			this = default;
			foodRates = new ExchangeRates(value);
			woodRates = new ExchangeRates(value);
			stoneRates = new ExchangeRates(value);
			ironRates = new ExchangeRates(value);
			moneyRates = new ExchangeRates(value);
		}

		/// <summary>
		/// Any ResourceType other than the five listed throws ArgumentOutOfRangeException.
		/// </summary>
		public ExchangeRates GetByType(Utility.EnumsStorage.ResourceType type)
		{
			switch (type)
			{
				case Utility.EnumsStorage.ResourceType.Food:
					return foodRates;
				case Utility.EnumsStorage.ResourceType.Wood:
					return woodRates;
				case Utility.EnumsStorage.ResourceType.Stone:
					return stoneRates;
				case Utility.EnumsStorage.ResourceType.Iron:
					return ironRates;
				case Utility.EnumsStorage.ResourceType.Money:
					return moneyRates;
				default:
					throw new ArgumentOutOfRangeException(nameof(type), type, null);
			}
		}

		/// <summary>
		/// True as soon as one row differs under the != of ExchangeRates. == is its negation.
		/// </summary>
		public static bool operator !=(AllResourcesExchangeRates a, AllResourcesExchangeRates b)
		{
			return a.foodRates != b.foodRates || a.woodRates != b.woodRates || a.stoneRates != b.stoneRates || a.ironRates != b.ironRates || a.moneyRates != b.moneyRates;
		}

		public static bool operator ==(AllResourcesExchangeRates a, AllResourcesExchangeRates b)
		{
			return !(a != b);
		}

		public static AllResourcesExchangeRates operator +(AllResourcesExchangeRates a, AllResourcesExchangeRates b)
		{
			return new AllResourcesExchangeRates
			{
				foodRates = a.foodRates + b.foodRates,
				woodRates = a.woodRates + b.woodRates,
				stoneRates = a.stoneRates + b.stoneRates,
				ironRates = a.ironRates + b.ironRates,
				moneyRates = a.moneyRates + b.moneyRates
			};
		}

		/// <summary>
		/// Adds b to each of the 25 rates: every rate at 1 plus 0.5 gives every rate at 1.5.
		/// </summary>
		public static AllResourcesExchangeRates operator +(AllResourcesExchangeRates a, float b)
		{
			return a + new AllResourcesExchangeRates(b);
		}

		/// <summary>
		/// Multiplies rate by rate rather than as a matrix product: the food row's wood rate 2
		/// times 3 gives 6.
		/// </summary>
		public static AllResourcesExchangeRates operator *(AllResourcesExchangeRates a, AllResourcesExchangeRates b)
		{
			return new AllResourcesExchangeRates
			{
				foodRates = a.foodRates * b.foodRates,
				woodRates = a.woodRates * b.woodRates,
				stoneRates = a.stoneRates * b.stoneRates,
				ironRates = a.ironRates * b.ironRates,
				moneyRates = a.moneyRates * b.moneyRates
			};
		}
	}
}
