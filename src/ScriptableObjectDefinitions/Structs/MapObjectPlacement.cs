/*
 * Places a map object by id, position, orientation and bounding size. The constructor copies all
 * four fields one to one from the save-data struct.
 */
using System;
using Utility.EnumsStorage;
using Unity.Mathematics;

namespace ScriptableObjectDefinitions.Structs
{
	[Serializable]
	public struct MapObjectPlacement
	{
		public int objectId;

		public float2 position;

		public OrientationType orientation;

		public int2 aabbSize;

		public MapObjectPlacement(MapObjectPlacementSaveData placement)
		{
			objectId = placement.objectId;
			position = placement.position;
			orientation = placement.orientation;
			aabbSize = placement.aabbSize;
		}
	}
}
