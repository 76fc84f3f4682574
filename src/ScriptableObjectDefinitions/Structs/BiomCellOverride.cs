/*
 * Serializable override assigning a biome id to one map cell position.
 */
using System;
using Unity.Mathematics;

namespace ScriptableObjectDefinitions.Structs
{
	[Serializable]
	public struct BiomCellOverride
	{
		public int2 mapPosition;
		
		public int biomId;
	}
}
