/*
 * Serializable unit group: an array of unit items and a power value limited to 1–100.
 */
using System;
using UnityEngine;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct UnitGroup {
		public UnitGroupItem[] units;
		[Range(1, 100)] public int power;
	}
}
