/*
 * Collects save records for farm fields and wave holders by walking entity chunks. Each job's
 * Execute gets raw array pointers for one chunk and passes every row to its OriginalLambdaBody,
 * which appends one record to a NativeList. Both jobs read stable reference ids from a shared
 * entity-to-reference hash map, so that map must be filled before they run. To run a job on the
 * calling thread, RunWithoutJobSystem goes through a nested static class and then to
 * RunWithoutJobSystem_BurstManaged, which drives Execute over a chunk iterator. That class's
 * static constructor registers both entry points with the Burst compiler, finding them by
 * reflection. A third job struct holds the read-only lookups, output lists and flag for saving
 * units.
 */
using System;
using System.Runtime.CompilerServices;
using AOT;
using Components;
using Components.RawComponents;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using Utility;

namespace Systems
{
    public partial class SaveLoadSystem : SystemBase
    {
        internal partial struct Save_wall_merge_Job : IJobEntityBatch
        {
            /// <summary>
            /// Delegate with the same shape as the run-without-job-system entries below: a by-ref
            /// chunk iterator plus a job pointer. This struct part holds only this delegate type.
            /// </summary>
            public delegate void WallMergeRunDelegate(ref ArchetypeChunkIterator archetypeChunkIterator, IntPtr jobPtr);
        }

        [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
        [NoAlias]
        internal partial struct Save_farm_fields_Job : IJobEntityBatch
        {
            /// <summary>
            /// Gives Execute the chunk's entity array, so each row's Entity can be used as a key
            /// into mapping and into the ObjectId lookup.
            /// </summary>
            [ReadOnly] 
            public EntityTypeHandle __eTypeHandle; 
            
            /// <summary>
            /// FarmField carries the farm entity that owns the field; only field.farm is read from
            /// it.
            /// </summary>
            [ReadOnly]
            public ComponentTypeHandle<FarmField> __fieldTypeHandle;
            
            /// <summary>
            /// Supplies the world position, of which only x and z are saved.
            /// </summary>
            [ReadOnly]
            public ComponentTypeHandle<Translation> __translationTypeHandle;
            
            /// <summary>
            /// The full quaternion is saved in its float4 form, rotation.Value.value.
            /// </summary>
            [ReadOnly]
            public ComponentTypeHandle<Rotation> __rotationTypeHandle;
            
            /// <summary>
            /// Read through ContainsKey and the indexer only. A record is written only when the
            /// field and its farm are both keys.
            /// </summary>
            public NativeParallelHashMap<Entity, EntityMappingRef> mapping;
    
            /// <summary>
            /// Output list. It gets one FarmSaveData per field whose farm is mapped, in the order
            /// chunks and rows are visited.
            /// </summary>
            public NativeList<FarmSaveData> farmSaveData;

            /// <summary>
            /// Random-access ObjectId lookup by entity. Indexing it for an entity without ObjectId
            /// throws, so every saved field must carry that component.
            /// </summary>
            [ReadOnly]
            public ComponentDataFromEntity<ObjectId> __Components_RawComponents_ObjectId_FromEntity;
            
            /// <summary>
            /// Builds at most one record per field. A field whose farm has no mapping entry is
            /// skipped rather than saved with an unknown parent.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, [NoAlias] in FarmField field, [NoAlias] in Translation translation, [NoAlias] in Rotation rotation)
            {
                // The farm key is checked first because mapping[field.farm] below would throw for
                // a missing key. The field's own key, mapping[e], is read with no check, so it
                // must already be present.
                if (!mapping.ContainsKey(field.farm))
                    return;

                // Example: a field at Translation (12, 0.5, -4) is stored with position (12, -4),
                // dropping the height. referenceId comes from the field's own mapping entry and
                // parentReferenceId from the farm's, so the record points to its farm by reference
                // id, not by Entity.
                farmSaveData.Add(new FarmSaveData {
                    position           = translation.Value.xz,
                    rotation           = rotation.Value.value,
                    objectId           = __Components_RawComponents_ObjectId_FromEntity[e].value,
                    referenceId        = mapping[e].referenceId,
                    parentReferenceId  = mapping[field.farm].referenceId,
                });
            }

            /// <summary>
            /// Called once per chunk with the whole chunk. batchIndex is not read.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                // Pointers to the chunk's arrays are fetched once per chunk, so the loop indexes
                // them directly. Component arrays are taken read-only.
                IntPtr entities = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                IntPtr fields = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<FarmField>(chunk, __fieldTypeHandle);
                IntPtr translations = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Translation>(chunk, __translationTypeHandle);
                IntPtr rotations = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Rotation>(chunk, __rotationTypeHandle);
                // Walks rows 0 to chunk.Count - 1. All four arrays share the row index, so element
                // i of each belongs to the same entity. A chunk with zero entities runs no
                // iterations.
                for (int count = chunk.Count, i = 0; i != count; i++)
                {
                    // The entity is passed as a copy and the components as in references, so no
                    // component value is copied per row.
                    OriginalLambdaBody(
                        InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(entities, i),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<FarmField>(fields, i),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Translation>(translations, i),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Rotation>(rotations, i));
                }
            }
            
            /// <summary>
            /// Entry for running the job on the calling thread without scheduling. It forwards to
            /// FarmFieldsFunctionPointer.Invoke.
            /// </summary>
            [MonoPInvokeCallback(typeof(InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate))]
            [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
            public static void RunWithoutJobSystem(ref ArchetypeChunkIterator archetypeChunkIterator, IntPtr jobPtr)
            {
                // The first call into FarmFieldsFunctionPointer runs its static constructor, which
                // registers both entry points with Burst before Invoke executes.
                FarmFieldsFunctionPointer.Invoke(ref archetypeChunkIterator, jobPtr);
            }
            
            /// <summary>
            /// Reinterprets jobPtr as a ref to Save_farm_fields_Job with no check, so jobPtr must
            /// point at an instance of exactly this struct. RunWithoutJobsInternal then steps
            /// through the iterator's chunks and calls Execute for each.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [MonoPInvokeCallback(typeof(InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate))]
            public static void RunWithoutJobSystem_BurstManaged(ref ArchetypeChunkIterator archetypeChunkIterator, IntPtr jobPtr)
                => JobEntityBatchExtensions.RunWithoutJobsInternal(ref InternalCompilerInterface.UnsafeAsRef<Save_farm_fields_Job>(jobPtr), ref archetypeChunkIterator);

            internal static partial class FarmFieldsFunctionPointer
            {
                /// <summary>
                /// Cached function pointer. It is zero until GetFunctionPointerDiscard resolves it,
                /// then reused.
                /// </summary>
                private static IntPtr Pointer;
                /// <summary>
                /// Handle returned by CompileILPPMethod, turned into Pointer on demand.
                /// </summary>
                private static IntPtr DeferredCompilation;
                
                /// <summary>
                /// In managed code this returns the cached pointer. Where the BurstDiscard body is
                /// stripped, value stays default and zero comes back.
                /// </summary>
                private static IntPtr GetFunctionPointer()
                {
                    IntPtr value = default;
                    GetFunctionPointerDiscard(ref value);
                    return value;
                }
                
                /// <summary>
                /// Runs from the static constructor, so it runs once, before any other member of
                /// the class is used.
                /// </summary>
                public static void Constructor()
                {
                    // Both entries are looked up by name and by the exact parameter list (ref
                    // ArchetypeChunkIterator, then IntPtr). Renaming either method or changing its
                    // parameters makes GetMethod return null, and this line then throws during
                    // type initialization. The delegate type handle gives Burst the call
                    // signature.
                    DeferredCompilation = BurstCompiler.CompileILPPMethod(typeof(Save_farm_fields_Job).GetMethod("RunWithoutJobSystem", new[] { typeof(ArchetypeChunkIterator).MakeByRefType(), typeof(IntPtr) }).MethodHandle, typeof(Save_farm_fields_Job).GetMethod("RunWithoutJobSystem_BurstManaged", new[] { typeof(ArchetypeChunkIterator).MakeByRefType(), typeof(IntPtr) }).MethodHandle, typeof(FarmFieldsRunDelegate).TypeHandle);
                }
                
                /// <summary>
                /// Has no body, but calling it still runs the static constructor first, so it
                /// registers the entries early.
                /// </summary>
                public static void Initialize()
                {
                    
                }

                /// <summary>Runs the job on the calling thread through its managed entry.</summary>
                public static void Invoke(ref ArchetypeChunkIterator archetypeChunkIterator, IntPtr jobPtr)
                {
                    RunWithoutJobSystem_BurstManaged(ref archetypeChunkIterator, jobPtr);
                }
                
                /// <summary>
                /// Runs Constructor on first use of the class, so registration happens before
                /// Invoke or any pointer lookup.
                /// </summary>
                static FarmFieldsFunctionPointer()
                {
                    Constructor();
                }
                
                /// <summary>
                /// BurstDiscard removes this body when it is called from Burst-compiled code, so
                /// only managed callers ever fill the cache.
                /// </summary>
                [BurstDiscard]
                private static unsafe void GetFunctionPointerDiscard(ref IntPtr pointer)
                {
                    // Lazy lookup: the first managed call asks Burst for the pointer and later
                    // calls reuse it. If the answer was zero, the next call asks again.
                    if (Pointer == IntPtr.Zero)
                    Pointer = (IntPtr)BurstCompiler.GetILPPMethodFunctionPointer(DeferredCompilation);
                    pointer = Pointer;
                }
            }

            /// <summary>
            /// Signature passed to CompileILPPMethod. It must match both RunWithoutJobSystem
            /// entries exactly.
            /// </summary>
            public delegate void FarmFieldsRunDelegate(ref ArchetypeChunkIterator archetypeChunkIterator, IntPtr jobPtr);
            
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;
            
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldBurst;
        }

        [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
        [NoAlias]
        internal partial struct Save_wave_data_Job : IJobEntityBatch
        {
            /// <summary>
            /// Entity array handle. Each WaveHolder's entity is the key for its reference id.
            /// </summary>
            [ReadOnly] 
            public EntityTypeHandle __eTypeHandle;  
            
            /// <summary>
            /// Source of the per-wave state that is copied into the save record.
            /// </summary>
            [ReadOnly]
            public ComponentTypeHandle<WaveHolder> __waveHolderTypeHandle;
            
            /// <summary>
            /// Read only by the indexer. Unlike the farm job there is no ContainsKey check, so
            /// every entity this job visits must already have an entry.
            /// </summary>
            public NativeParallelHashMap<Entity, EntityMappingRef> mapping;
            
            /// <summary>
            /// Receives one record per WaveHolder entity, in visiting order.
            /// </summary>
            public NativeList<WaveHolderSaveData> waveSaveData;

            /// <summary>
            /// Copies waveDestroyed, fullySpawned, mapped, waveId and major unchanged, and adds the
            /// entity's referenceId, so the record holds no Entity values.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, [NoAlias] in WaveHolder waveHolder)
            {
                waveSaveData.Add(new WaveHolderSaveData {
                    referenceId = mapping[e].referenceId,
                    waveDestroyed = waveHolder.waveDestroyed,
                    fullySpawned = waveHolder.fullySpawned,
                    mapped = waveHolder.mapped,
                    waveId = waveHolder.waveId,
                    major = waveHolder.major
                });
            }

            /// <summary>
            /// Same per-chunk pattern as the farm job, with one component array instead of three.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                IntPtr entities = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                IntPtr waveHolders = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<WaveHolder>(chunk, __waveHolderTypeHandle);
                // Row i of the entity array and the WaveHolder array is the same entity. A chunk
                // of zero entities adds nothing.
                for (int count = chunk.Count, i = 0; i != count; i++)
                {
                    OriginalLambdaBody(
                        InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(entities, i),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<WaveHolder>(waveHolders, i));
                }
            }

            /// <summary>
            /// jobPtr must point at a Save_wave_data_Job, because UnsafeAsRef reinterprets it
            /// without any check.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [MonoPInvokeCallback(typeof(InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate))]
            public static void RunWithoutJobSystem_BurstManaged(ref ArchetypeChunkIterator archetypeChunkIterator, IntPtr jobPtr)
                => JobEntityBatchExtensions.RunWithoutJobsInternal(ref InternalCompilerInterface.UnsafeAsRef<Save_wave_data_Job>(jobPtr), ref archetypeChunkIterator);

            /// <summary>
            /// Calling-thread entry. The first call into WaveDataFunctionPointer runs its static
            /// constructor and registers both entries with Burst.
            /// </summary>
            [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
            [MonoPInvokeCallback(typeof(InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate))]
            public static void RunWithoutJobSystem(ref ArchetypeChunkIterator archetypeChunkIterator, IntPtr jobPtr)
            {
                WaveDataFunctionPointer.Invoke(ref archetypeChunkIterator, jobPtr);
            }
            
            internal static partial class WaveDataFunctionPointer
            {
                /// <summary>
                /// Cached function pointer, zero until the first managed lookup succeeds.
                /// </summary>
                private static IntPtr Pointer;
                /// <summary>
                /// Handle from CompileILPPMethod that GetFunctionPointerDiscard resolves into
                /// Pointer.
                /// </summary>
                private static IntPtr DeferredCompilation;
                
                /// <summary>
                /// Returns zero where the BurstDiscard body is stripped, and the cached pointer
                /// otherwise.
                /// </summary>
                private static IntPtr GetFunctionPointer()
                {
                    IntPtr value = default;
                    GetFunctionPointerDiscard(ref value);
                    return value;
                }
                
                /// <summary>
                /// Runs once, from the static constructor.
                /// </summary>
                public static void Constructor()
                {
                    // This has the same name and signature dependency as the farm job setup, here
                    // tied to RunWithoutJobSystem and RunWithoutJobSystem_BurstManaged on Save_wave_data_Job.
                    DeferredCompilation = BurstCompiler.CompileILPPMethod(typeof(Save_wave_data_Job).GetMethod("RunWithoutJobSystem", new[] { typeof(ArchetypeChunkIterator).MakeByRefType(), typeof(IntPtr) }).MethodHandle, typeof(Save_wave_data_Job).GetMethod("RunWithoutJobSystem_BurstManaged", new[] { typeof(ArchetypeChunkIterator).MakeByRefType(), typeof(IntPtr) }).MethodHandle, typeof(WaveDataRunDelegate).TypeHandle);
                }

                /// <summary>
                /// Empty, but calling it forces the static constructor, and so registration, to
                /// run.
                /// </summary>
                public static void Initialize()
                {
                    
                }

                /// <summary>Runs the job on the calling thread through its managed entry.</summary>
                public static void Invoke(ref ArchetypeChunkIterator archetypeChunkIterator, IntPtr jobPtr)
                {
                    RunWithoutJobSystem_BurstManaged(ref archetypeChunkIterator, jobPtr);
                }
                
                /// <summary>
                /// Guarantees Constructor has run before Invoke or the pointer lookup.
                /// </summary>
                static WaveDataFunctionPointer()
                {
                    Constructor();
                }
                
                /// <summary>
                /// Stripped from Burst-compiled callers, so the cache is only filled from managed
                /// code.
                /// </summary>
                [BurstDiscard]
                private static unsafe void GetFunctionPointerDiscard(ref IntPtr pointer)
                {
                    // Asks Burst only while Pointer is still zero; after a nonzero result the
                    // cached value is reused.
                    if (Pointer == IntPtr.Zero)
                    Pointer = (IntPtr)BurstCompiler.GetILPPMethodFunctionPointer(DeferredCompilation);
                    pointer = Pointer;
                }
            }

            /// <summary>
            /// Delegate type whose handle is passed to CompileILPPMethod. Its signature must match
            /// both entries.
            /// </summary>
            public delegate void WaveDataRunDelegate(ref ArchetypeChunkIterator archetypeChunkIterator, IntPtr jobPtr);
            
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;
            
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldBurst;
        }
        
        [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
        [NoAlias]
        internal partial struct Save_units_Job : IJobEntityBatch
        {
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;
            
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldBurst;

            /// <summary>
            /// Entity array handle for the chunks this job walks.
            /// </summary>
            [ReadOnly] 
            public EntityTypeHandle __eTypeHandle;
            
            /// <summary>
            /// Position array for each unit row in a chunk, read-only.
            /// </summary>
            [ReadOnly]
            public ComponentTypeHandle<Translation> __translationTypeHandle;
            
            /// <summary>
            /// Orientation array for each unit row in a chunk, read-only.
            /// </summary>
            [ReadOnly]
            public ComponentTypeHandle<Rotation> __rotationTypeHandle;
            
            /// <summary>
            /// Shared entity-to-reference map of the same type the farm and wave jobs read.
            /// </summary>
            public NativeParallelHashMap<Entity, EntityMappingRef> mapping;
            
            /// <summary>
            /// Separate output list for ghost citizen reference records, kept apart from
            /// unitSaveData.
            /// </summary>
            public NativeList<GhostCitizenReferenceSaveData> ghostCitizenReferenceSaveData;
            
            /// <summary>
            /// Per-entity lookup of GhostCitizenReference dynamic buffers, marked read-only.
            /// </summary>
            [ReadOnly]
            public BufferFromEntity<GhostCitizenReference> ghostsReferenceBuffer;
            
            /// <summary>
            /// Output list of unit records.
            /// </summary>
            public NativeList<UnitSaveData> unitSaveData;

            /// <summary>
            /// A plain value copied into the job struct, so changing the source after the job is
            /// set up does not reach a copy already made.
            /// </summary>
            public bool integrationReady;
                        
            /// <summary>
            /// Read-only random-access lookups by entity. ReadOnly lets the job system run this job
            /// alongside other readers of the same components. Indexing a lookup for an entity
            /// without that component throws, so HasComponent is the way to test presence where an
            /// entity may lack it.
            /// </summary>
            [ReadOnly]
            public ComponentDataFromEntity<Components.MmAnimationPropertyType> __Components_MmAnimationPropertyType_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.MmAnimationPropertyLoop> __Components_MmAnimationPropertyLoop_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.MmAnimationPropertyTime> __Components_MmAnimationPropertyTime_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.Exploded> __Components_RawComponents_Exploded_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.ExplodedInFly> __Components_RawComponents_ExplodedInFly_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.ObjectId> __Components_RawComponents_ObjectId_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.Enemy> __Components_Enemy_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.WaveUnitDisabled> __Components_RawComponents_WaveUnitDisabled_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.EnemyLoiteringData> __Components_EnemyLoiteringData_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.Health> __Components_Health_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.HealthBase> __Components_HealthBase_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.PinataComponent> __Components_PinataComponent_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.EnemyPatrolData> __Components_RawComponents_EnemyPatrolData_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.WaveHolderReference> __Components_WaveHolderReference_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.WithFinalWave> __Components_WithFinalWave_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.Summoned> __Components_RawComponents_Summoned_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.InnerMissionEventObject> __Components_InnerMissionEventObject_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.InnerMissionEventObjectAdditional> __Components_InnerMissionEventObjectAdditional_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.SystemStateComponents.ParentBuildingState> __Components_SystemStateComponents_ParentBuildingState_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.UnitOnTower> __Components_RawComponents_UnitOnTower_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.PlaceTowerReference> __Components_PlaceTowerReference_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.HideUnitInFog> __Components_RawComponents_HideUnitInFog_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.Hungry> __Components_RawComponents_Hungry_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.Cold> __Components_Cold_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.Homeless> __Components_RawComponents_Homeless_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.SquadMarker> __Components_RawComponents_SquadMarker_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.UnitSearchFilterState> __Components_UnitSearchFilterState_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.InForceMove> __Components_RawComponents_InForceMove_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.InFight> __Components_RawComponents_InFight_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.InCast> __Components_RawComponents_InCast_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.InHold> __Components_RawComponents_InHold_FromEntity;
            
            /// <summary>
            /// Skill state is split into one component type per skill, so each skill needs its own
            /// lookup from here through ExplosiveArrowsSkillData.
            /// </summary>
            [ReadOnly]
            public ComponentDataFromEntity<Components.Skills.SkillsData> __Components_Skills_SkillsData_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.FightComponents.InPatrol> __Components_RawComponents_FightComponents_InPatrol_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.CastSkillsComponents.InForceCast> __Components_RawComponents_CastSkillsComponents_InForceCast_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.CastSkillsComponents.CastTarget> __Components_RawComponents_CastSkillsComponents_CastTarget_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.InForceAttack> __Components_RawComponents_InForceAttack_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.FightTarget> __Components_RawComponents_FightTarget_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.InAttackInMove> __Components_RawComponents_InAttackInMove_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.InAttackPoint> __Components_RawComponents_InAttackPoint_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.InDefend> __Components_RawComponents_InDefend_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.AttackCooldown> __Components_AttackCooldown_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.Skills.HealSkillData> __Components_Skills_HealSkillData_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.Skills.MassHealSkillData> __Components_Skills_MassHealSkillData_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.Skills.BerserkSkillData> __Components_Skills_BerserkSkillData_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.Skills.SpeedsSkillData> __Components_Skills_SpeedsSkillData_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.Skills.HorseDoseSkillData> __Components_Skills_HorseDoseSkillData_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.Skills.BranderExplodeSkillData> __Components_Skills_BranderExplodeSkillData_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.Skills.LastStandSkillData> __Components_Skills_LastStandSkillData_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.Skills.RageSkillData> __Components_Skills_RageSkillData_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.Skills.EnemyResurrectionSkillData> __Components_Skills_EnemyResurrectionSkillData_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.Skills.PlayerResurrectionSkillData> __Components_Skills_PlayerResurrectionSkillData_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.Skills.PlayerResurrector> __Components_Skills_PlayerResurrector_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.Skills.SummonSkillData> __Components_Skills_SummonSkillData_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.Skills.MeteorCastSkillData> __Components_Skills_MeteorCastSkillData_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.Skills.CocoonSkillData> __Components_Skills_CocoonSkillData_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.Skills.ExplosiveArrowsSkillData> __Components_Skills_ExplosiveArrowsSkillData_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.Zombie> __Components_RawComponents_Zombie_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.Detected> __Components_RawComponents_Detected_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.UndeadLoitering> __Components_UndeadLoitering_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.UndeadCitizen> __Components_UndeadCitizen_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.ToInside> __Components_ToInside_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.MagicRegeneration> __Components_MagicRegeneration_FromEntity;
            
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.TwitchUserNameComponent> __Components_RawComponents_TwitchUserNameComponent_FromEntity;
            
            /// <summary>
            /// Last lookup. Every instance field above this is ReadOnly except mapping, the two
            /// output lists and the flag.
            /// </summary>
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.TwitchMainCrabTag> __Components_RawComponents_TwitchMainCrabTag_FromEntity;
        }
    }
}
