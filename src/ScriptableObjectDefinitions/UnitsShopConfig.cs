/*
 * Asset holding the list of unit shop chains, kept in list order.
 */
using System.Collections.Generic;
using Components.Structs;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
	[CreateAssetMenu(fileName = "UnitsShopConfig", menuName = "DNO/Settings/Create UnitsShopConfig data", order = 0)]
	public class UnitsShopConfig : ScriptableObject
	{
		public List<UnitsShopChain> unitShopChains;
	}
}
