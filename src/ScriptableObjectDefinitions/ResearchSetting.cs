/*
 * Serializable research entry with an id and a parentId that links it to another entry, an owner
 * object id, a research time, a price and a tier.
 */
using System;
using Attributes;
using Components.Structs;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct ResearchSetting {
		public int id;
		public int parentId;
		[UniqueIdentifierReference]
		public int ownerObjectId;
		public float researchTime;
		public PriceBaseData price;
		public ResearchTier tier;
	}
}
