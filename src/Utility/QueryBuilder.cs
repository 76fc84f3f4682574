/*
 * Fluent builder for Entities query descriptions: All, Any and None (with Buffer variants for
 * buffer element types) append component types to three lists and return the builder, so calls
 * chain. GetQueryDesc copies the lists into an EntityQueryDesc and leaves them intact, so later
 * calls add to earlier types; GetDesc copies and then empties them, readying the builder for the
 * next query. Each add marks the type read-only unless isReadonly is false.
 */
using System.Collections.Generic;
using Unity.Entities;

namespace Utility
{
    public class QueryBuilder
    {
        /// <summary>
        /// These three lists map one to one onto the All, Any and None arrays of the built
        /// description.
        /// </summary>
        private readonly List<ComponentType> _all;
        private readonly List<ComponentType> _any;
        private readonly List<ComponentType> _none;

        public QueryBuilder()
        {
            _all = new List<ComponentType>();
            _any = new List<ComponentType>();
            _none = new List<ComponentType>();
        }

        /// <summary>
        /// Lets a builder be passed wherever an EntityQueryDesc is expected; like GetQueryDesc, it
        /// does not clear the lists.
        /// </summary>
        public static implicit operator EntityQueryDesc(QueryBuilder builder)
        {
            return builder.GetQueryDesc();
        }

        /// <summary>
        /// Each of these empties only its own list, so one group can be rebuilt while the other two
        /// keep their types.
        /// </summary>
        public void ClearAll() => _all.Clear();
        public void ClearAny() => _any.Clear();
        public void ClearNone() => _none.Clear();

        public void Clear()
        {
            ClearAll();
            ClearAny();
            ClearNone();
        }

        public EntityQueryDesc GetQueryDesc()
        {
            // ToArray copies each list, so changes made to the builder afterwards do not alter a
            // description already returned.
            return new EntityQueryDesc
            {
                All = _all.ToArray(),
                Any = _any.ToArray(),
                None = _none.ToArray()
            };
        }

        public EntityQueryDesc GetDesc()
        {
            // The description is taken before Clear; in the reverse order all three arrays would
            // come back empty.
            var descriptor = GetQueryDesc();
            Clear();
            return descriptor;
        }

        /// <summary>
        /// Adding the same type twice stores it twice, since the list does not check for
        /// duplicates.
        /// </summary>
        public QueryBuilder All<T>(bool isReadonly = true) where T : struct, IComponentData
        {
            _all.Add(isReadonly ? ComponentType.ReadOnly<T>() : ComponentType.ReadWrite<T>());
            return this;
        }

        public QueryBuilder All<T1, T2>(bool isReadonly = true)
            where T1 : struct, IComponentData
            where T2 : struct, IComponentData
        {
            // The same isReadonly applies to every type, and chaining left to right keeps
            // type-argument order: All<A, B>(false) appends ReadWrite A, then ReadWrite B.
            return All<T1>(isReadonly).All<T2>(isReadonly);
        }

        public QueryBuilder All<T1, T2, T3>(bool isReadonly = true)
            where T1 : struct, IComponentData
            where T2 : struct, IComponentData
            where T3 : struct, IComponentData
        {
            return All<T1>(isReadonly).All<T2>(isReadonly).All<T3>(isReadonly);
        }

        public QueryBuilder All<T1, T2, T3, T4>(bool isReadonly = true)
            where T1 : struct, IComponentData
            where T2 : struct, IComponentData
            where T3 : struct, IComponentData
            where T4 : struct, IComponentData
        {
            return All<T1>(isReadonly).All<T2>(isReadonly).All<T3>(isReadonly).All<T4>(isReadonly);
        }

        /// <summary>
        /// Writes to the same list as All; only the constraint differs, admitting
        /// IBufferElementData types.
        /// </summary>
        public QueryBuilder AllBuffer<T>(bool isReadonly = true) where T : struct, IBufferElementData
        {
            _all.Add(isReadonly ? ComponentType.ReadOnly<T>() : ComponentType.ReadWrite<T>());
            return this;
        }

        public QueryBuilder AllBuffer<T1, T2>(bool isReadonly = true)
            where T1 : struct, IBufferElementData
            where T2 : struct, IBufferElementData
        {
            return AllBuffer<T1>(isReadonly).AllBuffer<T2>(isReadonly);
        }

        public QueryBuilder AllBuffer<T1, T2, T3>(bool isReadonly = true)
            where T1 : struct, IBufferElementData
            where T2 : struct, IBufferElementData
            where T3 : struct, IBufferElementData
        {
            return AllBuffer<T1>(isReadonly).AllBuffer<T2>(isReadonly).AllBuffer<T3>(isReadonly);
        }

        /// <summary>
        /// Types here land in the Any group, where an entity matches by having at least one of
        /// them.
        /// </summary>
        public QueryBuilder Any<T>(bool isReadonly = true) where T : struct, IComponentData
        {
            _any.Add(isReadonly ? ComponentType.ReadOnly<T>() : ComponentType.ReadWrite<T>());
            return this;
        }

        public QueryBuilder Any<T1, T2>(bool isReadonly = true)
            where T1 : struct, IComponentData
            where T2 : struct, IComponentData
        {
            return Any<T1>(isReadonly).Any<T2>(isReadonly);
        }

        public QueryBuilder Any<T1, T2, T3>(bool isReadonly = true)
            where T1 : struct, IComponentData
            where T2 : struct, IComponentData
            where T3 : struct, IComponentData
        {
            return Any<T1>(isReadonly).Any<T2>(isReadonly).Any<T3>(isReadonly);
        }

        /// <summary>
        /// Buffer counterpart of Any, appending to the same list.
        /// </summary>
        public QueryBuilder AnyBuffer<T>(bool isReadonly = true) where T : struct, IBufferElementData
        {
            _any.Add(isReadonly ? ComponentType.ReadOnly<T>() : ComponentType.ReadWrite<T>());
            return this;
        }

        public QueryBuilder AnyBuffer<T1, T2>(bool isReadonly = true)
            where T1 : struct, IBufferElementData
            where T2 : struct, IBufferElementData
        {
            return AnyBuffer<T1>(isReadonly).AnyBuffer<T2>(isReadonly);
        }

        public QueryBuilder AnyBuffer<T1, T2, T3>(bool isReadonly = true)
            where T1 : struct, IBufferElementData
            where T2 : struct, IBufferElementData
            where T3 : struct, IBufferElementData
        {
            return AnyBuffer<T1>(isReadonly).AnyBuffer<T2>(isReadonly).AnyBuffer<T3>(isReadonly);
        }

        /// <summary>
        /// The access mode is still recorded for excluded types, using the same isReadonly rule as
        /// the other groups.
        /// </summary>
        public QueryBuilder None<T>(bool isReadonly = true) where T : struct, IComponentData
        {
            _none.Add(isReadonly ? ComponentType.ReadOnly<T>() : ComponentType.ReadWrite<T>());
            return this;
        }

        public QueryBuilder None<T1, T2>(bool isReadonly = true)
            where T1 : struct, IComponentData
            where T2 : struct, IComponentData
        {
            return None<T1>(isReadonly).None<T2>(isReadonly);
        }

        public QueryBuilder None<T1, T2, T3>(bool isReadonly = true)
            where T1 : struct, IComponentData
            where T2 : struct, IComponentData
            where T3 : struct, IComponentData
        {
            return None<T1>(isReadonly).None<T2>(isReadonly).None<T3>(isReadonly);
        }

        /// <summary>
        /// Buffer counterpart of None, appending to the same list.
        /// </summary>
        public QueryBuilder NoneBuffer<T>(bool isReadonly = true) where T : struct, IBufferElementData
        {
            _none.Add(isReadonly ? ComponentType.ReadOnly<T>() : ComponentType.ReadWrite<T>());
            return this;
        }

        public QueryBuilder NoneBuffer<T1, T2>(bool isReadonly = true)
            where T1 : struct, IBufferElementData
            where T2 : struct, IBufferElementData
        {
            return NoneBuffer<T1>(isReadonly).NoneBuffer<T2>(isReadonly);
        }

        public QueryBuilder NoneBuffer<T1, T2, T3>(bool isReadonly = true)
            where T1 : struct, IBufferElementData
            where T2 : struct, IBufferElementData
            where T3 : struct, IBufferElementData
        {
            return NoneBuffer<T1>(isReadonly).NoneBuffer<T2>(isReadonly).NoneBuffer<T3>(isReadonly);
        }
    }
}
