/*
 * Each presentation frame, this system collects one ray record for every cocoon skill target held
 * by entities that have a translation, a target buffer and a size base. It uploads the records to
 * a GPU compute buffer that is bound to the ray material, then issues a single procedural draw for
 * all rays. The persistent native list is cleared and refilled on every update. The compute buffer
 * grows when the ray count exceeds its capacity, and is then rebound to the material.
 * OnStartRunning fetches and binds the material, so updates depend on it having run first.
 */
using Unity.Entities;
using Unity.Burst;
using Unity.Jobs;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using static Unity.Mathematics.math;

using UnityEngine;
using UnityEngine.Rendering;

using Components;
using Components.Skills;
using Components.SingletonComponents;
using Components.Structs;

using Systems.GameStateSystems;
using Utility;

using Attributes;

using Unity.Transforms;

namespace Systems.DrawSystems
{
	/// <summary>
    /// Draw System for the Cocoon Rays
    /// </summary>
	[UpdateInGroup(typeof(PresentationSystemGroup), OrderLast = true)]
    public partial class CocoonRaysDrawSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Shader property id for the ray buffer, used both when binding at start and when binding
        /// again after the buffer is reallocated.
        /// </summary>
        private static readonly int _cocoonRaysBufferPropertyId = Shader.PropertyToID("_CocoonRaysDataBuffer");

        /// <summary>
        /// WithStoreEntityQueryInField on the gather ForEach stores the query here, and
        /// RequireForUpdate uses it so the system only updates while matching entities exist.
        /// </summary>
        private EntityQuery _cocoonTargetsQuery = default;
        /// <summary>
        /// Starts with a capacity of one element and is only ever replaced by a larger buffer,
        /// never a smaller one.
        /// </summary>
        private ComputeBuffer _cocoonRaysBuffer = null;
        private Material _cocoonRayMaterial = null;

        // Maintained between frames to reduce allocations
        private NativeList<CocoonRayData> _cocoonRayDataList;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The system updates only while the game-running singleton, the settings singleton and
            // at least one matching entity all exist.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();

            RequireForUpdate(_cocoonTargetsQuery);

            // Created with a single element because a compute buffer needs a nonzero count.
            // SubUpdates mode is what allows the BeginWrite/EndWrite upload used in
            // OnUpdateSimulation.
            _cocoonRaysBuffer = new ComputeBuffer(1, UnsafeUtility.SizeOf<CocoonRayData>(), ComputeBufferType.Default, ComputeBufferMode.SubUpdates);
            // Uses the Persistent allocator because the list lives across frames; OnDestroy
            // disposes it.
            _cocoonRayDataList = new NativeList<CocoonRayData>(Allocator.Persistent);
        }

        /// <inheritdoc/>
        protected override void OnStartRunning()
        {
            // The material comes from the global settings, and the buffer is bound to it here,
            // before any update draws with it.
            _cocoonRayMaterial = GetSingleton<CurrentSettingsSingleton>().globalSettings.data.cocoonRayDrawMaterial;
            _cocoonRayMaterial.SetBuffer(_cocoonRaysBufferPropertyId, _cocoonRaysBuffer);
        }

        protected override void OnDestroy()
        {
            _cocoonRayMaterial = null;
            _cocoonRaysBuffer.Release();

            if (_cocoonRayDataList.IsCreated)
            {
                _cocoonRayDataList.Dispose();
            }
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // The min corner starts at float.MaxValue and the max corner at float.MinValue, so the
            // first endpoint seen replaces both.
            float3x2 minMax = new float3x2(new float3(float.MaxValue), new float3(float.MinValue));

            // A local copy lets the lambdas capture the list. Because NativeList is a handle to
            // shared storage, Clear and Add still act on the field's list.
            NativeList<CocoonRayData> cocoonRayDataList = _cocoonRayDataList;

            Job.WithCode(() =>
            {
                cocoonRayDataList.Clear();
            }).Run();

            Entities
                .WithName("Gather_CocoonTargets_Data")
                .WithStoreEntityQueryInField(ref _cocoonTargetsQuery)
                .ForEach((
                    Entity e,
                    in Translation translation,
                    in DynamicBuffer<CocoonSkillTargets> targets,
                    in UnitSizeBase sizeBase) =>
                {
                    // Produces one ray per target, so an entity with an empty buffer adds nothing.
                    for (int i = 0; i < targets.Length; i++)
                    {
                        // The source point is built from the translation's xz pair, with half the
                        // unit height passed as the extra component; for example, a height of 2
                        // gives 1.
                        float3 sourcePosition = translation.Value.xz.ToF3(sizeBase.value.Value.height / 2f);
                        // The direction runs from the source to the target's last position.
                        // isLifeSteal is true when the target has Unit or Citizen, and the
                        // target's entity index fills the random field.
                        cocoonRayDataList.Add(new CocoonRayData(
                            sourcePosition,
                            targets[i].lastTargetPosition - sourcePosition,
                            targets[i].inTime,
                            targets[i].outTime,
                            HasComponent<Unit>(targets[i].target) || HasComponent<Citizen>(targets[i].target),
                            targets[i].target.Index
                            ));

                        // Grows the bounds component-wise so they contain both endpoints of the
                        // ray.
                        minMax.c0 = min(minMax.c0, min(sourcePosition, targets[i].lastTargetPosition));
                        minMax.c1 = max(minMax.c1, max(sourcePosition, targets[i].lastTargetPosition));
                    }
                }).Run();

            // Reallocates to exactly the ray count: with capacity 1 and 5 rays, a 5-element buffer
            // is created, and a later frame with 3 rays reuses it. The material must be rebound
            // because the old buffer has been released.
            if (cocoonRayDataList.Length > _cocoonRaysBuffer.count)
            {
                _cocoonRaysBuffer.Release();
                _cocoonRaysBuffer = new ComputeBuffer(cocoonRayDataList.Length, UnsafeUtility.SizeOf<CocoonRayData>(), ComputeBufferType.Default, ComputeBufferMode.SubUpdates);
                _cocoonRayMaterial.SetBuffer(_cocoonRaysBufferPropertyId, _cocoonRaysBuffer);
            }

            // With no rays nothing is drawn, and the unmodified minMax extremes are never turned
            // into bounds.
            if (cocoonRayDataList.Length == 0)
            {
                return;
            }

            // Maps elements 0 to Length-1 for writing, copies the list into them, then commits
            // that same count.
            NativeArray<CocoonRayData> cocoonRaysBufferData = _cocoonRaysBuffer.BeginWrite<CocoonRayData>(0, cocoonRayDataList.Length);
            cocoonRaysBufferData.CopyFrom(cocoonRayDataList);
            _cocoonRaysBuffer.EndWrite<CocoonRayData>(cocoonRayDataList.Length);

            // For example, min (0,0,0) and max (4,2,6) give size (4,2,6) and center (2,1,3).
            float3 size = minMax.c1 - minMax.c0;
            float3 center = minMax.c0 + size/2;
            // Draws 12 vertices per ray as one instance; 3 rays give 36 vertices.
            Graphics.DrawProcedural(_cocoonRayMaterial, new Bounds(center, size), MeshTopology.Triangles, cocoonRayDataList.Length * 6 * 2, 1);
        }

        /// <summary>
        /// Uploaded unchanged into the compute buffer with a stride of UnsafeUtility.SizeOf, so the
        /// field order and sizes here set the layout the shader reads.
        /// </summary>
        private struct CocoonRayData
        {
            public bool isLifeSteal;
            public float inTime;
            public float outTime;
            public float3 sourcePosition;
            public float3 targetDirection;
            public float random;

            public CocoonRayData(float3 sourcePosition, float3 targetDirection, float inTime, float outTime, bool isLifeSteal, float random)
            {
                this.isLifeSteal = isLifeSteal;
                this.inTime = inTime;
                this.outTime = outTime;
                this.sourcePosition = sourcePosition;
                this.targetDirection = targetDirection;
                this.random = random;
            }
        }
    }
}
