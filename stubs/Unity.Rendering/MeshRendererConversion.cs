// Stand-in for the Hybrid Renderer's MeshRenderer conversion: a converted MeshRenderer with a mesh gives its entity RenderMesh and RenderBounds.
using Unity.Entities;
using UnityEngine;

namespace Unity.Rendering
{
    [UpdateInGroup(typeof(GameObjectConversionGroup), OrderFirst = true)]
    internal class MeshRendererConversion : GameObjectConversionSystem
    {
        protected override void OnUpdate()
        {
            Entities.ForEach((MeshRenderer meshRenderer, MeshFilter meshFilter) =>
            {
                var entity = GetPrimaryEntity(meshRenderer);
                var mesh = meshFilter.sharedMesh;
                if (mesh == null || !DstEntityManager.Exists(entity))
                    return;
                // Only sharedMaterial and layer are copied here; Hybrid Renderer's conversion also
                // handles further materials, submeshes and shadow settings.
                DstEntityManager.AddSharedComponentData(entity, new RenderMesh
                {
                    mesh = mesh,
                    material = meshRenderer.sharedMaterial,
                    layer = meshRenderer.gameObject.layer
                });
                DstEntityManager.AddComponentData(entity, new RenderBounds { Value = RenderMeshUtility.ToAABB(mesh) });
            });
        }
    }
}
