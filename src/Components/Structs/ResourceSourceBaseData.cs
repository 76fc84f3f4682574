/*
 * Settings for a resource source; equality depends only on initialAmount.
 */
using System;
using Attributes;
using UnityEngine;
using Utility.EnumsStorage;

namespace Components.Structs
{
	[Serializable]
	public struct ResourceSourceBaseData
	{
		[UniqueIdentifierReference(false)]
		public int emptyView;
		public bool infinite;
		public int initialAmount;
		public ResourceSourceType resourceType;
		
		/// <summary>
		/// The int difference is compared against float.Epsilon, so any difference of 1 or more
		/// means unequal; all other fields are ignored.
		/// </summary>
		public static bool operator != (ResourceSourceBaseData a, ResourceSourceBaseData b) {
			return Mathf.Abs(a.initialAmount - b.initialAmount) > float.Epsilon;
		}
		public static bool operator == (ResourceSourceBaseData a, ResourceSourceBaseData b) {
			return !(a != b);
		}
	}
}
