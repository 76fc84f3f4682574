/*
 * Implements a binary heap in unmanaged memory whose items record their own slot in HeapIndex, so
 * Contains can check one slot instead of scanning. Items that CompareTo rates higher move toward
 * index 0, which makes Peek and Pop return the highest-ranked item. Push and PushGrow append at
 * the end and run SortUp, while Pop moves the last item to the root and runs SortDown. Both sorts
 * go through Swap, which keeps each stored HeapIndex equal to its slot. Disposal happens either at
 * once or in a Burst job that frees the buffer and header after a given dependency.
 */
using System;
using Attributes;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;

namespace Utility.NativeContainers
{
    [NativeContainer]
    public struct NativeHeap<T> : IDisposable where T : struct, INativeHeapItem<T>
    {
        /// <summary>
        /// Points to a separately allocated header holding Buffer, Length and HeapCapacity. The
        /// struct holds only this pointer, so copies of a NativeHeap work on the same items and
        /// counts.
        /// </summary>
        [NativeDisableUnsafePtrRestriction] unsafe UnsafeNativeHeapData* m_BufferData;
        readonly Allocator m_AllocatorLabel;

        public unsafe int Capacity => m_BufferData->HeapCapacity;
        public unsafe int Length => m_BufferData->Length;
        public unsafe bool IsCreated => m_BufferData != null;

        public unsafe NativeHeap(int capacity, Allocator allocator)
        {
            // The byte size is computed as a long so the overflow check below can see it. For
            // example, 200,000,000 items of 16 bytes come to 3.2 billion bytes, which exceeds
            // int.MaxValue and throws.
            long num = UnsafeUtility.SizeOf<T>() * (long)capacity;
            if (allocator <= Allocator.None)
            {
                throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            }

            if (capacity < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be >= 0");
            }

            if (num > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity),
                    $"Capacity * sizeof(T) cannot exceed {int.MaxValue} bytes");
            }

            m_BufferData = (UnsafeNativeHeapData*)UnsafeUtility.MallocTracked(
                UnsafeUtility.SizeOf<UnsafeNativeHeapData>(),
                UnsafeUtility.AlignOf<UnsafeNativeHeapData>(),
                allocator, 0);
            // The header is zeroed before its fields are set, and the item buffer is zeroed too,
            // so unused slots read as default values.
            UnsafeUtility.MemClear(m_BufferData, UnsafeUtility.SizeOf<UnsafeNativeHeapData>());
            m_BufferData->Buffer = UnsafeUtility.MallocTracked(num, UnsafeUtility.AlignOf<T>(),
                allocator, 0);
            UnsafeUtility.MemClear(m_BufferData->Buffer, num);
            m_BufferData->Length = 0;
            m_AllocatorLabel = allocator;
            m_BufferData->HeapCapacity = capacity;
        }

        public unsafe void Dispose()
        {
            // A default-constructed heap has no valid allocator label, so it throws here before
            // any pointer is touched.
            if (!UnsafeUtility.IsValidAllocator(m_AllocatorLabel))
            {
                throw new InvalidOperationException(
                    "The NativeHeap can not be Disposed because it was not allocated with a valid allocator.");
            }

            // The buffer is freed before the header because the buffer's pointer is read from the
            // header.
            UnsafeUtility.FreeTracked(m_BufferData->Buffer, m_AllocatorLabel);
            m_BufferData->Buffer = null;
            m_BufferData->HeapCapacity = 0;
            m_BufferData->Length = 0;

            UnsafeUtility.FreeTracked(m_BufferData, m_AllocatorLabel);
            m_BufferData = null;
        }

        public unsafe void Clear()
        {
            // Only Length is reset. Old items stay in the buffer and are overwritten by later
            // pushes.
            m_BufferData->Length = 0;
        }

        /// <summary>
        /// Freeing is deferred to a job that releases both the buffer and the header. The header
        /// pointer is nulled at once, so this copy must not be used after the call.
        /// </summary>
        public unsafe JobHandle Dispose(JobHandle inputDependency)
        {
            JobHandle jobHandle = new NativeHeapDisposeJob
            {
                Data = new()
                {
                    _data = m_BufferData->Buffer,
                    m_AllocatorLabel = m_AllocatorLabel,
                    _additionalData = m_BufferData,
                },
            }.Schedule(inputDependency);
            m_BufferData = null;

            return jobHandle;
        }

        public unsafe void Push(T item)
        {
            // Push writes at slot Length without a capacity check, so the caller must keep Length
            // below Capacity or use PushGrow. The new item takes the last slot and SortUp lifts
            // it; Length grows only afterwards, which is fine because SortUp reads only parent
            // slots, all below Length.
            item.HeapIndex = m_BufferData->Length;
            UnsafeUtility.WriteArrayElement(m_BufferData->Buffer, m_BufferData->Length, item);
            SortUp(item);
            m_BufferData->Length++;
        }

        public T Peek() => this[0];

        public unsafe T Pop()
        {
            // Length must be at least 1. With one item, the last slot is the root itself and
            // SortDown stops at once.
            T result = this[0];
            m_BufferData->Length--;

            // After Length is lowered, index Length is the old last slot. That item is moved to
            // the root with HeapIndex 0 and sifted down.
            T lastItem = this[m_BufferData->Length];
            lastItem.HeapIndex = 0;
            UnsafeUtility.WriteArrayElement(m_BufferData->Buffer, 0, lastItem);
            SortDown(this[0]);
            return result;
        }

        public void Update(T item)
        {
            // Only SortUp runs, so Update restores order after an item's rank rises, while an item
            // whose rank falls stays where it is. The item must carry its current HeapIndex.
            SortUp(item);
        }

        public unsafe bool Contains(T item)
        {
            if (m_BufferData->Length <= 0)
            {
                return false;
            }

            // Looks only at the slot named by item.HeapIndex, so the item must carry the index it
            // was stored with; a stale index can return false for a stored item.
            return this[item.HeapIndex].Equals(item);
        }

        public unsafe bool ContainsValue(T item, out int heapIndex)
        {
            heapIndex = -1;
            if (m_BufferData->Length <= 0)
            {
                return false;
            }

            // Unlike Contains, this scans every live slot with Equals, so it works when the
            // caller's copy has no valid HeapIndex. It returns the stored copy's index.
            for (int i = 0; i < m_BufferData->Length; i++)
            {
                if (this[i].Equals(item))
                {
                    heapIndex = this[i].HeapIndex;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads any slot below Capacity without checking Length, so slots at or past Length hold
        /// stale or zeroed data.
        /// </summary>
        public unsafe T this[int index] => UnsafeUtility.ReadArrayElement<T>(m_BufferData->Buffer, index);

        public unsafe void PushGrow(T item)
        {
            // For example, at Length 4 and capacity 4 the buffer doubles to 8 before the item is
            // written at slot 4.
            if (m_BufferData->Length == m_BufferData->HeapCapacity)
            {
                Grow();
            }

            item.HeapIndex = m_BufferData->Length;
            UnsafeUtility.WriteArrayElement(m_BufferData->Buffer, m_BufferData->Length, item);
            SortUp(item);
            m_BufferData->Length++;
        }

        /// <summary>
        /// Doubles capacity (a capacity of zero becomes one) and copies the old bytes. For example,
        /// 8 items of 12 bytes take 96 bytes; the new block is 192 bytes with the first 96 copied.
        /// </summary>
        unsafe void Grow()
        {
            void* originalBuffer = m_BufferData->Buffer;
            int tSize = UnsafeUtility.SizeOf<T>();
            int originalSize = tSize * m_BufferData->HeapCapacity;
            m_BufferData->HeapCapacity = math.max(1, m_BufferData->HeapCapacity * 2);
            long newSize = (long)tSize * m_BufferData->HeapCapacity;
            m_BufferData->Buffer = UnsafeUtility.MallocTracked(newSize, UnsafeUtility.AlignOf<T>(),
                m_AllocatorLabel, 0);
            // The whole new block is zeroed before the old bytes are copied in, so the upper half
            // starts as default values, like a fresh buffer.
            UnsafeUtility.MemClear(m_BufferData->Buffer, newSize);
            UnsafeUtility.MemCpy(m_BufferData->Buffer, originalBuffer, originalSize);
            // The old block is released only after the copy, and the header already points at the
            // new one.
            UnsafeUtility.FreeTracked(originalBuffer, m_AllocatorLabel);
        }

        /// <summary>
        /// Moves item down while a child outranks it, swapping with the higher-ranked child on each
        /// pass. For slot i the children are 2i+1 and 2i+2, so slot 1 has children 3 and 4. Because
        /// Swap updates item.HeapIndex through ref, the next pass follows the item to its new slot.
        /// </summary>
        unsafe void SortDown(T item)
        {
            // Allows at most 1001 passes and then throws. A valid heap never needs that many,
            // since each pass more than doubles the index.
            for (int cycle = 1000; cycle >= 0; cycle--)
            {
                int childLeftIndex = math.mad(item.HeapIndex, 2, 1);
                int childRightIndex = math.mad(item.HeapIndex, 2, 2);
                if (childLeftIndex < m_BufferData->Length)
                {
                    int swapIndex = childLeftIndex;
                    if (childRightIndex < m_BufferData->Length)
                    {
                        T leftItem = this[childLeftIndex];
                        // The right child is chosen only when the left one ranks below it, so ties
                        // go to the left.
                        if (leftItem.CompareTo(this[childRightIndex]) < 0)
                        {
                            swapIndex = childRightIndex;
                        }
                    }

                    if (item.CompareTo(this[swapIndex]) < 0)
                    {
                        T swapItem = this[swapIndex];
                        Swap(ref item, ref swapItem);
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }

            throw new IndexOutOfRangeException("Infinite loop on sort down");
        }

        /// <summary>
        /// Moves item up while it outranks its parent at (i-1)/2. For slot 5, the parent is slot 2
        /// and then slot 0.
        /// </summary>
        void SortUp(T item)
        {
            if (item.HeapIndex == 0)
            {
                return;
            }

            const int maxCycle = 1000;
            int parentIndex = (item.HeapIndex - 1) / 2;
            int cycle = maxCycle;
            for (; cycle >= 0; cycle--)
            {
                T parentItem = this[parentIndex];
                if (item.CompareTo(parentItem) > 0)
                {
                    Swap(ref parentItem, ref item);
                    // Swap has set item.HeapIndex to the parent's old slot. At slot 0, (0-1)/2
                    // truncates to 0, so the next pass compares the item with its own stored copy
                    // at the root, and the loop ends once CompareTo does not rate it above that
                    // copy.
                    parentIndex = (item.HeapIndex - 1) / 2;
                }
                else
                {
                    break;
                }
            }

            if (cycle < 0)
            {
                throw new IndexOutOfRangeException("Infinite loop on sort up");
            }
        }

        unsafe void Swap(ref T a, ref T b)
        {
            // Swaps the two HeapIndex values first, then writes b into a's old slot and a into
            // b's, so every stored copy and both caller variables agree with their slots.
            int firstIndex = a.HeapIndex;
            int secondIndex = b.HeapIndex;
            a.HeapIndex = secondIndex;
            b.HeapIndex = firstIndex;
            UnsafeUtility.WriteArrayElement(m_BufferData->Buffer, firstIndex, b);
            UnsafeUtility.WriteArrayElement(m_BufferData->Buffer, secondIndex, a);
        }
    }

    [ExcludeFromDocs]
    [NativeContainer]
    internal struct NativeHeapDispose
    {
        [NativeDisableUnsafePtrRestriction] internal unsafe void* _data;
        [NativeDisableUnsafePtrRestriction] internal unsafe void* _additionalData;
        internal Allocator m_AllocatorLabel;

        /// <summary>
        /// Frees the item buffer and then the header. Both pointers were copied out of the heap
        /// before scheduling, since the heap nulls its header pointer right after.
        /// </summary>
        internal unsafe void Dispose()
        {
            UnsafeUtility.FreeTracked(_data, m_AllocatorLabel);
            UnsafeUtility.FreeTracked(_additionalData, m_AllocatorLabel);
        }
    }

    [ExcludeFromDocs]
    [BurstCompile]
    internal struct NativeHeapDisposeJob : IJob
    {
        internal NativeHeapDispose Data;

        /// <summary>
        /// Runs the free on a worker once the dependency passed to NativeHeap.Dispose(JobHandle)
        /// completes.
        /// </summary>
        public void Execute()
        {
            Data.Dispose();
        }
    }
}
