/*
 * Pulls triggers once for each matching entity that appears. Init is overridden so every trigger
 * call rebuilds the query with its own exclusion set and does not require the query for updates,
 * so the system keeps updating while no match exists and can see the first entity arrive. Each
 * update compares the unfiltered total, or the per-id count for ObjectId triggers, with the stored
 * baseline.
 */
using Attributes;
using ScriptableObjectDefinitions;
using Systems.MissionEventsSystems.Base;
using Unity.Entities;
using Unity.Mathematics;

namespace Systems.MissionEventsSystems.Concrete
{
    public abstract class CreateObjectEventTriggerSystem : ObjectEventTriggerSystem
    {
        /// <summary>
        /// Unlike the base Init, this runs fully for every trigger, replacing _none and
        /// _objectsQuery each time.
        /// </summary>
        public override void Init(EventTrigger trigger, ComponentType[] noneQueryTypes)
        {
            _triggersCounters[trigger] = new TriggerCount {count = math.clamp(trigger.objectCount, 1, int.MaxValue)};
            _none = noneQueryTypes;
            _objectsQuery = GetObjectQuery();
            Enabled = true;
        }
        
        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var currentCount = _objectsQuery.CalculateEntityCountWithoutFiltering();

            // Only growth pulls triggers; a drop in the total just lowers the baselines.
            if (currentCount != previousCount)
            {
                foreach (var trigger in _triggersCounters.Keys)
                {
                    if (useObjectId && trigger.value != 0)
                    {
                        var count = GetCountForIdByJob(trigger.value);
                        var prev = _prevCountById[trigger.value];
                        _prevCountById[trigger.value] = count;
                        
                        // Per-id growth pulls once per entity gained under that id, e.g. prev 1
                        // and count 3 give 2 pulls.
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
                        // Pulls once per gained entity, e.g. previousCount 4 and currentCount 7
                        // give 3 pulls per trigger; when the total fell the loop does not run.
                        for (int i = 0; i < currentCount - previousCount; i++)
                        {
                            PullTrigger(trigger);
                        }
                    }
                }
            }
            // Updated on every frame, so each change is counted exactly once.
            previousCount = currentCount;
        }
    }

    public class CreateObjectEventTriggerSystem<T> : CreateObjectEventTriggerSystem
        where T : IComponentData
    {
        protected override EntityQuery GetObjectQuery()
        {
            return GetObjectQuery<T>();
        }
    }
    
    public class CreateObjectEventTriggerSystem<T1,T2> : CreateObjectEventTriggerSystem
        where T1 : IComponentData
        where T2 : IComponentData
    {
        protected override EntityQuery GetObjectQuery()
        {
            return GetObjectQuery<T1, T2>();
        }
    }
    
    public class CreateObjectEventTriggerSystem<T1,T2,T3> : CreateObjectEventTriggerSystem
        where T1 : IComponentData
        where T2 : IComponentData
        where T3 : IComponentData
    {
        protected override EntityQuery GetObjectQuery()
        {
            return GetObjectQuery<T1, T2, T3>();
        }
    }
}
