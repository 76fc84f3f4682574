// Stand-in for the Unity.Entities systems: ComponentSystemBase, SystemBase, ComponentSystem, the ordering attributes and RequireForUpdate gating.
using System;
using System.Collections.Generic;
using Unity.Core;
using Unity.Jobs;

namespace Unity.Entities
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class UpdateInGroupAttribute : Attribute
    {
        public UpdateInGroupAttribute(Type groupType)
        {
            GroupType = groupType;
        }

        public Type GroupType { get; }

        public bool OrderFirst { get; set; }

        public bool OrderLast { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class UpdateBeforeAttribute : Attribute
    {
        public UpdateBeforeAttribute(Type systemType)
        {
            SystemType = systemType;
        }

        public Type SystemType { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class UpdateAfterAttribute : Attribute
    {
        public UpdateAfterAttribute(Type systemType)
        {
            SystemType = systemType;
        }

        public Type SystemType { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public sealed class DisableAutoCreationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AlwaysUpdateSystemAttribute : Attribute
    {
    }

    [Flags]
    public enum WorldSystemFilterFlags : uint
    {
        Default = 1 << 0,
        Editor = 1 << 1,
        GameObjectConversion = 1 << 2,
        HybridGameObjectConversion = 1 << 3
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class WorldSystemFilterAttribute : Attribute
    {
        public WorldSystemFilterAttribute(WorldSystemFilterFlags flags)
        {
            FilterFlags = flags;
        }

        public WorldSystemFilterFlags FilterFlags { get; }
    }

    public abstract class ComponentSystemBase
    {
        internal World m_World;
        internal readonly List<EntityQuery> m_EntityQueries = new List<EntityQuery>();
        internal List<EntityQuery> m_RequiredEntityQueries;
        private readonly Dictionary<int, EntityQuery> m_SingletonQueries = new Dictionary<int, EntityQuery>();
        internal bool m_AlwaysUpdateSystem;
        internal bool m_PreviouslyEnabled;
        internal bool m_Created;

        public bool Enabled { get; set; } = true;

        public World World => m_World;

        public EntityManager EntityManager => m_World.EntityManager;

        internal EntityComponentStore Store => m_World.Store;

        /// <summary>The world clock; Unity's engine clock members are reachable through it as well.</summary>
        public ref TimeData Time => ref m_World.m_Time;

        public uint LastSystemVersion { get; private set; }

        internal uint GlobalSystemVersion => Store.GlobalSystemVersion;

        protected internal virtual void OnCreateForCompiler()
        {
        }

        protected internal virtual void OnCreate()
        {
        }

        protected internal virtual void OnStartRunning()
        {
        }

        protected internal virtual void OnStopRunning()
        {
        }

        protected internal virtual void OnDestroy()
        {
        }

        public abstract void Update();

        internal virtual void CreateInstance()
        {
            m_AlwaysUpdateSystem = GetType().IsDefined(typeof(AlwaysUpdateSystemAttribute), true);
            OnCreateForCompiler();
            OnCreate();
            m_Created = true;
        }

        internal void DestroyInstance()
        {
            if (m_PreviouslyEnabled)
            {
                m_PreviouslyEnabled = false;
                OnStopRunning();
            }

            OnDestroy();
            foreach (var query in m_EntityQueries)
                query.Dispose();
            m_EntityQueries.Clear();
            m_SingletonQueries.Clear();
            m_World = null;
        }

        /// <summary>Runs unless a required query is empty or, with no requirement, every query of the system is empty.</summary>
        internal bool ShouldRunSystem()
        {
            if (m_AlwaysUpdateSystem)
                return true;
            if (m_RequiredEntityQueries != null)
            {
                foreach (var query in m_RequiredEntityQueries)
                    if (query.IsEmptyIgnoreFilter)
                        return false;
                return true;
            }

            if (m_EntityQueries.Count == 0)
                return true;
            foreach (var query in m_EntityQueries)
                if (!query.IsEmptyIgnoreFilter)
                    return true;
            return false;
        }

        internal void BeforeOnUpdate()
        {
            Store.IncrementGlobalSystemVersion();
            foreach (var query in m_EntityQueries)
                query.Impl.RequiredChangeVersion = LastSystemVersion;
        }

        internal void AfterOnUpdate()
        {
            LastSystemVersion = Store.GlobalSystemVersion;
        }

        // ---- queries ----------------------------------------------------------------------------------

        internal EntityQuery GetEntityQueryInternal(EntityQueryDesc[] descs)
        {
            foreach (var query in m_EntityQueries)
                if (query.Impl.SameDescs(descs))
                    return query;
            var created = new EntityQuery(new EntityQueryImpl(Store, descs) { RequiredChangeVersion = LastSystemVersion });
            m_EntityQueries.Add(created);
            return created;
        }

        public EntityQuery GetEntityQuery(params ComponentType[] componentTypes) =>
            GetEntityQueryInternal(new[] { EntityQueryImpl.FromTypes(componentTypes) });

        public EntityQuery GetEntityQuery(params EntityQueryDesc[] queryDesc) => GetEntityQueryInternal(queryDesc);

        public void RequireForUpdate(EntityQuery query)
        {
            m_RequiredEntityQueries ??= new List<EntityQuery>();
            m_RequiredEntityQueries.Add(query);
        }

        public void RequireSingletonForUpdate<T>() => RequireForUpdate(GetSingletonQuery<T>());

        // ---- type handles -------------------------------------------------------------------------------

        public ComponentTypeHandle<T> GetComponentTypeHandle<T>(bool isReadOnly = false) =>
            new ComponentTypeHandle<T>(isReadOnly, GlobalSystemVersion);

        public BufferTypeHandle<T> GetBufferTypeHandle<T>(bool isReadOnly = false) where T : struct, IBufferElementData =>
            new BufferTypeHandle<T>(isReadOnly, GlobalSystemVersion);

        public SharedComponentTypeHandle<T> GetSharedComponentTypeHandle<T>() where T : struct, ISharedComponentData =>
            new SharedComponentTypeHandle<T>(TypeManager.GetTypeIndex<T>());

        public EntityTypeHandle GetEntityTypeHandle() => default;

        // ---- singletons (struct and class components alike) ----------------------------------------------

        private EntityQuery GetSingletonQuery<T>()
        {
            var typeIndex = TypeManager.GetTypeIndex<T>();
            if (!m_SingletonQueries.TryGetValue(typeIndex, out var query))
            {
                query = GetEntityQuery(ComponentType.ReadOnly<T>());
                m_SingletonQueries.Add(typeIndex, query);
            }

            return query;
        }

        public T GetSingleton<T>() => GetSingletonQuery<T>().GetSingleton<T>();

        public void SetSingleton<T>(T value) => GetSingletonQuery<T>().SetSingleton(value);

        public bool HasSingleton<T>() => GetSingletonQuery<T>().HasSingleton<T>();

        public Entity GetSingletonEntity<T>() => GetSingletonQuery<T>().GetSingletonEntity();

        public bool TryGetSingleton<T>(out T value)
        {
            var query = GetSingletonQuery<T>();
            var found = query.HasSingleton<T>();
            value = found ? query.GetSingleton<T>() : default;
            return found;
        }

        public bool TryGetSingletonEntity<T>(out Entity value)
        {
            var query = GetSingletonQuery<T>();
            var found = query.HasSingleton<T>();
            value = found ? query.GetSingletonEntity() : Entity.Null;
            return found;
        }
    }

    public abstract partial class SystemBase : ComponentSystemBase
    {
        public JobHandle Dependency { get; set; }

        protected abstract void OnUpdate();

        public void CompleteDependency()
        {
            Dependency.Complete();
        }

        internal override void CreateInstance()
        {
            m_AlwaysUpdateSystem = GetType().IsDefined(typeof(AlwaysUpdateSystemAttribute), true);
            OnCreateForCompiler();
            LambdaQueryDiscovery.CreateQueries(this);
            OnCreate();
            m_Created = true;
        }

        public sealed override void Update()
        {
            if (m_World == null)
                return;
            if (Enabled && ShouldRunSystem())
            {
                if (!m_PreviouslyEnabled)
                {
                    m_PreviouslyEnabled = true;
                    OnStartRunning();
                }

                BeforeOnUpdate();
                try
                {
                    OnUpdate();
                }
                finally
                {
                    // Here the handle is completed after every OnUpdate, so jobs a system
                    // schedules have always finished before the next system runs. Unity does not
                    // block at this point: it hands Dependency to the world's job dependency
                    // tracking, which completes it only when a later system or main-thread access
                    // needs the same components.
                    Dependency.Complete();
                    AfterOnUpdate();
                }
            }
            else if (m_PreviouslyEnabled)
            {
                m_PreviouslyEnabled = false;
                OnStopRunning();
            }
        }

        // ---- random access ----------------------------------------------------------------------------

        public T GetComponent<T>(Entity entity) where T : struct, IComponentData => ComponentAccess.Get<T>(Store, entity);

        public void SetComponent<T>(Entity entity, T component) where T : struct, IComponentData =>
            ComponentAccess.Set(Store, entity, component);

        public bool HasComponent<T>(Entity entity) where T : struct, IComponentData =>
            Store.HasComponent(entity, TypeManager.GetTypeIndex<T>());

        public DynamicBuffer<T> GetBuffer<T>(Entity entity, bool isReadOnly = false) where T : struct, IBufferElementData =>
            EntityManager.GetBuffer<T>(entity, isReadOnly);

        public ComponentDataFromEntity<T> GetComponentDataFromEntity<T>(bool isReadOnly = false) where T : struct, IComponentData =>
            new ComponentDataFromEntity<T>(Store, isReadOnly);

        public BufferFromEntity<T> GetBufferFromEntity<T>(bool isReadOnly = false) where T : struct, IBufferElementData =>
            new BufferFromEntity<T>(Store, isReadOnly);
    }

    /// <summary>The older main-thread system base; it updates like SystemBase.</summary>
    public abstract partial class ComponentSystem : ComponentSystemBase
    {
        protected abstract void OnUpdate();

        public sealed override void Update()
        {
            if (m_World == null)
                return;
            if (Enabled && ShouldRunSystem())
            {
                if (!m_PreviouslyEnabled)
                {
                    m_PreviouslyEnabled = true;
                    OnStartRunning();
                }

                BeforeOnUpdate();
                try
                {
                    OnUpdate();
                }
                finally
                {
                    // Nothing is played back after OnUpdate here. Unity's ComponentSystem plays
                    // back its PostUpdateCommands buffer at this point in Update, so commands
                    // recorded there take effect before the next system runs.
                    AfterOnUpdate();
                }
            }
            else if (m_PreviouslyEnabled)
            {
                m_PreviouslyEnabled = false;
                OnStopRunning();
            }
        }
    }
}
