/*
 * Shares one persistent NativeList between ECS systems by keeping it in a managed handler
 * component on a singleton entity of type U. SharedNativeList.Create allocates the list, creates
 * that entity and hands the list to the handler. Get, GetParallel and AddDependency find the
 * singleton through a cached query and merge the caller's job handle into the handler's stored
 * dependency, so the jobs of successive users are chained. Dispose completes that chain, frees the
 * list and destroys the entity.
 */
using Attributes;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

namespace Utility
{
	public abstract class SharedNativeListHandler<T> where T : unmanaged
	{
		private NativeList<T> _value;
		private NativeList<T>.ParallelWriter _valueParallel;

		/// <summary>
		/// Combined handle of every job registered so far; Get calls return it, so a job scheduled
		/// on it waits for all earlier users.
		/// </summary>
		private JobHandle _dependency;

		[ExcludeFromDocs]
		public void SetContainer(NativeList<T> container)
		{
			// Reset so a newly stored list carries no wait on jobs tied to an earlier container.
			_dependency = default;
			_value = container;
			_valueParallel = container.AsParallelWriter();
		}

		[ExcludeFromDocs]
		public JobHandle GetContainer(JobHandle systemDependency, out NativeList<T> container)
		{
			// Combining instead of replacing keeps earlier users in the chain; a job scheduled
			// with the returned handle only joins the chain once its handle is passed to
			// AddDependency.
			_dependency = JobHandle.CombineDependencies(_dependency, systemDependency);
			container = _value;

			return _dependency;
		}

		[ExcludeFromDocs]
		public JobHandle GetContainerParallel(JobHandle systemDependency, out NativeList<T>.ParallelWriter container)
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
			// Pending jobs in _dependency are completed before the list is freed.
			_dependency.Complete();
			_value.Dispose();
		}

		public static bool IsCreated<U>() where U : SharedNativeListHandler<T>, IComponentData, new()
		{
			var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
			var query = ManualQueryCache.GetOrCacheQuery(entityManager, typeof(U));
			
			// True while at least one U entity exists, that is after Create and before Dispose.
			return !query.IsEmpty;
		}
	}

	public static class SharedNativeList<T> where T : unmanaged
	{
		public static NativeList<T> Create<U>(int length) where U : SharedNativeListHandler<T>, IComponentData, new()
		{
			var sharedList = new NativeList<T>(Allocator.Persistent);

			var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
			// U is a class component, so the instance stored below is the same object that later
			// Get calls read and mutate.
			var listEntity = entityManager.CreateEntity(typeof(U));

			var handlerComponentData = new U();
			handlerComponentData.SetContainer(sharedList);

			entityManager.SetComponentData(listEntity, handlerComponentData);
			
			return sharedList;
		}

		/// <summary>
		/// GetSingleton throws unless exactly one U entity exists, so Create must run first.
		/// </summary>
		public static JobHandle Get<U>(JobHandle systemHandle, out NativeList<T> container)
			where U : SharedNativeListHandler<T>, IComponentData, new()
		{
			var world = World.DefaultGameObjectInjectionWorld;
			var entityManager = world.EntityManager;
			var query = ManualQueryCache.GetOrCacheQuery(entityManager, typeof(U));
			
			var component = query.GetSingleton<U>();
			
			return component.GetContainer(systemHandle, out container);
		}

		/// <summary>
		/// Goes through GetContainer and builds a fresh parallel writer from the list; the
		/// dependency handling matches Get.
		/// </summary>
		public static JobHandle GetParallel<U>(JobHandle systemHandle, out NativeList<T>.ParallelWriter parallelContainer)
			where U : SharedNativeListHandler<T>, IComponentData, new()
		{
			var world = World.DefaultGameObjectInjectionWorld;
			var entityManager = world.EntityManager;
			var query = ManualQueryCache.GetOrCacheQuery(entityManager, typeof(U));
			var component = query.GetSingleton<U>();

			var handle = component.GetContainer(systemHandle, out var container);
			parallelContainer = container.AsParallelWriter();
			
			return handle;
		}

		public static void AddDependency<U>(JobHandle systemHandle) where U : SharedNativeListHandler<T>, IComponentData, new()
		{
			var world = World.DefaultGameObjectInjectionWorld;
			var entityManager = world.EntityManager;
			var query = ManualQueryCache.GetOrCacheQuery(entityManager, typeof(U));
			var component = query.GetSingleton<U>();
			
			component.AddDependency(systemHandle);
		}

		public static void Dispose<U>() where U : SharedNativeListHandler<T>, IComponentData
		{
			var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
			var query = ManualQueryCache.GetOrCacheQuery(entityManager, typeof(U));
			var container = query.GetSingleton<U>();
			
			container.Dispose();
			// Destroys every entity matching the query, after the handler has freed the list.
			entityManager.DestroyEntity(query);
		}
	}
}
