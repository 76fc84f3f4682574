/*
 * Applies the same pattern as the list handler to a NativeQueue: a singleton entity holding a
 * managed handler component of type U owns a persistent queue. Every access through
 * SharedNativeQueue merges the caller's job handle into the handler's stored dependency. Create
 * must run before Get, GetParallel or AddDependency, because they read the singleton. Dispose
 * completes the chain, frees the queue and destroys the entity, after which IsCreated reports
 * false.
 */
using Attributes;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

namespace Utility
{
	public abstract class SharedNativeQueueHandler<T> where T : unmanaged
	{
		private NativeQueue<T> _value;
		/// <summary>
		/// Built once in SetContainer, so GetParallel hands out the same writer every time.
		/// </summary>
		private NativeQueue<T>.ParallelWriter _valueParallel;

		private JobHandle _dependency;

		[ExcludeFromDocs]
		public void SetContainer(NativeQueue<T> container)
		{
			_dependency = default;
			_value = container;
			_valueParallel = container.AsParallelWriter();
		}

		[ExcludeFromDocs]
		public JobHandle GetContainer(JobHandle systemDependency, out NativeQueue<T> container)
		{
			// Example: if the stored handle covers job A and a system passes handle B, the
			// returned handle waits on both A and B and becomes the new stored value.
			_dependency = JobHandle.CombineDependencies(_dependency, systemDependency);
			container = _value;

			return _dependency;
		}

		[ExcludeFromDocs]
		public JobHandle GetContainerParallel(JobHandle systemDependency, out NativeQueue<T>.ParallelWriter container)
		{
			_dependency = JobHandle.CombineDependencies(_dependency, systemDependency);
			container = _valueParallel;

			return _dependency;
		}

		[ExcludeFromDocs]
		public void AddDependency(JobHandle systemDependency)
		{
			_dependency = JobHandle.CombineDependencies(_dependency, systemDependency);
		}

		[ExcludeFromDocs]
		public void Dispose()
		{
			_dependency.Complete();
			_value.Dispose();
		}
	}

	public static class SharedNativeQueue<T> where T : unmanaged
	{
		public static NativeQueue<T> Create<U>() where U : SharedNativeQueueHandler<T>, IComponentData, new()
		{
			// The persistent allocation lets the queue outlive single frames; it stays allocated
			// until Dispose<U> is called.
			var queue =  new NativeQueue<T>(Allocator.Persistent);

			var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
			var queueEntity = entityManager.CreateEntity(typeof(U));

			var handlerComponentData = new U();
			handlerComponentData.SetContainer(queue);

			entityManager.SetComponentData(queueEntity, handlerComponentData);
			return queue;
		}

		public static JobHandle Get<U>(JobHandle systemHandle, out NativeQueue<T> container)
			where U : SharedNativeQueueHandler<T>, IComponentData, new()
		{
			var world = World.DefaultGameObjectInjectionWorld;
			var entityManager = world.EntityManager;

			var query = ManualQueryCache.GetOrCacheQuery(entityManager, typeof(U));
			var component = query.GetSingleton<U>();

			return component.GetContainer(systemHandle, out container);
		}

		/// <summary>
		/// Unlike Get, this returns the writer cached in the handler, for jobs that enqueue from
		/// many threads once they are scheduled after the returned handle.
		/// </summary>
		public static JobHandle GetParallel<U>(JobHandle systemHandle, out NativeQueue<T>.ParallelWriter parallelContainer)
			where U : SharedNativeQueueHandler<T>, IComponentData, new()
		{
			var world = World.DefaultGameObjectInjectionWorld;
			var entityManager = world.EntityManager;

			var query = ManualQueryCache.GetOrCacheQuery(entityManager, typeof(U));
			var component = query.GetSingleton<U>();

			return component.GetContainerParallel(systemHandle, out parallelContainer);
		}

		/// <summary>
		/// Registers a job the caller scheduled on the queue, so later Get calls and Dispose wait
		/// for it.
		/// </summary>
		public static void AddDependency<U>(JobHandle systemHandle)
			where U : SharedNativeQueueHandler<T>,  IComponentData, new()
		{
			var world = World.DefaultGameObjectInjectionWorld;
			var entityManager = world.EntityManager;

			var query = ManualQueryCache.GetOrCacheQuery(entityManager, typeof(U));
			var component = query.GetSingleton<U>();

			component.AddDependency(systemHandle);
		}

		public static void Dispose<U>() where U : SharedNativeQueueHandler<T>, IComponentData
		{
			var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
			var query = ManualQueryCache.GetOrCacheQuery(entityManager, typeof(U));
			var container = query.GetSingleton<U>();
			
			// Completes the dependency chain, then frees the queue. Jobs still using it must
			// finish first.
			container.Dispose();
			// Removes the handler entity, so IsCreated returns false and a later Create can make a
			// fresh singleton.
			entityManager.DestroyEntity(query);
		}
		
		public static bool IsCreated<U>() where U : SharedNativeQueueHandler<T>, IComponentData, new()
		{
			var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
			var query = ManualQueryCache.GetOrCacheQuery(entityManager, typeof(U));
			
			return !query.IsEmpty;
		}
	}

}
