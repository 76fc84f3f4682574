// Stand-in for the engine's rendering types in UnityEngine.Rendering: mesh layout descriptions, shadow modes, global keywords and GPU readback; nothing reaches a GPU.
using System;
using Unity.Collections;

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

    /// <summary>A request to copy a GPU buffer back to memory; there is no GPU, so it ends at once with an error.</summary>
    public struct AsyncGPUReadbackRequest
    {
        public bool done { get; internal set; }

        public bool hasError { get; internal set; }

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            return default;
        }
    }

    public static class AsyncGPUReadback
    {
        /// <summary>Ends the request at once, with an error, and passes it to <paramref name="callback"/>.</summary>
        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback = null)
        {
            var request = new AsyncGPUReadbackRequest { done = true, hasError = true };
            callback?.Invoke(request);
            return request;
        }

        /// <summary>Every request ends when it is made, so none is left to wait for.</summary>
        public static void WaitAllRequests()
        {
        }
    }
}
