// Stands in for UnityEngine's rendering objects (Shader, Material, textures, Sprite, compute buffers and shaders, Graphics,
// GL, Gizmos): nothing is drawn; values set are kept so that reading them back gives what was set.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Named shader properties and keywords, global or per material.
    internal sealed class PropertySheet
    {
        public readonly Dictionary<int, object> Values = new Dictionary<int, object>();
        public readonly HashSet<string> Keywords = new HashSet<string>();

        /// <summary>
        /// A value stored under one type reads back as the type's default from a getter of another,
        /// so GetFloat after SetInt gives 0 and GetVector after SetColor gives a zero vector; Unity
        /// stores ints set this way as floats and hands colors and vectors back through either
        /// getter.
        /// </summary>
        public T Get<T>(int id) => Values.TryGetValue(id, out object v) && v is T t ? t : default;

        public PropertySheet Copy()
        {
            var copy = new PropertySheet();
            foreach (var pair in Values)
                copy.Values[pair.Key] = pair.Value;
            copy.Keywords.UnionWith(Keywords);
            return copy;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_propertyIds = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private static readonly PropertySheet s_globals = new PropertySheet();

        public static int PropertyToID(string name)
        {
            lock (s_propertyIds)
            {
                if (!s_propertyIds.TryGetValue(name, out int id))
                {
                    id = s_propertyIds.Count + 1;
                    s_propertyIds[name] = id;
                }
                return id;
            }
        }

        // Any shader name is found: there are no shader files to miss.
        public static Shader Find(string name)
        {
            // Unity's Shader.Find returns null for a name it does not know; here each new name
            // makes a Shader that is kept, so later calls with that name give the same object.
            if (!s_shaders.TryGetValue(name, out Shader shader))
            {
                shader = new Shader { name = name };
                s_shaders[name] = shader;
            }
            return shader;
        }

        public static void SetGlobalFloat(int nameID, float value) => s_globals.Values[nameID] = value;

        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);

        public static void SetGlobalInt(int nameID, int value) => s_globals.Values[nameID] = value;

        public static void SetGlobalInt(string name, int value) => SetGlobalInt(PropertyToID(name), value);

        public static void SetGlobalVector(int nameID, Vector4 value) => s_globals.Values[nameID] = value;

        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);

        public static void SetGlobalColor(int nameID, Color value) => s_globals.Values[nameID] = value;

        public static void SetGlobalColor(string name, Color value) => SetGlobalColor(PropertyToID(name), value);

        public static void SetGlobalTexture(int nameID, Texture value) => s_globals.Values[nameID] = value;

        public static void SetGlobalTexture(string name, Texture value) => SetGlobalTexture(PropertyToID(name), value);

        public static void SetGlobalBuffer(int nameID, ComputeBuffer value) => s_globals.Values[nameID] = value;

        public static void SetGlobalBuffer(string name, ComputeBuffer value) => SetGlobalBuffer(PropertyToID(name), value);

        public static float GetGlobalFloat(int nameID) => s_globals.Get<float>(nameID);

        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));

        public static Vector4 GetGlobalVector(int nameID) => s_globals.Get<Vector4>(nameID);

        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));

        public static void EnableKeyword(string keyword) => s_globals.Keywords.Add(keyword);

        public static void DisableKeyword(string keyword) => s_globals.Keywords.Remove(keyword);

        public static bool IsKeywordEnabled(string keyword) => s_globals.Keywords.Contains(keyword);

        public static void SetKeyword(ref GlobalKeyword keyword, bool value)
        {
            if (value)
                EnableKeyword(keyword.name);
            else
                DisableKeyword(keyword.name);
        }
    }

    public class Material : Object
    {
        private PropertySheet _properties = new PropertySheet();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            _properties = source._properties.Copy();
            name = source.name;
        }

        public Shader shader { get; set; }

        public void SetFloat(int nameID, float value) => _properties.Values[nameID] = value;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public float GetFloat(int nameID) => _properties.Get<float>(nameID);

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void SetInt(int nameID, int value) => _properties.Values[nameID] = value;

        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);

        public void SetColor(int nameID, Color value) => _properties.Values[nameID] = value;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public void SetVector(int nameID, Vector4 value) => _properties.Values[nameID] = value;

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);

        public Vector4 GetVector(int nameID) => _properties.Get<Vector4>(nameID);

        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));

        public void SetTexture(int nameID, Texture value) => _properties.Values[nameID] = value;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        public void SetBuffer(int nameID, ComputeBuffer value) => _properties.Values[nameID] = value;

        public void SetBuffer(string name, ComputeBuffer value) => SetBuffer(Shader.PropertyToID(name), value);

        public bool IsKeywordEnabled(string keyword) => _properties.Keywords.Contains(keyword);

        /// <summary>
        /// Always true for any pass, and nothing is bound; Unity returns false when the material
        /// does not want to be rendered.
        /// </summary>
        public bool SetPass(int pass) => true;
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Shadowmap = 3,
        RGB565 = 4,
        ARGB4444 = 5,
        ARGB1555 = 6,
        Default = 7,
        ARGB2101010 = 8,
        DefaultHDR = 9,
        ARGB64 = 10,
        ARGBFloat = 11,
        RGFloat = 12,
        RGHalf = 13,
        RFloat = 14,
        RHalf = 15,
        R8 = 16,
        ARGBInt = 17
    }

    public class Texture : Object
    {
        private int _width;
        private int _height;

        public virtual int width
        {
            get => _width;
            set => _width = value;
        }

        public virtual int height
        {
            get => _height;
            set => _height = value;
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; }
    }

    // A texture with its pixels held in memory.
    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            _pixels = new Color[Math.Max(0, width * height)];
        }

        public TextureFormat format { get; }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, _pixels, colors.Length);
        }

        /// <summary>
        /// The data is dropped and the pixels keep their values, where Unity loads the bytes into
        /// the texture.
        /// </summary>
        public void LoadRawTextureData(byte[] data)
        {
        }

        public void LoadRawTextureData<T>(NativeArray<T> data) where T : struct
        {
        }

        // There is no rendered image to read: the pixels read stay as they are.
        public void ReadPixels(Rect source, int destX, int destY)
        {
        }

        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps)
        {
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }

        public RenderTextureFormat format { get; set; }

        /// <summary>
        /// Unity pools temporary textures and can hand back one that was released; here every call
        /// makes a new texture, and ReleaseTemporary does nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);

        public static void ReleaseTemporary(RenderTexture temp)
        {
        }

        public void Release()
        {
        }
    }

    public sealed class Sprite : Object
    {
        public Rect rect { get; internal set; }
    }

    public enum ComputeBufferType
    {
        Default = 0,
        Raw = 1,
        Append = 2,
        Counter = 4,
        Constant = 8,
        Structured = 16,
        IndirectArguments = 256
    }

    public enum ComputeBufferMode
    {
        Immutable = 0,
        Dynamic = 1,
        SubUpdates = 4
    }

    // A GPU buffer: its size only; BeginWrite hands out a native array to fill, which EndWrite lets go.
    public sealed class ComputeBuffer : IDisposable
    {
        private object _writeArray;

        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default, ComputeBufferMode.Immutable)
        {
        }

        public ComputeBuffer(int count, int stride, ComputeBufferType type) : this(count, stride, type, ComputeBufferMode.Immutable)
        {
        }

        public ComputeBuffer(int count, int stride, ComputeBufferType type, ComputeBufferMode usage)
        {
            // Unity also rejects a stride that is not a multiple of 4 or is larger than 2048; this
            // stub takes any positive stride and ignores the type and usage arguments.
            if (count <= 0 || stride <= 0)
                throw new ArgumentException("Attempting to create a zero length compute buffer");
            this.count = count;
            this.stride = stride;
        }

        public int count { get; }

        public int stride { get; }

        /// <summary>
        /// The data is dropped, where Unity copies it into the buffer.
        /// </summary>
        public void SetData(Array data)
        {
        }

        public void SetData<T>(List<T> data) where T : struct
        {
        }

        public void SetData<T>(NativeArray<T> data) where T : struct
        {
        }

        public void SetCounterValue(uint counterValue)
        {
        }

        /// <summary>
        /// Unity allows BeginWrite only on a buffer made with ComputeBufferMode.SubUpdates; here
        /// any buffer gives a fresh array of count elements that is not tied to the buffer, and an
        /// array of the same element type still open from an earlier call is disposed first.
        /// </summary>
        public NativeArray<T> BeginWrite<T>(int computeBufferStartIndex, int count) where T : struct
        {
            EndWrite<T>(0);
            var array = new NativeArray<T>(count, Allocator.Persistent);
            _writeArray = array;
            return array;
        }

        /// <summary>
        /// What was written goes away with the array, where Unity copies it into the buffer.
        /// </summary>
        public void EndWrite<T>(int countWritten) where T : struct
        {
            if (_writeArray is NativeArray<T> array && array.IsCreated)
                array.Dispose();
            _writeArray = null;
        }

        public void Release() => Dispose();

        public void Dispose()
        {
            if (_writeArray is IDisposable array)
                array.Dispose();
            _writeArray = null;
        }
    }

    public sealed class ComputeShader : Object
    {
        private readonly List<string> _kernels = new List<string>();

        public int FindKernel(string name)
        {
            // Unity throws an ArgumentException for a kernel the shader lacks; here an unknown
            // name is added and gets the next index, so the first name asked for is kernel 0.
            int index = _kernels.IndexOf(name);
            if (index >= 0)
                return index;
            _kernels.Add(name);
            return _kernels.Count - 1;
        }

        public void GetKernelThreadGroupSizes(int kernelIndex, out uint x, out uint y, out uint z)
        {
            // The same sizes for every kernel index, where Unity gives the thread group sizes the
            // kernel declares.
            x = 64;
            y = 1;
            z = 1;
        }

        public void SetFloat(int nameID, float val)
        {
        }

        public void SetFloat(string name, float val)
        {
        }

        public void SetInt(int nameID, int val)
        {
        }

        public void SetInt(string name, int val)
        {
        }

        public void SetVector(int nameID, Vector4 val)
        {
        }

        public void SetVector(string name, Vector4 val)
        {
        }

        public void SetMatrix(int nameID, Matrix4x4 val)
        {
        }

        public void SetMatrix(string name, Matrix4x4 val)
        {
        }

        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer)
        {
        }

        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer)
        {
        }

        public void SetTexture(int kernelIndex, int nameID, Texture texture)
        {
        }

        public void SetTexture(int kernelIndex, string name, Texture texture)
        {
        }

        /// <summary>
        /// No kernel runs, so buffers and textures set on the shader are never written.
        /// </summary>
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
        }
    }

    public static class Graphics
    {
        public static void DrawProcedural(Material material, Bounds bounds, MeshTopology topology, int vertexCount,
            int instanceCount = 1, Camera camera = null, MaterialPropertyBlock properties = null,
            ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0)
        {
        }

        public static void DrawProceduralIndirect(Material material, Bounds bounds, MeshTopology topology,
            ComputeBuffer bufferWithArgs, int argsOffset = 0, Camera camera = null, MaterialPropertyBlock properties = null,
            ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0)
        {
        }
    }

    public sealed class MaterialPropertyBlock
    {
    }

    public static class GL
    {
        public const int LINES = 1;
        public const int QUADS = 7;

        public static void Begin(int mode)
        {
        }

        public static void End()
        {
        }

        public static void Vertex(Vector3 v)
        {
        }

        public static void Color(Color c)
        {
        }

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
        }

        public static void PushMatrix()
        {
        }

        public static void PopMatrix()
        {
        }

        public static void LoadPixelMatrix(float left, float right, float bottom, float top)
        {
        }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawSphere(Vector3 center, float radius)
        {
        }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; }
    }
}
