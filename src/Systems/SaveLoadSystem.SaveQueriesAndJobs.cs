/*
 * Collects game entities into save records for the SaveLoadSystem. OnCreateForCompiler builds one
 * entity query per saved category and fetches read-only component type handles. Each chunk job
 * walks its chunk's component arrays in step, one entity at a time, and appends one record per
 * entity to a NativeList owned by the caller. Some jobs turn entities into reference ids through a
 * shared Entity-to-EntityMappingRef hash map, so that map has to be filled before those jobs run.
 * Each job also has a path that runs it on the calling thread, and that path registers its two
 * entry methods with Burst by name the first time the type is touched.
 */
using System;
using System.Runtime.CompilerServices;
using AOT;
using Components;
using Components.RawComponents;
using ScriptableObjectDefinitions.Structs;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Transforms;
using Utility;

namespace Systems
{
    public partial class SaveLoadSystem : SystemBase
    {
        internal partial struct Save_enemy_interest_points_not_on_building_Job : IJobEntityBatch
        {
            /// <summary>
            /// The body only reads this map, to turn the visited entity into its referenceId. Other
            /// save jobs can share the same instance as long as nothing writes to it while this job
            /// runs.
            /// </summary>
            public NativeParallelHashMap<Entity, EntityMappingRef> mapping;
            /// <summary>
            /// Records are only appended and never cleared here. Running the job twice on the same
            /// list leaves two records for each entity.
            /// </summary>
            public NativeList<EnemyCitizenInterestPointSaveData> enemyCitizenInterestPoints;

            /// <summary>
            /// Each handle is used only to take a read-only pointer to one chunk's array for its
            /// component. The five handles have to match the components that
            /// Save_enemy_interest_points_not_on_building_Query requires.
            /// </summary>
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Translation> __translationTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Rotation> __rotationTypeHandle;
            [ReadOnly] public ComponentTypeHandle<ObjectId> __objectIdTypeHandle;
            [ReadOnly] public ComponentTypeHandle<EnemyCitizenInterestPoint> __interestPointTypeHandle;

            /// <summary>
            /// Runs once per matching entity; the job's query excludes interest points that sit on
            /// a building, so only free-standing ones reach this body.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, [NoAlias] in Translation translation, [NoAlias] in Rotation rotation, [NoAlias] in ObjectId objectId, [NoAlias] in EnemyCitizenInterestPoint interestPoint)
            {
                // Starting from default zeroes every field, so any field that a later change
                // forgets to set is saved as zero and not as garbage.
                EnemyCitizenInterestPointSaveData value = default(EnemyCitizenInterestPointSaveData);
                // The mapping lookup must contain every entity this job visits, because a missing
                // key makes the indexer fail instead of yielding a default reference id.
                value.referenceId = mapping[e].referenceId;
                // Only the horizontal plane is saved; height is dropped, so loading has to rebuild
                // y from the terrain or a fixed level.
                value.position = translation.Value.xz;
                value.objectId = objectId.value;
                value.spawnGroup = interestPoint.spawnGroup;
                // The full quaternion is stored as a float4, so rotations about any axis survive
                // the round trip.
                value.rotation = rotation.Value.value;
                // Appending to a shared list means entries come out in chunk order, and loading
                // code cannot rely on any other order.
                enemyCitizenInterestPoints.Add(in value);
            }

            /// <summary>
            /// batchIndex is never read. Each record depends only on its entity's components and
            /// the mapping, and the order of records depends only on the order chunks arrive in.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                // Each pointer spans the whole chunk, and index i in every array refers to the
                // same entity, so all five arrays are read in step.
                IntPtr nativeArray = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                IntPtr nativeArray2 = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Translation>(chunk, __translationTypeHandle);
                IntPtr nativeArray3 = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Rotation>(chunk, __rotationTypeHandle);
                IntPtr nativeArray4 = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<ObjectId>(chunk, __objectIdTypeHandle);
                IntPtr nativeArray5 = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<EnemyCitizenInterestPoint>(chunk, __interestPointTypeHandle);
                // The count is read once before the loop, which is fine because the job only reads
                // the chunk and never adds or removes entities.
                int count = chunk.Count;
                // The loop runs until i equals chunk.Count, so a chunk with zero entities adds
                // nothing.
                for (int i = 0; i != count; i++)
                {
                    // The Entity is passed as a copy. The four components are passed as readonly
                    // references into chunk memory, so no component struct is copied for each
                    // entity.
                    OriginalLambdaBody(InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(nativeArray, i), in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Translation>(nativeArray2, i), in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Rotation>(nativeArray3, i), in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<ObjectId>(nativeArray4, i), in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<EnemyCitizenInterestPoint>(nativeArray5, i));
                }
            }

            /// <summary>
            /// This entry has the signature of JobEntityBatchRunWithoutJobSystemDelegate, which is
            /// the shape that Constructor looks up and hands to Burst.
            /// </summary>
            [BurstCompile]
            [MonoPInvokeCallback(typeof(InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate))]
            public static void RunWithoutJobSystem(ref ArchetypeChunkIterator archetypeChunkIterator, IntPtr jobPtr)
            {
                // Dispatches through a function pointer that Burst compiles lazily on first use.
                RunWithoutJobSystemDirectCall.Invoke(ref archetypeChunkIterator, jobPtr);
            }

            /// <summary>
            /// This is the managed twin of RunWithoutJobSystem with the same signature. Invoke
            /// calls it directly, so the whole chunk iteration runs on the current thread.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [MonoPInvokeCallback(typeof(InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate))]
            public static void RunWithoutJobSystem_BurstManaged(ref ArchetypeChunkIterator archetypeChunkIterator, IntPtr jobPtr)
            {
                // Fallback entry that runs the job on the calling thread and treats jobPtr as this
                // job struct.
                JobEntityBatchExtensions.RunWithoutJobsInternal(ref InternalCompilerInterface.UnsafeAsRef<Save_enemy_interest_points_not_on_building_Job>(jobPtr), ref archetypeChunkIterator);
            }

            internal static partial class RunWithoutJobSystemDirectCall
            {
                /// <summary>
                /// Caches the resolved function pointer. IntPtr.Zero means it has not been resolved
                /// yet.
                /// </summary>
                private static IntPtr Pointer;

                /// <summary>
                /// Holds the handle returned by CompileILPPMethod. The static constructor sets it
                /// before any call can reach GetFunctionPointerDiscard, which depends on it.
                /// </summary>
                private static IntPtr DeferredCompilation;

                [BurstDiscard]
                private unsafe static void GetFunctionPointerDiscard(ref IntPtr functionPointer)
                {
                    // The pointer is resolved only on the first call and cached afterwards; the
                    // BurstDiscard attribute keeps this lookup out of Burst-compiled code.
                    if (Pointer == IntPtr.Zero)
                    {
                        Pointer = (IntPtr)BurstCompiler.GetILPPMethodFunctionPointer(DeferredCompilation);
                    }
                    functionPointer = Pointer;
                }

                /// <summary>
                /// In Burst-compiled code the BurstDiscard call is removed, so this returns
                /// IntPtr.Zero there. In managed code it returns the cached pointer.
                /// </summary>
                private static IntPtr GetFunctionPointer()
                {
                    IntPtr result = IntPtr.Zero;
                    GetFunctionPointerDiscard(ref result);
                    return result;
                }

                /// <summary>
                /// The third argument binds both methods to RunWithoutJobSystemDelegate, so that
                /// delegate's parameter list has to stay identical to both entry methods.
                /// </summary>
                public static void Constructor()
                {
                    // Both method lookups depend on the exact names and signatures of
                    // RunWithoutJobSystem and RunWithoutJobSystem_BurstManaged; renaming either one makes GetMethod return null
                    // here.
                    DeferredCompilation = BurstCompiler.CompileILPPMethod(typeof(Save_enemy_interest_points_not_on_building_Job).GetMethod("RunWithoutJobSystem", new Type[]
                    {
                    typeof(ArchetypeChunkIterator).MakeByRefType(),
                    typeof(IntPtr)
                    }).MethodHandle, typeof(Save_enemy_interest_points_not_on_building_Job).GetMethod("RunWithoutJobSystem_BurstManaged", new Type[]
                    {
                    typeof(ArchetypeChunkIterator).MakeByRefType(),
                    typeof(IntPtr)
                    }).MethodHandle, typeof(RunWithoutJobSystemDelegate).TypeHandle);
                }

                public static void Initialize()
                {
                }

                /// <summary>Runs the job on the calling thread through its managed entry.</summary>
                public static void Invoke(ref ArchetypeChunkIterator archetypeChunkIterator, IntPtr jobPtr)
                {
                    // This path always goes to the managed entry. Pointer and DeferredCompilation
                    // are not read here.
                    RunWithoutJobSystem_BurstManaged(ref archetypeChunkIterator, jobPtr);
                }

                /// <summary>
                /// Compilation is registered the first time the type is touched, and Initialize
                /// exists only to force that static constructor to run.
                /// </summary>
                static RunWithoutJobSystemDirectCall()
                {
                    Constructor();
                }
            }

            /// <summary>
            /// Any change to this signature has to be made in RunWithoutJobSystem,
            /// RunWithoutJobSystem_BurstManaged and the Type arrays in Constructor as well.
            /// </summary>
            public delegate void RunWithoutJobSystemDelegate(ref ArchetypeChunkIterator archetypeChunkIterator, IntPtr jobPtr);
        }

        /// <summary>
        /// Copies each configured disease's progress into save records, one per entry in diseases
        /// and in the same order, so index i of the saved list matches configuration i.
        /// </summary>
        [NoAlias]
        [BurstCompile]
        private struct SaveLoadSystem_LambdaJob_23_Job : IJob
        {
            internal static InternalCompilerInterface.JobRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;

            internal static InternalCompilerInterface.JobRunWithoutJobSystemDelegate FunctionPtrFieldBurst;

            /// <summary>
            /// This is the output list. Each run appends exactly diseases.Length records after
            /// whatever the list already holds.
            /// </summary>
            public NativeList<DiseaseSaveData> diseasesList;

            /// <summary>
            /// The body only reads this array by index, so its length and order decide the count
            /// and order of the saved records.
            /// </summary>
            public NativeArray<DiseaseConfiguration> diseases;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody()
            {
                // An empty configuration array adds nothing; existing list contents are kept, so
                // the caller controls clearing.
                for (int i = 0; i < diseases.Length; i++)
                {
                    // Copies the element out of the array. Nothing is written back, so the
                    // configuration itself is left unchanged.
                    DiseaseConfiguration diseaseConfiguration = diseases[i];
                    // Only processed and startTime are carried over, and every other field of the
                    // record stays at its default.
                    DiseaseSaveData value = default(DiseaseSaveData);
                    value.processed = diseaseConfiguration.processed;
                    value.startTime = diseaseConfiguration.startTime;
                    diseasesList.Add(in value);
                }
            }

            /// <summary>
            /// As an IJob, a single Execute call handles every configuration entry on one thread.
            /// Because of that, the appends to diseasesList never run at the same time.
            /// </summary>
            public void Execute()
            {
                OriginalLambdaBody();
            }

            [BurstCompile]
            [MonoPInvokeCallback(typeof(InternalCompilerInterface.JobRunWithoutJobSystemDelegate))]
            public static void RunWithoutJobSystem(IntPtr jobPtr)
            {
                RunWithoutJobSystemDirectCall.Invoke(jobPtr);
            }

            /// <summary>
            /// This fallback runs Execute on the calling thread, and the loop body goes through
            /// OriginalLambdaBody just as a scheduled run would.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [MonoPInvokeCallback(typeof(InternalCompilerInterface.JobRunWithoutJobSystemDelegate))]
            public static void RunWithoutJobSystem_BurstManaged(IntPtr jobPtr)
            {
                // jobPtr must point to a live instance of this struct for the duration of the
                // call.
                InternalCompilerInterface.UnsafeAsRef<SaveLoadSystem_LambdaJob_23_Job>(jobPtr).Execute();
            }

            internal static partial class RunWithoutJobSystemDirectCall
            {
                /// <summary>
                /// Caches the resolved function pointer for this job. Zero means it has not been
                /// resolved yet.
                /// </summary>
                private static IntPtr Pointer;

                private static IntPtr DeferredCompilation;

                [BurstDiscard]
                private unsafe static void GetFunctionPointerDiscard(ref IntPtr functionPointer)
                {
                    // The lookup happens only while Pointer is still zero. After that the cached
                    // value is reused.
                    if (Pointer == IntPtr.Zero)
                    {
                        Pointer = (IntPtr)BurstCompiler.GetILPPMethodFunctionPointer(DeferredCompilation);
                    }
                    functionPointer = Pointer;
                }

                /// <summary>
                /// This returns IntPtr.Zero in Burst-compiled code, because the BurstDiscard call
                /// is removed there.
                /// </summary>
                private static IntPtr GetFunctionPointer()
                {
                    IntPtr result = IntPtr.Zero;
                    GetFunctionPointerDiscard(ref result);
                    return result;
                }

                public static void Constructor()
                {
                    // These lookups depend on the exact names RunWithoutJobSystem and RunWithoutJobSystem_BurstManaged and on
                    // the single IntPtr parameter.
                    DeferredCompilation = BurstCompiler.CompileILPPMethod(typeof(SaveLoadSystem_LambdaJob_23_Job).GetMethod("RunWithoutJobSystem", new Type[]
                    {
                    typeof(IntPtr)
                    }).MethodHandle, typeof(SaveLoadSystem_LambdaJob_23_Job).GetMethod("RunWithoutJobSystem_BurstManaged", new Type[]
                    {
                    typeof(IntPtr)
                    }).MethodHandle, typeof(RunWithoutJobSystemDelegate).TypeHandle);
                }

                /// <summary>
                /// The body is empty. Calling it is enough to trigger the static constructor below,
                /// which registers the entry methods.
                /// </summary>
                public static void Initialize()
                {
                }

                /// <summary>Runs the job on the calling thread through its managed entry.</summary>
                public static void Invoke(IntPtr jobPtr)
                {
                    // Always calls the managed entry directly and never goes through a function
                    // pointer.
                    RunWithoutJobSystem_BurstManaged(jobPtr);
                }

                /// <summary>
                /// Makes sure DeferredCompilation is set before any other static member of this
                /// class is used.
                /// </summary>
                static RunWithoutJobSystemDirectCall()
                {
                    Constructor();
                }
            }

            /// <summary>
            /// Has to keep the single IntPtr parameter used by both entry methods and by the Type
            /// arrays in Constructor.
            /// </summary>
            public delegate void RunWithoutJobSystemDelegate(IntPtr jobPtr);
        }

        /// <summary>
        /// Each of these fields holds one query built in OnCreateForCompiler. They are null until
        /// that method has run, so no save step may use them before the system is created.
        /// </summary>
        private EntityQuery Save_simple_animals_Query;

        private EntityQuery Save_enemy_citizens_Query;

        private EntityQuery Save_caravans_Query;

        private EntityQuery Save_boid_animals_Query;

        private EntityQuery Save_trees_Query;

        private EntityQuery Save_berry_bushes_Query;

        private EntityQuery Save_buildings_Query;

        private EntityQuery Save_wall_merge_Query;

        private EntityQuery Save_farm_fields_Query;

        private EntityQuery Save_wave_data_Query;

        private EntityQuery Save_units_Query;

        private EntityQuery Save_citizens_Query;

        private EntityQuery Save_corpses_Query;

        private EntityQuery Save_resource_sources_Query;

        private EntityQuery Save_army_training_Query;

        private EntityQuery Save_navigation_Query;

        private EntityQuery Save_pickable_resources_Query;

        private EntityQuery Save_pickable_drop_requests_Query;

        private EntityQuery Save_units_queue_commands_Query;

        /// <summary>
        /// Selects spawner entities that are not buildings. The Any clause means one of the two
        /// spawner components is enough.
        /// </summary>
        private EntityQuery Save_enemy_spawners_not_on_building_Query;

        /// <summary>
        /// Used to select the entities that Save_enemy_interest_points_not_on_building_Job visits.
        /// </summary>
        private EntityQuery Save_enemy_interest_points_not_on_building_Query;

        /// <summary>
        /// These are read-only handles taken once at creation. Entities requires a handle to be
        /// refreshed with Update before each use, because a stale handle fails its safety checks.
        /// </summary>
        private ComponentTypeHandle<Translation> __Unity_Transforms_Translation_RO_ComponentTypeHandle;
        private ComponentTypeHandle<Rotation> __Unity_Transforms_Rotation_RO_ComponentTypeHandle;
        private ComponentTypeHandle<ObjectId> __Components_RawComponents_ObjectId_RO_ComponentTypeHandle;
        private ComponentTypeHandle<AnimalTarget> __Components_AnimalTarget_RO_ComponentTypeHandle;
        private ComponentTypeHandle<BuildingBase> __Components_BuildingBase_RO_ComponentTypeHandle;
        private ComponentTypeHandle<EnemyCitizen> __Components_EnemyCitizen_RO_ComponentTypeHandle;
        private ComponentTypeHandle<FarmField> __Components_FarmField_RO_ComponentTypeHandle;
        private ComponentTypeHandle<Orientation> __Components_RawComponents_Orientation_RO_ComponentTypeHandle;
        private ComponentTypeHandle<WaveHolder> __Components_WaveHolder_RO_ComponentTypeHandle;

        /// <summary>
        /// Runs while the system is being created, before any update. The base call comes first so
        /// that the system state exists before GetEntityQuery and GetComponentTypeHandle use it.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            // The four components here match the job's accessors one for one. An entity missing
            // any of them is not saved as a simple animal.
            Save_simple_animals_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Rotation>(), ComponentType.ReadOnly<ObjectId>(), ComponentType.ReadOnly<AnimalTarget>() } });
            Save_enemy_citizens_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Rotation>(), ComponentType.ReadOnly<ObjectId>(), ComponentType.ReadOnly<EnemyCitizen>() } });
            // Caravans also need Health, so a caravan entity without Health is left out of this
            // save category.
            Save_caravans_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Rotation>(), ComponentType.ReadOnly<ObjectId>(), ComponentType.ReadOnly<Caravan>(), ComponentType.ReadOnly<Health>() } });
            Save_boid_animals_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Rotation>(), ComponentType.ReadOnly<ObjectId>(), ComponentType.ReadOnly<Boid>() } });
            Save_trees_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<Tree>(), ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Rotation>(), ComponentType.ReadOnly<ObjectId>() } });
            Save_berry_bushes_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Rotation>(), ComponentType.ReadOnly<ObjectId>(), ComponentType.ReadOnly<BerryBush>() } });
            Save_buildings_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<BuildingBase>(), ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Rotation>(), ComponentType.ReadOnly<Orientation>() } });
            // Only WallMergeGroup is required here, so this query has no position or rotation
            // data.
            Save_wall_merge_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<WallMergeGroup>() } });
            Save_farm_fields_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<FarmField>(), ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Rotation>() } });
            Save_wave_data_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<WaveHolder>() } });
            Save_units_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Rotation>() } });
            // The None clause keeps an entity that has both Citizen and Unit out of this query.
            // Such an entity is matched only by Save_units_Query, which stops it from being saved
            // twice.
            Save_citizens_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<Citizen>(), ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Rotation>() }, None = new ComponentType[] { ComponentType.ReadOnly<Unit>() } });
            // Every entity with Dead and a transform matches, whatever else it has. ObjectId is
            // not required here.
            Save_corpses_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Rotation>(), ComponentType.ReadOnly<Dead>() } });
            Save_resource_sources_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<ResourceSource>(), ComponentType.ReadOnly<ResourceSourceBase>(), ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Rotation>() } });
            Save_army_training_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<UnitTrainingProcess>() } });
            Save_navigation_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<Navigation.AgentStatus>(), ComponentType.ReadOnly<Navigation.AgentTarget>() } });
            Save_pickable_resources_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<PickableResource>(), ComponentType.ReadOnly<ObjectId>(), ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Rotation>() } });
            Save_pickable_drop_requests_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<ManaDropRequest>() } });
            Save_units_queue_commands_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<Components.RawComponents.FightComponents.UnitQueueCommand>() } });
            // Example: an entity with Translation, Rotation, ObjectId and only EnemyTriggerSpawner
            // matches. Adding BuildingBase removes it from the query.
            Save_enemy_spawners_not_on_building_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Rotation>(), ComponentType.ReadOnly<ObjectId>() }, Any = new ComponentType[] { ComponentType.ReadOnly<EnemySpawner>(), ComponentType.ReadOnly<EnemyTriggerSpawner>() }, None = new ComponentType[] { ComponentType.ReadOnly<BuildingBase>() } });
            // These four components match the accessors of
            // Save_enemy_interest_points_not_on_building_Job. Excluding BuildingBase is what makes
            // the job's summary hold.
            Save_enemy_interest_points_not_on_building_Query = GetEntityQuery(new EntityQueryDesc { All = new ComponentType[] { ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Rotation>(), ComponentType.ReadOnly<ObjectId>(), ComponentType.ReadOnly<EnemyCitizenInterestPoint>() }, None = new ComponentType[] { ComponentType.ReadOnly<BuildingBase>() } });
            // Passing true asks for read-only access, which lets these handles be used by jobs
            // that read the same components at the same time.
            __Unity_Transforms_Translation_RO_ComponentTypeHandle = GetComponentTypeHandle<Translation>(true);
            __Unity_Transforms_Rotation_RO_ComponentTypeHandle = GetComponentTypeHandle<Rotation>(true);
            __Components_RawComponents_ObjectId_RO_ComponentTypeHandle = GetComponentTypeHandle<ObjectId>(true);
            __Components_AnimalTarget_RO_ComponentTypeHandle = GetComponentTypeHandle<AnimalTarget>(true);
            __Components_BuildingBase_RO_ComponentTypeHandle = GetComponentTypeHandle<BuildingBase>(true);
            __Components_EnemyCitizen_RO_ComponentTypeHandle = GetComponentTypeHandle<EnemyCitizen>(true);
            __Components_FarmField_RO_ComponentTypeHandle = GetComponentTypeHandle<FarmField>(true);
            __Components_RawComponents_Orientation_RO_ComponentTypeHandle = GetComponentTypeHandle<Orientation>(true);
            __Components_WaveHolder_RO_ComponentTypeHandle = GetComponentTypeHandle<WaveHolder>(true);
        }

        /// <summary>
        /// Saves the simple animals found by Save_simple_animals_Query. It does not use the entity
        /// mapping, so these records carry no reference id.
        /// </summary>
        [BurstCompile]
        internal struct Save_simple_animals_Job : IJobEntityBatch
        {
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;

            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldBurst;

            /// <summary>
            /// This is the output list. One record is appended per matched entity, in chunk order,
            /// after any existing contents.
            /// </summary>
            public NativeList<SimpleAnimalsSaveData> simpleAnimalsSaveData;

            [ReadOnly]
            public EntityTypeHandle __eTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<Translation> __translationTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<Rotation> __rotationTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<ObjectId> __objectIdTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<AnimalTarget> __animalTargetTypeHandle;

            /// <summary>
            /// The full three-axis position is kept here, unlike the interest point records. The
            /// whole AnimalTarget component is copied into the record as it is.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, [NoAlias] in Translation translation, [NoAlias] in Rotation rotation, [NoAlias] in ObjectId objectId, [NoAlias] in AnimalTarget animalTarget)
            {
                simpleAnimalsSaveData.Add(new SimpleAnimalsSaveData
                {
                    position = translation.Value,
                    rotation = rotation.Value.value,
                    objectId = objectId.value,
                    animalTarget = animalTarget
                });
            }

            /// <summary>
            /// Reads the five arrays in step by index i and ignores batchIndex, just as the
            /// interest point job does.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                IntPtr entities = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                IntPtr translations = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Translation>(chunk, __translationTypeHandle);
                IntPtr rotations = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Rotation>(chunk, __rotationTypeHandle);
                IntPtr objectIds = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<ObjectId>(chunk, __objectIdTypeHandle);
                IntPtr animalTargets = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<AnimalTarget>(chunk, __animalTargetTypeHandle);
                int count = chunk.Count;
                for (int i = 0; i != count; i++)
                {
                    OriginalLambdaBody(InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(entities, i),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Translation>(translations, i),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Rotation>(rotations, i),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<ObjectId>(objectIds, i),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<AnimalTarget>(animalTargets, i));
                }
            }
        }

        /// <summary>
        /// Saves enemy citizens with reference ids. It also pulls in the optional IsInside and
        /// Health components through per-entity lookups, because the query does not require them.
        /// </summary>
        [BurstCompile]
        internal struct Save_enemy_citizens_Job : IJobEntityBatch
        {
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;

            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldBurst;

            /// <summary>
            /// Every entity visited must be a key here, because the record's referenceId is read
            /// without a check. The fear target, by contrast, is checked with ContainsKey first.
            /// </summary>
            public NativeParallelHashMap<Entity, EntityMappingRef> mapping;

            public NativeList<EnemyCitizensSaveData> enemyCitizensSaveData;

            [ReadOnly]
            public EntityTypeHandle __eTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<Translation> __translationTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<Rotation> __rotationTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<ObjectId> __objectIdTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<EnemyCitizen> __enemyCitizenTypeHandle;
            /// <summary>
            /// IsInside is not part of the query, so its presence is tested one entity at a time.
            /// It is only tested, never read.
            /// </summary>
            [ReadOnly]
            public ComponentDataFromEntity<IsInside> __Components_IsInside_FromEntity;
            /// <summary>
            /// Health is also optional. An entity without it falls back to a saved health of zero.
            /// </summary>
            [ReadOnly]
            public ComponentDataFromEntity<Health> __Components_Health_FromEntity;

            /// <summary>
            /// Example: if the citizen has IsInside and its fearTarget maps to referenceId 7, the
            /// record stores 7. If IsInside is missing, or the target is not in the mapping, it
            /// stores -1.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, [NoAlias] in Translation translation, [NoAlias] in Rotation rotation, [NoAlias] in ObjectId objectId, [NoAlias] in EnemyCitizen enemyCitizen)
            {
                // A citizen hiding inside its fear target keeps that target; -1 marks no target,
                // as the loader reads it.
                var fearTarget = __Components_IsInside_FromEntity.HasComponent(e) && mapping.ContainsKey(enemyCitizen.fearTarget)
                    ? mapping[enemyCitizen.fearTarget].referenceId
                    : -1;

                // Note that a citizen without Health saves currentHealth as 0f, which looks the
                // same as a citizen whose health has actually dropped to zero.
                enemyCitizensSaveData.Add(new EnemyCitizensSaveData
                {
                    referenceId = mapping[e].referenceId,
                    position = translation.Value,
                    rotation = rotation.Value.value,
                    objectId = objectId.value,
                    spawnGroup = enemyCitizen.spawnGroup,
                    fearTarget = fearTarget,
                    currentHealth = __Components_Health_FromEntity.HasComponent(e) ? __Components_Health_FromEntity[e].currentHealth : 0f
                });
            }

            /// <summary>
            /// Walks the chunk the same way as the other save jobs. The component lookups inside
            /// the body are random-access reads, outside the chunk arrays.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                IntPtr entities = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                IntPtr translations = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Translation>(chunk, __translationTypeHandle);
                IntPtr rotations = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Rotation>(chunk, __rotationTypeHandle);
                IntPtr objectIds = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<ObjectId>(chunk, __objectIdTypeHandle);
                IntPtr enemyCitizens = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<EnemyCitizen>(chunk, __enemyCitizenTypeHandle);
                int count = chunk.Count;
                for (int i = 0; i != count; i++)
                {
                    OriginalLambdaBody(InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(entities, i),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Translation>(translations, i),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Rotation>(rotations, i),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<ObjectId>(objectIds, i),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<EnemyCitizen>(enemyCitizens, i));
                }
            }
        }
    }
}
