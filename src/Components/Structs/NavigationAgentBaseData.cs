/*
 * Movement settings for a navigation agent, with approximate equality over all four fields.
 */
using System;
using Attributes;
using UnityEngine;

namespace Components.Structs
{
	[Serializable]
	public struct NavigationAgentBaseData
	{
		public float speed;
		public float rotationSpeed;
		public float acceleration;
		[Range(0, 1)]
		public float speedRotationSlowdown;
    
		/// <summary>
		/// Equal only when every field differs by less than float.Epsilon, which in practice means
		/// exactly equal; a NaN in either side makes them unequal.
		/// </summary>
		[ExcludeFromDocs]
		public static bool operator == (NavigationAgentBaseData a, NavigationAgentBaseData b) {
			return Mathf.Abs(a.speed - b.speed) < float.Epsilon &&
				   Mathf.Abs(a.rotationSpeed - b.rotationSpeed) < float.Epsilon &&
				   Mathf.Abs(a.acceleration - b.acceleration) < float.Epsilon &&
				   Mathf.Abs(a.speedRotationSlowdown - b.speedRotationSlowdown) < float.Epsilon;
		}
		[ExcludeFromDocs]
		public static bool operator != (NavigationAgentBaseData a, NavigationAgentBaseData b) {
			return !(a == b);
		}
	}
}
