using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;

namespace Utility
{
    /// <summary>
    /// Builds the immutable blob data that authoring proxies share between the instances of a
    /// prefab: a single value, or an array of values.
    /// </summary>
    public static class BlobConstructor
    {
        public static BlobAssetReference<T> ConstructSharedImmutableData<T>(this T value) where T : struct
        {
            var builder = new BlobBuilder(Allocator.Temp);
            ref var root = ref builder.ConstructRoot<T>();
            root = value;
            var result = builder.CreateBlobAssetReference<T>(Allocator.Persistent);
            builder.Dispose();
            return result;
        }

        /// <summary>
        /// The first count values of the list; entries past the end of the list stay default.
        /// </summary>
        public static BlobAssetReference<BlobArray<T>> ConstructSharedImmutableArrayData<T>(IList<T> values, int count)
            where T : struct
        {
            var builder = new BlobBuilder(Allocator.Temp);
            ref var root = ref builder.ConstructRoot<BlobArray<T>>();
            var array = builder.Allocate(ref root, count);
            for (var i = 0; i < count && i < values.Count; i++)
            {
                array[i] = values[i];
            }
            var result = builder.CreateBlobAssetReference<BlobArray<T>>(Allocator.Persistent);
            builder.Dispose();
            return result;
        }
    }
}
