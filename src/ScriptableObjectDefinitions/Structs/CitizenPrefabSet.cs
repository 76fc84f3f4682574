using System;
using Attributes;
using Components.SingletonComponents;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace ScriptableObjectDefinitions.Structs
{
	/// <summary>
	/// Main set of prefabs required for spawning citizens
	/// </summary>
	[Serializable]
	public struct CitizenPrefabSet
	{
		public Entity manPrefab;
		
		public Entity womanPrefab;

		/// <summary>
		/// Returns the man prefab when isMan is true, otherwise the woman prefab.
		/// </summary>
		public Entity GetPrefab(bool isMan)
		{
			return isMan ? manPrefab : womanPrefab;
		}
	}
}
