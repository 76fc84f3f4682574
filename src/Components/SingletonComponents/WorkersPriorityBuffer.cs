/*
 * Buffer listing citizen types for worker priority; up to 14 elements fit inline in the chunk
 * before moving to heap memory.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Components.SingletonComponents
{
    [InternalBufferCapacity(14)]
    public struct WorkersPriorityBuffer : IBufferElementData
    {
        public CitizenType Type;
    }
}
