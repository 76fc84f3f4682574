/*
 * Holds a shared native building cache container and a public integer capacity setting.
 */
using System;
using Utility.NativeContainers;
using Utility;

namespace Components.SharedContainerSingletons 
{
	[Serializable]
	public class BuildingCacheSingleton : SharedNativeHandler<BuildingCacheContainer>
	{
		public int capacity;
	}
}
