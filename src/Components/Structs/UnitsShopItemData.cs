/*
 * Shop entry for training a unit, with value equality and a matching hash.
 */
using System;
using Attributes;

namespace Components.Structs
{
	[Serializable]
	public struct UnitsShopItemData : IEquatable<UnitsShopItemData>
	{
		[UniqueIdentifierReference(false)]
		public int UnitId;
		public float TimeToTrain;
		public int PanelIndex;

		public bool Equals (UnitsShopItemData other) {
			return UnitId == other.UnitId && TimeToTrain.Equals(other.TimeToTrain) &&
					PanelIndex == other.PanelIndex;
		}
		public override bool Equals (object obj) {
			return obj is UnitsShopItemData data && Equals(data);
		}

		/// <summary>
		/// Folds the fields with multiply-by-397-then-xor, wrapping on overflow inside unchecked;
		/// equal items hash equally because the same three fields feed Equals.
		/// </summary>
		public override int GetHashCode () {
			unchecked {
				var hashCode = UnitId;
				hashCode = (hashCode * 397) ^ TimeToTrain.GetHashCode();
				hashCode = (hashCode * 397) ^ PanelIndex;
				return hashCode;
			}
		}
	}
}
