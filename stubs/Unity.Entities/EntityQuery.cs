// Stand-in for Unity.Entities.EntityQuery, EntityQueryDesc, EntityQueryOptions and EntityQueryMask: queries over archetypes with change, order and shared-value filters.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    [Flags]
    public enum EntityQueryOptions
    {
        Default = 0,
        IncludePrefab = 1,
        IncludeDisabled = 2,
        FilterWriteGroup = 4
    }

    public class EntityQueryDesc : IEquatable<EntityQueryDesc>
    {
        public ComponentType[] All = Array.Empty<ComponentType>();
        public ComponentType[] Any = Array.Empty<ComponentType>();
        public ComponentType[] None = Array.Empty<ComponentType>();
        public EntityQueryOptions Options = EntityQueryOptions.Default;

        public bool Equals(EntityQueryDesc other) =>
            other != null && Options == other.Options && SameTypes(All, other.All) && SameTypes(Any, other.Any) &&
            SameTypes(None, other.None);

        public override bool Equals(object obj) => obj is EntityQueryDesc other && Equals(other);

        public override int GetHashCode() => (All?.Length ?? 0) * 31 + (Any?.Length ?? 0) * 7 + (None?.Length ?? 0);

        internal static bool SameTypes(ComponentType[] a, ComponentType[] b)
        {
            a ??= Array.Empty<ComponentType>();
            b ??= Array.Empty<ComponentType>();
            if (a.Length != b.Length)
                return false;
            foreach (var type in a)
                if (Array.FindIndex(b, t => t.TypeIndex == type.TypeIndex) < 0)
                    return false;
            return true;
        }
    }

    /// <summary>Tells whether an entity's archetype matches a query (filters not applied).</summary>
    public struct EntityQueryMask
    {
        internal EntityQueryImpl Query;

        public bool Matches(Entity entity)
        {
            var store = Query.Store;
            return store.Exists(entity) && Query.MatchesArchetype(store.GetArchetype(entity));
        }
    }

    /// <summary>A query; the default value behaves as an empty query.</summary>
    /// <remarks>Unmanaged, as in Unity (the game keeps queries in native containers): it holds the number of its
    /// implementation in a table, not a reference.</remarks>
    public struct EntityQuery : IDisposable, IEquatable<EntityQuery>
    {
        private static readonly List<EntityQueryImpl> s_impls = new List<EntityQueryImpl>();

        private readonly int _id;

        internal EntityQueryImpl Impl
        {
            get
            {
                lock (s_impls)
                    return _id == 0 ? null : s_impls[_id - 1];
            }
        }

        internal EntityQuery(EntityQueryImpl impl)
        {
            lock (s_impls)
            {
                s_impls.Add(impl);
                _id = s_impls.Count;
            }
        }

        public unsafe struct GatherEntitiesResult
        {
            public int EntityCount;
            public Entity* EntityBuffer;
        }

        public bool IsCreated => Impl != null && !Impl.Disposed;

        public bool IsEmpty => Impl == null || Impl.CalculateEntityCount(true, true) == 0;

        public bool IsEmptyIgnoreFilter => Impl == null || Impl.CalculateEntityCount(false, true) == 0;

        public int CalculateEntityCount() => Impl?.CalculateEntityCount(true, false) ?? 0;

        public int CalculateEntityCountWithoutFiltering() => Impl?.CalculateEntityCount(false, false) ?? 0;

        public unsafe NativeArray<Entity> ToEntityArray(Allocator allocator)
        {
            var chunks = Impl?.GatherChunks(true) ?? new List<Chunk>();
            var count = 0;
            foreach (var chunk in chunks)
                count += chunk.Count;
            var result = new NativeArray<Entity>(count, allocator, NativeArrayOptions.UninitializedMemory);
            var index = 0;
            foreach (var chunk in chunks)
                for (var i = 0; i < chunk.Count; i++)
                    result[index++] = chunk.Entities[i];
            return result;
        }

        /// <summary>
        /// Works synchronously in this stub: the array is filled before returning and the handle is
        /// default, unlike Unity, which schedules a job to gather the entities and returns that
        /// job's handle.
        /// </summary>
        public NativeArray<Entity> ToEntityArrayAsync(Allocator allocator, out JobHandle jobHandle)
        {
            jobHandle = default;
            return ToEntityArray(allocator);
        }

        public unsafe NativeArray<T> ToComponentDataArray<T>(Allocator allocator) where T : struct, IComponentData
        {
            var typeIndex = TypeManager.GetTypeIndex<T>();
            var chunks = Impl?.GatherChunks(true) ?? new List<Chunk>();
            var count = 0;
            foreach (var chunk in chunks)
                count += chunk.Count;
            var result = new NativeArray<T>(count, allocator, NativeArrayOptions.ClearMemory);
            var index = 0;
            foreach (var chunk in chunks)
            {
                var position = chunk.Archetype.IndexOf(typeIndex);
                if (position < 0)
                    throw new InvalidOperationException($"The query does not include {typeof(T)}");
                var size = chunk.Archetype.Sizes[position];
                for (var i = 0; i < chunk.Count; i++, index++)
                    if (size > 0)
                        result[index] = Unsafe.Read<T>(chunk.GetPointer(position) + i * size);
            }

            return result;
        }

        /// <summary>
        /// Copies the data synchronously in this stub and gives a default handle, unlike Unity,
        /// which schedules a gather job and hands back its dependency.
        /// </summary>
        public NativeArray<T> ToComponentDataArrayAsync<T>(Allocator allocator, out JobHandle jobHandle)
            where T : struct, IComponentData
        {
            jobHandle = default;
            return ToComponentDataArray<T>(allocator);
        }

        public NativeArray<ArchetypeChunk> CreateArchetypeChunkArray(Allocator allocator)
        {
            var chunks = Impl?.GatherChunks(true) ?? new List<Chunk>();
            var result = new NativeArray<ArchetypeChunk>(chunks.Count, allocator, NativeArrayOptions.UninitializedMemory);
            for (var i = 0; i < chunks.Count; i++)
                result[i] = new ArchetypeChunk(chunks[i]);
            return result;
        }

        /// <summary>
        /// Collects the chunks at once and returns a default handle, unlike Unity, which fills the
        /// array from a scheduled job.
        /// </summary>
        public NativeArray<ArchetypeChunk> CreateArchetypeChunkArrayAsync(Allocator allocator, out JobHandle jobHandle)
        {
            jobHandle = default;
            return CreateArchetypeChunkArray(allocator);
        }

        // ---- singletons -------------------------------------------------------------------------

        public Entity GetSingletonEntity()
        {
            if (Impl == null)
                throw new InvalidOperationException("GetSingletonEntity() requires that exactly one entity exists that matches this query, but there are none.");
            return Impl.GetSingletonEntity();
        }

        public T GetSingleton<T>() => ComponentAccess.Get<T>(Impl.Store, GetSingletonEntity());

        public bool HasSingleton<T>() => Impl != null && Impl.CalculateEntityCount(false, false) == 1;

        public void SetSingleton<T>(T value) => ComponentAccess.Set(Impl.Store, GetSingletonEntity(), value);

        // ---- filters ------------------------------------------------------------------------------

        public void SetChangedVersionFilter(ComponentType componentType)
        {
            Impl.ChangedFilter.Clear();
            Impl.ChangedFilter.Add(componentType.TypeIndex);
        }

        public void SetChangedVersionFilter(ComponentType[] componentType)
        {
            Impl.ChangedFilter.Clear();
            foreach (var type in componentType)
                Impl.ChangedFilter.Add(type.TypeIndex);
        }

        public void AddChangedVersionFilter(ComponentType componentType) => Impl.ChangedFilter.Add(componentType.TypeIndex);

        public void SetOrderVersionFilter()
        {
            Impl.OrderFilter = true;
        }

        public void AddOrderVersionFilter()
        {
            Impl.OrderFilter = true;
        }

        public void SetSharedComponentFilter<T>(T sharedComponent) where T : struct, ISharedComponentData
        {
            Impl.SharedFilter.Clear();
            var typeIndex = TypeManager.GetTypeIndex<T>();
            Impl.SharedFilter.Add((typeIndex, Impl.Store.InsertSharedValue(typeIndex, sharedComponent)));
        }

        public void ResetFilter()
        {
            if (Impl == null)
                return;
            Impl.ChangedFilter.Clear();
            Impl.SharedFilter.Clear();
            Impl.OrderFilter = false;
        }

        // ---- description ----------------------------------------------------------------------------

        public EntityQueryDesc GetEntityQueryDesc() => Impl.Descs[0];

        public bool CompareComponents(ComponentType[] componentTypes) =>
            Impl != null && Impl.Descs.Length == 1 && EntityQueryImpl.FromTypes(componentTypes).Equals(Impl.Descs[0]);

        public bool CompareQuery(EntityQueryDesc[] queryDesc) => Impl != null && Impl.SameDescs(queryDesc);

        /// <summary>
        /// Only marks the implementation Disposed in this stub; it stays in the static table and
        /// later calls still work. In Unity, Dispose frees the query, and using it afterwards
        /// throws.
        /// </summary>
        public void Dispose()
        {
            Impl?.Dispose();
        }

        public bool Equals(EntityQuery other) => Impl == other.Impl;

        public override bool Equals(object obj) => obj is EntityQuery other && Equals(other);

        public override int GetHashCode() => Impl == null ? 0 : RuntimeHelpers.GetHashCode(Impl);

        public static bool operator ==(EntityQuery lhs, EntityQuery rhs) => lhs.Impl == rhs.Impl;

        public static bool operator !=(EntityQuery lhs, EntityQuery rhs) => lhs.Impl != rhs.Impl;
    }

    /// <summary>The archetypes that match a query description; shared by every query with that description.</summary>
    internal sealed class EntityQueryData
    {
        public readonly EntityQueryDesc[] Descs;
        public readonly List<Archetype> Matching = new List<Archetype>();
        private readonly HashSet<Archetype> _matchingSet = new HashSet<Archetype>();

        public EntityQueryData(EntityComponentStore store, EntityQueryDesc[] descs)
        {
            Descs = descs;
            foreach (var archetype in store.Archetypes)
                OnArchetypeAdded(archetype);
        }

        public static string Key(EntityQueryDesc[] descs)
        {
            var key = new System.Text.StringBuilder();
            foreach (var desc in descs)
            {
                foreach (var types in new[] { desc.All, desc.Any, desc.None })
                {
                    var indices = Array.ConvertAll(types ?? Array.Empty<ComponentType>(), t => t.TypeIndex);
                    Array.Sort(indices);
                    key.Append(string.Join(",", indices)).Append('|');
                }

                key.Append((int)desc.Options).Append(';');
            }

            return key.ToString();
        }

        public void OnArchetypeAdded(Archetype archetype)
        {
            foreach (var desc in Descs)
                if (DescMatches(desc, archetype))
                {
                    Matching.Add(archetype);
                    _matchingSet.Add(archetype);
                    return;
                }
        }

        public bool MatchesArchetype(Archetype archetype) => _matchingSet.Contains(archetype);

        private static bool DescMatches(EntityQueryDesc desc, Archetype archetype)
        {
            var includesDisabled = (desc.Options & EntityQueryOptions.IncludeDisabled) != 0;
            var includesPrefab = (desc.Options & EntityQueryOptions.IncludePrefab) != 0;
            var disabledType = TypeManager.GetTypeIndex<Disabled>();
            var prefabType = TypeManager.GetTypeIndex<Prefab>();
            foreach (var type in desc.All ?? Array.Empty<ComponentType>())
            {
                if (!archetype.Has(type.TypeIndex))
                    return false;
                includesDisabled |= type.TypeIndex == disabledType;
                includesPrefab |= type.TypeIndex == prefabType;
            }

            foreach (var type in desc.None ?? Array.Empty<ComponentType>())
                if (archetype.Has(type.TypeIndex))
                    return false;
            var any = desc.Any ?? Array.Empty<ComponentType>();
            if (any.Length > 0)
            {
                var found = false;
                foreach (var type in any)
                {
                    includesDisabled |= type.TypeIndex == disabledType;
                    includesPrefab |= type.TypeIndex == prefabType;
                    found |= archetype.Has(type.TypeIndex);
                }

                if (!found)
                    return false;
            }

            return (!archetype.Disabled || includesDisabled) && (!archetype.Prefab || includesPrefab);
        }
    }

    /// <summary>One query: its shared matching data and its own filters.</summary>
    internal sealed class EntityQueryImpl
    {
        public readonly EntityComponentStore Store;
        public readonly EntityQueryData Data;
        public readonly List<int> ChangedFilter = new List<int>(2);
        public readonly List<(int TypeIndex, int ValueIndex)> SharedFilter = new List<(int, int)>(2);
        public bool OrderFilter;
        public uint RequiredChangeVersion;
        public bool Disposed;

        public EntityQueryImpl(EntityComponentStore store, EntityQueryDesc[] descs)
        {
            Store = store;
            Data = store.GetQueryData(descs);
        }

        public EntityQueryDesc[] Descs => Data.Descs;

        private List<Archetype> Matching => Data.Matching;

        public static EntityQueryDesc FromTypes(ComponentType[] types)
        {
            var all = new List<ComponentType>();
            var none = new List<ComponentType>();
            foreach (var type in types)
                (type.AccessModeType == ComponentType.AccessMode.Exclude ? none : all).Add(type);
            return new EntityQueryDesc { All = all.ToArray(), None = none.ToArray() };
        }

        public bool SameDescs(EntityQueryDesc[] descs)
        {
            if (descs.Length != Descs.Length)
                return false;
            for (var i = 0; i < descs.Length; i++)
                if (!Descs[i].Equals(descs[i]))
                    return false;
            return true;
        }

        public bool MatchesArchetype(Archetype archetype) => Data.MatchesArchetype(archetype);

        public bool HasFilter => ChangedFilter.Count > 0 || SharedFilter.Count > 0 || OrderFilter;

        public bool ChunkPassesFilter(Chunk chunk)
        {
            var archetype = chunk.Archetype;
            foreach (var (typeIndex, valueIndex) in SharedFilter)
            {
                var position = archetype.IndexOf(typeIndex);
                if (position < 0 || chunk.SharedValues[archetype.SharedSlots[position]] != valueIndex)
                    return false;
            }

            if (ChangedFilter.Count == 0 && !OrderFilter)
                return true;
            if (OrderFilter && ChangeVersionUtility.DidChange(chunk.OrderVersion, RequiredChangeVersion))
                return true;
            foreach (var typeIndex in ChangedFilter)
            {
                var position = archetype.IndexOf(typeIndex);
                if (position >= 0 && ChangeVersionUtility.DidChange(chunk.ChangeVersions[position], RequiredChangeVersion))
                    return true;
            }

            return false;
        }

        public List<Chunk> GatherChunks(bool filtered)
        {
            var result = new List<Chunk>();
            foreach (var archetype in Matching)
            foreach (var chunk in archetype.Chunks)
                if (chunk.Count > 0 && (!filtered || ChunkPassesFilter(chunk)))
                    result.Add(chunk);
            return result;
        }

        public int CalculateEntityCount(bool filtered, bool stopAtFirst)
        {
            var count = 0;
            foreach (var archetype in Matching)
            {
                if (archetype.EntityCount == 0)
                    continue;
                if (!filtered || !HasFilter)
                    count += archetype.EntityCount;
                else
                    foreach (var chunk in archetype.Chunks)
                        if (ChunkPassesFilter(chunk))
                            count += chunk.Count;
                if (stopAtFirst && count > 0)
                    return count;
            }

            return count;
        }

        public unsafe Entity GetSingletonEntity()
        {
            var count = CalculateEntityCount(false, false);
            if (count != 1)
                throw new InvalidOperationException(
                    $"GetSingleton() requires that exactly one entity exists that matches this query, but there are {count}. Query: {Describe()}");
            foreach (var archetype in Matching)
            foreach (var chunk in archetype.Chunks)
                if (chunk.Count > 0)
                    return chunk.Entities[0];
            return Entity.Null;
        }

        public string Describe()
        {
            var parts = new List<string>();
            foreach (var desc in Descs)
                parts.Add($"All({string.Join(", ", Array.ConvertAll(desc.All ?? Array.Empty<ComponentType>(), t => (object)t))}) " +
                          $"Any({string.Join(", ", Array.ConvertAll(desc.Any ?? Array.Empty<ComponentType>(), t => (object)t))}) " +
                          $"None({string.Join(", ", Array.ConvertAll(desc.None ?? Array.Empty<ComponentType>(), t => (object)t))})");
            return string.Join(" | ", parts);
        }

        public void Dispose()
        {
            Disposed = true;
        }
    }

    internal static class ChangeVersionUtility
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool DidChange(uint changeVersion, uint requiredVersion) =>
            requiredVersion == 0 || (int)(changeVersion - requiredVersion) > 0;
    }
}
