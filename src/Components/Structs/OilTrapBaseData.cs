/*
 * Serializable oil trap settings: damage, a corner damage coefficient limited to 0.01–1, cooldown
 * and a visual prefab id.
 */
using System;
using Attributes;
using UnityEngine;

namespace Components.Structs {
	[Serializable]
	public struct OilTrapBaseData {
		public float damage;
		[Range(.01f,1)]
		public float cornerDamageCoefficient;
		public float cooldown;
		[UniqueIdentifierReference]
		public int visualPrefab;
		/// <summary>
		/// HideInInspector keeps tubesHeight serialized but hidden, so it cannot be edited by hand
		/// there.
		/// </summary>
		[HideInInspector]
		public float tubesHeight;
	}
}
