/*
 * Serializable formation group: an integer id, an icon sprite and an array of item ids.
 */
using System;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
	[Serializable]
	public struct ArmyFormationGroup
	{
		public int groupId;
	
		public Sprite icon;
	
		public ArmyFormationGroupItem[] items;
	}
}
