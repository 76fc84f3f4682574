/*
 * Singleton handler for NavObstacleCacheContainer, with a public serialized capacity value stored
 * alongside it.
 */
using System;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Utility;
using Utility.NativeContainers;

namespace Components.SharedContainerSingletons
{
    [Serializable]
    public class NavObstacleCacheSingleton : SharedNativeHandler<NavObstacleCacheContainer>
    {
        public int capacity;
    }
}
