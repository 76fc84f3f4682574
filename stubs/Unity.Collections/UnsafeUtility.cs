// Stand-in for Unity.Collections.LowLevel.Unsafe.UnsafeUtility: raw unmanaged memory and by-reference helpers.
using System;
using System.Runtime.InteropServices;
using SysUnsafe = System.Runtime.CompilerServices.Unsafe;

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class UnsafeUtility
    {
        private struct AlignHelper<T> where T : struct
        {
            public byte Pad;
            public T Data;
        }

        /// <summary>
        /// The allocator argument is ignored in this stub: Temp, TempJob and Persistent requests
        /// all come from the same aligned native heap, while Unity chooses memory by allocator.
        /// </summary>
        public static void* Malloc(long size, int alignment, Allocator allocator)
        {
            if (alignment <= 0 || (alignment & (alignment - 1)) != 0)
            {
                alignment = 16;
            }
            return NativeMemory.AlignedAlloc((nuint)Math.Max(size, 1), (nuint)alignment);
        }

        public static void Free(void* memory, Allocator allocator)
        {
            if (memory != null && allocator > Allocator.None)
            {
                NativeMemory.AlignedFree(memory);
            }
        }

        /// <summary>
        /// This stub tracks nothing and never reads callstacksToSkip; in Unity the tracked variants
        /// record each allocation for leak detection.
        /// </summary>
        public static void* MallocTracked(long size, int alignment, Allocator allocator, int callstacksToSkip)
        {
            return Malloc(size, alignment, allocator);
        }

        public static void FreeTracked(void* memory, Allocator allocator)
        {
            Free(memory, allocator);
        }

        public static bool IsValidAllocator(Allocator allocator)
        {
            return allocator > Allocator.None;
        }

        public static void MemCpy(void* destination, void* source, long size)
        {
            Buffer.MemoryCopy(source, destination, size, size);
        }

        public static void MemCpyReplicate(void* destination, void* source, int size, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Buffer.MemoryCopy(source, (byte*)destination + (long)i * size, size, size);
            }
        }

        public static void MemSet(void* destination, byte value, long size)
        {
            NativeMemory.Fill(destination, (nuint)size, value);
        }

        public static void MemClear(void* destination, long size)
        {
            NativeMemory.Clear(destination, (nuint)size);
        }

        public static int SizeOf<T>() where T : struct
        {
            return SysUnsafe.SizeOf<T>();
        }

        public static int SizeOf(Type type)
        {
            return Marshal.SizeOf(type);
        }

        public static int AlignOf<T>() where T : struct
        {
            var helper = default(AlignHelper<T>);
            return (int)SysUnsafe.ByteOffset(ref helper.Pad, ref SysUnsafe.As<T, byte>(ref helper.Data));
        }

        public static T ReadArrayElement<T>(void* source, int index)
        {
            return SysUnsafe.Read<T>((byte*)source + (long)index * SysUnsafe.SizeOf<T>());
        }

        public static void WriteArrayElement<T>(void* destination, int index, T value)
        {
            if (System.Runtime.CompilerServices.RuntimeHelpers.IsReferenceOrContainsReferences<T>())
                PinReferences(value);
            SysUnsafe.Write((byte*)destination + (long)index * SysUnsafe.SizeOf<T>(), value);
        }

        // Unity's garbage collector does not move objects, so a struct that holds an array may be kept in unmanaged memory
        // (the game's NativeHeap keeps the environment sets' prefab lists so); .NET's moves them where nothing sees the
        // reference, so the arrays of blittable elements such a struct refers to are pinned, once, when it is written.
        private static readonly System.Collections.Generic.HashSet<object> s_pinned =
            new System.Collections.Generic.HashSet<object>(System.Collections.Generic.ReferenceEqualityComparer.Instance);

        private static void PinReferences(object value)
        {
            if (value == null)
                return;
            Type type = value.GetType();
            if (type.IsArray)
            {
                if (type.GetElementType().IsValueType)
                    lock (s_pinned)
                        if (s_pinned.Add(value))
                            try { GCHandle.Alloc(value, GCHandleType.Pinned); }
                            catch (ArgumentException) { } // elements that hold references: no pinning
                return;
            }
            if (!type.IsValueType)
                return;
            foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                if (!field.FieldType.IsPrimitive && !field.FieldType.IsEnum)
                    PinReferences(field.GetValue(value));
        }

        public static ref T ArrayElementAsRef<T>(void* ptr, int index) where T : struct
        {
            return ref SysUnsafe.AsRef<T>((byte*)ptr + (long)index * SysUnsafe.SizeOf<T>());
        }

        public static ref T AsRef<T>(void* ptr) where T : struct
        {
            return ref SysUnsafe.AsRef<T>(ptr);
        }

        public static void* AddressOf<T>(ref T output) where T : struct
        {
            return SysUnsafe.AsPointer(ref output);
        }

    }
}
