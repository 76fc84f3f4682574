/*
 * Weights each build resource price by a coefficient to get the total work needed for a price,
 * optionally adding repair work. One overload unpacks a PriceBaseData into the other.
 */
using System;
using Components.Structs;
using Unity.Mathematics;
using UnityEngine;

namespace ScriptableObjectDefinitions.Structs
{
	[Serializable]
	public struct BuildResourcesCoefficients
	{
		public float woodCoefficient;

		public float stoneCoefficient;

		public float ironCoefficient;

		public float moneyCoefficient;

		public float spiritCoefficient;

		public float bonesCoefficient;

		public float GetTotalWorkAmountForPrice(PriceBaseData priceBaseData, bool withRepairPrice)
		{
			return GetTotalWorkAmountForPrice(priceBaseData.woodPrice, priceBaseData.stonePrice, priceBaseData.ironPrice, priceBaseData.moneyPrice, priceBaseData.spiritPrice, priceBaseData.bonesPrice, priceBaseData.workAmountPrice, priceBaseData.workAmountPriceRepair, priceBaseData.totalWorkAmountMultiplier, priceBaseData.totalRepairWorkAmountMultiplier, withRepairPrice);
		}

		/// <summary>
		/// Each price is multiplied by its coefficient, the products are summed with
		/// workAmountPrice, and the total is scaled by totalWorkAmountMultiplier; the scaled repair
		/// amount is added only when asked. For example, wood 10 at 2, stone 5 at 1 and
		/// workAmountPrice 3 with multiplier 1.5 give 42. Adding repair 4 at multiplier 2 gives 50.
		/// </summary>
		public float GetTotalWorkAmountForPrice(float woodPrice, float stonePrice, float ironPrice, float moneyPrice, float spiritPrice, float bonesPrice, float workAmountPrice, float workAmountPriceRepair, float totalWorkAmountMultiplier, float totalRepairWorkAmountMultiplier, bool withRepairPrice)
		{
			return totalWorkAmountMultiplier * (woodPrice * woodCoefficient + stonePrice * stoneCoefficient + ironPrice * ironCoefficient + moneyPrice * moneyCoefficient + spiritPrice * spiritCoefficient + bonesPrice * bonesCoefficient + workAmountPrice) + totalRepairWorkAmountMultiplier * (withRepairPrice ? workAmountPriceRepair : 0f);
		}
	}
}
