// Stand-in for Unity.Collections.FixedList64Bytes<T> and FixedBytes16: fixed-size storage held inside the struct.
using System;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    public unsafe struct FixedList64Bytes<T> where T : unmanaged
    {
        private ushort length;
        private fixed byte buffer[62];

        public int Capacity => 62 / sizeof(T);

        public int Length
        {
            get => length;
            set
            {
                if (value < 0 || value > Capacity)
                {
                    throw new IndexOutOfRangeException($"Length {value} is out of range of Capacity {Capacity}.");
                }
                length = (ushort)value;
            }
        }

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                fixed (byte* b = buffer)
                {
                    return ((T*)b)[index];
                }
            }
            set
            {
                CheckIndex(index);
                fixed (byte* b = buffer)
                {
                    ((T*)b)[index] = value;
                }
            }
        }

        /// <summary>
        /// This check always runs here, while Unity.Collections compiles its index checks in only
        /// when collection safety checks are enabled.
        /// </summary>
        private void CheckIndex(int index)
        {
            if ((uint)index >= length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range in FixedList of '{length}' Length.");
            }
        }

        public void Add(in T item)
        {
            if (length >= Capacity)
            {
                throw new IndexOutOfRangeException($"FixedList of Capacity {Capacity} is full.");
            }
            length++;
            this[length - 1] = item;
        }
    }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    public struct FixedBytes16
    {
        public byte byte0000;
        public byte byte0001;
        public byte byte0002;
        public byte byte0003;
        public byte byte0004;
        public byte byte0005;
        public byte byte0006;
        public byte byte0007;
        public byte byte0008;
        public byte byte0009;
        public byte byte0010;
        public byte byte0011;
        public byte byte0012;
        public byte byte0013;
        public byte byte0014;
        public byte byte0015;
    }
}
