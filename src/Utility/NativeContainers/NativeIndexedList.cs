/*
 * Wraps an indexed list of unmanaged items, where Add returns the index an item is stored at and
 * HasItem queries an index, together with a stack of indices whose removal is deferred.
 * Single-threaded code calls Add and Remove directly. Jobs use ParallelAddWriter or
 * ParallelRemoveWriter for atomic adds and removes, or ParallelBuffer, which adds atomically but
 * only queues removals. ResolveRemove then schedules a job that applies the queued removals. Both
 * inner containers use one allocator, recorded for Resize and Dispose.
 */
using System;
using Attributes;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

namespace Utility.NativeContainers
{
    [NativeContainer]
    public struct NativeIndexedList<T> : IDisposable where T : unmanaged
    {
        Allocator _allocator;
        /// <summary>
        /// Holds indices queued by ParallelBuffer.Remove until ResolveRemove applies them. Remove
        /// on the list itself bypasses this stack.
        /// </summary>
        UnsafeStack<int> _removeStack;
        UnsafeIndexedList<T> _indexedList;

        public bool IsCreated => _indexedList.IsCreate;
        public int Capacity => _indexedList.Capacity;
        public int Count => _indexedList.Count;

        public T this[int index]
        {
            get => _indexedList.Get(index);
            set => _indexedList.Set(value, index);
        }

        public NativeIndexedList(int capacity, Allocator allocator)
        {
            _allocator = allocator;
            _removeStack = UnsafeStack<int>.CreateInternal(capacity, allocator);
            _indexedList = UnsafeIndexedList<T>.CreateInternal(capacity, allocator);
        }

        [ExcludeFromDocs]
        public void Dispose()
        {
            UnsafeStack<int>.Destroy(ref _removeStack, _allocator);
            UnsafeIndexedList<T>.Destroy(ref _indexedList, _allocator);

            _allocator = Allocator.None;
        }

        public bool HasItem(int index)
        {
            return _indexedList.HasItem(index);
        }

        public int Add(T item)
        {
            return _indexedList.Add(item);
        }

        public void Remove(int index)
        {
            _indexedList.Remove(index);
        }

        public void Resize(int capacity)
        {
            // Both containers are resized together, so the remove stack can hold as many indices
            // as the list has slots.
            _removeStack.Resize(capacity, _allocator);
            _indexedList.Resize(capacity, _allocator);
        }

        public void Clear()
        {
            // Only the list is cleared. Indices already queued on the remove stack remain and are
            // applied by the next ResolveRemove.
            _indexedList.Clear();
        }

        public JobHandle ResolveRemove(JobHandle jobHandle)
        {
            // Pass the handle of the jobs that wrote through ParallelBuffer, so the queued
            // removals run after those jobs finish.
            return ResolveRemoveJob.Schedule(this, jobHandle);
        }

        public ParallelAddWriter AsParallelAddWriter()
        {
            return new ParallelAddWriter(_indexedList);
        }

        public ParallelRemoveWriter AsParallelRemoveWriter()
        {
            return new ParallelRemoveWriter(_indexedList);
        }

        public ParallelBuffer AsParallelBuffer()
        {
            return new ParallelBuffer(this);
        }


        public struct ParallelBuffer
        {
            UnsafeStack<int> _removeStack;
            UnsafeIndexedList<T> _indexedList;

            public ParallelBuffer(NativeIndexedList<T> list)
            {
                _removeStack = list._removeStack;
                _indexedList = list._indexedList;
            }

            public int Add(T item)
            {
                // Adds take effect at once through AtomicAdd and return the new index, while
                // removals below are only queued.
                return _indexedList.AtomicAdd(item);
            }

            public void Remove(int index)
            {
                _removeStack.AtomicPush(index);
            }
        }

        public struct ParallelAddWriter
        {
            UnsafeIndexedList<T> _indexedList;

            internal ParallelAddWriter(UnsafeIndexedList<T> indexedList)
            {
                _indexedList = indexedList;
            }

            public int Add(T item)
            {
                return _indexedList.AtomicAdd(item);
            }
        }

        public struct ParallelRemoveWriter
        {
            UnsafeIndexedList<T> _indexedList;

            internal ParallelRemoveWriter(UnsafeIndexedList<T> indexedList)
            {
                _indexedList = indexedList;
            }

            public void Remove(int index)
            {
                _indexedList.AtomicRemove(index);
            }
        }

        [BurstCompile]
        struct ResolveRemoveJob : IJob
        {
            UnsafeStack<int> _removeStack;
            UnsafeIndexedList<T> _indexedList;

            public static JobHandle Schedule(NativeIndexedList<T> list, JobHandle jobHandle)
            {
                return new ResolveRemoveJob
                {
                    _removeStack = list._removeStack,
                    _indexedList = list._indexedList,
                }.Schedule(jobHandle);
            }

            public void Execute()
            {
                // Pops until the stack is empty, so each queued index is removed once for every
                // time it was queued, in last-in, first-out order.
                while (_removeStack.TryPop(out int index))
                {
                    _indexedList.Remove(index);
                }
            }
        }
    }
}
