// Stand-in for the engine's rendering types in UnityEngine.Rendering: mesh layout descriptions, shadow modes, global keywords and GPU readback; nothing runs on a GPU.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace UnityEngine.Rendering
{
    [Flags]
    public enum MeshUpdateFlags
    {
        Default = 0,
        DontValidateIndices = 1,
        DontRecalculateBounds = 8
    }

    public enum IndexFormat
    {
        UInt16,
        UInt32
    }

    public enum ShadowCastingMode
    {
        Off,
        On
    }

    public enum VertexAttribute
    {
        Position = 0,
        TexCoord0 = 4
    }

    public enum VertexAttributeFormat
    {
        Float32
    }

    public struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute attribute, VertexAttributeFormat format, int dimension)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
        }

        public VertexAttribute attribute { get; set; }

        public VertexAttributeFormat format { get; set; }

        public int dimension { get; set; }
    }

    public struct SubMeshDescriptor
    {
        public Bounds bounds { get; set; }

        public MeshTopology topology { get; set; }

        public int indexStart { get; set; }

        public int indexCount { get; set; }

        public int baseVertex { get; set; }

        public int firstVertex { get; set; }

        public int vertexCount { get; set; }
    }

    public readonly struct GlobalKeyword
    {
        public readonly string name;

        public GlobalKeyword(string name)
        {
            this.name = name;
        }

        public static GlobalKeyword Create(string name)
        {
            return new GlobalKeyword(name);
        }
    }

    /// <summary>
    /// A request to copy a GPU buffer back to memory. No shader runs on a GPU in the stand-in, so a buffer
    /// reads back as zeros, and every request (an unused one too) is done.
    /// </summary>
    public struct AsyncGPUReadbackRequest
    {
        private readonly int _byteCount;

        internal AsyncGPUReadbackRequest(int byteCount)
        {
            _byteCount = byteCount;
        }

        public bool done => true;

        public bool hasError => false;

        /// <summary>The buffer's bytes as T; valid until the request's callback returns.</summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            return AsyncGPUReadback.HandOut<T>(_byteCount);
        }
    }

    public static class AsyncGPUReadback
    {
        private static readonly List<IDisposable> _handedOut = new List<IDisposable>();

        /// <summary>Reads the buffer at once and passes the finished request to <paramref name="callback"/>.</summary>
        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback)
        {
            var request = new AsyncGPUReadbackRequest(src.count * src.stride);
            try
            {
                callback?.Invoke(request);
            }
            finally
            {
                foreach (var data in _handedOut)
                {
                    data.Dispose();
                }

                _handedOut.Clear();
            }

            return request;
        }

        internal static NativeArray<T> HandOut<T>(int byteCount) where T : struct
        {
            var data = new NativeArray<T>(byteCount / UnsafeUtility.SizeOf<T>(), Allocator.Persistent);
            _handedOut.Add(data);
            return data;
        }

        /// <summary>Every request ends when it is made, so none is left to wait for.</summary>
        public static void WaitAllRequests()
        {
        }
    }
}
