/*
 * Applies one-shot request components to entities on each update: it moves inner particle entities
 * to follow their parent, gives a render mesh a collapse shader material, changes render layers,
 * and swaps an entity's view data to match a prefab. The four handlers run in a fixed order inside
 * OnUpdateSimulation. Two of them schedule parallel jobs that write through a parallel writer. The
 * other three jobs run on the main thread, each after CompleteDependency, so the main thread never
 * records into the shared change buffer while a scheduled job still writes to it. Every change is
 * recorded into ChangeCommandBuffer, so nothing takes effect during this update, and each request
 * component or request entity is cleared by a recorded command.
 */
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Rendering;
using Components;
using static Components.Navigation;
using Components.RawComponents;
using Components.SingletonComponents;
using Systems.ComponentSystemGroups;
using Unity.Transforms;
using UnityEngine;
using Utility;

namespace Systems
{
    /// <summary>
    /// Runs last in the initialization group and before ChangeCommandBufferSystem, so the commands
    /// recorded here are in that buffer before that system updates in the same frame.
    /// </summary>
    [UpdateInGroup(typeof(InitializationSystemGroup), OrderLast = true)]
    [UpdateBefore(typeof(ChangeCommandBufferSystem))]
    public class CompanionObjectsRefreshSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Shader property IDs are resolved once, when the type is initialized, and reused for
        /// every material that gets the collapse shader.
        /// </summary>
        private static readonly int _NoiseStrength = Shader.PropertyToID("_NoiseStrength");
        private static readonly int _NoiseSpeed = Shader.PropertyToID("_NoiseSpeed");
        private static readonly int NoiseTex = Shader.PropertyToID("_NoiseTex");

        /// <summary>
        /// Shader looked up by name once at creation; the destruct handler assigns it to every
        /// cloned material.
        /// </summary>
        private Shader _destroyShader;

        /// <summary>
        /// Matches any entity that carries at least one of the four request components; used only
        /// to gate whether the system updates at all.
        /// </summary>
        private EntityQuery _updateQuery;

        protected override void OnCreateSimulation()
        {
            _destroyShader = Shader.Find("DNO/Collapse");

            _updateQuery = GetEntityQuery(new EntityQueryDesc
            {
                Any = new[]
                {
                    ComponentType.ReadOnly<RefreshParticles>(),
                    ComponentType.ReadOnly<ViewSwitchRequest>(),
                    ComponentType.ReadOnly<LayerSwitchRequest>(),
                    ComponentType.ReadOnly<TriggerDestructShader>()
                }
            });

            // The system skips its update unless some entity has a request, and the game-running
            // and session-time singletons both exist.
            RequireForUpdate(_updateQuery);
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
        }

        protected override void OnUpdateSimulation()
        {
            // The same buffer is used in two forms: the plain buffer for main-thread jobs and the
            // parallel writer for scheduled jobs.
            var changeBuffer = ChangeCommandBuffer;
            var changeBufferParallel = ChangeCommandBuffer.AsParallelWriter();

            // The particle job is only scheduled here. The destruct handler's CompleteDependency
            // waits for it before any main-thread recording starts.
            HandleParticlesPosition(changeBufferParallel);
            
            HandleDestroyMaterialReplace(changeBuffer);
            
            HandleLayerSwitch(changeBuffer);

            // Runs last. Its main-thread part reads RenderMesh through EntityManager, so it sees
            // values from before this frame's recorded layer or material changes, because those
            // are still only commands.
            HandleViewSwitch(changeBuffer, changeBufferParallel);
        }

        private void HandleParticlesPosition(EntityCommandBuffer.ParallelWriter changeBufferParallel)
        {
            // Opened read-only because the job only reads each parent's particle list.
            var innerParticleBuffer = GetBufferFromEntity<InnerParticle>(true);
            
            MainThread_RefreshParticles_Execute(changeBufferParallel, innerParticleBuffer);
        }

        private void HandleViewSwitch(EntityCommandBuffer changeBuffer, EntityCommandBuffer.ParallelWriter changeBufferParallel)
        {
            // Maps an integer prefab source key to a prefab entity; both view-switch jobs look up
            // the request's key in this map.
            var prefabsMap = GetSingleton<PrefabsMapSingleton>().prefabsMap;

            // The parallel job copies navigation and research data from the prefab. The
            // main-thread job after it copies the render mesh and clears the request, so every
            // matching entity is processed by both.
            CompanionObjectsRefreshSystem_LambdaJob_1_Execute(changeBufferParallel, prefabsMap);

            var layersConstantsUtility = LayersConstantsUtility.Init();

            CompanionObjectsRefreshSystem_LambdaJob_2_Execute(ref changeBuffer, ref prefabsMap, ref layersConstantsUtility);
        }

        private void HandleLayerSwitch(EntityCommandBuffer changeBuffer)
        {
            MainThread_LayerSwitch_Execute(ref changeBuffer);
        }
        
        private void HandleDestroyMaterialReplace(EntityCommandBuffer changeBuffer)
        {
            MainThread_DestructShaderHandler_Execute(ref changeBuffer);
        }

        #region Scheduling

        private void MainThread_RefreshParticles_Execute(EntityCommandBuffer.ParallelWriter changeBufferParallel, BufferFromEntity<InnerParticle> innerParticleBuffer)
        {
            // Cached type handles must be refreshed each update before being handed to a job, or
            // they would hold stale version and safety data.
            __Unity_Transforms_LocalToWorld_RO_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Rotation_RO_ComponentTypeHandle.Update(this);

            var job = new MainThread_RefreshParticles_Job
            {
                changeBufferParallel = changeBufferParallel,
                innerParticleBuffer = innerParticleBuffer,
                __eTypeHandle = GetEntityTypeHandle(),
                __localToWorldTypeHandle = __Unity_Transforms_LocalToWorld_RO_ComponentTypeHandle,
                __rotationTypeHandle = __Unity_Transforms_Rotation_RO_ComponentTypeHandle,
                __Unity_Transforms_LocalToWorld_FromEntity = GetComponentDataFromEntity<LocalToWorld>(true),
                __Unity_Transforms_Translation_FromEntity = GetComponentDataFromEntity<Translation>(true),
                __Unity_Transforms_Rotation_FromEntity = GetComponentDataFromEntity<Rotation>(true)
            };

            // Runs in parallel over the particle query, chained after the system's current
            // Dependency so it waits for earlier jobs that use the same data.
            Dependency = JobEntityBatchIndexExtensions.ScheduleParallel(job, MainThread_RefreshParticles_Query, Dependency);
        }

        /// <summary>
        /// Schedules the agent-data copy for view-switch entities that have AgentBase and are not
        /// Unit.
        /// </summary>
        private void CompanionObjectsRefreshSystem_LambdaJob_1_Execute(EntityCommandBuffer.ParallelWriter changeBufferParallel, NativeParallelHashMap<int, Entity> prefabsMap)
        {
            __Components_ViewSwitchRequest_RO_ComponentTypeHandle.Update(this);

            var job = new CompanionObjectsRefreshSystem_LambdaJob_1_Job
            {
                changeBufferParallel = changeBufferParallel,
                prefabsMap = prefabsMap,
                __eTypeHandle = GetEntityTypeHandle(),
                __switchRequestTypeHandle = __Components_ViewSwitchRequest_RO_ComponentTypeHandle,
                __Components_Navigation_AgentBase_FromEntity = GetComponentDataFromEntity<Components.Navigation.AgentBase>(true),
                __Components_RawComponents_ResearchComponents_ResearchAffectedData_FromEntity = GetComponentDataFromEntity<Components.RawComponents.ResearchComponents.ResearchAffectedData>(true)
            };

            // Dependency is replaced with this job's handle, so the CompleteDependency in the next
            // main-thread handler waits for it.
            Dependency = JobEntityBatchIndexExtensions.ScheduleParallel(job, CompanionObjectsRefreshSystem_LambdaJob_1_Query, Dependency);
        }

        private void CompanionObjectsRefreshSystem_LambdaJob_2_Execute(ref EntityCommandBuffer changeBuffer, ref NativeParallelHashMap<int, Entity> prefabsMap, ref LayersConstantsUtility layersConstantsUtility)
        {
            __Components_ViewSwitchRequest_RO_ComponentTypeHandle.Update(this);

            var job = new CompanionObjectsRefreshSystem_LambdaJob_2_Job
            {
                __this = this,
                changeBuffer = changeBuffer,
                prefabsMap = prefabsMap,
                layersConstantsUtility = layersConstantsUtility,
                __eTypeHandle = GetEntityTypeHandle(),
                __switchRequestTypeHandle = __Components_ViewSwitchRequest_RO_ComponentTypeHandle,
                __Components_MmAnimationPropertyType_FromEntity = GetComponentDataFromEntity<MmAnimationPropertyType>(true)
            };

            // Waits for the parallel view-switch job (and any earlier one) before the main thread
            // reads components and records into the same buffer.
            CompleteDependency();
            // Runs the job body synchronously on the main thread, without the job system, because
            // it calls EntityManager and holds a reference to this system.
            JobEntityBatchExtensions.RunWithoutJobs(ref job, CompanionObjectsRefreshSystem_LambdaJob_2_Query);

            // The job is a struct passed by ref. Its fields are copied back so the caller's
            // variables match what the job held afterwards.
            changeBuffer = job.changeBuffer;
            prefabsMap = job.prefabsMap;
            layersConstantsUtility = job.layersConstantsUtility;
        }

        private void MainThread_LayerSwitch_Execute(ref EntityCommandBuffer changeBuffer)
        {
            __Components_LayerSwitchRequest_RO_ComponentTypeHandle.Update(this);

            var job = new MainThread_LayerSwitch_Job
            {
                __this = this,
                changeBuffer = changeBuffer,
                __eTypeHandle = GetEntityTypeHandle(),
                __switchRequestTypeHandle = __Components_LayerSwitchRequest_RO_ComponentTypeHandle
            };

            // Finishes outstanding jobs so EntityManager reads and main-thread recording do not
            // overlap with jobs that are still running.
            CompleteDependency();
            JobEntityBatchExtensions.RunWithoutJobs(ref job, MainThread_LayerSwitch_Query);

            changeBuffer = job.changeBuffer;
        }

        private void MainThread_DestructShaderHandler_Execute(ref EntityCommandBuffer changeBuffer)
        {
            __Components_RawComponents_TriggerDestructShader_RO_ComponentTypeHandle.Update(this);

            var job = new MainThread_DestructShaderHandler_Job
            {
                __this = this,
                changeBuffer = changeBuffer,
                __eTypeHandle = GetEntityTypeHandle(),
                __renderMeshTypeHandle = GetSharedComponentTypeHandle<RenderMesh>(),
                __destructShaderDataTypeHandle = __Components_RawComponents_TriggerDestructShader_RO_ComponentTypeHandle
            };

            // Completes the scheduled particle job before the main thread touches the change
            // buffer and reads shared components.
            CompleteDependency();
            JobEntityBatchExtensions.RunWithoutJobs(ref job, MainThread_DestructShaderHandler_Query);

            changeBuffer = job.changeBuffer;
        }

        /// <summary>
        /// Builds the five queries and the five cached read-only type handles once. The handlers
        /// above call Update on these handles each frame before use.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();

            // Parents that need their particles refreshed. LocalToWorld and Rotation are required
            // because the job reads both per entity.
            MainThread_RefreshParticles_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<LocalToWorld>(),
                    ComponentType.ReadOnly<Rotation>(),
                    ComponentType.ReadOnly<RefreshParticles>()
                },
                Any = new ComponentType[0],
                None = new ComponentType[0],
                Options = EntityQueryOptions.Default
            });

            // Excludes Unit, so entities with that component get no AgentBase or research data
            // copied; they still reach the second view-switch query.
            CompanionObjectsRefreshSystem_LambdaJob_1_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<ViewSwitchRequest>(),
                    ComponentType.ReadOnly<Components.Navigation.AgentBase>()
                },
                Any = new ComponentType[0],
                None = new[]
                {
                    ComponentType.ReadOnly<Unit>()
                },
                Options = EntityQueryOptions.Default
            });

            // Every entity with a view-switch request, whatever else it has; this is the job that
            // removes the request.
            CompanionObjectsRefreshSystem_LambdaJob_2_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<ViewSwitchRequest>()
                },
                Any = new ComponentType[0],
                None = new ComponentType[0],
                Options = EntityQueryOptions.Default
            });

            // Matches request entities. The entity to change is named inside the request, not the
            // matched entity itself.
            MainThread_LayerSwitch_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<LayerSwitchRequest>()
                },
                Any = new ComponentType[0],
                None = new ComponentType[0],
                Options = EntityQueryOptions.Default
            });

            // RenderMesh is listed read-write because the job reads the chunk's shared mesh and
            // records a replacement.
            MainThread_DestructShaderHandler_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<TriggerDestructShader>(),
                    ComponentType.ReadWrite<RenderMesh>()
                },
                Any = new ComponentType[0],
                None = new ComponentType[0],
                Options = EntityQueryOptions.Default
            });

            __Unity_Transforms_LocalToWorld_RO_ComponentTypeHandle = GetComponentTypeHandle<LocalToWorld>(true);
            __Unity_Transforms_Rotation_RO_ComponentTypeHandle = GetComponentTypeHandle<Rotation>(true);
            __Components_ViewSwitchRequest_RO_ComponentTypeHandle = GetComponentTypeHandle<ViewSwitchRequest>(true);
            __Components_LayerSwitchRequest_RO_ComponentTypeHandle = GetComponentTypeHandle<LayerSwitchRequest>(true);
            __Components_RawComponents_TriggerDestructShader_RO_ComponentTypeHandle = GetComponentTypeHandle<TriggerDestructShader>(true);
        }

        #endregion

        #region Jobs

        /// <summary>
        /// Burst-compiled because it touches only unmanaged data; the three main-thread jobs below
        /// are not, since they use EntityManager and managed Material objects.
        /// </summary>
        [BurstCompile(FloatPrecision.Standard, FloatMode.Default, CompileSynchronously = false)]
        [NoAlias]
        internal struct MainThread_RefreshParticles_Job : IJobEntityBatchWithIndex
        {
            public EntityCommandBuffer.ParallelWriter changeBufferParallel;
            
            /// <summary>
            /// Parents are looked up by entity; a parent with no InnerParticle buffer is skipped,
            /// but its request is still removed.
            /// </summary>
            [ReadOnly] public BufferFromEntity<InnerParticle> innerParticleBuffer;
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<LocalToWorld> __localToWorldTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Rotation> __rotationTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<LocalToWorld> __Unity_Transforms_LocalToWorld_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<Translation> __Unity_Transforms_Translation_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<Rotation> __Unity_Transforms_Rotation_FromEntity;

            /// <summary>
            /// Each particle's Translation and Rotation are treated as offsets from the parent, and
            /// its LocalToWorld is rebuilt from them each time a refresh is requested.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias] in Unity.Transforms.LocalToWorld localToWorld, [NoAlias] in Unity.Transforms.Rotation rotation)
            {
                if (innerParticleBuffer.HasComponent(e))
                {
                    var particles = innerParticleBuffer[e];
                    for (var i = 0; i < particles.Length; i++)
                    {
                        var particleEntity = particles[i].particleEntity;
                        // Only particles that have LocalToWorld get written; the Translation and
                        // Rotation lookups below are read for those particles.
                        if (__Unity_Transforms_LocalToWorld_FromEntity.HasComponent(particleEntity))
                            changeBufferParallel.SetComponent(entityInQueryIndex, particleEntity, new LocalToWorld
                            {
                                Value = float4x4.TRS(
                                    math.mul(localToWorld.Value,
                                        new float4(__Unity_Transforms_Translation_FromEntity[particleEntity].Value, 1)).xyz,
                                    math.mul(rotation.Value,
                                        __Unity_Transforms_Rotation_FromEntity[particleEntity].Value),
                                    1)
                            });
                    }
                }

                // The tag is removed whether or not particles were found, so each request causes
                // exactly one refresh.
                changeBufferParallel.RemoveComponent<RefreshParticles>(entityInQueryIndex, e);
            }

            /// <summary>
            /// Chunk arrays are read in entity order; indexOfFirstEntityInQuery gives each entity a
            /// query-wide index used as the command sort key.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entities = chunk.GetNativeArray(__eTypeHandle);
                var localToWorlds = chunk.GetNativeArray(__localToWorldTypeHandle);
                var rotations = chunk.GetNativeArray(__rotationTypeHandle);
                var count = chunk.Count;

                for (var i = 0; i != count; i = i + 1)
                {
                    // For example, a chunk whose first entity is at query index 64 gives its
                    // fourth entity key 67. The parallel writer uses these keys to sort commands,
                    // so the results do not depend on thread timing.
                    var entityInQueryIndex = indexOfFirstEntityInQuery + i;
                    OriginalLambdaBody(entities[i], entityInQueryIndex, localToWorlds[i], rotations[i]);
                }
            }
        }

        [BurstCompile(FloatPrecision.Standard, FloatMode.Default, CompileSynchronously = false)]
        [NoAlias]
        internal struct CompanionObjectsRefreshSystem_LambdaJob_1_Job : IJobEntityBatchWithIndex
        {
            public EntityCommandBuffer.ParallelWriter changeBufferParallel;
            [ReadOnly] public NativeParallelHashMap<int, Entity> prefabsMap;
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<ViewSwitchRequest> __switchRequestTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<Components.Navigation.AgentBase> __Components_Navigation_AgentBase_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<Components.RawComponents.ResearchComponents.ResearchAffectedData> __Components_RawComponents_ResearchComponents_ResearchAffectedData_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias] in ViewSwitchRequest switchRequest)
            {
                // The request's prefab key is assumed to be in the map; the prefab entity found
                // here is the source for all copied data.
                Entity newView = prefabsMap[switchRequest.newViewPrefabSource];
                // If the prefab has AgentBase, its value is written to the entity; if not, the
                // entity's AgentBase is removed, so its navigation data always matches the new
                // view.
                if (__Components_Navigation_AgentBase_FromEntity.HasComponent(newView))
                {
                    if (__Components_Navigation_AgentBase_FromEntity.HasComponent(e))
                    {
                        changeBufferParallel.SetComponent(entityInQueryIndex, e,
                            __Components_Navigation_AgentBase_FromEntity[newView]);
                    }
                    else
                    {
                        changeBufferParallel.AddComponent(entityInQueryIndex, e,
                            __Components_Navigation_AgentBase_FromEntity[newView]);
                    }
                }
                else
                {
                    changeBufferParallel.RemoveComponent<Components.Navigation.AgentBase>(entityInQueryIndex, e);
                }

                // Research data follows the same rule as AgentBase, except that the remove is
                // recorded only when the entity actually has the component.
                if (__Components_RawComponents_ResearchComponents_ResearchAffectedData_FromEntity.HasComponent(newView))
                {
                    if (__Components_RawComponents_ResearchComponents_ResearchAffectedData_FromEntity
                        .HasComponent(e))
                    {
                        changeBufferParallel.SetComponent(entityInQueryIndex, e,
                            __Components_RawComponents_ResearchComponents_ResearchAffectedData_FromEntity[
                                newView]);
                    }
                    else
                    {
                        changeBufferParallel.AddComponent(entityInQueryIndex, e,
                            __Components_RawComponents_ResearchComponents_ResearchAffectedData_FromEntity[
                                newView]);
                    }
                }
                else
                {
                    if (__Components_RawComponents_ResearchComponents_ResearchAffectedData_FromEntity
                        .HasComponent(e))
                    {
                        changeBufferParallel.RemoveComponent<
                            Components.RawComponents.ResearchComponents.ResearchAffectedData>(
                            entityInQueryIndex, e);
                    }
                }
            }

            /// <summary>
            /// Same chunk walk as the particle job: each entity's query index is passed as the sort
            /// key for its commands.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entities = chunk.GetNativeArray(__eTypeHandle);
                var switchRequests = chunk.GetNativeArray(__switchRequestTypeHandle);
                var count = chunk.Count;

                for (var i = 0; i != count; i = i + 1)
                {
                    var entityInQueryIndex = indexOfFirstEntityInQuery + i;
                    OriginalLambdaBody(entities[i], entityInQueryIndex, switchRequests[i]);
                }
            }
        }

        /// <summary>
        /// Runs on the main thread, with no Burst or scheduling, because it reads shared RenderMesh
        /// data through the system's EntityManager.
        /// </summary>
        internal struct CompanionObjectsRefreshSystem_LambdaJob_2_Job : IJobEntityBatch
        {
            public CompanionObjectsRefreshSystem __this;
            public EntityCommandBuffer changeBuffer;
            
            [ReadOnly] public NativeParallelHashMap<int, Entity> prefabsMap;
            /// <summary>
            /// Stored as a field so the value can be copied back to the caller after the run.
            /// </summary>
            public LayersConstantsUtility layersConstantsUtility;
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<ViewSwitchRequest> __switchRequestTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<MmAnimationPropertyType> __Components_MmAnimationPropertyType_FromEntity;

            private void OriginalLambdaBody(Entity e, in ViewSwitchRequest switchRequest)
            {
                // Entities without a RenderMesh get no mesh swap, but their request is still
                // removed below.
                if (__this.EntityManager.HasComponent<RenderMesh>(e))
                {
                    var oldRenderMesh = __this.EntityManager.GetSharedComponentData<RenderMesh>(e);
                    // Takes the prefab's full RenderMesh (mesh, material and other settings) as
                    // the new value; only its layer is adjusted before use.
                    var newRenderMesh = __this.EntityManager
                        .GetSharedComponentData<RenderMesh>(prefabsMap[switchRequest.newViewPrefabSource]);

                    // With the default-layer flag set, animated entities (those with
                    // MmAnimationPropertyType) get the default animated layer and all others get
                    // layer 0. Without the flag, the entity keeps its current layer even though
                    // its mesh and material change.
                    if (switchRequest.withSetToDefaultLayer)
                    {
                        newRenderMesh.layer = __Components_MmAnimationPropertyType_FromEntity.HasComponent(e)
                            ? (int)layersConstantsUtility.DefaultAnimatedLayer
                            : 0;
                    }
                    else
                    {
                        newRenderMesh.layer = oldRenderMesh.layer;
                    }

                    changeBuffer.SetSharedComponent(e, newRenderMesh);
                }

                // Removed here rather than in the parallel job, so both view-switch jobs see the
                // request in the same frame.
                changeBuffer.RemoveComponent<ViewSwitchRequest>(e);
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var entities = chunk.GetNativeArray(__eTypeHandle);
                var switchRequests = chunk.GetNativeArray(__switchRequestTypeHandle);
                var count = chunk.Count;

                for (var i = 0; i != count; i = i + 1)
                {
                    OriginalLambdaBody(entities[i], switchRequests[i]);
                }
            }
        }

        /// <summary>
        /// Each request is its own entity that names a target; the target's render layer is changed
        /// and the request entity is then destroyed.
        /// </summary>
        internal struct MainThread_LayerSwitch_Job : IJobEntityBatch
        {
            public CompanionObjectsRefreshSystem __this;
            public EntityCommandBuffer changeBuffer;
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<LayerSwitchRequest> __switchRequestTypeHandle;

            private void OriginalLambdaBody(Entity e, in LayerSwitchRequest switchRequest)
            {
                // Checked on the target, not the request entity. If the target has no RenderMesh,
                // nothing is changed, but the request is still destroyed.
                if (__this.EntityManager.HasComponent<RenderMesh>(switchRequest.target))
                {
                    var renderMesh = __this.EntityManager.GetSharedComponentData<RenderMesh>(switchRequest.target);
                    renderMesh.layer = switchRequest.newLayer;
                    changeBuffer.SetSharedComponent(switchRequest.target, renderMesh);
                }

                // Destroying the request entity makes the layer switch a one-time event.
                changeBuffer.DestroyEntity(e);
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var entities = chunk.GetNativeArray(__eTypeHandle);
                var switchRequests = chunk.GetNativeArray(__switchRequestTypeHandle);
                var count = chunk.Count;

                for (var i = 0; i != count; i = i + 1)
                {
                    OriginalLambdaBody(entities[i], switchRequests[i]);
                }
            }
        }

        internal struct MainThread_DestructShaderHandler_Job : IJobEntityBatch
        {
            public CompanionObjectsRefreshSystem __this;
            public EntityCommandBuffer changeBuffer;

            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            /// <summary>
            /// Not read-only, matching the query's read-write RenderMesh entry.
            /// </summary>
            public SharedComponentTypeHandle<RenderMesh> __renderMeshTypeHandle;
            [ReadOnly] public ComponentTypeHandle<TriggerDestructShader> __destructShaderDataTypeHandle;

            /// <summary>
            /// RenderMesh arrives by value, so reassigning its material here changes only this
            /// entity's copy, not the chunk's shared value.
            /// </summary>
            private void OriginalLambdaBody(Entity e, RenderMesh renderMesh,
                in TriggerDestructShader destructShaderData)
            {
                // Clones the current material so the shader swap does not change the original
                // material that other renderers may share. Each entity in a chunk gets its own new
                // Material, so entities that shared one RenderMesh afterwards hold separate
                // values.
                renderMesh.material = new Material(renderMesh.material);
                // The collapse shader replaces the clone's shader; its other properties come from
                // the cloned material.
                renderMesh.material.shader = __this._destroyShader;
                // Noise strength and speed come from the entity's own request, so each entity can
                // collapse differently.
                renderMesh.material.SetFloat(_NoiseStrength, destructShaderData.noiseStrength);
                renderMesh.material.SetFloat(_NoiseSpeed, destructShaderData.noiseSpeed);

                // The noise texture comes from the current settings singleton and is read again
                // for every entity.
                renderMesh.material.SetTexture(NoiseTex, __this.GetSingleton<CurrentSettingsSingleton>().globalSettings.data.destructionNoise);
                // The new material is only recorded here; the entity keeps its old RenderMesh
                // until the buffer is played back.
                changeBuffer.SetSharedComponent(e, renderMesh);
                // Removing the trigger makes the material swap happen once per request.
                changeBuffer.RemoveComponent<TriggerDestructShader>(e);
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var entities = chunk.GetNativeArray(__eTypeHandle);
                // Shared component data is per chunk, so one RenderMesh is fetched once per chunk
                // and handed to every entity in it.
                var managedSharedComponent = chunk.GetSharedComponentData(__renderMeshTypeHandle, __this.EntityManager);
                var destructShaderData = chunk.GetNativeArray(__destructShaderDataTypeHandle);
                var count = chunk.Count;

                for (var i = 0; i != count; i = i + 1)
                {
                    OriginalLambdaBody(entities[i], managedSharedComponent, destructShaderData[i]);
                }
            }
        }

        #endregion

        #region Declarations

        /// <summary>
        /// Built in OnCreateForCompiler; each query selects the entities for the job of the same
        /// name.
        /// </summary>
        private EntityQuery MainThread_RefreshParticles_Query;
        private EntityQuery CompanionObjectsRefreshSystem_LambdaJob_1_Query;
        private EntityQuery CompanionObjectsRefreshSystem_LambdaJob_2_Query;
        private EntityQuery MainThread_LayerSwitch_Query;
        private EntityQuery MainThread_DestructShaderHandler_Query;
        
        #region Type Handles

        /// <summary>
        /// Read-only handles cached at creation and refreshed with Update(this) before each job
        /// that uses them.
        /// </summary>
        private ComponentTypeHandle<LocalToWorld> __Unity_Transforms_LocalToWorld_RO_ComponentTypeHandle;
        private ComponentTypeHandle<Rotation> __Unity_Transforms_Rotation_RO_ComponentTypeHandle;
        private ComponentTypeHandle<ViewSwitchRequest> __Components_ViewSwitchRequest_RO_ComponentTypeHandle;
        private ComponentTypeHandle<LayerSwitchRequest> __Components_LayerSwitchRequest_RO_ComponentTypeHandle;
        private ComponentTypeHandle<TriggerDestructShader> __Components_RawComponents_TriggerDestructShader_RO_ComponentTypeHandle;

        #endregion

        #endregion
    }
}
