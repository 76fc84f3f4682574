// Stands in for UnityEngine.Pool.CollectionPool: hands out cleared collections and takes them back for reuse.
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new()
    {
        private static readonly Stack<TCollection> s_pool = new Stack<TCollection>();

        public static TCollection Get()
        {
            lock (s_pool)
                return s_pool.Count > 0 ? s_pool.Pop() : new TCollection();
        }

        public static void Release(TCollection toRelease)
        {
            toRelease.Clear();
            lock (s_pool)
                s_pool.Push(toRelease);
        }
    }
}
