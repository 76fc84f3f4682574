// Stand-in for the Unity.Transforms components: position, rotation, scale, the world and parent matrices and the hierarchy links.
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Transforms
{
    public struct Translation : IComponentData
    {
        public float3 Value;
    }

    public struct Rotation : IComponentData
    {
        public quaternion Value;
    }

    /// <summary>A uniform scale; it wins over NonUniformScale when an entity has both.</summary>
    public struct Scale : IComponentData
    {
        public float Value;
    }

    public struct NonUniformScale : IComponentData
    {
        public float3 Value;
    }

    /// <summary>The world matrix (column-major); TransformSystemGroup computes it from the other transform components.</summary>
    public struct LocalToWorld : IComponentData
    {
        public float4x4 Value;

        public float3 Right => math.normalize(Value.c0.xyz);

        public float3 Up => math.normalize(Value.c1.xyz);

        public float3 Forward => math.normalize(Value.c2.xyz);

        public float3 Position => Value.c3.xyz;

        /// <summary>The rotation of the matrix with its scale taken out.</summary>
        public quaternion Rotation => new quaternion(Value);
    }

    /// <summary>The matrix from the entity's space to its parent's; TransformSystemGroup computes it for entities with a Parent.</summary>
    public struct LocalToParent : IComponentData
    {
        public float4x4 Value;
    }

    public struct Parent : IComponentData
    {
        public Entity Value;
    }

    /// <summary>A child of the entity that holds the buffer; ParentSystem keeps these buffers from the children's Parent components.</summary>
    public struct Child : ISystemStateBufferElementData
    {
        public Entity Value;
    }

    /// <summary>Marks an entity that does not move.</summary>
    public struct Static : IComponentData
    {
    }
}
