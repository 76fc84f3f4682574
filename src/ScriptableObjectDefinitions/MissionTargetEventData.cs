/*
 * Serializable mission target: its type, an event trigger, a count, a UI index and a locale
 * string.
 */
using System;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct MissionTargetEventData {
		public MissionTargetEventType type;
		public EventTrigger trigger;
		public int count; 
		public int uiIndex;
		public string localeString;
	}
}
