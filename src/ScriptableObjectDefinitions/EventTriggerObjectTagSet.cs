/*
 * Serializable tag set: a read-only id and two arrays of component names, one for matching tags
 * and one for exceptions.
 */
using System;
using Attributes;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct EventTriggerObjectTagSet {
		[InspectorReadOnly]
		public int id;
		[ComponentDataName]
		public string[] objectTags;
		[ComponentDataName]
		public string[] objectExceptionTags;
	}
}
