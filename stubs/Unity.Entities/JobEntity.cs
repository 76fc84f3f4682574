// Stand-in for the Unity.Entities IJobEntity scheduling that the source generator writes: the job's Execute parameters are filled from each entity of the query.
using System;
using System.Reflection;

namespace Unity.Entities
{
    public static class IJobEntityExtensions
    {
        private static readonly MethodInfo GetMethod = typeof(IJobEntityExtensions).GetMethod(nameof(Get), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo GetBufferMethod = typeof(IJobEntityExtensions).GetMethod(nameof(GetBuffer), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo SetMethod = typeof(IJobEntityExtensions).GetMethod(nameof(Set), BindingFlags.NonPublic | BindingFlags.Static);

        public static void Run<T>(this T jobData, EntityQuery query) where T : struct, IJobEntity =>
            RunByRef(ref jobData, query);

        /// <summary>Runs Execute for each entity of the query on the calling thread; ref components are written back.</summary>
        internal static void RunByRef<T>(ref T jobData, EntityQuery query) where T : struct, IJobEntity
        {
            var execute = typeof(T).GetMethod("Execute", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // When the job has no Execute method, nothing runs here; Unity's source generator
            // rejects such a job at compile time.
            if (execute == null || query.Impl == null)
                return;
            var store = query.Impl.Store;
            var parameters = execute.GetParameters();
            var args = new object[parameters.Length];
            object boxed = jobData;
            foreach (var entity in EntityManager.GatherEntities(query))
            {
                for (var i = 0; i < parameters.Length; i++)
                {
                    var type = parameters[i].ParameterType.IsByRef ? parameters[i].ParameterType.GetElementType() : parameters[i].ParameterType;
                    // Entity and DynamicBuffer parameters get special handling here, and any other
                    // type, even an int marked EntityIndexInQuery, is read as a component, whereas
                    // Unity passes that index.
                    if (type == typeof(Entity))
                        args[i] = entity;
                    else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(DynamicBuffer<>))
                        args[i] = GetBufferMethod.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, new object[] { store, entity });
                    else
                        args[i] = GetMethod.MakeGenericMethod(type).Invoke(null, new object[] { store, entity });
                }

                // Ref arguments are copies that are written back only after Execute returns,
                // unlike Unity, where they point into chunk memory.
                execute.Invoke(boxed, args);
                for (var i = 0; i < parameters.Length; i++)
                {
                    var type = parameters[i].ParameterType.GetElementType();
                    if (parameters[i].ParameterType.IsByRef && !parameters[i].IsIn && type != typeof(Entity) && !type.IsGenericType)
                        SetMethod.MakeGenericMethod(type).Invoke(null, new[] { store, entity, args[i] });
                }
            }

            jobData = (T)boxed;
        }

        private static TComponent Get<TComponent>(EntityComponentStore store, Entity entity) => ComponentAccess.Get<TComponent>(store, entity);

        private static unsafe DynamicBuffer<TElement> GetBuffer<TElement>(EntityComponentStore store, Entity entity) where TElement : struct =>
            new DynamicBuffer<TElement>(store.GetBufferHeader(entity, TypeManager.GetTypeIndex<TElement>(), true));

        private static void Set<TComponent>(EntityComponentStore store, Entity entity, TComponent value) => ComponentAccess.Set(store, entity, value);
    }
}
