/*
 * Serializable effect pairing an object id with a float training time value.
 */
using System;
using Attributes;

namespace ScriptableObjectDefinitions
{
	[Serializable]
	public struct UnitTrainingTimeEffect
	{
		[UniqueIdentifierReference]
		public int objectId;
		public float value;
	}
}
