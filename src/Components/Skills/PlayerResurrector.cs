/*
 * Entity component (IComponentData) holding a single sendToConvert flag.
 */
using System;
using Unity.Entities;

namespace Components.Skills {
	[Serializable]
	public struct PlayerResurrector :IComponentData {
		public bool sendToConvert;
	}
}
