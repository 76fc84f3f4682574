/*
 * Describes a trade of one resource amount for another; only the sell side becomes price data
 * here.
 */
using System;
using Utility;
using Utility.EnumsStorage;

namespace Components.Structs
{
	[Serializable]
	public struct MarketDeal
	{
		public ResourceType TypeToSell;
		public int ValueToSell;
        
		public ResourceType TypeToBuy;
		public int ValueToBuy;
        
        
		public PriceBaseData GetSellPriceData()
		{
			// Starts from all-zero prices, so only the field matching TypeToSell becomes nonzero:
			// selling 40 Wood gives woodPrice 40 and every other price 0, and a type with no case
			// returns all zeros.
			PriceBaseData sellData = default;
            
			switch (TypeToSell)
			{
				case ResourceType.Food:
					sellData.foodPrice += ValueToSell;
					break;
				case ResourceType.Wood:
					sellData.woodPrice = ValueToSell;
					break;
				case ResourceType.Stone:
					sellData.stonePrice = ValueToSell;
					break;
				case ResourceType.Iron:
					sellData.ironPrice = ValueToSell;
					break;
				case ResourceType.Money:
					sellData.moneyPrice = ValueToSell;
					break;
			}

			return sellData;
		}
	}
}
