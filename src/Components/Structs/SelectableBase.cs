/*
 * Serializable selection data: a priority group and a frame selection type, both as integers.
 */
using System;

namespace Components.Structs {
	[Serializable]
	public struct SelectableBase {
		public int PriorityGroup;
		public int FrameSelectType;
	}
}
