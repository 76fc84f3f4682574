/*
 * Mirrors MapObjectPlacement field for field for saving. The constructors of the two types copy
 * each other, so a new field must be added to both.
 */
using System;
using Utility.EnumsStorage;
using Unity.Mathematics;

namespace ScriptableObjectDefinitions.Structs
{
	[Serializable]
	public struct MapObjectPlacementSaveData
	{
		public int objectId;

		public float2 position;

		public OrientationType orientation;

		public int2 aabbSize;

		public MapObjectPlacementSaveData(MapObjectPlacement placement)
		{
			objectId = placement.objectId;
			position = placement.position;
			orientation = placement.orientation;
			aabbSize = placement.aabbSize;
		}
	}
}
