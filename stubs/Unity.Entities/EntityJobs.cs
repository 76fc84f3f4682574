// Stand-in for the Unity.Entities chunk jobs (IJobEntityBatch, IJobEntityBatchWithIndex, IJobChunk) and InternalCompilerInterface: jobs run inline, one batch per chunk.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;

namespace Unity.Entities
{
    public interface IJobEntityBatch
    {
        void Execute(ArchetypeChunk batchInChunk, int batchIndex);
    }

    public interface IJobEntityBatchWithIndex
    {
        void Execute(ArchetypeChunk batchInChunk, int batchIndex, int indexOfFirstEntityInQuery);
    }

    public interface IJobChunk
    {
        void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex);
    }

    /// <summary>Marks a job struct whose chunk iteration a source generator writes; here such jobs come with their generated part.</summary>
    public interface IJobEntity
    {
    }

    public enum ScheduleGranularity
    {
        Chunk = 0,
        Entity = 1
    }

    /// <summary>The chunks a generated job runs over.</summary>
    public struct ArchetypeChunkIterator
    {
        internal EntityQuery m_Query;

        internal ArchetypeChunkIterator(EntityQuery query)
        {
            m_Query = query;
        }

        internal List<Chunk> GatherChunks() => m_Query.Impl?.GatherChunks(true) ?? new List<Chunk>();
    }

    public static class JobEntityBatchExtensions
    {
        /// <summary>
        /// The body is empty in this stub, whereas in Unity this call prepares the job's reflection
        /// data before the job is first scheduled.
        /// </summary>
        public static void EarlyJobInit<T>() where T : struct, IJobEntityBatch
        {
        }

        /// <summary>
        /// Unity queues the job on worker threads and returns a handle to wait on. Here the
        /// dependency is completed first, the job runs to the end on the calling thread, and a
        /// default handle is returned, so the work is already done when the call returns.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, EntityQuery query, JobHandle dependsOn = default)
            where T : struct, IJobEntityBatch
        {
            dependsOn.Complete();
            RunWithoutJobs(ref jobData, query);
            return default;
        }

        public static JobHandle ScheduleParallel<T>(this T jobData, EntityQuery query, JobHandle dependsOn = default)
            where T : struct, IJobEntityBatch => Schedule(jobData, query, dependsOn);

        /// <summary>
        /// The granularity and limitToEntityArray arguments are ignored here. Every chunk the query
        /// matches runs as one whole batch. In Unity, entity granularity splits chunks into smaller
        /// batches, and the array limits the run to the listed entities.
        /// </summary>
        public static JobHandle ScheduleParallel<T>(this T jobData, EntityQuery query, ScheduleGranularity granularity,
            NativeArray<Entity> limitToEntityArray, JobHandle dependsOn = default) where T : struct, IJobEntityBatch =>
            Schedule(jobData, query, dependsOn);

        public static void Run<T>(this T jobData, EntityQuery query) where T : struct, IJobEntityBatch =>
            RunWithoutJobs(ref jobData, query);

        public static void RunWithoutJobs<T>(ref T jobData, EntityQuery query) where T : struct, IJobEntityBatch
        {
            var iterator = new ArchetypeChunkIterator(query);
            RunWithoutJobsInternal(ref jobData, ref iterator);
        }

        public static void RunWithoutJobsInternal<T>(ref T jobData, ref ArchetypeChunkIterator chunkIterator)
            where T : struct, IJobEntityBatch
        {
            JobThreadIndex<T>.Set(ref jobData);
            var chunks = chunkIterator.GatherChunks();
            for (var i = 0; i < chunks.Count; i++)
                jobData.Execute(new ArchetypeChunk(chunks[i]), i);
        }
    }

    public static class JobEntityBatchIndexExtensions
    {
        /// <summary>
        /// The body is empty in this stub, whereas in Unity this call prepares the job's reflection
        /// data before the job is first scheduled.
        /// </summary>
        public static void EarlyJobInit<T>() where T : struct, IJobEntityBatchWithIndex
        {
        }

        public static JobHandle Schedule<T>(this T jobData, EntityQuery query, JobHandle dependsOn = default)
            where T : struct, IJobEntityBatchWithIndex
        {
            dependsOn.Complete();
            RunWithoutJobs(ref jobData, query);
            return default;
        }

        public static JobHandle ScheduleParallel<T>(this T jobData, EntityQuery query, JobHandle dependsOn = default)
            where T : struct, IJobEntityBatchWithIndex => Schedule(jobData, query, dependsOn);

        public static void Run<T>(this T jobData, EntityQuery query) where T : struct, IJobEntityBatchWithIndex =>
            RunWithoutJobs(ref jobData, query);

        public static void RunWithoutJobs<T>(ref T jobData, EntityQuery query) where T : struct, IJobEntityBatchWithIndex
        {
            var iterator = new ArchetypeChunkIterator(query);
            RunWithoutJobsInternal(ref jobData, ref iterator);
        }

        public static void RunWithoutJobsInternal<T>(ref T jobData, ref ArchetypeChunkIterator chunkIterator)
            where T : struct, IJobEntityBatchWithIndex
        {
            JobThreadIndex<T>.Set(ref jobData);
            var chunks = chunkIterator.GatherChunks();
            var firstEntity = 0;
            for (var i = 0; i < chunks.Count; i++)
            {
                var count = chunks[i].Count;
                jobData.Execute(new ArchetypeChunk(chunks[i]), i, firstEntity);
                firstEntity += count;
            }
        }
    }

    public static class JobChunkExtensions
    {
        /// <summary>
        /// The body is empty in this stub, whereas in Unity this call prepares the job's reflection
        /// data before the job is first scheduled.
        /// </summary>
        public static void EarlyJobInit<T>() where T : struct, IJobChunk
        {
        }

        public static JobHandle Schedule<T>(this T jobData, EntityQuery query, JobHandle dependsOn = default)
            where T : struct, IJobChunk
        {
            dependsOn.Complete();
            Run(jobData, query);
            return default;
        }

        public static JobHandle ScheduleParallel<T>(this T jobData, EntityQuery query, JobHandle dependsOn = default)
            where T : struct, IJobChunk => Schedule(jobData, query, dependsOn);

        public static void Run<T>(this T jobData, EntityQuery query) where T : struct, IJobChunk
        {
            JobThreadIndex<T>.Set(ref jobData);
            var chunks = new ArchetypeChunkIterator(query).GatherChunks();
            var firstEntity = 0;
            for (var i = 0; i < chunks.Count; i++)
            {
                var count = chunks[i].Count;
                jobData.Execute(new ArchetypeChunk(chunks[i]), i, firstEntity);
                firstEntity += count;
            }
        }
    }

    /// <summary>The calls that generated system code makes; jobs run directly rather than through the function pointers.</summary>
    public static unsafe class InternalCompilerInterface
    {
        public delegate void JobRunWithoutJobSystemDelegate(IntPtr jobPtr);

        public delegate void JobEntityBatchRunWithoutJobSystemDelegate(ref ArchetypeChunkIterator iterator, IntPtr jobPtr);

        public static T BurstCompile<T>(T delegateObj) where T : class => delegateObj;

        public static ref T UnsafeAsRef<T>(IntPtr value) where T : struct => ref Unsafe.AsRef<T>((void*)value);

        public static IntPtr UnsafeGetChunkNativeArrayReadOnlyIntPtr<T>(ArchetypeChunk chunk, ComponentTypeHandle<T> typeHandle)
            where T : struct, IComponentData =>
            (IntPtr)chunk.GetComponentPointer(typeHandle.m_TypeIndex, false, 0);

        public static IntPtr UnsafeGetChunkNativeArrayIntPtr<T>(ArchetypeChunk chunk, ComponentTypeHandle<T> typeHandle)
            where T : struct, IComponentData =>
            (IntPtr)chunk.GetComponentPointer(typeHandle.m_TypeIndex, !typeHandle.m_IsReadOnly, typeHandle.m_GlobalSystemVersion);

        public static IntPtr UnsafeGetChunkEntityArrayIntPtr(ArchetypeChunk chunk, EntityTypeHandle typeHandle) =>
            (IntPtr)chunk.Chunk.Entities;

        public static ref T UnsafeGetRefToNativeArrayPtrElement<T>(IntPtr nativeArrayPtr, int index) where T : struct =>
            ref Unsafe.AsRef<T>((byte*)nativeArrayPtr + (long)index * Unsafe.SizeOf<T>());

        public static T UnsafeGetCopyOfNativeArrayPtrElement<T>(IntPtr nativeArrayPtr, int index) where T : struct =>
            Unsafe.Read<T>((byte*)nativeArrayPtr + (long)index * Unsafe.SizeOf<T>());

        public static T GetComponentData<T>(EntityManager manager, Entity entity, int typeIndex, ref T lookupCache)
            where T : struct, IComponentData
        {
            lookupCache = manager.GetComponentData<T>(entity);
            return lookupCache;
        }

        public static void UnsafeCreateGatherEntitiesResult(ref EntityQuery query, ref EntityQuery.GatherEntitiesResult result)
        {
            var entities = EntityManager.GatherEntities(query);
            result = default;
            result.EntityCount = entities.Length;
            result.EntityBuffer = (Entity*)System.Runtime.InteropServices.NativeMemory.Alloc((nuint)Math.Max(1, entities.Length), (nuint)sizeof(Entity));
            for (var i = 0; i < entities.Length; i++)
                result.EntityBuffer[i] = entities[i];
        }

        public static Entity UnsafeGetEntityFromGatheredEntities(ref EntityQuery.GatherEntitiesResult result, int entityIndexInQuery) =>
            result.EntityBuffer[entityIndexInQuery];

        public static void UnsafeReleaseGatheredEntities(ref EntityQuery query, ref EntityQuery.GatherEntitiesResult result)
        {
            System.Runtime.InteropServices.NativeMemory.Free(result.EntityBuffer);
            result.EntityBuffer = null;
        }

        /// <summary>
        /// The function pointer argument is never called; the job runs through
        /// JobEntityBatchExtensions.RunWithoutJobs on the calling thread.
        /// </summary>
        public static void UnsafeRunJobEntityBatch<T>(ref T jobData, EntityQuery query, JobEntityBatchRunWithoutJobSystemDelegate functionPointer)
            where T : struct, IJobEntityBatch =>
            JobEntityBatchExtensions.RunWithoutJobs(ref jobData, query);

        public static void UnsafeRunJobEntityBatchWithIndex<T>(ref T jobData, EntityQuery query, JobEntityBatchRunWithoutJobSystemDelegate functionPointer)
            where T : struct, IJobEntityBatchWithIndex =>
            JobEntityBatchIndexExtensions.RunWithoutJobs(ref jobData, query);

        public static void UnsafeRunIJob<T>(ref T jobData, JobRunWithoutJobSystemDelegate functionPointer) where T : struct, IJob
        {
            JobThreadIndex<T>.Set(ref jobData);
            jobData.Execute();
        }
    }
}
