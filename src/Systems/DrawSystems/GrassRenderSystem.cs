/*
 * Renders GPU-generated grass over terrain patches, with one renderer per patch mesh, culled by
 * how far the camera is from the patch. CreateGrassRendererInstance turns a mesh into source
 * vertex and index arrays and sizes the blade output. It then appends a culling description and a
 * GrassRenderer at the same index of two parallel lists. Each update, a job marks the patches
 * whose XZ rectangle lies within the disable distance of the camera. For each marked patch, Render
 * resets the append buffer and indirect args, dispatches the compute kernel and draws the
 * generated triangles indirectly. OnDestroy and ClearRenderers release both lists and every GPU
 * resource.
 */
using System;
using System.Collections.Generic;
using Components;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;
using Utility;

namespace Systems.DrawSystems
{
    [AlwaysUpdateSystem]
    [UpdateInGroup(typeof(PresentationSystemGroup), OrderLast = true)]
    public class GrassRenderSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Culling data for one patch, kept in a NativeList so the job can read and write it; entry
        /// i describes _grassRenderers[i].
        /// </summary>
        private struct GrassRendererDescription
        {
            /// <summary>
            /// Packed as (minX, minZ, maxX, maxZ), taken from the expanded world-space bounds of
            /// the patch.
            /// </summary>
            public float4 minMax;
            public float3 worldPosition;
            /// <summary>
            /// Stored squared so the job can compare it with distancesq and skip a square root.
            /// </summary>
            public float disableDistanceSq;
            /// <summary>
            /// Holds a value only after the job in OnUpdateSimulation has run; it is created false.
            /// </summary>
            public bool visible;
        }

        private NativeList<GrassRendererDescription> _grassRendererDescriptions;
        /// <summary>
        /// Created together with _grassRendererDescriptions on the first
        /// CreateGrassRendererInstance; null means no patch exists yet or all were cleared.
        /// </summary>
        private List<GrassRenderer> _grassRenderers;

        /// <summary>
        /// Its layout must match SOURCE_VERT_STRIDE, three floats, because arrays of it are copied
        /// straight into a compute buffer.
        /// </summary>
        private struct SourceVertex
        {
            public Vector3 position;
        }

        protected override void OnUpdateSimulation()
        {
            // Returns before any patch is created, after ClearRenderers, or while no
            // MainCameraRoot singleton exists.
            if (_grassRenderers == null || !this.HasSingleton<MainCameraRoot>())
            {
                return;
            }

            float3 cameraWorldPosition = GetComponent<LocalToWorld>(GetSingleton<MainCameraRoot>().camera).Position;
            float time = (float)Time.ElapsedTime;
            
            bool nothingToRender = true;
            // The lambda captures this local. NativeList is a handle, so the writes made inside
            // the job land in the list the field refers to.
            NativeList<GrassRendererDescription> rendererDescriptions = _grassRendererDescriptions;
            
            // Run executes the job synchronously on the main thread, so nothingToRender and the
            // visible flags can be read right after it.
            Job.WithCode(() =>
            {
                for (int i = 0; i < rendererDescriptions.Length; i++)
                {
                    GrassRendererDescription grassRendererDescription = rendererDescriptions[i];
                    float3 closestPointXZ = UtilityMethods.ClosestPointOnRect(grassRendererDescription.minMax, cameraWorldPosition.xz).ToF3(grassRendererDescription.worldPosition.y);
                    
                    // Worked example: with a closest point of (100,0,50) and the camera at
                    // (150,10,50), distancesq is 2500+100=2600, so the patch is visible only when
                    // the falloff distance is at least about 51.
                    grassRendererDescription.visible = math.distancesq(closestPointXZ, cameraWorldPosition) <= grassRendererDescription.disableDistanceSq;
                    // The element is a struct copy, so it must be written back for the visible
                    // flag to persist.
                    rendererDescriptions[i] = grassRendererDescription;
                    
                    if (nothingToRender && grassRendererDescription.visible)
                    {
                        nothingToRender = false;
                    }
                }
            }).Run();
            
            if (nothingToRender)
            {
                return;
            }

            // Indexes the descriptions with the renderer index, so the two lists must stay the
            // same length and in the same order.
            for (int i = 0; i < _grassRenderers.Count; i++)
            {
                if (rendererDescriptions[i].visible)
                {
                    _grassRenderers[i].Render(time, cameraWorldPosition);
                }
            }
        }

        protected override void OnDestroy()
        {
            // IsCreated guards against disposing a list that was never allocated, or that a
            // previous ClearRenderers already released.
            if (_grassRendererDescriptions.IsCreated)
            {
                _grassRendererDescriptions.Dispose();
            }

            if (_grassRenderers == null)
            {
                return;
            }

            for (int i = 0; i < _grassRenderers.Count; i++)
            {
                _grassRenderers[i].Dispose();
            }

            _grassRenderers.Clear();
            // Setting this to null makes the next CreateGrassRendererInstance allocate fresh
            // lists.
            _grassRenderers = null;
        }

        /// <summary>
        /// Reuses the full teardown so that patches can be rebuilt from scratch afterwards.
        /// </summary>
        public void ClearRenderers() => OnDestroy();

        /// <summary>
        /// Adds one grass patch for a mesh placed at translation. The description and the renderer
        /// are appended at matching indices.
        /// </summary>
        public void CreateGrassRendererInstance(Mesh mesh, float3 translation, Texture2D grassOverlayMask, ScriptableObjectDefinitions.DifficultyConfiguration settings)
        {
            Vector3[] vertices = mesh.vertices;
            int[] tris = mesh.triangles;
            SourceVertex[] sourceVerts = new SourceVertex[vertices.Length];
            for (int i = 0; i < sourceVerts.Length; i++)
            {
                sourceVerts[i] = new SourceVertex()
                {
                    position = vertices[i]
                };
            }

            // The mesh is read as a triangle list; any leftover indices beyond a multiple of three
            // are not counted.
            int numSourceTriangles = tris.Length / 3; // every 3 indices is a triangle
            // Clamped to at least 1, so that maxBladeTriangles below never drops under 1.
            int maxSegments = math.max(1, settings.mapGenerator.data.common.grassSettings.maxSegments);
            // For example, maxSegments 4 gives 3*2+1 = 7, the number of draw triangles reserved
            // per source triangle.
            int maxBladeTriangles = (maxSegments - 1) * 2 + 1;
            // Translation only, with no rotation and unit scale, so local and world offsets differ
            // only by translation.
            float4x4 localToWorld = float4x4.TRS(translation, quaternion.identity, new float3(1));

            Bounds bounds = mesh.bounds;
            // Bounds.Expand grows the size, half on each side, by the larger of the maximum blade
            // height and maximum blade width plus 40. For example, height 1 with variance 0.5 adds
            // 41.5.
            bounds.Expand(Mathf.Max(settings.mapGenerator.data.common.grassSettings.bladeHeight + settings.mapGenerator.data.common.grassSettings.bladeHeightVariance, settings.mapGenerator.data.common.grassSettings.bladeWidth + settings.mapGenerator.data.common.grassSettings.bladeWidthVariance) + 40);
            // Mesh bounds are in local space; moving the center to translation keeps the expanded
            // size but places it in world space.
            bounds.center = translation;

            float4 minMax = new float4(new float2(bounds.min.x, bounds.min.z), new float2(bounds.max.x, bounds.max.z));

            if (_grassRenderers == null)
            {
                _grassRendererDescriptions = new NativeList<GrassRendererDescription>(Allocator.Persistent);
                _grassRenderers = new List<GrassRenderer>();
            }
            
            _grassRendererDescriptions.Add(new GrassRendererDescription
            {
                worldPosition = translation,
                minMax = minMax,
                disableDistanceSq = math.pow(settings.mapGenerator.data.common.grassSettings._CameraClampFalloff.y, 2),
                visible = false
            });
            
            _grassRenderers.Add(GrassRenderer.GetNewRenderer(sourceVerts, tris, numSourceTriangles, maxBladeTriangles, maxSegments, grassOverlayMask, settings, bounds, localToWorld));
        }
        
        /// <summary>
        /// Owns one patch's instanced compute shader and material plus its four compute buffers,
        /// and regenerates and draws the blades on each Render.
        /// </summary>
        private class GrassRenderer : IDisposable
        {
            private Material _material;
            private ComputeShader _compute;
            private ComputeBuffer _sourceVertBuffer;
            private ComputeBuffer _sourceTriBuffer;
            private ComputeBuffer _drawBuffer;
            private ComputeBuffer _argsBuffer;
            private int _idGrassKernel;
            private int _dispatchSize;
            private Bounds _bounds;
            
            private bool _initialized;
            private const int SOURCE_VERT_STRIDE = sizeof(float) * (3);
            private const int SOURCE_TRI_STRIDE = sizeof(int);
            /// <summary>
            /// Fifteen floats per generated triangle; this must match the element the kernel
            /// appends to _DrawTriangles.
            /// </summary>
            private const int DRAW_STRIDE = sizeof(float) * 15;
            /// <summary>
            /// Four ints for DrawProceduralIndirect: vertex count per instance, instance count,
            /// start vertex and start instance.
            /// </summary>
            private const int INDIRECT_ARGS_STRIDE = sizeof(int) * 4;
            private SourceVertex[] _vertices;
            private int[] _tris;
            private int _maxBladeSegments;
            private int _maxBladeTriangles;
            private int _numSourceTriangles;
            private bool _isDirty;
            private float4x4 _localToWorld;
            private Texture2D _grassOverlayMask;
            
            public static GrassRenderer GetNewRenderer(SourceVertex[] vertices, int[] tris, int numSourceTriangles, int maxBladeTriangles, int maxBladeSegments, Texture2D grassOverlayMask, ScriptableObjectDefinitions.DifficultyConfiguration settings, Bounds bounds, float4x4 localToWorld)
            {
                GrassRenderer grassRenderer = new GrassRenderer {_bounds = bounds};
                grassRenderer.DataSet(vertices, tris, settings, maxBladeSegments, numSourceTriangles, maxBladeTriangles, localToWorld, grassOverlayMask);
                // Set only after DataSet, so the Dispose call at the start of DataSet does nothing
                // for a new renderer.
                grassRenderer._initialized = true;
                return grassRenderer;
            }

            private void DataSet(SourceVertex[] vertices, int[] tris, ScriptableObjectDefinitions.DifficultyConfiguration settings, int maxBladeSegments, int numSourceTriangles, int maxBladeTriangles, float4x4 localToWorld, Texture2D grassOverlayMask)
            {
                Dispose();
                
                _maxBladeSegments = maxBladeSegments;
                _maxBladeTriangles = maxBladeTriangles;
                _numSourceTriangles = numSourceTriangles;
                _localToWorld = localToWorld;
                _grassOverlayMask = grassOverlayMask;
                _vertices = vertices;
                _tris = tris;
                
                // Instantiated copies receive this patch's buffers and properties, leaving the
                // shared assets in the settings untouched.
                if (_material == null)
                {
                    _material = UnityEngine.Object.Instantiate(settings.mapGenerator.data.common.grassSettings.material);
                }
                
                if (_compute == null)
                {
                    _compute = UnityEngine.Object.Instantiate(settings.mapGenerator.data.common.grassSettings.grassComputeShader);
                }

                _idGrassKernel = _compute.FindKernel("Main");
                _sourceVertBuffer = new ComputeBuffer(vertices.Length, SOURCE_VERT_STRIDE, ComputeBufferType.Structured, ComputeBufferMode.Immutable);
                _sourceVertBuffer.SetData(vertices);
                
                _sourceTriBuffer = new ComputeBuffer(tris.Length, SOURCE_TRI_STRIDE, ComputeBufferType.Structured, ComputeBufferMode.Immutable);
                _sourceTriBuffer.SetData(tris);

                // The append buffer holds the worst case of maxBladeTriangles for every source
                // triangle.
                _drawBuffer = new ComputeBuffer(numSourceTriangles * maxBladeTriangles, DRAW_STRIDE, ComputeBufferType.Append);
                _drawBuffer.SetCounterValue(0);

                _argsBuffer = new ComputeBuffer(1, INDIRECT_ARGS_STRIDE, ComputeBufferType.IndirectArguments);
                
                _compute.GetKernelThreadGroupSizes(_idGrassKernel, out uint threadGroupSize, out _, out _);
                // For example, 1000 source triangles with a thread group size of 64 give
                // ceil(15.6)=16 groups.
                _dispatchSize = (int)math.ceil(numSourceTriangles / (float)threadGroupSize);
                
                // Set vertex/triangle SourceBuffers
                _compute.SetBuffer(_idGrassKernel, "_SourceVertices", _sourceVertBuffer);
                _compute.SetBuffer(_idGrassKernel, "_SourceTriangles", _sourceTriBuffer);
                _compute.SetBuffer(_idGrassKernel, "_DrawTriangles", _drawBuffer);
                _compute.SetBuffer(_idGrassKernel, "_IndirectArgsBuffer", _argsBuffer);
                
                // Set data properties
                _compute.SetInt("_NumSourceTriangles", numSourceTriangles);
                _compute.SetInt("_MaxBladeSegments", maxBladeSegments);
                _compute.SetFloat("_MaxBendAngle", settings.mapGenerator.data.common.grassSettings.maxBendAngle);
                _compute.SetFloat("_BladeCurvature", Mathf.Max(0f, settings.mapGenerator.data.common.grassSettings.bladeCurvature));
                _compute.SetFloat("_BladeHeight", settings.mapGenerator.data.common.grassSettings.bladeHeight);
                _compute.SetFloat("_BladeHeightVariance", settings.mapGenerator.data.common.grassSettings.bladeHeightVariance);
                _compute.SetFloat("_BladeWidth", settings.mapGenerator.data.common.grassSettings.bladeWidth);
                _compute.SetFloat("_BladeWidthVariance", settings.mapGenerator.data.common.grassSettings.bladeWidthVariance);
                
                // Overlay mask
                _compute.SetTexture(_idGrassKernel, "_OverlayMaskCompute", grassOverlayMask);
                _compute.SetFloat("_TerrainHalf", settings.GlobalFieldSizeHalf);
                _compute.SetFloat("_TerrainSize", settings.GlobalFieldSize);
                
                // Level Of Detail (LOD) properties
                _compute.SetVector("_CameraLOD", new Vector4(settings.mapGenerator.data.common.grassSettings.cameraLODMin, settings.mapGenerator.data.common.grassSettings.cameraLODMax, math.max(0, settings.mapGenerator.data.common.grassSettings.cameraLODFactor), 0));
                _compute.SetVector("_CameraClampFalloff", new Vector4(settings.mapGenerator.data.common.grassSettings._CameraClampFalloff.x, settings.mapGenerator.data.common.grassSettings._CameraClampFalloff.y, 0, 0));
                _compute.SetMatrix("_LocalToWorld", localToWorld);
                // The material reads the same buffer that the kernel appends into, which ties the
                // dispatch to the draw.
                _material.SetBuffer("_DrawTriangles", _drawBuffer);
            }

            public void Dispose()
            {
                if (!_initialized)
                {
                    return;
                }

                // The copies made in DataSet are destroyed here. The buffers are released below,
                // so Render must not be called after this.
                UnityEngine.Object.Destroy(_compute);
                _compute = null;
                
                UnityEngine.Object.Destroy(_material);
                _material = null;

                _sourceVertBuffer.Dispose();
                _sourceTriBuffer.Dispose();
                _drawBuffer.Dispose();
                _argsBuffer.Dispose();
            }

            /// <summary>
            /// Instance count 1 and the other fields 0; since the kernel has the args buffer bound,
            /// the vertex count starts at zero each frame.
            /// </summary>
            private int[] argsBufferReset = new int[] {0, 1, 0, 0};

            public void Render(float time, float3 cameraPosition)
            {
                // The append counter persists between dispatches, so without this reset each
                // frame's triangles would be appended after the previous frame's.
                _drawBuffer.SetCounterValue(0);
                
                _argsBuffer.SetData(argsBufferReset);

                // Pass _Time to shader
                _compute.SetVector("_Time", new Vector4(0, time, 0, 0));
                _compute.SetVector("_CameraPosition", new Vector4(cameraPosition.x, cameraPosition.y, cameraPosition.z, 0));

                _compute.Dispatch(_idGrassKernel, _dispatchSize, 1, 1);

                // Draws using the indirect args and the expanded bounds, casting and receiving
                // shadows.
                Graphics.DrawProceduralIndirect(_material, _bounds, MeshTopology.Triangles, _argsBuffer, 0, null, null, ShadowCastingMode.On, true);
            }
        }
    }
}
