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
        private partial struct Save_enemy_interest_points_not_on_building_Job : IJobEntityBatch
        {
            public NativeParallelHashMap<Entity, EntityMappingRef> mapping;
            public NativeList<EnemyCitizenInterestPointSaveData> enemyCitizenInterestPoints;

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

            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                // Each pointer spans the whole chunk, and index i in every array refers to the
                // same entity, so all five arrays are read in step.
                IntPtr nativeArray = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                IntPtr nativeArray2 = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Translation>(chunk, __translationTypeHandle);
                IntPtr nativeArray3 = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Rotation>(chunk, __rotationTypeHandle);
                IntPtr nativeArray4 = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<ObjectId>(chunk, __objectIdTypeHandle);
                IntPtr nativeArray5 = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<EnemyCitizenInterestPoint>(chunk, __interestPointTypeHandle);
                int count = chunk.Count;
                // The loop runs until i equals chunk.Count, so a chunk with zero entities adds
                // nothing.
                for (int i = 0; i != count; i++)
                {
                    OriginalLambdaBody(InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(nativeArray, i), in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Translation>(nativeArray2, i), in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Rotation>(nativeArray3, i), in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<ObjectId>(nativeArray4, i), in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<EnemyCitizenInterestPoint>(nativeArray5, i));
                }
            }

            [BurstCompile]
            [MonoPInvokeCallback(typeof(InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate))]
            public static void RunWithoutJobSystem(ref ArchetypeChunkIterator archetypeChunkIterator, IntPtr jobPtr)
            {
                // Dispatches through a function pointer that Burst compiles lazily on first use.
                RunWithoutJobSystemDirectCall.Invoke(ref archetypeChunkIterator, jobPtr);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [MonoPInvokeCallback(typeof(InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate))]
            public static void bae(ref ArchetypeChunkIterator archetypeChunkIterator, IntPtr jobPtr)
            {
                // Fallback entry that runs the job on the calling thread and treats jobPtr as this
                // job struct.
                JobEntityBatchExtensions.RunWithoutJobsInternal(ref InternalCompilerInterface.UnsafeAsRef<Save_enemy_interest_points_not_on_building_Job>(jobPtr), ref archetypeChunkIterator);
            }

            internal static partial class RunWithoutJobSystemDirectCall
            {
                private static IntPtr Pointer;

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

                private static IntPtr GetFunctionPointer()
                {
                    IntPtr result = IntPtr.Zero;
                    GetFunctionPointerDiscard(ref result);
                    return result;
                }

                public static void Constructor()
                {
                    // Both method lookups depend on the exact names and signatures of
                    // RunWithoutJobSystem and bae; renaming either one makes GetMethod return null
                    // here.
                    DeferredCompilation = BurstCompiler.CompileILPPMethod(typeof(Save_enemy_interest_points_not_on_building_Job).GetMethod("RunWithoutJobSystem", new Type[]
                    {
                    typeof(ArchetypeChunkIterator).MakeByRefType(),
                    typeof(IntPtr)
                    }).MethodHandle, typeof(Save_enemy_interest_points_not_on_building_Job).GetMethod("bae", new Type[]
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
                    bae(ref archetypeChunkIterator, jobPtr);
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

            public NativeList<DiseaseSaveData> diseasesList;

            public NativeArray<DiseaseConfiguration> diseases;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody()
            {
                // An empty configuration array adds nothing; existing list contents are kept, so
                // the caller controls clearing.
                for (int i = 0; i < diseases.Length; i++)
                {
                    DiseaseConfiguration diseaseConfiguration = diseases[i];
                    // Only processed and startTime are carried over, and every other field of the
                    // record stays at its default.
                    DiseaseSaveData value = default(DiseaseSaveData);
                    value.processed = diseaseConfiguration.processed;
                    value.startTime = diseaseConfiguration.startTime;
                    diseasesList.Add(in value);
                }
            }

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

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [MonoPInvokeCallback(typeof(InternalCompilerInterface.JobRunWithoutJobSystemDelegate))]
            public static void baf(IntPtr jobPtr)
            {
                // jobPtr must point to a live instance of this struct for the duration of the
                // call.
                InternalCompilerInterface.UnsafeAsRef<SaveLoadSystem_LambdaJob_23_Job>(jobPtr).Execute();
            }

            internal static partial class RunWithoutJobSystemDirectCall
            {
                private static IntPtr Pointer;

                private static IntPtr DeferredCompilation;

                [BurstDiscard]
                private unsafe static void GetFunctionPointerDiscard(ref IntPtr functionPointer)
                {
                    if (Pointer == IntPtr.Zero)
                    {
                        Pointer = (IntPtr)BurstCompiler.GetILPPMethodFunctionPointer(DeferredCompilation);
                    }
                    functionPointer = Pointer;
                }

                private static IntPtr GetFunctionPointer()
                {
                    IntPtr result = IntPtr.Zero;
                    GetFunctionPointerDiscard(ref result);
                    return result;
                }

                public static void Constructor()
                {
                    // These lookups depend on the exact names RunWithoutJobSystem and baf and on
                    // the single IntPtr parameter.
                    DeferredCompilation = BurstCompiler.CompileILPPMethod(typeof(SaveLoadSystem_LambdaJob_23_Job).GetMethod("RunWithoutJobSystem", new Type[]
                    {
                    typeof(IntPtr)
                    }).MethodHandle, typeof(SaveLoadSystem_LambdaJob_23_Job).GetMethod("baf", new Type[]
                    {
                    typeof(IntPtr)
                    }).MethodHandle, typeof(RunWithoutJobSystemDelegate).TypeHandle);
                }

                public static void Initialize()
                {
                }

                /// <summary>Runs the job on the calling thread through its managed entry.</summary>
                public static void Invoke(IntPtr jobPtr)
                {
                    baf(jobPtr);
                }

                static RunWithoutJobSystemDirectCall()
                {
                    Constructor();
                }
            }

            public delegate void RunWithoutJobSystemDelegate(IntPtr jobPtr);
        }
    }
}
