/*
 * Base for ECS systems that turn changes in the number of entities matching a component tag set
 * into trigger pulls on EventTriggersSystem. GetOrCreate picks a concrete generic subclass by
 * building its CLR type name from the trigger type and the set's component names, gets or creates
 * it in the world, and calls Init to register a per-trigger countdown and build the query.
 * OnStartRunning records baselines in previousCount and, for ObjectId sets, _prevCountById;
 * subclass updates diff fresh counts against them and call PullTrigger. Several triggers can share
 * one instance and its query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Components.RawComponents;
using ScriptableObjectDefinitions;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Components.SingletonComponents;
using Attributes;

namespace Systems.MissionEventsSystems.Base
{
    [UpdateBefore(typeof(EventTriggersSystem))]
    public abstract class ObjectEventTriggerSystem : SystemBaseSimulation
    {
        /// <summary>
        /// A class rather than a struct so PullTrigger can change count through the dictionary
        /// lookup without writing the entry back.
        /// </summary>
        public class TriggerCount
        {
            public int count;
        }
        
        /// <summary>
        /// One countdown per registered trigger; the keys are also the set of triggers every
        /// subclass iterates.
        /// </summary>
        protected Dictionary<EventTrigger, TriggerCount> _triggersCounters = new Dictionary<EventTrigger, TriggerCount>();
        /// <summary>
        /// Last per-id entity count, keyed by trigger.value, so triggers sharing a value also share
        /// one baseline.
        /// </summary>
        protected Dictionary<int, int>                   _prevCountById    = new Dictionary<int, int>();

        /// <summary>
        /// Exclusion components for the query; must be set before GetObjectQuery runs because the
        /// helper overloads read it.
        /// </summary>
        protected ComponentType[]                        _none;
        
        protected EventTriggersSystem                    _eventTriggersSystem;
        protected EntityQuery                            _objectsQuery;

        /// <summary>
        /// Set by GetOrCreate when the tag set includes ObjectId; it is never cleared, so per-id
        /// counting stays on for later triggers.
        /// </summary>
        protected bool                                   useObjectId;

        protected int previousCount = 0;

        #region abstract methods

        protected abstract EntityQuery GetObjectQuery();

        #endregion

        #region public methods

        /// <summary>
        /// Only the first trigger for this instance stores the exclusion set, builds the query and
        /// enables the system; later triggers reuse that query and only get, or reset, their
        /// countdown.
        /// </summary>
        public virtual void Init(EventTrigger trigger, ComponentType[] noneQueryTypes)
        {
            if (!_triggersCounters.ContainsKey(trigger))
            {
                _none = noneQueryTypes;
                _objectsQuery = GetObjectQuery();
                // The system then updates only while the query matches at least one entity, and
                // OnStopRunning fires when it empties, which the destroy subclasses rely on.
                RequireForUpdate(_objectsQuery);
                Enabled = true;
            }
            
            // Clamping keeps the countdown at least 1, e.g. objectCount 0 or -2 gives 1, so the
            // first pull fires.
            _triggersCounters[trigger] = new TriggerCount {count = math.clamp(trigger.objectCount, 1, int.MaxValue)};
        }

        #endregion

        #region simulation system overrides
        
        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // Updates also wait for these singletons, and the system stays disabled until Init
            // enables it.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<UIInitedSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            Enabled = false;
        }

        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            _eventTriggersSystem = World.GetExistingSystem<EventTriggersSystem>();
            
            // Counts without filters, so for change-filtered queries the baseline is the full
            // matching total.
            previousCount = _objectsQuery.CalculateEntityCountWithoutFiltering();

            // Per-id baselines are refreshed on every start; triggers with value 0 are skipped
            // because subclasses count them by the total instead.
            if (useObjectId)
            {
                foreach (var trigger in _triggersCounters.Keys)
                {
                    if (trigger.value != 0)
                    {
                        _prevCountById[trigger.value] = GetCountForIdByJob(trigger.value);
                    }
                }
            }
        }

        /// <summary>
        /// Each call takes one off the countdown; only the call that reaches 0 forwards to
        /// EventTriggersSystem and restarts the countdown at objectCount, e.g. objectCount 3 needs
        /// three calls (3→2→1→0) per forwarded pull.
        /// </summary>
        protected virtual void PullTrigger(EventTrigger trigger)
        {
            var tc = _triggersCounters[trigger];
            
            tc.count--;

            if (tc.count > 0) 
                return;
            
            tc.count = trigger.objectCount;
            _eventTriggersSystem.PullTrigger(trigger, false);
        }

        #endregion

        #region protected methods
        
        /// <summary>
        /// All three helpers put their type arguments in All and the stored exclusion set in None.
        /// </summary>
        protected virtual EntityQuery GetObjectQuery<T>()
            where T : IComponentData
        {
            return GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] {typeof(T)}, 
                None = _none
            });
        }
        
        protected virtual EntityQuery GetObjectQuery<T1,T2>() 
            where T1 : IComponentData 
            where T2 : IComponentData
        {
            return GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] {typeof(T1), typeof(T2)},
                None = _none
            });
        }
        
        protected virtual EntityQuery GetObjectQuery<T1,T2,T3>() 
            where T1 : IComponentData 
            where T2 : IComponentData
            where T3 : IComponentData
        {
            return GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] {typeof(T1), typeof(T2), typeof(T3)},
                None = _none
            });
        }

        #endregion
        
        /// <summary>
        /// Get or create an instance of a desired <c>ObjectEventTriggerSystem</c> generic with correct components.<br/>
        /// Moreover, initializes <c>ObjectEventTriggerSystem</c> with <c>trigger </c>and exception components.
        /// </summary>
        /// <param name="world">A world for the system to be added to.</param>
        /// <param name="trigger"><c>EventTrigger</c> to initialize with.</param>
        /// <param name="allTags"><see cref="EventTriggerObjectTagSetDefinition"/> of all desired triggering components.</param>
        /// <returns>A created or existent <c>ObjectEventTriggerSystem</c> that is initialized.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if the trigger type is not an object trigger type.</exception>
        public static ObjectEventTriggerSystem GetOrCreate(World world, EventTrigger trigger, 
            EventTriggerObjectTagSetDefinition allTags)
        {
            // The tag set chosen by the trigger supplies both the component types to match and the
            // types to exclude.
            var systemTypeString = "";
            var set              = allTags.GetSetById(trigger.objectTagSetId);

            // Each object trigger type maps to a concrete generic class; the backtick suffix is
            // that class's CLR arity, which must equal the tag count, and the concrete classes
            // define arities 1 to 3.
            switch (trigger.type)
            {
                case EventTriggerType.ObjectCreation:
                    systemTypeString = "Systems.MissionEventsSystems.Concrete.CreateObjectEventTriggerSystem`"
                                       + set.objectTags.Length + "[";
                    break;
                case EventTriggerType.ObjectTotalDestroy:
                    systemTypeString = "Systems.MissionEventsSystems.Concrete.TotalDestroyObjectEventTriggerSystem`"
                                       + set.objectTags.Length + "[";
                    break;
                case EventTriggerType.ObjectDestroy:
                    systemTypeString = "Systems.MissionEventsSystems.Concrete.DestroyObjectEventTriggerSystem`"
                                       + set.objectTags.Length + "[";
                    break;
                case EventTriggerType.ObjectDetection:
                    systemTypeString = "Systems.MissionEventsSystems.Concrete.DetectObjectEventTriggerSystem`"
                                       + set.objectTags.Length + "[";
                    break;
                case EventTriggerType.ObjectChange:
                    systemTypeString = "Systems.MissionEventsSystems.Concrete.ChangeObjectEventTriggerSystem`"
                                       + set.objectTags.Length + "[";
                    break;
                case EventTriggerType.ObjectsCounter:
                    systemTypeString = "Systems.MissionEventsSystems.Concrete.ObjectsCounterEventTriggerSystem`"
                                       + set.objectTags.Length + "[";
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            
            var stringBuilder = new StringBuilder();
            stringBuilder.Append(systemTypeString);
            
            // Each tag is tried in Components, then Components.RawComponents, and full names are
            // comma-joined, e.g. ObjectCreation with tags A and B gives
            // CreateObjectEventTriggerSystem`2[Components.A,Components.RawComponents.B].
            for (int i = 0; i < set.objectTags.Length; i++)
            {
                var component = set.objectTags[i];
                var componentType = Type.GetType("Components." + component)
                                    ?? Type.GetType("Components.RawComponents." + component);
                
                stringBuilder.Append(componentType.FullName);

                if (i < set.objectTags.Length - 1)
                {
                    stringBuilder.Append(",");
                }
            }
            stringBuilder.Append("]");
            var systemQueryTypeName = stringBuilder.ToString();
                    
            // GetOrCreateSystem returns the existing instance for a type already in the world, so
            // triggers with the same kind and tag set share one system and its counters.
            var triggerSystem = (ObjectEventTriggerSystem) world.GetOrCreateSystem(Type.GetType(systemQueryTypeName));
            // Exception tags resolve like the match tags; five fixed component types are appended
            // so entities carrying any of them never match.
            var exceptions    = set.objectExceptionTags
                                .Select(e => 
                                    Type.GetType("Components." + e) 
                                    ?? Type.GetType("Components.RawComponents." + e)).ToList();
            exceptions.AddRange(new []
            {
                typeof(Dead),
                typeof(DelayedDestroy),
                typeof(CurrentBuildingForConstruction),
                typeof(InConstruction),
                typeof(BuildingDestroyRequest),
            });
            
            // Init runs before useObjectId is decided, and on a shared instance the exclusion set
            // from its first Init is the one the query keeps.
            triggerSystem.Init(trigger, exceptions.Select(t => (ComponentType)t).ToArray());
            

            if (!triggerSystem.useObjectId)
            {
                triggerSystem.useObjectId = set.objectTags.Select(e => 
                                                Type.GetType("Components." + e) 
                                                ?? Type.GetType("Components.RawComponents." + e))
                            .Contains(typeof(ObjectId));
            }
            
            return triggerSystem;
        }
        
        /// <summary>
        /// Counts, synchronously, the entities in the current query whose ObjectId.value equals id;
        /// callers use it only when useObjectId is set.
        /// </summary>
        public int GetCountForIdByJob(int id) => JobForID.Run(this, _objectsQuery, id);

        [BurstCompile]
        public struct JobForID : IJobEntityBatch
        {
            [ReadOnly]
            ComponentTypeHandle<ObjectId> _objectIdTypeHandle;

            /// <summary>
            /// A single counter shared by every batch; job.Run executes the batches in sequence on
            /// the calling thread, so the plain increment accumulates all of them.
            /// </summary>
            NativeReference<int> _count;

            int _idValue;

            public static int Run(ObjectEventTriggerSystem system, EntityQuery query, int idValue)
            {
                var job = new JobForID
                {
                    _objectIdTypeHandle = system.GetComponentTypeHandle<ObjectId>(true),
                    _idValue = idValue,
                    _count = new NativeReference<int>(Allocator.TempJob),
                };
                job.Run(query);
                var result = job._count.Value;
                job._count.Dispose();
                return result;
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var ids = batchInChunk.GetNativeArray(_objectIdTypeHandle);
                for (int i = 0; i < ids.Length; i++)
                {
                    if (ids[i].value == _idValue)
                    {
                        _count.Value++;
                    }
                }
            }
        }
    }
}
