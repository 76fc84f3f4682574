/*
 * Serializable research entry whose only field is a hidden dummy bool.
 */
using System;
using UnityEngine;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct OilTrapResearch {
		[HideInInspector] public bool dummy;
	}
}
