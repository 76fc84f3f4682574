/*
 * Entity component holding loitering and patrol timing for enemies; the loitering delay is a
 * float2 range.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.Structs {
	[Serializable]
	public struct EnemyBaseData : IComponentData {
		public float2 loiteringDelayTimeRange;
		public float loiteringRadius;
		public float beginPatrolDelay;
		public float patrolMinDelay;
		public float patrolMaxDelay;
	}
}
