/*
 * Settings for a resource producer, with hand-written equality over its rule fields.
 */
using System;
using Attributes;
using UnityEngine;
using Utility.EnumsStorage;

namespace Components.Structs
{
	[Serializable]
	public struct ProducerBaseData
	{
		public float produceSpeed;
		[Tooltip("Minimum count of produced resource for transfer")]
		public int minimumProduceCount;
		public ResourceType type;
		/// <summary>
		/// The inspector limits this to 1 through 20; code can still assign other values.
		/// </summary>
		[Range(1, 20)]
		public float resourceSourceMultiplier;
		[Tooltip("Amount of another resource, required for produce `minimumProduceCount`")]
		public int requiredAmount;
		public ResourceType requiredType;
		public bool requireAnotherResourceForProduce;
		public bool allowPause;

		/// <summary>
		/// Unequal if type, counts, flags or required type differ, or if produceSpeed differs by
		/// more than float.Epsilon; resourceSourceMultiplier is not compared, so records differing
		/// only there count as equal.
		/// </summary>
		public static bool operator != (ProducerBaseData a, ProducerBaseData b) {
			return a.type != b.type ||
				   a.minimumProduceCount != b.minimumProduceCount ||
				   Mathf.Abs(a.produceSpeed - b.produceSpeed) > float.Epsilon ||
				   a.requireAnotherResourceForProduce != b.requireAnotherResourceForProduce ||
				   a.allowPause != b.allowPause ||
				   a.requiredAmount != b.requiredAmount ||
				   a.requiredType != b.requiredType;
		}
		public static bool operator == (ProducerBaseData a, ProducerBaseData b) {
			return !(a != b);
		}
	}
}
