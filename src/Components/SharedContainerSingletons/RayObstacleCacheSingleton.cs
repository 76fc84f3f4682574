/*
 * Singleton handler for RayObstacleCacheContainer, with a public serialized capacity value stored
 * alongside it.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Utility;
using Utility.NativeContainers;

namespace Components.SharedContainerSingletons
{
    [Serializable]
    public class RayObstacleCacheSingleton : SharedNativeHandler<RayObstacleCacheContainer>
    {
        public int capacity;
    }
}
