/*
 * Reports the current number of matching entities to EventTriggersSystem instead of counting down.
 * Whenever the unfiltered total changes, each trigger's stored count becomes that total, or its
 * per-id count for ObjectId triggers, and PullTrigger pushes it with SetTriggerCount before
 * pulling. Init does not require the query for updates, and OnStartRunning resets the baseline to
 * 0, so an existing population is reported at once while an empty one is not.
 */
using Attributes;
using ScriptableObjectDefinitions;
using Systems.MissionEventsSystems.Base;
using Unity.Entities;
using Unity.Mathematics;

namespace Systems.MissionEventsSystems.Concrete
{
    public abstract class ObjectsCounterEventTriggerSystem : ObjectEventTriggerSystem
    {
        public override void Init(EventTrigger trigger, ComponentType[] noneQueryTypes)
        {
            // Starts at 0; here the field holds the last reported count rather than a countdown.
            _triggersCounters[trigger] = new TriggerCount {count = 0};
            _none = noneQueryTypes;
            _objectsQuery = GetObjectQuery();
            Enabled = true;
        }

        protected override void OnStartRunning()
        {
            base.OnStartRunning();
            
            previousCount = 0;
            
            CheckCount();
        }
        
        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            CheckCount();
        }

        /// <summary>
        /// Skips the base countdown: every call pushes the stored count and pulls.
        /// </summary>
        protected override void PullTrigger(EventTrigger trigger)
        {
            _eventTriggersSystem.SetTriggerCount(trigger, _triggersCounters[trigger].count);
            
            _eventTriggersSystem.PullTrigger(trigger, false);
        }

        private void CheckCount()
        {
            var currentCount = _objectsQuery.CalculateEntityCountWithoutFiltering();
            
            if (currentCount != previousCount)
            {
                foreach (var trigger in _triggersCounters.Keys)
                {
                    _triggersCounters[trigger].count = currentCount;
                    
                    // A per-id trigger is reported whenever the total changes, even if its own id
                    // count did not, e.g. total 3 to 5 with its id count still 1 reports 1 again.
                    if (useObjectId && trigger.value != 0)
                    {
                        _triggersCounters[trigger].count = GetCountForIdByJob(trigger.value);
                    }
                    
                    PullTrigger(trigger);
                }
            }
            
            previousCount = currentCount;
        }
        
    }
    

    public class ObjectsCounterEventTriggerSystem<T> : ObjectsCounterEventTriggerSystem
        where T : IComponentData
    {
        protected override EntityQuery GetObjectQuery()
        {
            return GetObjectQuery<T>();
        }
    }
    
    public class ObjectsCounterEventTriggerSystem<T1,T2> : ObjectsCounterEventTriggerSystem
        where T1 : IComponentData
        where T2 : IComponentData
    {
        protected override EntityQuery GetObjectQuery()
        {
            return GetObjectQuery<T1, T2>();
        }
    }
    
    public class ObjectsCounterEventTriggerSystem<T1,T2,T3> : ObjectsCounterEventTriggerSystem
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
