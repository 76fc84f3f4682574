/*
 * Extension methods on EntityManager that reuse an EntityQuery for the same world and the same
 * components or descriptions, creating it and storing it on first request. Two static lists hold
 * the queries and their worlds at matching indices, and the lists are built lazily on the first
 * lookup. The singleton helpers look up a query for one component type through the same cache.
 * DisposeInternal disposes every cached query and nulls the cache, and it is also registered to
 * run at SubsystemRegistration load time, so queries left in static state from an earlier run are
 * disposed; the next lookup rebuilds both lists.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// Separate queries caching. Prevent creating query that already created.
    /// Use manual query caching if you want to delete queries yourself.
    /// </summary>
    public static class ManualQueryCache
    {
        /// <summary>
        /// Shared across all EntityManagers and matched by components and by the world each query
        /// was created in.
        /// </summary>
        private static List<EntityQuery> _queriesCache;

        /// <summary>
        /// Entry i is the world that _queriesCache[i] was created in; both lists are only appended
        /// together, so their indices stay aligned.
        /// </summary>
        private static List<World> _queriesWorlds;

        /// <summary>
        /// Return query if it exist. Create query if it not exist. Create query cache.
        /// </summary>
        [NotBurstCompatible]
        public static EntityQuery GetOrCacheQuery(this EntityManager entityManager,
            params EntityQueryDesc[] entityQueryDescriptions)
        {
            if (_queriesCache == null)
            {
                InitInternal();
            }

            return GetOrCacheQueryInternal(ref entityManager, entityQueryDescriptions);
        }

        /// <summary>
        /// Return query if it exist. Create query if it not exist. Create query cache.
        /// </summary>
        public static EntityQuery GetOrCacheQuery(this EntityManager entityManager, params ComponentType[] componentTypes)
        {
            if (_queriesCache == null)
            {
                InitInternal();
            }

            return GetOrCacheQueryInternal(ref entityManager, componentTypes);
        }

        public static bool HasSingleton<T>(this EntityManager entityManager) where T : struct, IComponentData
        {
            var query = GetOrCacheQuery(entityManager, typeof(T));
            // True only for exactly one matching entity; zero or several give false.
            return query.CalculateEntityCount() == 1;
        }

        public static T GetSingleton<T>(this EntityManager entityManager) where T : struct, IComponentData
        {
            var query = GetOrCacheQuery(entityManager, typeof(T));
            // GetSingletonEntity throws unless exactly one entity matches.
            var entity = query.GetSingletonEntity();
            return entityManager.GetComponentData<T>(entity);
        }

        public static T GetObjectSingleton<T>(this EntityManager entityManager) where T : class, IComponentData
        {
            var query = GetOrCacheQuery(entityManager, typeof(T));
            var entity = query.GetSingletonEntity();
            return entityManager.GetComponentData<T>(entity);
        }

        /// <summary>
        /// Clears the cache for every world, not only this manager's.
        /// </summary>
        public static void DisposeCachedQueries(this EntityManager entityManager)
        {
            DisposeInternal();
        }

        private static void InitInternal()
        {
            // Only reached when _queriesCache is null, so this call returns at once.
            DisposeInternal();
            _queriesCache = new List<EntityQuery>();
            _queriesWorlds = new List<World>();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void DisposeInternal()
        {
            if (_queriesCache == null)
            {
                return;
            }

            for (var i = 0; i < _queriesCache.Count; i++)
            {
                _queriesCache[i].Dispose();
            }

            // _queriesWorlds is left as is; the null cache makes the next lookup call
            // InitInternal, which replaces both lists.
            _queriesCache = null;
        }

        private static EntityQuery GetOrCacheQueryInternal(ref EntityManager entityManager,
            ComponentType[] componentTypes)
        {
            // Linear scan; a hit needs the same World and the same component set.
            for (int i = 0; i < _queriesCache.Count; i++)
            {
                var cache = _queriesCache[i];
                if (_queriesWorlds[i] == entityManager.World && cache.CompareComponents(componentTypes))
                {
                    return cache;
                }
            }

            // Appended to both lists at the same index.
            var newQuery = entityManager.CreateEntityQuery(componentTypes);
            _queriesCache.Add(newQuery);
            _queriesWorlds.Add(entityManager.World);
            return newQuery;
        }

        /// <summary>
        /// Same scan as the component-type overload, matching by CompareQuery on the descriptions.
        /// </summary>
        private static EntityQuery GetOrCacheQueryInternal(ref EntityManager entityManager, EntityQueryDesc[] desc)
        {
            for (var i = 0; i < _queriesCache.Count; i++)
            {
                var cache = _queriesCache[i];
                if (_queriesWorlds[i] == entityManager.World && cache.CompareQuery(desc))
                {
                    return cache;
                }
            }

            var newQuery = entityManager.CreateEntityQuery(desc);
            _queriesCache.Add(newQuery);
            _queriesWorlds.Add(entityManager.World);

            return newQuery;
        }
    }
}
