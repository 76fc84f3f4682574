// Stand-in for the Hybrid Renderer (Unity.Rendering): the render components as plain data; nothing is drawn.
using System;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;

namespace Unity.Rendering
{
    public enum MaterialPropertyFormat
    {
        Float,
        Float3,
        Float4
    }

    /// <summary>Names the shader property a component feeds; metadata only, nothing reads it.</summary>
    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class MaterialPropertyAttribute : Attribute
    {
        public MaterialPropertyAttribute(string materialPropertyName, MaterialPropertyFormat format)
        {
        }
    }

    /// <summary>The mesh and material an entity is drawn with, and its layer.</summary>
    public struct RenderMesh : ISharedComponentData, IEquatable<RenderMesh>
    {
        public Mesh mesh;
        public Material material;
        public int layer;

        public bool Equals(RenderMesh other) =>
            ReferenceEquals(mesh, other.mesh) && ReferenceEquals(material, other.material) && layer == other.layer;

        public override bool Equals(object obj) => obj is RenderMesh other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(mesh, material, layer);
    }

    /// <summary>The bounds of the entity's mesh in its own space.</summary>
    /// <summary>Tag that keeps an entity from being drawn.</summary>
    public struct DisableRendering : IComponentData
    {
    }

    public struct RenderBounds : IComponentData
    {
        public AABB Value;
    }

    public enum RenderMeshCullingOption
    {
        FrustumCulling
    }

    /// <summary>What RenderMeshUtility.AddComponents puts on an entity; the shadow, motion and culling settings are not kept.</summary>
    public struct RenderMeshDescription
    {
        public RenderMesh RenderMesh;

        public RenderMeshDescription(Mesh mesh, Material material, ShadowCastingMode shadowCastingMode = ShadowCastingMode.Off,
            bool receiveShadows = false, MotionVectorGenerationMode motionVectorGenerationMode = MotionVectorGenerationMode.Camera,
            int layer = 0, RenderMeshCullingOption culling = RenderMeshCullingOption.FrustumCulling)
        {
            RenderMesh = new RenderMesh { mesh = mesh, material = material, layer = layer };
        }
    }

    public static class RenderMeshUtility
    {
        /// <summary>Makes the entity renderable: its RenderMesh, a LocalToWorld if it has none, and RenderBounds from the mesh.</summary>
        public static void AddComponents(Entity entity, EntityManager entityManager, in RenderMeshDescription renderMeshDescription)
        {
            var renderMesh = renderMeshDescription.RenderMesh;
            entityManager.AddSharedComponentData(entity, renderMesh);
            if (!entityManager.HasComponent<LocalToWorld>(entity))
                entityManager.AddComponentData(entity, new LocalToWorld { Value = float4x4.identity });
            entityManager.AddComponentData(entity, new RenderBounds { Value = ToAABB(renderMesh.mesh) });
        }

        internal static AABB ToAABB(Mesh mesh)
        {
            if (mesh == null)
                return default;
            var bounds = mesh.bounds;
            return new AABB { Center = bounds.center, Extents = bounds.extents };
        }
    }
}
