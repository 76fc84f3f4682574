/*
 * Exposes an unmanaged stack of values through plain push and pop, and through writer structs for
 * jobs. ParallelPushWriter and ParallelPopWriter use the atomic operations, and Reader reads
 * entries by index. Try forms report failure as a bool, while the parallel Push and Pop throw when
 * the stack is full or empty. Disposal happens either at once or through a Burst job scheduled
 * after a dependency. The allocator given at construction is kept for Resize and for freeing.
 */
using System;
using Attributes;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Utility.NativeContainers.MemoryManagement;

namespace Utility.NativeContainers
{
    [NativeContainer]
    public struct NativeStack<T> : IDisposable where T : unmanaged
    {
        UnsafeStack<T> _unsafeStack;
        /// <summary>
        /// Both Dispose overloads set this to None.
        /// </summary>
        Allocator _allocator;

        public bool IsCreated => _unsafeStack.IsCreated;
        public int Count => _unsafeStack.Count;
        public int Capacity => _unsafeStack.Capacity;

        public NativeStack(int capacity, Allocator allocator)
        {
            _unsafeStack = UnsafeStack<T>.CreateInternal(capacity, allocator);

            _allocator = allocator;
        }

        [ExcludeFromDocs]
        public void Dispose()
        {
            UnsafeStack<T>.Destroy(ref _unsafeStack, _allocator);

            _allocator = Allocator.None;
        }

        [ExcludeFromDocs]
        public JobHandle Dispose(JobHandle jobHandle)
        {
            // The job copies _allocator before it is set to None here, so the scheduled free still
            // gets the real allocator. This copy must not be used afterwards.
            jobHandle = DisposeJob.Schedule(this, jobHandle);

            _allocator = Allocator.None;

            return jobHandle;
        }

        public void Push(T value)
        {
            _unsafeStack.Push(value);
        }

        public bool TryPush(T value)
        {
            return _unsafeStack.TryPush(value);
        }

        public T Pop()
        {
            return _unsafeStack.Pop();
        }

        public T Peek()
        {
            return _unsafeStack.Peek();
        }

        public T Peek(int index)
        {
            return _unsafeStack.Peek(index);
        }

        public bool TryPop(out T value)
        {
            return _unsafeStack.TryPop(out value);
        }

        public void Clear()
        {
            _unsafeStack.Clear();
        }

        public void Resize(int capacity)
        {
            _unsafeStack.Resize(capacity, _allocator);
        }

        public void CopyTo(NativeArray<T> array)
        {
            _unsafeStack.CopyTo(array);
        }

        public ParallelPushWriter AsParallelPushWriter()
        {
            return new ParallelPushWriter(_unsafeStack);
        }

        public ParallelPopWriter AsParallelPopWriter()
        {
            return new ParallelPopWriter(_unsafeStack);
        }

        public Reader AsReader()
        {
            return new Reader(_unsafeStack);
        }

        public struct ParallelPushWriter
        {
            UnsafeStack<T> _unsafeStack;

            internal ParallelPushWriter(UnsafeStack<T> unsafeStack)
            {
                _unsafeStack = unsafeStack;
            }

            public void Push(T value)
            {
                // A failed atomic push raises "Stack is full" instead of dropping the value. Use
                // TryPush to handle that case without an exception.
                if (_unsafeStack.TryAtomicPush(value) == false)
                {
                    throw new InvalidOperationException("Stack is full");
                }
            }

            public void Push(NativeArray<T> values)
            {
                _unsafeStack.AtomicPush(values);
            }

            public void Push(UnsafeMarkupWrapper<T> items, int count)
            {
                // A count of zero or less returns before the stack is touched. A collector's
                // Markup and Count from NativeThreadCollector fit this overload.
                if (count <= 0)
                {
                    return;
                }
                _unsafeStack.AtomicPush(items, count);
            }

            public bool TryPush(T value)
            {
                return _unsafeStack.TryAtomicPush(value);
            }
        }

        public struct ParallelPopWriter
        {
            UnsafeStack<T> _unsafeStack;

            internal ParallelPopWriter(UnsafeStack<T> unsafeStack)
            {
                _unsafeStack = unsafeStack;
            }

            public T Pop()
            {
                // Throws on an empty stack. TryPop is the form that returns false instead.
                if (_unsafeStack.TryAtomicPop(out T value) == false)
                {
                    throw new InvalidOperationException("Stack is empty.");
                }

                return value;
            }

            public bool TryPop(out T value)
            {
                return _unsafeStack.TryAtomicPop(out value);
            }
        }

        public struct Reader
        {
            UnsafeStack<T> _unsafeStack;
            public int Capacity => _unsafeStack.Capacity;
            public bool IsCreated => _unsafeStack.IsCreated;

            /// <summary>
            /// The constructor is internal so that only this assembly builds readers.
            /// NativeUniqIndexStack uses it to read its own inner stack.
            /// </summary>
            internal Reader(UnsafeStack<T> unsafeStack)
            {
                _unsafeStack = unsafeStack;
            }

            public bool TryGet(int index, out T item)
            {
                return _unsafeStack.TryGet(index, out item);
            }
        }

        [BurstCompile]
        struct DisposeJob : IJob
        {
            Allocator _allocator;
            UnsafeStack<T> _unsafeStack;

            public static JobHandle Schedule(NativeStack<T> nativeStack, JobHandle jobHandle)
            {
                return new DisposeJob
                {
                    _allocator = nativeStack._allocator,
                    _unsafeStack = nativeStack._unsafeStack,
                }.Schedule(jobHandle);
            }

            public void Execute()
            {
                // Runs on a worker after the dependency and frees the stack with the allocator
                // captured at scheduling time.
                UnsafeStack<T>.Destroy(ref _unsafeStack, _allocator);
            }
        }
    }
}
