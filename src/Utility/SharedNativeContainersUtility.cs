/*
 * Shares native containers between ECS systems by storing each one in a managed singleton
 * component, and tracks the jobs that use it. SharedDependencyHandler keeps two job handles:
 * readers wait only for the last write, while writers wait for every job recorded so far. The
 * extension methods find the singleton and pass calls to it. Each use should be a Get*Dependency
 * call, then scheduling the job, then the matching Add*Dependency call. SharedNativeArray is a
 * simpler scheme on the default world with one combined handle and no split between reads and
 * writes.
 */
using Components;
using Components.RawComponents;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ScriptableObjectDefinitions;
using Systems;
using Unity.Collections;
using Unity.Entities;
using Unity.Properties;
using UnityEngine;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace Utility
{
    public static class Serializer
    {
        public static void Serialize()
        {
        }
    }

    public static class SharedNativeContainersUtility
    {
        /// <summary>
        /// Builds the component around the container, clears its handles and adds it to a new
        /// entity, so exactly one entity carries the shared container.
        /// </summary>
        public static void CreateSharedContainer<TContainer, TComponent>(this EntityManager entityManager, TContainer container)
            where TContainer : struct, System.IDisposable
            where TComponent : SharedNativeHandler<TContainer>, IComponentData, new()
        {
            var component = new TComponent { Container = container };
            component.ResetDependencies();
            var entity = entityManager.CreateEntity();
            entityManager.AddComponentData(entity, component);
        }

        /// <summary>
        /// This overload takes a component that has already been built. It still resets the
        /// component's handles, so any handles the component carried before are dropped.
        /// </summary>
        public static void CreateSharedContainer<TContainer, TComponent>(this EntityManager entityManager, TComponent component)
            where TContainer : struct, System.IDisposable
            where TComponent : SharedNativeHandler<TContainer>, IComponentData
        {
            component.ResetDependencies();
            var entity = entityManager.CreateEntity();
            entityManager.AddComponentData(entity, component);
        }

        /// <summary>
        /// Completes every recorded read and write before disposing the container, so no scheduled
        /// job still touches freed memory. Then it destroys every entity that matches the query.
        /// </summary>
        public static void DestroySharedContainer<TContainer, TComponent>(this EntityManager entityManager)
           where TContainer : struct, System.IDisposable
           where TComponent : SharedNativeHandler<TContainer>, IComponentData
        {
            var query = ManualQueryCache.GetOrCacheQuery(entityManager, ComponentType.ReadWrite<TComponent>());
            // GetSingleton throws unless exactly one matching entity exists, so destroying a
            // container that was never created fails here.
            var component = query.GetSingleton<TComponent>();
            component.CompleteDependencies();
            component.Container.Dispose();
            entityManager.DestroyEntity(query);
        }

        /// <summary>
        /// Returns the container only and does not touch the job handles. Jobs scheduled on it
        /// still need the dependency calls below.
        /// </summary>
        public static TContainer GetContainer<TContainer, TComponent>(this SystemBase system)
            where TContainer : struct, System.IDisposable
            where TComponent : SharedNativeHandler<TContainer>, IComponentData
        {
            return system.GetSingleton<TComponent>().Container;
        }

        public static TContainer GetContainer<TContainer, TComponent>(this EntityManager entityManager)
            where TContainer : struct, System.IDisposable
            where TComponent : SharedNativeHandler<TContainer>, IComponentData
        {
            return ManualQueryCache
                .GetOrCacheQuery(entityManager, ComponentType.ReadWrite<TComponent>())
                .GetSingleton<TComponent>()
                .Container;
        }

        /// <summary>
        /// Returns the handle a reading job should depend on. That handle is the last write
        /// combined with the system's own handle.
        /// </summary>
        public static Unity.Jobs.JobHandle GetReadDependency<TComponent>(this SystemBase system, Unity.Jobs.JobHandle jobHandle)
            where TComponent : SharedDependencyHandler, IComponentData
        {
            return system.GetSingleton<TComponent>().GetReadDependency(jobHandle);
        }

        /// <summary>
        /// Returns the handle a writing job should depend on. It combines every recorded read and
        /// write with the system's handle.
        /// </summary>
        public static Unity.Jobs.JobHandle GetWriteDependency<TComponent>(this SystemBase system, Unity.Jobs.JobHandle jobHandle)
            where TComponent : SharedDependencyHandler, IComponentData
        {
            return system.GetSingleton<TComponent>().GetWriteDependency(jobHandle);
        }

        public static void AddReadDependency<TComponent>(this SystemBase system, Unity.Jobs.JobHandle jobHandle)
            where TComponent : SharedDependencyHandler, IComponentData
        {
            system.GetSingleton<TComponent>().AddReadDependency(jobHandle);
        }

        public static void AddWriteDependency<TComponent>(this SystemBase system, Unity.Jobs.JobHandle jobHandle)
            where TComponent : SharedDependencyHandler, IComponentData
        {
            system.GetSingleton<TComponent>().AddWriteDependency(jobHandle);
        }

        public static void CompleteDependencies<TComponent>(this SystemBase system)
            where TComponent : SharedDependencyHandler, IComponentData
        {
            system.GetSingleton<TComponent>().CompleteDependencies();
        }

        public static void CompleteWriteDependencies<TComponent>(this SystemBase system)
            where TComponent : SharedDependencyHandler, IComponentData
        {
            system.GetSingleton<TComponent>().CompleteWriteDependencies();
        }

        /// <summary>
        /// Lets code on the main thread read the container after waiting only for the last write,
        /// not for reads still in flight.
        /// </summary>
        public static void CompleteWriteDependencies<TComponent>(this EntityManager entityManager)
            where TComponent : SharedDependencyHandler, IComponentData
        {
            ManualQueryCache
                .GetOrCacheQuery(entityManager, ComponentType.ReadWrite<TComponent>())
                .GetSingleton<TComponent>()
                .CompleteWriteDependencies();
        }
    }

    /// <summary>
    /// Provide safe access for shared container with Read/Write dependency handling.
    /// </summary>
    public abstract class SharedDependencyHandler
    {
        /// <summary>
        /// Records whether a read or write has been requested and not yet registered. Get* sets
        /// Read or Write, and Add* sets it back to Non.
        /// </summary>
        private enum HandlerState
        {
            Non,
            Read,
            Write
        }

        /// <summary>
        /// This handle combines every job registered since the last reset, both reads and writes.
        /// Writers and CompleteDependencies wait on it.
        /// </summary>
        private Unity.Jobs.JobHandle _chainHandle;
        /// <summary>
        /// Only the most recent write is kept here, and each new write replaces it. That is enough
        /// for readers, because each write already waited on the whole chain. For example, after W1
        /// then reads R1 and R2, a later W2 depends on W1, R1 and R2, and a read after that waits
        /// only on W2.
        /// </summary>
        private Unity.Jobs.JobHandle _lastWriteHandle;

        private HandlerState _handlerState = HandlerState.Non;

        public Unity.Jobs.JobHandle GetReadDependency(Unity.Jobs.JobHandle jobHandle)
        {
            _handlerState = HandlerState.Read;
            // Reads are not chained to each other, so several readers scheduled after the same
            // write can run at the same time.
            return Unity.Jobs.JobHandle.CombineDependencies(_lastWriteHandle, jobHandle);
        }

        public Unity.Jobs.JobHandle GetWriteDependency(Unity.Jobs.JobHandle jobHandle)
        {
            _handlerState = HandlerState.Write;
            return Unity.Jobs.JobHandle.CombineDependencies(_chainHandle, jobHandle);
        }

        public void AddReadDependency(Unity.Jobs.JobHandle jobHandle)
        {
            _handlerState = HandlerState.Non;
            _chainHandle = Unity.Jobs.JobHandle.CombineDependencies(_chainHandle, jobHandle);
        }

        public void AddWriteDependency(Unity.Jobs.JobHandle jobHandle)
        {
            _handlerState = HandlerState.Non;

            // The new write replaces the stored one instead of being combined with it, as
            // explained for _lastWriteHandle.
            _lastWriteHandle = jobHandle;
            _chainHandle = Unity.Jobs.JobHandle.CombineDependencies(_chainHandle, jobHandle);
        }

        public void CompleteDependencies()
        {
            _chainHandle.Complete();
        }
        public void CompleteWriteDependencies()
        {
            _lastWriteHandle.Complete();
        }

        /// <summary>
        /// Sets both handles back to default, so the next requests do not wait on anything.
        /// CreateSharedContainer calls it before the component is attached.
        /// </summary>
        public void ResetDependencies()
        {
            _handlerState = HandlerState.Non;

            _chainHandle = default;
            _lastWriteHandle = default;
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to these checks are removed unless
        /// ENABLE_UNITY_COLLECTIONS_CHECKS is defined. This check throws when a Get* request is
        /// still waiting for its matching Add*.
        /// </summary>
        [System.Diagnostics.Conditional("ENABLE_UNITY_COLLECTIONS_CHECKS")]
        private void CheckState()
        {
            if (_handlerState != HandlerState.Non)
            {
                throw new System.InvalidOperationException(
                    $"Try get read or write dependency before complete previous operation. State: {_handlerState}.");
            }
        }

        /// <summary>
        /// Throws unless a read was requested, which pairs AddReadDependency with
        /// GetReadDependency.
        /// </summary>
        [System.Diagnostics.Conditional("ENABLE_UNITY_COLLECTIONS_CHECKS")]
        private void CheckCompleteRead()
        {
            switch (_handlerState)
            {
                case HandlerState.Non: throw new System.InvalidOperationException("Tried add completing read dependency witch not started.");
                case HandlerState.Write: throw new System.InvalidOperationException("Tried add completing read dependency when started write operation.");
            }
        }

        /// <summary>
        /// Throws unless a write was requested, which pairs AddWriteDependency with
        /// GetWriteDependency.
        /// </summary>
        [System.Diagnostics.Conditional("ENABLE_UNITY_COLLECTIONS_CHECKS")]
        private void CheckCompleteWrite()
        {
            switch (_handlerState)
            {
                case HandlerState.Non: throw new System.InvalidOperationException("Tried add completing write dependency witch not started.");
                case HandlerState.Read: throw new System.InvalidOperationException("Tried add completing write dependency when started read operation.");
            }
        }
    }

    /// <summary>
    /// Hides IDisposable T from the ECS serializer. (It will still get serialized, but type security is removed, so cleanup becomes manual)
    /// </summary>
    public abstract class SharedNativeHandler<T> : SharedDependencyHandler, IComponentData where T : struct, System.IDisposable
    {
        /// <summary>
        /// The container is a public field, so holders of the component can read it or replace it
        /// directly. DestroySharedContainer disposes it.
        /// </summary>
        public T Container;
    }

    /// <summary>
    /// Provides safe access for shared NativeArray.
    /// </summary>
    public abstract class SharedNativeArrayHandler<T> where T : unmanaged
    {
        /// <summary>
        /// The array shared through this component. SetContainer assigns it and Dispose frees it.
        /// </summary>
        private NativeArray<T> _value;
        /// <summary>
        /// Every handle passed in is combined into this one, so each job that gets the array waits
        /// on all earlier ones, whether they read or write.
        /// </summary>
        private Unity.Jobs.JobHandle _dependency;

        [Attributes.ExcludeFromDocs]
        internal void SetContainer(NativeArray<T> container)
        {
            // Clears any earlier handle, so a newly attached array starts with no pending jobs.
            _dependency = default;
            _value = container;
        }

        [Attributes.ExcludeFromDocs]
        internal Unity.Jobs.JobHandle GetContainer(Unity.Jobs.JobHandle systemDependency, out NativeArray<T> container)
        {
            // The handle returned here already includes the caller's handle, so it can be used
            // directly as the dependency for the new job.
            _dependency = Unity.Jobs.JobHandle.CombineDependencies(_dependency, systemDependency);
            container = _value;
            return _dependency;
        }

        [Attributes.ExcludeFromDocs]
        internal void AddDependency(Unity.Jobs.JobHandle systemDependency)
        {
            _dependency = Unity.Jobs.JobHandle.CombineDependencies(_dependency, systemDependency);
        }

        /// <summary>
        /// Completes _dependency before disposing the array, so jobs still using it finish first.
        /// </summary>
        [Attributes.ExcludeFromDocs]
        internal void Dispose()
        {
            _dependency.Complete();
            _value.Dispose();
        }

        /// <summary>
        /// Reports whether an entity with component U exists in the default world. A query with no
        /// matching entity counts as not created.
        /// </summary>
        public static bool IsCreated<U>()
            where U : SharedNativeArrayHandler<T>, IComponentData, new()
        {
            return !ManualQueryCache
                .GetOrCacheQuery(World.DefaultGameObjectInjectionWorld.EntityManager, ComponentType.ReadWrite<U>())
                .IsEmpty;
        }
    }

    public static class SharedNativeArray<T>
        where T : unmanaged
    {
        public static NativeArray<T> Create<U>(int length, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
            where U : SharedNativeArrayHandler<T>, IComponentData, new()
        {
            // The array uses Allocator.Persistent, so it lives until Dispose<U> is called. With
            // the default options its memory is zeroed.
            var val = new NativeArray<T>(length, Allocator.Persistent, options);
            var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            // The entity is created with U and then given a new U that holds the array, so the
            // component the singleton queries return owns the array.
            var entity = entityManager.CreateEntity(typeof(U));
            var component = new U();
            component.SetContainer(val);
            entityManager.SetComponentData(entity, component);
            return val;
        }

        /// <summary>
        /// The returned handle should be the dependency of the job that uses the array. That job's
        /// handle should then be passed to AddDependency&lt;U&gt; so later users wait for it.
        /// </summary>
        public static Unity.Jobs.JobHandle Get<U>(Unity.Jobs.JobHandle systemHandle, out NativeArray<T> container)
            where U : SharedNativeArrayHandler<T>, IComponentData, new()
        {
            return ManualQueryCache
                .GetOrCacheQuery(World.DefaultGameObjectInjectionWorld.EntityManager, ComponentType.ReadWrite<U>())
                .GetSingleton<U>()
                .GetContainer(systemHandle, out container);
        }

        public static void AddDependency<U>(Unity.Jobs.JobHandle systemHandle)
            where U : SharedNativeArrayHandler<T>, IComponentData, new()
        {
            ManualQueryCache
                .GetOrCacheQuery(World.DefaultGameObjectInjectionWorld.EntityManager, ComponentType.ReadWrite<U>())
                .GetSingleton<U>()
                .AddDependency(systemHandle);
        }

        /// <summary>
        /// Completes pending jobs and frees the array before destroying the entity.
        /// </summary>
        public static void Dispose<U>()
            where U : SharedNativeArrayHandler<T>, IComponentData
        {
            // Completes every combined handle, then frees the array, then destroys the entity.
            // Calling it without exactly one U entity throws at GetSingleton.
            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var query = ManualQueryCache.GetOrCacheQuery(entityManager, ComponentType.ReadWrite<U>());

            query.GetSingleton<U>().Dispose();
            entityManager.DestroyEntity(query);
        }
    }
}
