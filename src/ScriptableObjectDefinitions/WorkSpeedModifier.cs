/*
 * Serializable pair of a citizen type and a float work-speed modifier, so each citizen type can
 * carry its own rate.
 */
using System;
using Utility;
using UnityEngine;
using EnumsStorage = Utility.EnumsStorage;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct WorkSpeedModifier {
		public EnumsStorage.CitizenType type;
		[Tooltip("Default modifier is 1 if you need to slowdown work speed to 5% set to 0.95, if you want to speedup work speed set to 1.05")]
		public float modifier;
	}
}
