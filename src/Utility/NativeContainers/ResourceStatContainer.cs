/*
 * Keeps a persistent list of ResourceStatData entries in DayStats. Dispose checks IsCreated first,
 * so a default value that has no list skips the call.
 */
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Utility.NativeContainers
{
    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct ResourceStatContainer: IDisposable 
    {
        public NativeList<ResourceStatData> DayStats;

        public ResourceStatContainer(int capacity)
        {
            DayStats = new NativeList<ResourceStatData>(capacity, Allocator.Persistent);
        }

        public void Dispose()
        {
            if (DayStats.IsCreated)
            {
                DayStats.Dispose();    
            }
        }
    }
}
