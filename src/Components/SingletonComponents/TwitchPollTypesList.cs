/*
 * Managed component holding two native lists of poll types, named processed and left.
 */
using System;
using ScriptableObjectDefinitions;
using Unity.Collections;
using Unity.Entities;

namespace Components.SingletonComponents {
	[Serializable]
	public class TwitchPollTypesList : IComponentData {
		public NativeList<TwitchPollType> processedPolls;
		public NativeList<TwitchPollType> leftPolls;
	}
}
