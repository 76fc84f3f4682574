/*
 * Employment data: the current worker limit and a blob array of WorkerPoint placements held as
 * immutable data.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    [Serializable]
    public struct WorkersEmployment : IComponentData
    {
        public int currentLimit;
        public BlobAssetReference<BlobArray<WorkerPoint>> workerPoints;
    }
}
