/*
 * Serializable flight values for one shot situation: a float2 speed, a float2 peak and a peak
 * spread limited to 0–1.
 */
using System;
using UnityEngine;

namespace Components.Structs {
	[Serializable]
	public struct ProjectileShootData   {
		public Unity.Mathematics.float2 speed;
		public Unity.Mathematics.float2 peek;
		[Range(0,1)]
		public float peekSpread;
	}
}
