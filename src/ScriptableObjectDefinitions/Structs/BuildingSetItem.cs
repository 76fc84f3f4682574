/*
 * Records one building placed on the grid: its object id, orientation, cell position, and stored
 * food, wood, stone and iron.
 */
using System;
using Utility.EnumsStorage;
using Unity.Mathematics;

namespace ScriptableObjectDefinitions.Structs
{
	[Serializable]
	public class BuildingSetItem
	{
		public int objectId;

		public OrientationType orientation;

		public int2 position;

		public float storedFood;

		public float storedWood;

		public float storedStone;

		public float storedIron;
	}
}
