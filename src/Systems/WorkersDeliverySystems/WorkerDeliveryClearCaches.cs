/*
 * Empties the set of resources reserved through buffers and clears the path-search cache, in a
 * single Burst job chained after the given handle.
 */
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.NativeContainers;
using EntityQuery = Unity.Entities.EntityQuery;

namespace Systems.WorkersDeliverySystems
{
    [BurstCompile]
    public struct WorkerDeliveryClearCaches : IJob
    {
        private AStarSearchSetUtility             _searchSetUtility;
        private NativeParallelHashSet<Entity> _reservedThroughBufferResources;

        public static JobHandle Schedule(
            AStarSearchSetUtility             searchSetUtility,
            NativeParallelHashSet<Entity> reservedThroughBufferResources,
            JobHandle                 jobHandle)
        {
            return new WorkerDeliveryClearCaches
            {
                _searchSetUtility              = searchSetUtility,
                _reservedThroughBufferResources = reservedThroughBufferResources,
            }.Schedule(jobHandle);
        }

        /// <summary>
        /// Both containers are shared with other jobs, so clearing them here depends on the
        /// dependency passed to Schedule.
        /// </summary>
        public void Execute()
        {
            _reservedThroughBufferResources.Clear();
            _searchSetUtility.ClearCache();
        }
    }
}
