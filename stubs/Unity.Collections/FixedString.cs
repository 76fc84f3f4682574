// Stand-in for Unity.Collections FixedString32Bytes/64Bytes/128Bytes: UTF-8 text of bounded size held inside the struct.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Unity.Collections
{
    internal static unsafe class FixedStringUtf8
    {
        /// <summary>Writes the UTF-8 bytes of source into bytes, cut at a character boundary so they fit capacity.</summary>
        public static ushort Write(byte* bytes, int capacity, string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                bytes[0] = 0;
                return 0;
            }
            var encoded = Encoding.UTF8.GetBytes(source);
            int length = Math.Min(encoded.Length, capacity);
            while (length > 0 && length < encoded.Length && (encoded[length] & 0xC0) == 0x80)
            {
                length--;
            }
            for (int i = 0; i < length; i++)
            {
                bytes[i] = encoded[i];
            }
            bytes[length] = 0;
            return (ushort)length;
        }

        public static string Read(byte* bytes, int length)
        {
            return Encoding.UTF8.GetString(bytes, length);
        }

        public static bool Equal(byte* a, int aLength, byte* b, int bLength)
        {
            return new ReadOnlySpan<byte>(a, aLength).SequenceEqual(new ReadOnlySpan<byte>(b, bLength));
        }

        public static int Hash(byte* bytes, int length)
        {
            var hash = new HashCode();
            hash.AddBytes(new ReadOnlySpan<byte>(bytes, length));
            return hash.ToHashCode();
        }
    }

    [StructLayout(LayoutKind.Sequential, Size = 32)]
    public unsafe struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        private ushort utf8LengthInBytes;
        private fixed byte bytes[30];

        public const int UTF8MaxLengthInBytes = 29;

        public FixedString32Bytes(string source)
        {
            utf8LengthInBytes = 0;
            fixed (byte* b = bytes)
            {
                utf8LengthInBytes = FixedStringUtf8.Write(b, UTF8MaxLengthInBytes, source);
            }
        }

        public int Length => utf8LengthInBytes;

        public bool IsEmpty => utf8LengthInBytes == 0;

        public string Value
        {
            get => ToString();
            set => this = new FixedString32Bytes(value);
        }

        public static implicit operator FixedString32Bytes(string source)
        {
            return new FixedString32Bytes(source);
        }

        public override string ToString()
        {
            fixed (byte* b = bytes)
            {
                return FixedStringUtf8.Read(b, utf8LengthInBytes);
            }
        }

        /// <summary>
        /// This compares only with the same size; Unity's FixedString32Bytes also has Equals
        /// overloads for the other FixedString sizes and for string, which this stub lacks.
        /// </summary>
        public bool Equals(FixedString32Bytes other)
        {
            fixed (byte* b = bytes)
            {
                return FixedStringUtf8.Equal(b, utf8LengthInBytes, other.bytes, other.utf8LengthInBytes);
            }
        }

        public override bool Equals(object obj)
        {
            return obj is FixedString32Bytes other && Equals(other);
        }

        public override int GetHashCode()
        {
            fixed (byte* b = bytes)
            {
                return FixedStringUtf8.Hash(b, utf8LengthInBytes);
            }
        }

        public static bool operator ==(FixedString32Bytes a, FixedString32Bytes b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(FixedString32Bytes a, FixedString32Bytes b)
        {
            return !a.Equals(b);
        }
    }

    [Serializable, StructLayout(LayoutKind.Sequential, Size = 64)]
    public unsafe struct FixedString64Bytes : IEquatable<FixedString64Bytes>, System.Runtime.Serialization.ISerializable
    {
        // Saved as its text (the save's BinaryFormatter cannot write the fixed buffer).
        private FixedString64Bytes(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : this(info.GetString("value")) { }

        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) =>
            info.AddValue("value", ToString());

        private ushort utf8LengthInBytes;
        private fixed byte bytes[62];

        public const int UTF8MaxLengthInBytes = 61;

        public FixedString64Bytes(string source)
        {
            utf8LengthInBytes = 0;
            fixed (byte* b = bytes)
            {
                utf8LengthInBytes = FixedStringUtf8.Write(b, UTF8MaxLengthInBytes, source);
            }
        }

        public int Length => utf8LengthInBytes;

        public bool IsEmpty => utf8LengthInBytes == 0;

        public string Value
        {
            get => ToString();
            set => this = new FixedString64Bytes(value);
        }

        public static implicit operator FixedString64Bytes(string source)
        {
            return new FixedString64Bytes(source);
        }

        public override string ToString()
        {
            fixed (byte* b = bytes)
            {
                return FixedStringUtf8.Read(b, utf8LengthInBytes);
            }
        }

        /// <summary>
        /// As in the 32-byte struct, this stub has no Equals overloads for the other FixedString
        /// sizes or for string, unlike Unity.
        /// </summary>
        public bool Equals(FixedString64Bytes other)
        {
            fixed (byte* b = bytes)
            {
                return FixedStringUtf8.Equal(b, utf8LengthInBytes, other.bytes, other.utf8LengthInBytes);
            }
        }

        public override bool Equals(object obj)
        {
            return obj is FixedString64Bytes other && Equals(other);
        }

        public override int GetHashCode()
        {
            fixed (byte* b = bytes)
            {
                return FixedStringUtf8.Hash(b, utf8LengthInBytes);
            }
        }

        public static bool operator ==(FixedString64Bytes a, FixedString64Bytes b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(FixedString64Bytes a, FixedString64Bytes b)
        {
            return !a.Equals(b);
        }
    }

    [StructLayout(LayoutKind.Sequential, Size = 128)]
    public unsafe struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        private ushort utf8LengthInBytes;
        private fixed byte bytes[126];

        public const int UTF8MaxLengthInBytes = 125;

        public FixedString128Bytes(string source)
        {
            utf8LengthInBytes = 0;
            fixed (byte* b = bytes)
            {
                utf8LengthInBytes = FixedStringUtf8.Write(b, UTF8MaxLengthInBytes, source);
            }
        }

        public int Length => utf8LengthInBytes;

        public bool IsEmpty => utf8LengthInBytes == 0;

        public string Value
        {
            get => ToString();
            set => this = new FixedString128Bytes(value);
        }

        public static implicit operator FixedString128Bytes(string source)
        {
            return new FixedString128Bytes(source);
        }

        public override string ToString()
        {
            fixed (byte* b = bytes)
            {
                return FixedStringUtf8.Read(b, utf8LengthInBytes);
            }
        }

        /// <summary>
        /// As in the 32-byte struct, this stub has no Equals overloads for the other FixedString
        /// sizes or for string, unlike Unity.
        /// </summary>
        public bool Equals(FixedString128Bytes other)
        {
            fixed (byte* b = bytes)
            {
                return FixedStringUtf8.Equal(b, utf8LengthInBytes, other.bytes, other.utf8LengthInBytes);
            }
        }

        public override bool Equals(object obj)
        {
            return obj is FixedString128Bytes other && Equals(other);
        }

        public override int GetHashCode()
        {
            fixed (byte* b = bytes)
            {
                return FixedStringUtf8.Hash(b, utf8LengthInBytes);
            }
        }

        public static bool operator ==(FixedString128Bytes a, FixedString128Bytes b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(FixedString128Bytes a, FixedString128Bytes b)
        {
            return !a.Equals(b);
        }
    }
}
