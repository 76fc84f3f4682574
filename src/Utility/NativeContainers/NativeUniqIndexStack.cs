/*
 * Wraps an unmanaged stack of int indices whose pushes report success as a bool, with a parallel
 * writer that uses the atomic push. Reading goes through a NativeStack<int>.Reader built over the
 * inner stack, so jobs read entries by position with TryGet, using the same reader type as
 * NativeStack. The allocator from construction is kept for Resize and Dispose.
 */
using System;
using Attributes;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using Utility.NativeContainers.MemoryManagement;

namespace Utility.NativeContainers
{
    [NativeContainer]
    public struct NativeUniqIndexStack : IDisposable
    {
        Allocator _allocator;

        UnsafeUniqIndexStack m_ItemStack;

        public bool IsCreated => m_ItemStack.IsCreated;

        public int Capacity => m_ItemStack.Capacity;

        public NativeUniqIndexStack(int capacity, Allocator allocator)
        {
            _allocator = allocator;
            m_ItemStack = UnsafeUniqIndexStack.CreateInternal(capacity, allocator);
        }

        [ExcludeFromDocs]
        public void Dispose()
        {
            UnsafeUniqIndexStack.Destroy(ref m_ItemStack, _allocator);

            _allocator = Allocator.None;
        }

        public void Resize(int capacity)
        {
            m_ItemStack.Resize(capacity, _allocator);
        }

        public void Clear()
        {
            m_ItemStack.Clear();
        }

        public bool TryPush(int item)
        {
            return m_ItemStack.TryPush(item);
        }

        public bool TryPop(out int item)
        {
            return m_ItemStack.TryPop(out item);
        }

        public ParallelPushWriter AsParallelPushWriter()
        {
            return new ParallelPushWriter(m_ItemStack);
        }

        public NativeStack<int>.Reader AsParallelReader()
        {
            // Hands the inner stack's Stack member to the reader, so the reader sees the pushed
            // indices by position.
            return new NativeStack<int>.Reader(m_ItemStack.Stack);
        }

        public struct ParallelPushWriter
        {
            UnsafeUniqIndexStack _itemStack;

            internal ParallelPushWriter(UnsafeUniqIndexStack itemStack)
            {
                _itemStack = itemStack;
            }

            public bool TryPush(int item)
            {
                // Returns the result of the atomic push, so callers can tell whether the index
                // went in.
                return _itemStack.TryAtomicPush(item);
            }
        }
    }
}
