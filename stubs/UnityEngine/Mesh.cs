// Stands in for UnityEngine.Mesh and the renderer components: mesh data is held in arrays (bounds computed from the
// vertices); nothing is drawn.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }

    public struct BoneWeight
    {
        public float weight0 { get; set; }

        public float weight1 { get; set; }

        public float weight2 { get; set; }

        public float weight3 { get; set; }

        public int boneIndex0 { get; set; }

        public int boneIndex1 { get; set; }

        public int boneIndex2 { get; set; }

        public int boneIndex3 { get; set; }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }

        public int subMeshIndex { get; set; }

        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private Color[] _colors = Array.Empty<Color>();
        private int[] _triangles = Array.Empty<int>();
        private BoneWeight[] _boneWeights = Array.Empty<BoneWeight>();
        private Matrix4x4[] _bindposes = Array.Empty<Matrix4x4>();
        private int _vertexBufferCount;

        public IndexFormat indexFormat { get; set; }

        public Bounds bounds { get; set; }

        public int vertexCount => Math.Max(_vertices.Length, _vertexBufferCount);

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => _vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone();
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set => _normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone();
        }

        public Vector2[] uv
        {
            get => (Vector2[])_uv.Clone();
            set => _uv = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone();
        }

        public Color[] colors
        {
            get => (Color[])_colors.Clone();
            set => _colors = (Color[])(value ?? Array.Empty<Color>()).Clone();
        }

        /// <summary>
        /// Any indices are stored here; Unity rejects a triangle list that names vertices beyond
        /// the vertex count and logs an error.
        /// </summary>
        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            set => _triangles = (int[])(value ?? Array.Empty<int>()).Clone();
        }

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])_boneWeights.Clone();
            set => _boneWeights = (BoneWeight[])(value ?? Array.Empty<BoneWeight>()).Clone();
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])_bindposes.Clone();
            set => _bindposes = (Matrix4x4[])(value ?? Array.Empty<Matrix4x4>()).Clone();
        }

        public void Clear()
        {
            _vertices = Array.Empty<Vector3>();
            _normals = Array.Empty<Vector3>();
            _uv = Array.Empty<Vector2>();
            _colors = Array.Empty<Color>();
            _triangles = Array.Empty<int>();
            _boneWeights = Array.Empty<BoneWeight>();
            _vertexBufferCount = 0;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = new Bounds(new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f));
                return;
            }
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            foreach (Vector3 v in _vertices)
            {
                minX = Math.Min(minX, v.x);
                minY = Math.Min(minY, v.y);
                minZ = Math.Min(minZ, v.z);
                maxX = Math.Max(maxX, v.x);
                maxY = Math.Max(maxY, v.y);
                maxZ = Math.Max(maxZ, v.z);
            }
            bounds = new Bounds(new Vector3((minX + maxX) / 2f, (minY + maxY) / 2f, (minZ + maxZ) / 2f),
                new Vector3(maxX - minX, maxY - minY, maxZ - minZ));
        }

        // The meshes' vertices and triangles one after the other (their placements are not applied: nothing is drawn).
        public void CombineMeshes(CombineInstance[] combine)
        {
            // Only vertices and triangles are merged; normals, uv, colors and bone weights stay as
            // they were and subMeshIndex is ignored, unlike Unity.
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (CombineInstance instance in combine)
            {
                if (instance.mesh == null)
                    continue;
                int offset = vertices.Count;
                vertices.AddRange(instance.mesh._vertices);
                foreach (int index in instance.mesh._triangles)
                    triangles.Add(index + offset);
            }
            _vertices = vertices.ToArray();
            _triangles = triangles.ToArray();
        }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            _vertexBufferCount = vertexCount;
        }

        /// <summary>
        /// The data is dropped here, so the vertices stay as they were; Unity writes it into the
        /// vertex buffer.
        /// </summary>
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
        }

        public void SetVertexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, int stream = 0,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
        }

        /// <summary>
        /// Only int[] data is kept, replacing the whole triangle list whatever meshBufferStart is;
        /// ushort data is dropped, unlike Unity.
        /// </summary>
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            if (data is int[] indices)
                _triangles = indices.AsSpan(dataStart, count).ToArray();
        }

        /// <summary>
        /// The data is dropped here; Unity writes it into the index buffer.
        /// </summary>
        public void SetIndexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count,
            MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
        }

        /// <summary>
        /// Nothing is recorded here; Unity sets the submesh's index range and topology from the
        /// descriptor.
        /// </summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
        }
    }

    public class Renderer : Component
    {
        private Material _material;

        // Its serialized name, so prefab data can give the materials.
        [SerializeField] private Material[] m_Materials;

        public Material sharedMaterial
        {
            get => m_Materials != null && m_Materials.Length > 0 ? m_Materials[0] : null;
            set => m_Materials = new[] { value };
        }

        // Unity gives the renderer its own copy of the shared material the first time this is read.
        public Material material
        {
            get
            {
                if (_material == null && sharedMaterial != null)
                {
                    _material = new Material(sharedMaterial);
                    sharedMaterial = _material;
                }
                return _material ?? sharedMaterial;
            }
            set
            {
                _material = value;
                sharedMaterial = value;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        public Transform[] bones { get; set; } = Array.Empty<Transform>();
    }

    public sealed class MeshFilter : Component
    {
        // Its serialized name, so prefab data can give the mesh.
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }

        // As in Unity, a filter without a mesh is given a new one when its mesh is asked for.
        public Mesh mesh
        {
            // An assigned mesh is returned itself here; Unity gives the filter its own copy of a
            // shared mesh the first time this is read.
            get => m_Mesh != null ? m_Mesh : m_Mesh = new Mesh();
            set => sharedMesh = value;
        }
    }

    public enum MotionVectorGenerationMode
    {
        Camera = 0,
        Object = 1,
        ForceNoMotion = 2
    }
}
