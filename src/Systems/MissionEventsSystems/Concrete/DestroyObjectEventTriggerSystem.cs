/*
 * Pulls triggers once for each matching entity that disappears. Updates compare the unfiltered
 * total, or per-id counts for ObjectId triggers, with the stored baselines and pull for each
 * entity lost. Because the base Init requires the query for updates, the system stops running once
 * no match is left, so the final drop to zero never reaches OnUpdateSimulation; OnStopRunning
 * pulls for those remaining losses instead.
 */
using Attributes;
using Components.RawComponents;
using ScriptableObjectDefinitions;
using Systems.MissionEventsSystems.Base;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace Systems.MissionEventsSystems.Concrete
{
    public abstract class DestroyObjectEventTriggerSystem : ObjectEventTriggerSystem
    {
        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var currentCount = _objectsQuery.CalculateEntityCountWithoutFiltering();

            if (currentCount != previousCount)
            {
                foreach (var trigger in _triggersCounters.Keys)
                {
                    if (useObjectId && trigger.value != 0)
                    {
                        var count = GetCountForIdByJob(trigger.value);
                        var prev = _prevCountById[trigger.value];
                        _prevCountById[trigger.value] = count;

                        // Only shrinkage pulls, e.g. prev 5 and count 3 give 2 pulls; growth just
                        // raises the baseline.
                        if (count < prev)
                        {
                            for (int i = 0; i < prev - count; i++)
                            {
                                PullTrigger(trigger);
                            }
                        }
                    }
                    else
                    {
                        // Runs only when the total fell, e.g. 6 to 4 gives 2 pulls per trigger.
                        for (int i = 0; i < previousCount - currentCount; i++)
                        {
                            PullTrigger(trigger);
                        }
                    }
                    
                }
            }
            previousCount = currentCount;
        }
        [ExcludeFromDocs]
        protected override void OnStopRunning()
        {
            // The system also stops when a required singleton is missing; entities still matching
            // mean nothing was destroyed, so nothing is pulled.
            if (_objectsQuery.CalculateEntityCountWithoutFiltering() > 0)
                return;
            
            foreach (var trigger in _triggersCounters.Keys)
            {
                if (useObjectId && trigger.value != 0)
                {
                    var count = GetCountForIdByJob(trigger.value);
                    var prev = _prevCountById[trigger.value];
                    _prevCountById[trigger.value] = count;
                    
                    // Per-id triggers pull once for each entity counted at the last baseline,
                    // provided none with that id remain.
                    if (count <= 0)
                    {
                        for (int i = 0; i < prev; i++)
                        {
                            PullTrigger(trigger);
                        }
                    }
                }
                else
                {
                    // previousCount still holds the last nonzero total, e.g. 2 remaining entities
                    // destroyed together give 2 pulls per trigger.
                    for (int i = 0; i < previousCount; i++)
                    {
                        PullTrigger(trigger);
                    }
                }
            }
        }
    }
    

    public class DestroyObjectEventTriggerSystem<T> : DestroyObjectEventTriggerSystem
        where T : IComponentData
    {
        protected override EntityQuery GetObjectQuery()
        {
            return GetObjectQuery<T>();
        }
    }
    
    public class DestroyObjectEventTriggerSystem<T1,T2> : DestroyObjectEventTriggerSystem
        where T1 : IComponentData
        where T2 : IComponentData
    {
        protected override EntityQuery GetObjectQuery()
        {
            return GetObjectQuery<T1, T2>();
        }
    }
    
    public class DestroyObjectEventTriggerSystem<T1,T2,T3> : DestroyObjectEventTriggerSystem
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
