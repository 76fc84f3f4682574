/*
 * Collision state for one object: an int4 bound, position, forward, group, radius, mass, delayed
 * and current modifiers with their byte signs, a heavy layer and a fight flag.
 */
using System;
using Unity.Mathematics;

namespace Utility
{
	[Serializable]
	public struct CollisionHelperData
	{
		public int4 bound;
		public float2 position;
		public float2 forward;
		public int groupId;
		public float radius;
		public float mass;
		public float delayModify;
		public float currentModify;
		public byte delaySign;
		public byte currentSign;
		public byte heavyLayer;
		public bool isInFight;
	}
}
