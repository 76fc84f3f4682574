/*
 * Drives scene loading and unloading from request entities. An entity with LoadSceneData or
 * UnloadSceneData starts an asynchronous SceneManager operation, the returned handle is stored on
 * that entity in an in-progress component, and the entity is destroyed once the operation reports
 * done. Each update runs four passes in a fixed order: start loads, start unloads, poll loads,
 * then poll unloads. Each pass has its own query, built in OnCreateForCompiler. Every pass runs on
 * the main thread with structural changes allowed, walking a gathered entity list through a nested
 * struct that calls back into the matching body method.
 */
using System;
using Attributes;
using Components.RawComponents;
using Unity.Entities;
using UnityEngine.SceneManagement;

namespace Systems
{
    public class SceneLoadingSystem : SystemBase
    {
        /// <summary>
        /// Queries 0 and 1 select requests that have not started yet, and queries 2 and 3 select
        /// requests whose operation is running; each index matches the pass of the same number.
        /// </summary>
        private EntityQuery SceneLoadingSystem_LambdaJob_0_Query;

        private EntityQuery SceneLoadingSystem_LambdaJob_1_Query;

        private EntityQuery SceneLoadingSystem_LambdaJob_2_Query;

        private EntityQuery SceneLoadingSystem_LambdaJob_3_Query;

        private ComponentTypeHandle<LoadSceneData> __Components_RawComponents_LoadSceneData_RO_ComponentTypeHandle;

        private ComponentTypeHandle<UnloadSceneData> __Components_RawComponents_UnloadSceneData_RO_ComponentTypeHandle;

        [ExcludeFromDocs]
        protected override void OnUpdate()
        {
            // Starts run before polls, so an entity whose operation began in pass 0 or 1 already
            // matches query 2 or 3 and can be polled in the same update. Destroying the entity is
            // the only thing that ends polling.
            SceneLoadingSystem_LambdaJob_0_Execute();
            SceneLoadingSystem_LambdaJob_1_Execute();
            SceneLoadingSystem_LambdaJob_2_Execute();
            SceneLoadingSystem_LambdaJob_3_Execute();
        }

        /// <summary>
        /// Adding LoadSceneInProgress moves the entity out of query 0, which excludes that
        /// component, so each request entity starts its load only once.
        /// </summary>
        private void SceneLoadingSystem_LambdaJob_0_LambdaBody(Entity e, in LoadSceneData sceneData)
        {
            EntityManager.AddComponentData(e, new LoadSceneInProgress
            {
                sceneLoadingOperation = SceneManager.LoadSceneAsync(sceneData.sceneIndex, sceneData.sceneLoadMode)
            });
        }

        private void SceneLoadingSystem_LambdaJob_0_Execute()
        {
            __Components_RawComponents_LoadSceneData_RO_ComponentTypeHandle.Update(this);
            SceneLoadingSystem_LambdaJob_0_Job jobData = new SceneLoadingSystem_LambdaJob_0_Job
            {
                __this = this
            };
            // Completes any scheduled jobs on this system's dependency before the main thread
            // changes entity structure, so no running job sees the archetype change.
            CompleteDependency();
            jobData.RunWithStructuralChange(SceneLoadingSystem_LambdaJob_0_Query);
        }

        /// <summary>
        /// Mirrors the load start: adding UnloadSceneInProgress takes the entity out of query 1, so
        /// the unload is requested once per entity.
        /// </summary>
        private void SceneLoadingSystem_LambdaJob_1_LambdaBody(Entity e, in UnloadSceneData sceneData)
        {
            // UnloadSceneAsync can return null for a scene that cannot be unloaded, and the
            // polling step then treats that stored value as done.
            EntityManager.AddComponentData(e, new UnloadSceneInProgress
            {
                sceneLoadingOperation = SceneManager.UnloadSceneAsync(sceneData.sceneIndex)
            });
        }

        private void SceneLoadingSystem_LambdaJob_1_Execute()
        {
            __Components_RawComponents_UnloadSceneData_RO_ComponentTypeHandle.Update(this);
            SceneLoadingSystem_LambdaJob_1_Job jobData = new SceneLoadingSystem_LambdaJob_1_Job
            {
                __this = this
            };
            CompleteDependency();
            jobData.RunWithStructuralChange(SceneLoadingSystem_LambdaJob_1_Query);
        }

        /// <summary>
        /// Leaves the entity in place while the load is running and rechecks it each update.
        /// Destroying it drops the request and the stored operation together.
        /// </summary>
        private void SceneLoadingSystem_LambdaJob_2_LambdaBody(Entity e, LoadSceneInProgress sceneLoadingProgress, in LoadSceneData sceneData)
        {
            if (sceneLoadingProgress.sceneLoadingOperation.isDone)
            {
                EntityManager.DestroyEntity(e);
            }
        }

        private void SceneLoadingSystem_LambdaJob_2_Execute()
        {
            __Components_RawComponents_LoadSceneData_RO_ComponentTypeHandle.Update(this);
            SceneLoadingSystem_LambdaJob_2_Job jobData = new SceneLoadingSystem_LambdaJob_2_Job
            {
                __this = this
            };
            CompleteDependency();
            jobData.RunWithStructuralChange(SceneLoadingSystem_LambdaJob_2_Query);
        }

        /// <summary>
        /// Same polling as for loads. The entity stays until the unload ends or no operation was
        /// returned, and is then destroyed.
        /// </summary>
        private void SceneLoadingSystem_LambdaJob_3_LambdaBody(Entity e, UnloadSceneInProgress sceneUnloadingProgress, in UnloadSceneData sceneData)
        {
            if (sceneUnloadingProgress.sceneLoadingOperation == null || sceneUnloadingProgress.sceneLoadingOperation.isDone)
            {
                EntityManager.DestroyEntity(e);
            }
        }

        private void SceneLoadingSystem_LambdaJob_3_Execute()
        {
            __Components_RawComponents_UnloadSceneData_RO_ComponentTypeHandle.Update(this);
            SceneLoadingSystem_LambdaJob_3_Job jobData = new SceneLoadingSystem_LambdaJob_3_Job
            {
                __this = this
            };
            CompleteDependency();
            jobData.RunWithStructuralChange(SceneLoadingSystem_LambdaJob_3_Query);
        }

        /// <summary>
        /// Runs once when the system is created and builds the four queries and the two read-only
        /// component type handles used by the passes.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            // Requires LoadSceneData and excludes LoadSceneInProgress, so only requests that have
            // not started match.
            SceneLoadingSystem_LambdaJob_0_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[1]
                {
                    ComponentType.ReadOnly<LoadSceneData>()
                },
                Any = Array.Empty<ComponentType>(),
                None = new ComponentType[1]
                {
                    ComponentType.ReadOnly<LoadSceneInProgress>()
                },
                Options = EntityQueryOptions.Default
            });
            SceneLoadingSystem_LambdaJob_1_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[1]
                {
                    ComponentType.ReadOnly<UnloadSceneData>()
                },
                Any = Array.Empty<ComponentType>(),
                None = new ComponentType[1]
                {
                    ComponentType.ReadOnly<UnloadSceneInProgress>()
                },
                Options = EntityQueryOptions.Default
            });
            // Requires both the request and its in-progress component, so only loads started by
            // pass 0 are polled.
            SceneLoadingSystem_LambdaJob_2_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[2]
                {
                    ComponentType.ReadOnly<LoadSceneInProgress>(),
                    ComponentType.ReadOnly<LoadSceneData>()
                },
                Any = Array.Empty<ComponentType>(),
                None = Array.Empty<ComponentType>(),
                Options = EntityQueryOptions.Default
            });
            SceneLoadingSystem_LambdaJob_3_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[2]
                {
                    ComponentType.ReadOnly<UnloadSceneInProgress>(),
                    ComponentType.ReadOnly<UnloadSceneData>()
                },
                Any = Array.Empty<ComponentType>(),
                None = Array.Empty<ComponentType>(),
                Options = EntityQueryOptions.Default
            });
            __Components_RawComponents_LoadSceneData_RO_ComponentTypeHandle = GetComponentTypeHandle<LoadSceneData>(isReadOnly: true);
            __Components_RawComponents_UnloadSceneData_RO_ComponentTypeHandle = GetComponentTypeHandle<UnloadSceneData>(isReadOnly: true);
        }

        /// <summary>
        /// Each job struct holds the owning system and runs its pass synchronously on the calling
        /// thread. The four structs differ only in which components they read and which body they
        /// call.
        /// </summary>
        private struct SceneLoadingSystem_LambdaJob_0_Job
        {
            public SceneLoadingSystem __this;

            public void RunWithStructuralChange(EntityQuery query)
            {
                // The mask lets each gathered entity be rechecked cheaply against the query later
                // in the loop.
                EntityQueryMask entityQueryMask = __this.EntityManager.GetEntityQueryMask(query);
                EntityQuery.GatherEntitiesResult entityListWithoutFiltering = default;
                // Gathers the matching entities into a list before the loop, so bodies can add
                // components or destroy entities while iteration continues over that fixed list.
                InternalCompilerInterface.UnsafeCreateGatherEntitiesResult(ref query, ref entityListWithoutFiltering);
                int typeIndex = TypeManager.GetTypeIndex<Components.RawComponents.LoadSceneData>();
                Components.RawComponents.LoadSceneData componentData = default;
                try
                {
                    int entityCount = entityListWithoutFiltering.EntityCount;
                    for (int i = 0; i != entityCount; i++)
                    {
                        Entity entity = InternalCompilerInterface.UnsafeGetEntityFromGatheredEntities(ref entityListWithoutFiltering, i);
                        // A gathered entity may have changed archetype because of a structural
                        // change made earlier in this loop, so it is skipped unless it still
                        // matches the query.
                        if (entityQueryMask.Matches(entity))
                        {
                            // componentData is scratch storage passed by ref to the read; the
                            // result is handed to the body as an in parameter.
                            Components.RawComponents.LoadSceneData sceneData = InternalCompilerInterface.GetComponentData<Components.RawComponents.LoadSceneData>(__this.EntityManager, entity, typeIndex, ref componentData);
                            __this.SceneLoadingSystem_LambdaJob_0_LambdaBody(entity, in sceneData);
                        }
                    }
                }
                finally
                {
                    // Runs even if a body throws, so the gathered list is released on every exit
                    // path.
                    InternalCompilerInterface.UnsafeReleaseGatheredEntities(ref query, ref entityListWithoutFiltering);
                }
            }
        }

        private struct SceneLoadingSystem_LambdaJob_1_Job
        {
            public SceneLoadingSystem __this;

            public void RunWithStructuralChange(EntityQuery query)
            {
                EntityQueryMask entityQueryMask = __this.EntityManager.GetEntityQueryMask(query);
                EntityQuery.GatherEntitiesResult entityListWithoutFiltering = default;
                InternalCompilerInterface.UnsafeCreateGatherEntitiesResult(ref query, ref entityListWithoutFiltering);
                int typeIndex = TypeManager.GetTypeIndex<Components.RawComponents.UnloadSceneData>();
                Components.RawComponents.UnloadSceneData componentData = default;
                try
                {
                    int entityCount = entityListWithoutFiltering.EntityCount;
                    for (int i = 0; i != entityCount; i++)
                    {
                        Entity entity = InternalCompilerInterface.UnsafeGetEntityFromGatheredEntities(ref entityListWithoutFiltering, i);
                        if (entityQueryMask.Matches(entity))
                        {
                            Components.RawComponents.UnloadSceneData sceneData = InternalCompilerInterface.GetComponentData<Components.RawComponents.UnloadSceneData>(__this.EntityManager, entity, typeIndex, ref componentData);
                            __this.SceneLoadingSystem_LambdaJob_1_LambdaBody(entity, in sceneData);
                        }
                    }
                }
                finally
                {
                    InternalCompilerInterface.UnsafeReleaseGatheredEntities(ref query, ref entityListWithoutFiltering);
                }
            }
        }

        private struct SceneLoadingSystem_LambdaJob_2_Job
        {
            public SceneLoadingSystem __this;

            public void RunWithStructuralChange(EntityQuery query)
            {
                EntityQueryMask entityQueryMask = __this.EntityManager.GetEntityQueryMask(query);
                EntityQuery.GatherEntitiesResult entityListWithoutFiltering = default;
                InternalCompilerInterface.UnsafeCreateGatherEntitiesResult(ref query, ref entityListWithoutFiltering);
                int typeIndex = TypeManager.GetTypeIndex<Components.RawComponents.LoadSceneData>();
                Components.RawComponents.LoadSceneData componentData = default;
                try
                {
                    int entityCount = entityListWithoutFiltering.EntityCount;
                    for (int i = 0; i != entityCount; i++)
                    {
                        Entity entity = InternalCompilerInterface.UnsafeGetEntityFromGatheredEntities(ref entityListWithoutFiltering, i);
                        if (entityQueryMask.Matches(entity))
                        {
                            // LoadSceneInProgress is read as a managed component object because it
                            // holds the AsyncOperation reference returned by LoadSceneAsync.
                            LoadSceneInProgress componentObject = __this.EntityManager.GetComponentObject<LoadSceneInProgress>(entity);
                            Components.RawComponents.LoadSceneData sceneData = InternalCompilerInterface.GetComponentData<Components.RawComponents.LoadSceneData>(__this.EntityManager, entity, typeIndex, ref componentData);
                            __this.SceneLoadingSystem_LambdaJob_2_LambdaBody(entity, componentObject, in sceneData);
                        }
                    }
                }
                finally
                {
                    InternalCompilerInterface.UnsafeReleaseGatheredEntities(ref query, ref entityListWithoutFiltering);
                }
            }
        }

        private struct SceneLoadingSystem_LambdaJob_3_Job
        {
            public SceneLoadingSystem __this;

            public void RunWithStructuralChange(EntityQuery query)
            {
                EntityQueryMask entityQueryMask = __this.EntityManager.GetEntityQueryMask(query);
                EntityQuery.GatherEntitiesResult entityListWithoutFiltering = default;
                InternalCompilerInterface.UnsafeCreateGatherEntitiesResult(ref query, ref entityListWithoutFiltering);
                int typeIndex = TypeManager.GetTypeIndex<Components.RawComponents.UnloadSceneData>();
                Components.RawComponents.UnloadSceneData componentData = default;
                try
                {
                    int entityCount = entityListWithoutFiltering.EntityCount;
                    for (int i = 0; i != entityCount; i++)
                    {
                        Entity entity = InternalCompilerInterface.UnsafeGetEntityFromGatheredEntities(ref entityListWithoutFiltering, i);
                        if (entityQueryMask.Matches(entity))
                        {
                            // UnloadSceneInProgress is likewise a managed component object,
                            // holding the operation from UnloadSceneAsync or null.
                            UnloadSceneInProgress componentObject = __this.EntityManager.GetComponentObject<UnloadSceneInProgress>(entity);
                            Components.RawComponents.UnloadSceneData sceneData = InternalCompilerInterface.GetComponentData<Components.RawComponents.UnloadSceneData>(__this.EntityManager, entity, typeIndex, ref componentData);
                            __this.SceneLoadingSystem_LambdaJob_3_LambdaBody(entity, componentObject, in sceneData);
                        }
                    }
                }
                finally
                {
                    InternalCompilerInterface.UnsafeReleaseGatheredEntities(ref query, ref entityListWithoutFiltering);
                }
            }
        }
    }
}
