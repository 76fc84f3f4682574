/*
 * Serializable settings for a summon skill. The chosen mode determines which spawn fields apply:
 * the batch count and batch-radius band are tagged to depend on RandomInCircle. Each batch spawns
 * a random count of one prefab inside its own area radius band. The common timing, range,
 * animation and effect fields apply in both modes.
 */
using System;
using Attributes;
using UnityEngine;
using UnityEngine.Serialization;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components.Skills {
	[Serializable]
	public struct SummonSkill {
		[Tooltip("AroundTarget - find target in cast radius and summon in point. RandomInCircle - if any target in radius, spawn batches in specified circle.")] 
		public SummonMode mode;
		
		/// <summary>
		/// Marked with ValueDependField on mode and RandomInCircle, like the two radius fields
		/// below.
		/// </summary>
		[ValueDependField("mode", SummonMode.RandomInCircle)] 
		public int spawnBatchesCount;
		
		[Tooltip("Radius within which will be chosen spawn anchor point for every spawn batch (min value)"), ValueDependField("mode", SummonMode.RandomInCircle)] 
		public float batchesSpawnRadiusMin;
		[Tooltip("Radius within which will be chosen spawn anchor point for every spawn batch (max value)"), ValueDependField("mode", SummonMode.RandomInCircle)] 
		public float batchesSpawnRadiusMax;
		
		[UniqueIdentifierReference][Header("Batch properties")]
		public int prefab;
		/// <summary>
		/// Min(1) keeps both batch counts at one or more in the inspector; the min value should not
		/// exceed the max value.
		/// </summary>
		[Min(1)]
		public int countInBatchMin;
		[Min(1)]
		public int countInBatchMax;
		/// <summary>
		/// FormerlySerializedAs keeps values saved as spawnRadiusMin and spawnRadiusMax; Min(1)
		/// stops either radius going below one.
		/// </summary>
		[Tooltip("Radius of area where batch elements will spawn (min value)"),Min(1), FormerlySerializedAs("spawnRadiusMin")] 
		public float batchSpawnAreaRadiusMin;
		[Tooltip("Radius of area where batch elements will spawn (max value)"),Min(1), FormerlySerializedAs("spawnRadiusMax")] 
		public float batchSpawnAreaRadiusMax;
		
		[Header("Common properties")]
		public float castDuration;
		public float applyDelay;
		public float cooldown;
		[FormerlySerializedAs("castRange")]public float castRangeMax;
		public EnumsStorage.AnimationType animationType;
		[UniqueIdentifierReference]
		public int effect;
		/// <summary>
		/// Min(0) keeps the effect lifetime from going negative in the inspector.
		/// </summary>
		[Min(0)]
		public float effectLifetime;

		/// <summary>
		/// Unity serializes this enum by its underlying value, so AroundTarget is stored as 0 and
		/// RandomInCircle as 1.
		/// </summary>
		public enum SummonMode {
			AroundTarget,
			RandomInCircle
		}
	}
}
