/*
 * Pulls triggers when entities matching the tag set have their components written, using a
 * change-version filter on the query. Each update counts only entities in changed chunks; whenever
 * that count differs from the last one, per-id triggers pull once for each entity their id gained,
 * and other triggers pull once regardless of the size of the difference.
 */
using Attributes;
using ScriptableObjectDefinitions;
using Systems.MissionEventsSystems.Base;
using Unity.Entities;
using Unity.Mathematics;

namespace Systems.MissionEventsSystems.Concrete
{
    public abstract class ChangeObjectEventTriggerSystem : ObjectEventTriggerSystem
    {
        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Unlike the unfiltered baseline from OnStartRunning, this count applies the change
            // filter.
            var currentCount = _objectsQuery.CalculateEntityCount();
            
            if (currentCount != previousCount)
            {
                foreach (var trigger in _triggersCounters.Keys)
                {
                    if (useObjectId && trigger.value != 0)
                    {
                        var count = GetCountForIdByJob(trigger.value);
                        var prev = _prevCountById[trigger.value];
                        _prevCountById[trigger.value] = count;

                        // Only growth pulls, once per gained entity, e.g. prev 2 and count 5 give
                        // 3 pulls; a drop just lowers the stored baseline.
                        if (count > prev)
                        {
                            for (int i = 0; i < count - prev; i++)
                            {
                                PullTrigger(trigger);
                            }
                        }
                    }
                    else
                    {
                        // One pull per trigger per differing update, not one per entity.
                        PullTrigger(trigger);
                    }
                }
                previousCount = currentCount;
            }
        }
    }

    public class ChangeObjectEventTriggerSystem<T> : ChangeObjectEventTriggerSystem
        where T : IComponentData
    {
        protected override EntityQuery GetObjectQuery()
        {
            var query = GetObjectQuery<T>();
            // Limits matches to chunks where T was written since this system last ran.
            query.SetChangedVersionFilter(typeof(T));
            return query;
        }
    }
    
    public class ChangeObjectEventTriggerSystem<T1,T2> : ChangeObjectEventTriggerSystem
        where T1 : IComponentData
        where T2 : IComponentData
    {
        protected override EntityQuery GetObjectQuery()
        {
            var query = GetObjectQuery<T1, T2>();
            query.SetChangedVersionFilter(new ComponentType[] { typeof(T1), typeof(T2) });
            return query;
        }
    }
    
    public class ChangeObjectEventTriggerSystem<T1,T2,T3> : ChangeObjectEventTriggerSystem
        where T1 : IComponentData
        where T2 : IComponentData
        where T3 : IComponentData
    {
        protected override EntityQuery GetObjectQuery()
        {
            var query = GetObjectQuery<T1, T2, T3>();
            query.SetChangedVersionFilter(new ComponentType[] { typeof(T1), typeof(T2), typeof(T3) });
            return query;
        }
    }
}
