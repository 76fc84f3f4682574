/*
 * Pulls each trigger once per update in which matching entities carry Detected, then strips
 * Detected from all of them. The queries require Detected alongside the tag types, and the base
 * Init requires the query for updates, so the system runs again only after new detections appear.
 * Unlike the base helpers, these queries have no None list, so the exclusion components passed to
 * Init are not applied.
 */
using Attributes;
using Components.RawComponents;
using ScriptableObjectDefinitions;
using Systems.MissionEventsSystems.Base;
using Unity.Entities;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace Systems.MissionEventsSystems.Concrete
{
    public abstract class DetectObjectEventTriggerSystem : ObjectEventTriggerSystem
    {
        protected override void OnUpdateSimulation()
        {
            // One pull per trigger per update, however many entities were detected.
            foreach (var trigger in _triggersCounters.Keys)
            {
                PullTrigger(trigger);
            }

            // The entity list is gathered asynchronously; combining its handle keeps the removal
            // job from starting before the list is filled.
            var array = _objectsQuery.ToEntityArrayAsync(Allocator.TempJob, out var jobHandle);
            Dependency = JobHandle.CombineDependencies(Dependency, jobHandle);
            
            // Removals are recorded into ChangeCommandBuffer and take effect only when that buffer
            // plays back, not inside this job.
            Dependency = new DeleteDetectedJob {array = array, commandBuffer = ChangeCommandBuffer}.Schedule(Dependency);
            
            // Disposal is chained after the removal job so the array outlives every read of it.
            Dependency = array.Dispose(Dependency);
        }
        
        [BurstCompile]
        private struct DeleteDetectedJob : IJob
        {
            [ReadOnly]
            public NativeArray<Entity> array;
            public EntityCommandBuffer commandBuffer;
            public void Execute()
            {
                foreach (var entity in array)
                {
                    commandBuffer.RemoveComponent<Detected>(entity);
                }
            }
        }
    }
    

    public class DetectObjectEventTriggerSystem<T> : DetectObjectEventTriggerSystem
        where T : IComponentData
    {
        protected override EntityQuery GetObjectQuery()
        {
            return GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] {typeof(Detected), typeof(T)},
            });
        }
    }
    
    public class DetectObjectEventTriggerSystem<T1,T2> : DetectObjectEventTriggerSystem
        where T1 : IComponentData
        where T2 : IComponentData
    {
        protected override EntityQuery GetObjectQuery()
        {
            return GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] {typeof(Detected), typeof(T1), typeof(T2)},
            });
        }
    }
    
    public class DetectObjectEventTriggerSystem<T1,T2,T3> : DetectObjectEventTriggerSystem
        where T1 : IComponentData
        where T2 : IComponentData
        where T3 : IComponentData
    {
        protected override EntityQuery GetObjectQuery()
        {
            return GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] {typeof(Detected), typeof(T1), typeof(T2), typeof(T3)},
            });
        }
    }
}
