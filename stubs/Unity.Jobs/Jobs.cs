// Stand-in for the Unity.Jobs job interfaces and their scheduling extensions: every job runs at once on the calling thread.
using System;
using Unity.Collections;
using Unity.Jobs.LowLevel.Unsafe;

namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public interface IJobFor
    {
        void Execute(int index);
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public interface IJobParallelForBatch
    {
        void Execute(int startIndex, int count);
    }

    public interface IJobParallelForDefer
    {
        void Execute(int index);
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            // The job runs to completion inside Schedule on the calling thread, and dependsOn is
            // ignored. Unity queues it for a worker thread after its dependency and returns a
            // handle that must be completed.
            Run(jobData);
            return default;
        }

        public static void Run<T>(this T jobData) where T : struct, IJob
        {
            JobThreadIndex<T>.Set(ref jobData);
            jobData.Execute();
        }
    }

    public static class IJobForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, JobHandle dependency) where T : struct, IJobFor
        {
            Run(jobData, arrayLength);
            return default;
        }

        public static JobHandle ScheduleParallel<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependency)
            where T : struct, IJobFor
        {
            Run(jobData, arrayLength);
            return default;
        }

        public static void Run<T>(this T jobData, int arrayLength) where T : struct, IJobFor
        {
            JobThreadIndex<T>.Set(ref jobData);
            for (int i = 0; i < arrayLength; i++)
            {
                jobData.Execute(i);
            }
        }
    }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default)
            where T : struct, IJobParallelFor
        {
            JobThreadIndex<T>.Set(ref jobData);
            for (int i = 0; i < arrayLength; i++)
            {
                jobData.Execute(i);
            }
            return default;
        }
    }

    public static class IJobParallelForBatchExtensions
    {
        public static void EarlyJobInit<T>() where T : struct, IJobParallelForBatch
        {
        }

        public static JobHandle ScheduleBatch<T>(this T jobData, int arrayLength, int minIndicesPerJobCount, JobHandle dependsOn = default)
            where T : struct, IJobParallelForBatch
        {
            RunBatch(jobData, arrayLength, minIndicesPerJobCount);
            return default;
        }

        private static void RunBatch<T>(T jobData, int arrayLength, int minIndicesPerJobCount) where T : struct, IJobParallelForBatch
        {
            JobThreadIndex<T>.Set(ref jobData);
            int batch = Math.Max(minIndicesPerJobCount, 1);
            for (int start = 0; start < arrayLength; start += batch)
            {
                jobData.Execute(start, Math.Min(batch, arrayLength - start));
            }
        }
    }

    public static class IJobParallelForDeferExtensions
    {
        public static void EarlyJobInit<T>() where T : struct, IJobParallelForDefer
        {
        }

        public static JobHandle Schedule<T, U>(this T jobData, NativeList<U> list, int innerloopBatchCount, JobHandle dependsOn = default)
            where T : struct, IJobParallelForDefer
            where U : struct
        {
            JobThreadIndex<T>.Set(ref jobData);
            // The length is read once, at schedule time, before any dependency could have run.
            // Unity reads a deferred list's length only when the job starts executing.
            int length = list.Length;
            for (int i = 0; i < length; i++)
            {
                jobData.Execute(i);
            }
            return default;
        }
    }

    public static class EarlyInitHelpers
    {
        public static void JobReflectionDataCreationFailed(Exception ex, Type jobType)
        {
            Console.Error.WriteLine($"Failed to create job reflection data for {jobType}: {ex}");
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method)]
    public sealed class DOTSCompilerGeneratedAttribute : Attribute
    {
    }
}
