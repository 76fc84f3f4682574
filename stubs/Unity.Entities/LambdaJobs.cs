// Stand-in for Unity.Entities Entities.ForEach and Job.WithCode: the builder collects the chain and runs the lambda over the query's entities at run time.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Jobs;

namespace Unity.Entities
{
    public abstract partial class SystemBase
    {
        public ForEachLambdaJobDescription Entities => new ForEachLambdaJobDescription(new LambdaJobData(this), default);

        public LambdaSingleJobDescription Job => new LambdaSingleJobDescription(this, null);
    }

    /// <summary>An Entities.ForEach chain. It only lives on the stack (so it can carry the WithStoreEntityQueryInField target).</summary>
    public ref partial struct ForEachLambdaJobDescription
    {
        internal readonly LambdaJobData m_Data;
        private readonly Span<EntityQuery> m_StoreQuery;

        internal ForEachLambdaJobDescription(LambdaJobData data, Span<EntityQuery> storeQuery)
        {
            m_Data = data;
            m_StoreQuery = storeQuery;
        }

        /// <summary>
        /// The name is ignored in this stub; in Unity it names the generated job, which shows up in
        /// the profiler.
        /// </summary>
        public ForEachLambdaJobDescription WithName(string name) => this;

        /// <summary>
        /// Burst settings are ignored in this stub, which always runs the lambda as managed code;
        /// in Unity, WithoutBurst keeps the job from being compiled by Burst.
        /// </summary>
        public ForEachLambdaJobDescription WithoutBurst() => this;

        public ForEachLambdaJobDescription WithBurst() => this;

        /// <summary>
        /// Ignored in this stub; in Unity it marks the captured native container read-only for the
        /// job safety system.
        /// </summary>
        public ForEachLambdaJobDescription WithReadOnly<TCapturedVariableType>(TCapturedVariableType capturedVariable) => this;

        /// <summary>
        /// Ignored in this stub; in Unity it lifts the parallel-for restriction on the captured
        /// container.
        /// </summary>
        public ForEachLambdaJobDescription WithNativeDisableParallelForRestriction<TCapturedVariableType>(
            TCapturedVariableType capturedVariable) => this;

        public ForEachLambdaJobDescription WithStructuralChanges()
        {
            m_Data.StructuralChanges = true;
            return this;
        }

        public ForEachLambdaJobDescription WithChangeFilter<T>()
        {
            m_Data.ChangeFilter.Add(TypeManager.GetTypeIndex<T>());
            return this;
        }

        /// <summary>The query is also stored when the system is created (see LambdaQueryDiscovery), as generated code would.</summary>
        public ForEachLambdaJobDescription WithStoreEntityQueryInField(ref EntityQuery query) =>
            new ForEachLambdaJobDescription(m_Data, MemoryMarshal.CreateSpan(ref query, 1));

        public void Run()
        {
            var query = m_Data.Execute();
            if (m_StoreQuery.Length == 1 && m_StoreQuery[0].Impl == null)
                m_StoreQuery[0] = query;
        }

        /// <summary>
        /// Unlike Unity, which queues a job for worker threads and returns at once, this runs the
        /// whole loop on the calling thread before returning.
        /// </summary>
        public void Schedule() => Run();

        /// <summary>
        /// The dependency is completed here and the loop runs at once, so the returned default
        /// handle carries no pending work; in Unity the handle tracks the scheduled job.
        /// </summary>
        public JobHandle Schedule(JobHandle dependsOn)
        {
            dependsOn.Complete();
            Run();
            return default;
        }

        /// <summary>
        /// Unity splits the chunks across worker threads; here they run one after another on the
        /// calling thread.
        /// </summary>
        public void ScheduleParallel() => Run();

        public JobHandle ScheduleParallel(JobHandle dependsOn) => Schedule(dependsOn);
    }

    /// <summary>A Job.WithCode chain: runs the code on the calling thread.</summary>
    public struct LambdaSingleJobDescription
    {
        private readonly SystemBase m_System;
        private readonly Action m_Code;

        internal LambdaSingleJobDescription(SystemBase system, Action code)
        {
            m_System = system;
            m_Code = code;
        }

        public LambdaSingleJobDescription WithCode(Action code) => new LambdaSingleJobDescription(m_System, code);

        /// <summary>
        /// The name and the Burst and read-only settings are ignored in this stub, as on the
        /// ForEach chain.
        /// </summary>
        public LambdaSingleJobDescription WithName(string name) => this;

        public LambdaSingleJobDescription WithoutBurst() => this;

        public LambdaSingleJobDescription WithBurst() => this;

        public LambdaSingleJobDescription WithReadOnly<TCapturedVariableType>(TCapturedVariableType capturedVariable) => this;

        public void Run() => m_Code();

        /// <summary>
        /// Runs the code at once on the calling thread, where Unity would queue it as a job.
        /// </summary>
        public void Schedule() => m_Code();

        /// <summary>
        /// Completes the dependency and runs the code before returning a default handle; Unity
        /// instead returns a handle to the scheduled job.
        /// </summary>
        public JobHandle Schedule(JobHandle dependsOn)
        {
            dependsOn.Complete();
            m_Code();
            return default;
        }
    }

    internal enum LambdaParamKind
    {
        Value,
        In,
        Ref
    }

    /// <summary>One lambda parameter: what it is and how it is accessed.</summary>
    internal sealed class LambdaParam
    {
        public Type Type;
        public LambdaParamKind Kind;
        public string Name;
        // The component type the parameter reads, 0 for Entity and the int indices.
        public int ComponentTypeIndex;
        public bool ReadWrite;
        public Type AccessorType;

        public static LambdaParam Create(Type type, LambdaParamKind kind, string name)
        {
            var param = new LambdaParam { Type = type, Kind = kind, Name = name };
            if (type == typeof(Entity))
                param.AccessorType = typeof(EntityParamAccessor);
            else if (type == typeof(int))
                param.AccessorType = name == "nativeThreadIndex" ? typeof(ThreadIndexParamAccessor) : typeof(EntityIndexParamAccessor);
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(DynamicBuffer<>))
            {
                var element = type.GetGenericArguments()[0];
                param.ComponentTypeIndex = TypeManager.GetTypeIndex(element);
                param.ReadWrite = kind != LambdaParamKind.In;
                param.AccessorType = typeof(BufferParamAccessor<>).MakeGenericType(element);
            }
            else
            {
                param.ComponentTypeIndex = TypeManager.GetTypeIndex(type);
                param.ReadWrite = kind == LambdaParamKind.Ref;
                var info = TypeManager.GetInfo(param.ComponentTypeIndex);
                var accessor = info.IsManaged ? typeof(ManagedParamAccessor<>)
                    : info.Category == TypeManager.TypeCategory.SharedComponentData ? typeof(SharedParamAccessor<>)
                    : typeof(ComponentParamAccessor<>);
                param.AccessorType = accessor.MakeGenericType(type);
            }

            return param;
        }

        /// <summary>The query of a ForEach: the lambda's components plus the WithAll/WithAny/WithNone types.</summary>
        public static EntityQueryDesc BuildDesc(LambdaParam[] parameters, List<ComponentType> all, List<ComponentType> any,
            List<ComponentType> none)
        {
            var required = new List<ComponentType>();
            foreach (var param in parameters)
                if (param.ComponentTypeIndex != 0)
                    required.Add(new ComponentType
                    {
                        TypeIndex = param.ComponentTypeIndex,
                        AccessModeType = param.ReadWrite ? ComponentType.AccessMode.ReadWrite : ComponentType.AccessMode.ReadOnly
                    });
            foreach (var type in all)
                if (!required.Exists(t => t.TypeIndex == type.TypeIndex))
                    required.Add(type);
            return new EntityQueryDesc { All = required.ToArray(), Any = any.ToArray(), None = none.ToArray() };
        }
    }

    /// <summary>The state of one Entities.ForEach chain, and the loop that runs it.</summary>
    internal sealed unsafe class LambdaJobData
    {
        private static readonly Dictionary<MethodInfo, LambdaParam[]> s_Params = new Dictionary<MethodInfo, LambdaParam[]>();

        public readonly SystemBase System;
        public readonly List<ComponentType> All = new List<ComponentType>();
        public readonly List<ComponentType> Any = new List<ComponentType>();
        public readonly List<ComponentType> None = new List<ComponentType>();
        public readonly List<int> ChangeFilter = new List<int>();
        public bool StructuralChanges;
        public Action Runner;
        public ParamAccessor[] Accessors;

        private EntityQuery _query;
        private List<Chunk> _chunks;
        private Entity[] _entities;
        private int _firstIndexInQuery;

        public LambdaJobData(SystemBase system)
        {
            System = system;
        }

        public void SetLambda(Delegate lambda, string shape, Type[] types, Action runner)
        {
            if (!s_Params.TryGetValue(lambda.Method, out var parameters))
            {
                var names = lambda.Method.GetParameters();
                parameters = new LambdaParam[types.Length];
                for (var i = 0; i < types.Length; i++)
                    parameters[i] = LambdaParam.Create(types[i],
                        shape[i] == 'R' ? LambdaParamKind.Ref : shape[i] == 'I' ? LambdaParamKind.In : LambdaParamKind.Value,
                        names[i].Name);
                s_Params.Add(lambda.Method, parameters);
            }

            Accessors = new ParamAccessor[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                Accessors[i] = (ParamAccessor)Activator.CreateInstance(parameters[i].AccessorType);
                Accessors[i].Param = parameters[i];
            }

            _query = System.GetEntityQueryInternal(new[] { LambdaParam.BuildDesc(parameters, All, Any, None) });
            Runner = runner;
        }

        public EntityQuery Execute()
        {
            if (Runner == null)
                throw new InvalidOperationException("Entities.ForEach chain has no ForEach lambda");
            if (StructuralChanges)
            {
                _chunks = null;
                _entities = EntityManager.GatherEntities(_query);
            }
            else
                _chunks = _query.Impl.GatherChunks(true);

            _firstIndexInQuery = 0;
            Runner();
            _chunks = null;
            _entities = null;
            return _query;
        }

        public int BatchCount => _chunks?.Count ?? _entities.Length;

        /// <summary>Readies the accessors for one chunk (or, with structural changes, one entity) and returns its entity count.</summary>
        public int BeginBatch(int batch)
        {
            var store = System.Store;
            if (_chunks != null)
            {
                var chunk = _chunks[batch];
                if (!PassesChangeFilter(chunk))
                    return 0;
                foreach (var accessor in Accessors)
                    accessor.BeginChunk(chunk, _firstIndexInQuery, store.GlobalSystemVersion);
                _firstIndexInQuery += chunk.Count;
                return chunk.Count;
            }

            var entity = _entities[batch];
            if (!store.Exists(entity) || !_query.Impl.MatchesArchetype(store.GetArchetype(entity)) ||
                !PassesChangeFilter(store.GetChunk(entity, out _)))
                return 0;
            foreach (var accessor in Accessors)
                accessor.LoadEntity(store, entity, batch);
            return 1;
        }

        public void EndBatch(int batch)
        {
            if (_entities == null)
                return;
            var store = System.Store;
            var entity = _entities[batch];
            if (!store.Exists(entity))
                return;
            foreach (var accessor in Accessors)
                if (accessor.Param.ReadWrite)
                    accessor.StoreEntity(store, entity);
        }

        private bool PassesChangeFilter(Chunk chunk)
        {
            if (ChangeFilter.Count == 0)
                return true;
            foreach (var typeIndex in ChangeFilter)
            {
                var position = chunk.Archetype.IndexOf(typeIndex);
                if (position >= 0 && ChangeVersionUtility.DidChange(chunk.ChangeVersions[position], System.LastSystemVersion))
                    return true;
            }

            return false;
        }
    }

    internal abstract class ParamAccessor
    {
        public LambdaParam Param;

        public virtual void BeginChunk(Chunk chunk, int firstIndexInQuery, uint version)
        {
        }

        public virtual void LoadEntity(EntityComponentStore store, Entity entity, int indexInQuery)
        {
        }

        public virtual void StoreEntity(EntityComponentStore store, Entity entity)
        {
        }
    }

    internal abstract class ParamAccessor<T> : ParamAccessor
    {
        protected T m_Value;

        public abstract ref T Ref(int indexInChunk);
    }

    internal sealed unsafe class EntityParamAccessor : ParamAccessor<Entity>
    {
        private Entity* m_Entities;

        public override void BeginChunk(Chunk chunk, int firstIndexInQuery, uint version) => m_Entities = chunk.Entities;

        public override void LoadEntity(EntityComponentStore store, Entity entity, int indexInQuery)
        {
            m_Entities = null;
            m_Value = entity;
        }

        public override ref Entity Ref(int indexInChunk)
        {
            if (m_Entities == null)
                return ref m_Value;
            m_Value = m_Entities[indexInChunk];
            return ref m_Value;
        }
    }

    internal sealed class EntityIndexParamAccessor : ParamAccessor<int>
    {
        private int m_First;

        public override void BeginChunk(Chunk chunk, int firstIndexInQuery, uint version) => m_First = firstIndexInQuery;

        public override void LoadEntity(EntityComponentStore store, Entity entity, int indexInQuery) => m_First = indexInQuery;

        public override ref int Ref(int indexInChunk)
        {
            m_Value = m_First + indexInChunk;
            return ref m_Value;
        }
    }

    internal sealed class ThreadIndexParamAccessor : ParamAccessor<int>
    {
        public override ref int Ref(int indexInChunk)
        {
            // Always 0 in this stub, whereas Unity passes the index of the thread that executes
            // the job.
            m_Value = 0;
            return ref m_Value;
        }
    }

    internal sealed unsafe class ComponentParamAccessor<T> : ParamAccessor<T> where T : struct
    {
        private byte* m_Pointer;
        private int m_Size;

        public override void BeginChunk(Chunk chunk, int firstIndexInQuery, uint version)
        {
            m_Pointer = new ArchetypeChunk(chunk).GetComponentPointer(Param.ComponentTypeIndex, Param.ReadWrite, version);
            m_Size = Unsafe.SizeOf<T>();
            if (TypeManager.GetInfo(Param.ComponentTypeIndex).IsZeroSized)
                m_Size = 0;
        }

        public override void LoadEntity(EntityComponentStore store, Entity entity, int indexInQuery)
        {
            m_Pointer = null;
            m_Value = ComponentAccess.Get<T>(store, entity);
        }

        public override void StoreEntity(EntityComponentStore store, Entity entity)
        {
            if (store.HasComponent(entity, Param.ComponentTypeIndex))
                ComponentAccess.Set(store, entity, m_Value);
        }

        public override ref T Ref(int indexInChunk)
        {
            if (m_Pointer == null)
                return ref m_Value;
            return ref Unsafe.AsRef<T>(m_Pointer + indexInChunk * m_Size);
        }
    }

    internal sealed unsafe class BufferParamAccessor<T> : ParamAccessor<DynamicBuffer<T>> where T : struct
    {
        private BufferHeader** m_Headers;

        public override void BeginChunk(Chunk chunk, int firstIndexInQuery, uint version) =>
            m_Headers = (BufferHeader**)new ArchetypeChunk(chunk).GetComponentPointer(Param.ComponentTypeIndex, Param.ReadWrite, version);

        public override void LoadEntity(EntityComponentStore store, Entity entity, int indexInQuery)
        {
            m_Headers = null;
            m_Value = new DynamicBuffer<T>(store.GetBufferHeader(entity, Param.ComponentTypeIndex, Param.ReadWrite));
        }

        public override ref DynamicBuffer<T> Ref(int indexInChunk)
        {
            if (m_Headers != null)
                m_Value = new DynamicBuffer<T>(m_Headers[indexInChunk]);
            return ref m_Value;
        }
    }

    internal sealed class ManagedParamAccessor<T> : ParamAccessor<T>
    {
        private object[] m_Objects;

        public override void BeginChunk(Chunk chunk, int firstIndexInQuery, uint version)
        {
            var archetype = chunk.Archetype;
            var position = archetype.IndexOf(Param.ComponentTypeIndex);
            if (Param.ReadWrite)
                chunk.ChangeVersions[position] = version;
            m_Objects = chunk.Managed[archetype.ManagedSlots[position]];
        }

        public override void LoadEntity(EntityComponentStore store, Entity entity, int indexInQuery)
        {
            m_Objects = null;
            m_Value = (T)store.GetManagedComponent(entity, Param.ComponentTypeIndex);
        }

        public override ref T Ref(int indexInChunk)
        {
            if (m_Objects != null)
                m_Value = (T)m_Objects[indexInChunk];
            return ref m_Value;
        }
    }

    internal sealed class SharedParamAccessor<T> : ParamAccessor<T>
    {
        public override void BeginChunk(Chunk chunk, int firstIndexInQuery, uint version)
        {
            var archetype = chunk.Archetype;
            var position = archetype.IndexOf(Param.ComponentTypeIndex);
            m_Value = (T)archetype.Store.GetSharedValue(Param.ComponentTypeIndex, chunk.SharedValues[archetype.SharedSlots[position]]);
        }

        public override void LoadEntity(EntityComponentStore store, Entity entity, int indexInQuery) =>
            m_Value = (T)store.GetSharedComponent(entity, Param.ComponentTypeIndex);

        public override ref T Ref(int indexInChunk) => ref m_Value;
    }
}
