/*
 * Owns a multi-value map from int keys to ManaDropData and frees it on Dispose only if it was
 * allocated.
 */
using System;
using Unity.Collections;
using Unity.Entities;

namespace Utility.NativeContainers
{
    public struct ManaCounterContainer : IDisposable
    {
        public NativeParallelMultiHashMap<int, ManaDropData> ManaDropMap;

        public void Dispose()
        {
            if (ManaDropMap.IsCreated)
            {
                ManaDropMap.Dispose();
            }
        }
    }
}
