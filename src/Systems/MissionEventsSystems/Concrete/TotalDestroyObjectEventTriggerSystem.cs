/*
 * Pulls each trigger once when every matching entity is gone. The base Init requires the query for
 * updates, so the system runs only while a match exists and stops when the last one leaves;
 * OnStopRunning does the pulling and updates do nothing.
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
    public abstract class TotalDestroyObjectEventTriggerSystem : ObjectEventTriggerSystem
    {
        [ExcludeFromDocs]
        protected override void OnStopRunning()
        {
            // Stopping for another reason, such as a missing singleton, leaves matches in place,
            // so nothing is pulled.
            if (_objectsQuery.CalculateEntityCountWithoutFiltering() > 0)
                return;

            foreach (var trigger in _triggersCounters.Keys)
            {
                // Goes through the base countdown, so with objectCount 2 the trigger forwards on
                // every second total wipeout.
                PullTrigger(trigger);
            }
        }
        
        protected override void OnUpdateSimulation() { }
    }
    

    public class TotalDestroyObjectEventTriggerSystem<T> : TotalDestroyObjectEventTriggerSystem
        where T : IComponentData
    {
        protected override EntityQuery GetObjectQuery()
        {
            return GetObjectQuery<T>();
        }
    }
    
    public class TotalDestroyObjectEventTriggerSystem<T1,T2> : TotalDestroyObjectEventTriggerSystem
        where T1 : IComponentData
        where T2 : IComponentData
    {
        protected override EntityQuery GetObjectQuery()
        {
            return GetObjectQuery<T1, T2>();
        }
    }
    
    public class TotalDestroyObjectEventTriggerSystem<T1,T2,T3> : TotalDestroyObjectEventTriggerSystem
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
