/*
 * Draws projectile trails each presentation frame. A Burst job walks every entity that has
 * ProjectileFlyData and Translation, looks up its prefab's ProjectileData to choose a trail
 * material index, and appends a TrailData record to that material's unmanaged list while widening
 * a running position min/max. RenderTrails then copies each non-empty list into that material's
 * ComputeBuffer, draws it procedurally inside bounds taken from the min/max, and resets the list
 * for the next frame. Managed state (material, buffer) and unmanaged state (records, bounds) live
 * in two parallel lists that share one index, are created once in OnStartRunning and are freed in
 * OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using AOT;
using Attributes;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Components.Structs;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Bounds = UnityEngine.Bounds;
using Graphics = UnityEngine.Graphics;
using Material = UnityEngine.Material;

namespace Systems.DrawSystems
{
    [UpdateInGroup(typeof(PresentationSystemGroup), OrderLast = true)]
    public class TrailsDrawSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Sent to every trail material and also used in the vertex count below as TRAIL_RESOLUTION
        /// * 6 per trail, so one change updates both.
        /// </summary>
        private const int TRAIL_RESOLUTION = 5;
        /// <summary>
        /// Property ids are resolved once so the per-frame SetBuffer calls skip the string lookup.
        /// </summary>
        private static readonly int _projectilesBufferPropertyId = Shader.PropertyToID("_ProjectilesTrailDataBuffer");
        private static readonly int _projectilesTrailResolutionPropertyId = Shader.PropertyToID("_ProjectilesTrailResolution");

        private EntityQuery _projectilesQuery;

        /// <summary>
        /// Parallel lists: entry i of each belongs to trailsDrawMaterials[i], and i is the
        /// trailMaterialIndex a projectile's ProjectileData selects.
        /// </summary>
        private List<TrailRendererManagedData> _trailRenderersManaged;
        private NativeList<TrailRendererUnmanagedData> _trailRenderersUnmanaged;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();

            // Relies on _projectilesQuery already being assigned by OnCreateForCompiler, so the
            // system updates only while at least one projectile matches.
            RequireForUpdate(_projectilesQuery);
        }

        protected override void OnStartRunning()
        {
            // OnStartRunning can fire again whenever the system resumes updating, and this guard
            // keeps materials and buffers from being allocated a second time.
            if (_trailRenderersUnmanaged.IsCreated) return;

            Material[] sourceMaterials = GetSingleton<CurrentSettingsSingleton>().globalSettings.data.trailsDrawMaterials;

            _trailRenderersManaged = new List<TrailRendererManagedData>();
            _trailRenderersUnmanaged = new NativeList<TrailRendererUnmanagedData>(sourceMaterials.Length, Allocator.Persistent);

            for (int i = 0; i < sourceMaterials.Length; i++)
            {
                //instantiate each material so it doesnt override data between different renderers
                Material material = UnityEngine.Object.Instantiate(sourceMaterials[i]);
                // Starts with one element and RenderTrails replaces it when a frame holds more
                // trails. SubUpdates mode is required for the BeginWrite/EndWrite calls used
                // there.
                ComputeBuffer drawBuffer = new ComputeBuffer(1, UnsafeUtility.SizeOf<TrailData>(), ComputeBufferType.Default, ComputeBufferMode.SubUpdates);

                material.SetBuffer(_projectilesBufferPropertyId, drawBuffer);
                material.SetInt(_projectilesTrailResolutionPropertyId, TRAIL_RESOLUTION);

                _trailRenderersManaged.Add(new TrailRendererManagedData
                {
                    Material = material,
                    DrawBuffer = drawBuffer
                });

                // Create allocates the record list and puts it in the reset state, ready for the
                // first gather.
                _trailRenderersUnmanaged.Add(TrailRendererUnmanagedData.Create());
            }
        }

        protected override void OnDestroy()
        {
            // Skips cleanup if OnStartRunning never ran, since nothing was allocated.
            if (!_trailRenderersUnmanaged.IsCreated) return;

            for (int i = 0; i < _trailRenderersManaged.Count; i++)
            {
                _trailRenderersManaged[i].Dispose();

                // The list returns a struct copy, so the disposed copy is stored back to keep the
                // element consistent.
                TrailRendererUnmanagedData unmanagedData = _trailRenderersUnmanaged[i];
                unmanagedData.Dispose();
                _trailRenderersUnmanaged[i] = unmanagedData;
            }

            _trailRenderersManaged = null;
            _trailRenderersUnmanaged.Dispose();
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            GatherTrailsData();
            RenderTrails();
        }

        private void GatherTrailsData()
        {
            // NativeList is a struct handle over shared storage, so this local copy writes into
            // the same lists as the field.
            NativeList<TrailRendererUnmanagedData> unmanagedTrailsData = _trailRenderersUnmanaged;
            NativeParallelHashMap<int, Entity> prefabs = GetSingleton<PrefabsMapSingleton>().prefabsMap;

            Gather_Projectiles_Data_Execute(ref unmanagedTrailsData, ref prefabs);
        }

        private void RenderTrails()
        {
            for (int i = 0; i < _trailRenderersManaged.Count; i++)
            {
                TrailRendererUnmanagedData unmanagedData = _trailRenderersUnmanaged[i];
                // Empty stays true when no projectile used this material this frame, so nothing is
                // uploaded or drawn and the list is already reset.
                if (unmanagedData.Empty) continue;
                
                TrailRendererManagedData managedData = _trailRenderersManaged[i];
                
                int length = unmanagedData.TrailDataArray.Length;
                // The buffer only grows, never shrinks. For example, with 40 trails and a count of
                // 1 it is replaced by a 40-element buffer; a later frame with 30 trails reuses it
                // and fills the first 30 slots. The new buffer must be rebound because the
                // material still points at the released one.
                if (length > managedData.DrawBuffer.count)
                {
                    managedData.DrawBuffer.Release();
                    managedData.DrawBuffer = new ComputeBuffer(length, UnsafeUtility.SizeOf<TrailData>(), ComputeBufferType.Default, ComputeBufferMode.SubUpdates);
                    managedData.Material.SetBuffer(_projectilesBufferPropertyId, managedData.DrawBuffer);
                }

                // Maps the first length elements of the GPU buffer for writing; they stay mapped
                // until EndWrite.
                NativeArray<TrailData> array = managedData.DrawBuffer.BeginWrite<TrailData>(0, length);
                unsafe
                {
                    // A raw byte copy, so TrailData's in-memory layout is exactly what reaches the
                    // GPU.
                    UnsafeUtility.MemCpy(array.GetUnsafePtr(), unmanagedData.TrailDataArray.Ptr, UnsafeUtility.SizeOf<TrailData>() * length);
                }
                
                managedData.DrawBuffer.EndWrite<TrailData>(length);
                
                //calculate bounds of drawn mesh
                float3 size = unmanagedData.MinMax.c1 - unmanagedData.MinMax.c0;
                // MinMax holds trail positions only. A single trail at (1,2,3) gives zero size and
                // a center of (1,2,3).
                float3 center = unmanagedData.MinMax.c0 + size / 2f;

                // Six vertices, i.e. two triangles, for each of TRAIL_RESOLUTION steps per trail.
                // For example, 10 trails give 10 * 5 * 6 = 300 vertices.
                Graphics.DrawProcedural(managedData.Material, new Bounds(center, size), MeshTopology.Triangles, length * TRAIL_RESOLUTION * 6);
                
                // Clears the records and bounds for the next gather, then writes the struct copy
                // back so the list sees the change.
                unmanagedData.Reset();
                _trailRenderersUnmanaged[i] = unmanagedData;
            }
        }

        /// <summary>
        /// A reference type, so assigning DrawBuffer in RenderTrails updates the stored entry
        /// without writing it back.
        /// </summary>
        private class TrailRendererManagedData
        {
            public Material Material;
            public ComputeBuffer DrawBuffer;

            public void Dispose()
            {
                Material = null;
                DrawBuffer.Release();
            }
        }

        /// <summary>
        /// A value type: every read from the NativeList is a copy, so changes must be stored back
        /// into the list.
        /// </summary>
        internal struct TrailRendererUnmanagedData
        {
            public bool Empty;
            /// <summary>
            /// c0 is the per-axis minimum position and c1 is the per-axis maximum among the
            /// gathered trails.
            /// </summary>
            public float3x2 MinMax;
            public UnsafeList<TrailData> TrailDataArray;

            public static TrailRendererUnmanagedData Create()
            {
                var data = new TrailRendererUnmanagedData
                {
                    TrailDataArray = new UnsafeList<TrailData>(1, Allocator.Persistent)
                };
                
                data.Reset();

                return data;
            }

            public bool IsCreated => TrailDataArray.IsCreated;

            public void Dispose()
            {
                if (TrailDataArray.IsCreated) TrailDataArray.Dispose();
            }

            public void Reset()
            {
                // After Dispose the list is no longer created, so Reset leaves the struct
                // untouched.
                if (!TrailDataArray.IsCreated) return;
                
                Empty = true;
                // Inverted extremes make the first min/max in the gather job take that
                // projectile's position on every axis.
                MinMax = new float3x2
                {
                    c0 = float.MaxValue,
                    c1 = float.MinValue
                };
                
                // Clear drops the elements but keeps the capacity, so steady frame sizes stop
                // reallocating.
                TrailDataArray.Clear();
            }
        }

        /// <summary>
        /// The field order and sizes set the byte layout copied by MemCpy into the draw buffer.
        /// </summary>
        internal struct TrailData
        {
            public bool isAlternate;
            public float gravity;
            public float spawnTime;
            public float trailWidth;
            public float trailLength;

            public float3 velocity;
            public float3 position;
            public float3 spawnPosition;

            public TrailData(float3 velocity, float3 position, float3 spawnPosition, float gravity, float spawnTime, float trailWidth, float trailLength, bool isAlternate)
            {
                this.velocity = velocity;
                this.position = position;
                this.spawnPosition = spawnPosition;
                this.gravity = gravity;
                this.spawnTime = spawnTime;
                this.trailWidth = trailWidth;
                this.trailLength = trailLength;
                this.isAlternate = isAlternate;
            }
        }
        
        /// <summary>
        /// Runs through UnsafeRunJobEntityBatchWithIndex on the calling thread, so the
        /// read-modify-write of list elements below happens one entity at a time.
        /// </summary>
        [BurstCompile]
        [NoAlias]
        internal struct Gather_Projectiles_Data_Job : IJobEntityBatchWithIndex
        {
            public NativeList<TrailRendererUnmanagedData> unmanagedTrailsData;
            [ReadOnly] public NativeParallelHashMap<int, Entity> prefabs;

            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<ProjectileFlyData> __flyDataTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Translation> __translationTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<ProjectileDataBase> __Components_ProjectileDataBase_FromEntity;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)] 
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias] in ProjectileFlyData flyData, [NoAlias] in Translation translation)
            {
                // Maps the projectile's sourceObjectId to its prefab, whose ProjectileDataBase
                // carries the shared trail settings.
                Entity prefab = prefabs[flyData.sourceObjectId];

                ProjectileData data = __Components_ProjectileDataBase_FromEntity[prefab].Value.Value;
                // trailMaterialIndex picks which renderer, and therefore which material and
                // buffer, this trail is drawn with.
                TrailRendererUnmanagedData trailRendererData = unmanagedTrailsData[data.trailMaterialIndex];

                trailRendererData.TrailDataArray.Add(new TrailData(flyData.velocity, translation.Value, flyData.spawnPosition, flyData.gravity, flyData.spawnTime, data.trailWidth, data.trailLength, flyData.isExplosiveArrowsSkill));
                // Widens the bounds per axis to include this projectile's current position.
                trailRendererData.MinMax.c0 = math.min(trailRendererData.MinMax.c0, translation.Value);
                trailRendererData.MinMax.c1 = math.max(trailRendererData.MinMax.c1, translation.Value);
                trailRendererData.Empty = false;

                //add data struct back in case it was changed
                unmanagedTrailsData[data.trailMaterialIndex] = trailRendererData;
            }

            /// <summary>
            /// Reads raw pointers to the chunk's entity, fly data and translation arrays once, then
            /// calls OriginalLambdaBody for each entity, passing the components by reference.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                IntPtr intPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                IntPtr intPtr2 = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __flyDataTypeHandle);
                IntPtr intPtr3 = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __translationTypeHandle);

                int count = chunk.Count;
                for (int i = 0; i != count; i++)
                {
                    int entityInQueryIndex = indexOfFirstEntityInQuery + i;

                    OriginalLambdaBody(InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(intPtr, i), entityInQueryIndex,
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<ProjectileFlyData>(intPtr2, i),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Translation>(intPtr3, i));
                }
            }

            [BurstCompile]
            [MonoPInvokeCallback(typeof(InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate))]
            public static unsafe void RunWithoutJobSystem(ref ArchetypeChunkIterator archetypeChunkIterator, IntPtr jobPtr)
            {
                // Reinterprets the pointer as the job struct in place, so changes made during
                // iteration land in the caller's jobData.
                ref Gather_Projectiles_Data_Job jobData = ref UnsafeUtility.AsRef<Gather_Projectiles_Data_Job>(jobPtr.ToPointer());
                JobEntityBatchIndexExtensions.RunWithoutJobsInternal(ref jobData, ref archetypeChunkIterator);
            }

            /// <summary>
            /// Both delegates are assigned in OnCreateForCompiler. The Burst one wraps the same
            /// RunWithoutJobSystem method.
            /// </summary>
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;
        
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldBurst;
        }
        
        private void Gather_Projectiles_Data_Execute(ref NativeList<TrailRendererUnmanagedData> unmanagedTrailsData, ref NativeParallelHashMap<int, Entity> prefabs)
        {
            __Components_RawComponents_ProjectileFlyData_RO_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            Gather_Projectiles_Data_Job jobData = new Gather_Projectiles_Data_Job
            {
                unmanagedTrailsData = unmanagedTrailsData,
                prefabs = prefabs,
            
                __eTypeHandle = GetEntityTypeHandle(),
                __flyDataTypeHandle = __Components_RawComponents_ProjectileFlyData_RO_ComponentTypeHandle,
                __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle,
                __Components_ProjectileDataBase_FromEntity = GetComponentDataFromEntity<ProjectileDataBase>(isReadOnly: true),
            };
            // Waits for scheduled jobs that touch the queried components, because the gather below
            // runs immediately on this thread.
            CompleteDependency();
            // Uses the Burst-compiled entry point only when the job compiler is enabled and
            // otherwise falls back to the plain delegate.
            var producer = JobsUtility.JobCompilerEnabled 
                ? Gather_Projectiles_Data_Job.FunctionPtrFieldBurst 
                : Gather_Projectiles_Data_Job.FunctionPtrFieldNoBurst;
            InternalCompilerInterface.UnsafeRunJobEntityBatchWithIndex(ref jobData, Gather_Projectiles_Data_Query, producer);
            // Copies the handles back out through the ref parameters, which still share the same
            // storage.
            unmanagedTrailsData = jobData.unmanagedTrailsData;
            prefabs = jobData.prefabs;
        }

        private EntityQuery Gather_Projectiles_Data_Query;
        private ComponentTypeHandle<ProjectileFlyData> __Components_RawComponents_ProjectileFlyData_RO_ComponentTypeHandle;
        private ComponentTypeHandle<Translation> __Unity_Transforms_Translation_RO_ComponentTypeHandle;

        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            // One query serves both RequireForUpdate in OnCreateSimulation and the gather job, so
            // both see the same set of projectiles.
            _projectilesQuery = Gather_Projectiles_Data_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<ProjectileFlyData>(), ComponentType.ReadOnly<Translation>() },
                Any = new ComponentType[0],
                None = new ComponentType[0],
                Options = EntityQueryOptions.Default 
            });
            __Components_RawComponents_ProjectileFlyData_RO_ComponentTypeHandle = GetComponentTypeHandle<ProjectileFlyData>(isReadOnly: true);
            __Unity_Transforms_Translation_RO_ComponentTypeHandle = GetComponentTypeHandle<Translation>(isReadOnly: true);
            Gather_Projectiles_Data_Job.FunctionPtrFieldNoBurst = Gather_Projectiles_Data_Job.RunWithoutJobSystem;
            // Compiles the plain delegate with Burst once at creation so each frame only chooses
            // between the two stored pointers.
            Gather_Projectiles_Data_Job.FunctionPtrFieldBurst = InternalCompilerInterface.BurstCompile(Gather_Projectiles_Data_Job.FunctionPtrFieldNoBurst);
        }
    }
}
