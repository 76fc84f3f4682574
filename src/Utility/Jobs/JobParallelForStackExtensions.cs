/*
 * Adds Run, Schedule and ScheduleParallel to jobs that consume a NativeStack reader. Each wraps
 * the user job and the reader in a producer struct that the low-level job system runs. Every
 * extension builds that producer as a local and passes its address, with cached reflection data,
 * to JobsUtility, which copies the job data while scheduling. IJobForStack jobs go through
 * JobForStackProducer, which walks the stack from index 0 on one thread. IJobParallelForStack jobs
 * go through JobParallelForStackProducer, which splits indices 0 to Capacity into work-stealing
 * batches.
 */
using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using Utility.NativeContainers;
using Attributes;

namespace Utility.Jobs
{
    public static class JobParallelForStackExtensions
    {
        public static unsafe void Run<TJob, TValue>(this TJob job, NativeStack<TValue>.Reader stack)
            where TJob : struct, IJobForStack<TValue>
            where TValue : unmanaged
        {
            var producer = new JobForStackProducer<TJob, TValue>
            {
                Job = job,
                Source = stack
            };
            
            void* producerPtr = UnsafeUtility.AddressOf(ref producer);
            IntPtr reflectionData = JobForStackProducer<TJob, TValue>.Initialize();
            var parameters = new JobsUtility.JobScheduleParameters(producerPtr, reflectionData, default, ScheduleMode.Run);
            // ScheduleMode.Run executes on the calling thread before returning. A batch size equal
            // to Capacity makes the whole range one batch, and JobForStackProducer.Execute ignores
            // ranges and walks the stack by itself.
            JobsUtility.ScheduleParallelFor(ref parameters, stack.Capacity, stack.Capacity);
        }

        public static unsafe JobHandle ScheduleParallel<TJob, TValue>(this TJob job, NativeStack<TValue>.Reader stack,
            int minIndicesPerJobCount, JobHandle dependsOn = default)
            where TJob : struct, IJobParallelForStack<TValue>
            where TValue : unmanaged
        {
            var producer = new JobParallelForStackProducer<TJob, TValue>
            {
                Job = job,
                Source = stack
            };
            
            void* producerPtr = UnsafeUtility.AddressOf(ref producer);
            IntPtr reflectionData = JobParallelForStackProducer<TJob, TValue>.Initialize();
            var parameters =
                new JobsUtility.JobScheduleParameters(producerPtr, reflectionData, dependsOn, ScheduleMode.Parallel);
            // The index range spans Capacity, not the number of stored items, so a batch may hold
            // indices without an element. Execute ends such a batch at the first failed TryGet.
            // Example: with capacity 8, batches of 4, and TryGet failing from index 5 on, the
            // worker holding 4 to 8 processes only index 4.
            return JobsUtility.ScheduleParallelFor(ref parameters, stack.Capacity, minIndicesPerJobCount);
        }
        
        public static unsafe JobHandle Schedule<TJob, TValue>(this TJob job, NativeStack<TValue>.Reader stack,
            JobHandle dependsOn = default)
            where TJob : struct, IJobForStack<TValue>
            where TValue : unmanaged
        {
            var producer = new JobForStackProducer<TJob, TValue>
            {
                Job = job,
                Source = stack
            };
            
            void* producerPtr = UnsafeUtility.AddressOf(ref producer);
            IntPtr reflectionData = JobForStackProducer<TJob, TValue>.Initialize();
            var parameters = new JobsUtility.JobScheduleParameters(producerPtr, reflectionData, dependsOn, ScheduleMode.Single);
            // Single mode runs Execute once on one worker thread. That Execute never reads the
            // ranges.
            return JobsUtility.Schedule(ref parameters);
        }
        
        internal struct JobParallelForStackProducer<TJob, TValue>
            where TJob : struct, IJobParallelForStack<TValue>
            where TValue : unmanaged
        {
            [ReadOnly]
            internal NativeStack<TValue>.Reader Source;
            internal TJob Job;
            /// <summary>
            /// This field is static per closed generic type, so the reflection data is built once
            /// for each TJob and TValue pair and then reused.
            /// </summary>
            private static IntPtr _jobReferenceData;

            public static IntPtr Initialize()
            {
                if (_jobReferenceData == IntPtr.Zero)
                {
                    _jobReferenceData = JobsUtility.CreateJobReflectionData(
                        typeof(JobParallelForStackProducer<TJob, TValue>), typeof(TJob),
                        new ExecuteJobDelegate(Execute));
                }
                
                return _jobReferenceData;
            }
            
            public delegate void ExecuteJobDelegate(ref JobParallelForStackProducer<TJob, TValue> jobShell,
                IntPtr additionalPtr, IntPtr bufferRangePatchData, ref JobRanges ranges, int jobIndex);
            
            [ExcludeFromDocs]
            public static void Execute(
                ref JobParallelForStackProducer<TJob, TValue> jobShell,
                IntPtr additionalPtr,
                IntPtr bufferRangePatchData,
                ref JobRanges ranges,
                int jobIndex)
            {
                // Keeps taking batches until GetWorkStealingRange reports none left. If the reader
                // isn't created, the job is never called.
                while (jobShell.Source.IsCreated)
                {
                    if (!JobsUtility.GetWorkStealingRange(
                            ref ranges,
                            jobIndex,
                            out int begin,
                            out int end))
                    {
                        return;
                    }

                    for (int i = begin; i < end; i++)
                    {
                        // A failed TryGet skips the rest of this batch, and the loop moves on to
                        // the next one.
                        if (!jobShell.Source.TryGet(i, out TValue value)) break;
                        // The user job receives the worker's job index, the stack index and the
                        // element.
                        jobShell.Job.Execute(jobIndex, i, value);
                    }
                }
            }
        }

        internal struct JobForStackProducer<TJob, TValue>
            where TJob : struct, IJobForStack<TValue>
            where TValue : unmanaged
        {
            internal NativeStack<TValue>.Reader Source;
            internal TJob Job;
            private static IntPtr _jobReferenceData;

            public static IntPtr Initialize()
            {
                if (_jobReferenceData == IntPtr.Zero)
                {
                    _jobReferenceData = JobsUtility.CreateJobReflectionData(
                        typeof(JobForStackProducer<TJob, TValue>), typeof(TJob),
                        new ExecuteJobDelegate(Execute));
                }
                
                return _jobReferenceData;
            }
            
            public delegate void ExecuteJobDelegate(ref JobForStackProducer<TJob, TValue> jobShell,
                IntPtr additionalPtr, IntPtr bufferRangePatchData, ref JobRanges ranges, int jobIndex);
            
            [ExcludeFromDocs]
            public static void Execute(
                ref JobForStackProducer<TJob, TValue> jobShell,
                IntPtr additionalPtr,
                IntPtr bufferRangePatchData,
                ref JobRanges ranges,
                int jobIndex)
            {
                // Runs on a single thread and never reads the job ranges. It visits indices from 0
                // upward.
                int count = 0;
                // count is incremented before Execute. The job receives the zero-based index:
                // the element at index 0 comes with 0.
                while (jobShell.Source.IsCreated && jobShell.Source.TryGet(count++, out TValue value))
                {
                    jobShell.Job.Execute(value, count - 1);
                }
            }
        }
    }
}
