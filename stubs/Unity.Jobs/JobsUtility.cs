// Stand-in for Unity.Jobs.LowLevel.Unsafe (JobsUtility, JobRanges, ScheduleMode, JobProducerType): custom job producers run inline.
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Jobs.LowLevel.Unsafe
{
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class JobProducerTypeAttribute : Attribute
    {
        public JobProducerTypeAttribute(Type producerType)
        {
        }
    }

    public enum ScheduleMode
    {
        Run = 0,
        Single = 1,
        Parallel = 2
    }

    /// <summary>The index ranges handed to a custom job producer; GetWorkStealingRange gives them out batch by batch.</summary>
    public struct JobRanges
    {
        internal int BatchSize;
        internal int TotalIterationCount;
        internal int NextIndex;
    }

    public static unsafe class JobsUtility
    {
        public const int MaxJobThreadCount = 128;

        // The jobs run on the calling thread as plain managed code.
        public static bool JobCompilerEnabled { get; set; }

        private delegate void ExecuteJob(void* jobData, ref JobRanges ranges, int jobIndex);

        private delegate void ProducerExecute<TWrapper>(ref TWrapper jobData, IntPtr additionalPtr, IntPtr bufferRangePatchData,
            ref JobRanges ranges, int jobIndex) where TWrapper : struct;

        private static readonly List<ExecuteJob> ReflectionData = new List<ExecuteJob>();

        public struct JobScheduleParameters
        {
            internal IntPtr ReflectionData;
            internal IntPtr JobDataPtr;

            /// <summary>
            /// The dependency and schedule mode are dropped, whereas Unity honours both when the
            /// job is queued.
            /// </summary>
            public JobScheduleParameters(void* i_jobData, IntPtr i_reflectionData, JobHandle i_dependency, ScheduleMode i_scheduleMode)
            {
                JobDataPtr = (IntPtr)i_jobData;
                ReflectionData = i_reflectionData;
            }
        }

        /// <summary>Registers a producer's execute method, a delegate (ref TWrapper, IntPtr, IntPtr, ref JobRanges, int).</summary>
        public static IntPtr CreateJobReflectionData(Type wrapperJobType, Type userJobType, object managedJobFunction0)
        {
            var method = typeof(JobsUtility).GetMethod(nameof(MakeExecute), BindingFlags.NonPublic | BindingFlags.Static)
                .MakeGenericMethod(wrapperJobType);
            var execute = (ExecuteJob)method.Invoke(null, new[] { managedJobFunction0 });
            lock (ReflectionData)
            {
                ReflectionData.Add(execute);
                return ReflectionData.Count;
            }
        }

        private static ExecuteJob MakeExecute<TWrapper>(object function) where TWrapper : struct
        {
            var source = (Delegate)function;
            var typed = (ProducerExecute<TWrapper>)Delegate.CreateDelegate(typeof(ProducerExecute<TWrapper>), source.Target, source.Method);
            return (void* jobData, ref JobRanges ranges, int jobIndex) =>
                typed(ref UnsafeUtility.AsRef<TWrapper>(jobData), IntPtr.Zero, IntPtr.Zero, ref ranges, jobIndex);
        }

        private static ExecuteJob Lookup(IntPtr reflectionData)
        {
            lock (ReflectionData)
            {
                return ReflectionData[(int)reflectionData - 1];
            }
        }

        public static JobHandle Schedule(ref JobScheduleParameters parameters)
        {
            var ranges = new JobRanges { BatchSize = 1, TotalIterationCount = 1 };
            // The producer's execute runs once, immediately, on the calling thread with job index
            // 0, and a default handle comes back. Unity runs it on a worker thread once its
            // dependency is done.
            Lookup(parameters.ReflectionData)((void*)parameters.JobDataPtr, ref ranges, 0);
            return default;
        }

        public static JobHandle ScheduleParallelFor(ref JobScheduleParameters parameters, int arrayLength, int innerloopBatchCount)
        {
            var ranges = new JobRanges
            {
                BatchSize = Math.Max(innerloopBatchCount, 1),
                TotalIterationCount = arrayLength
            };
            // The whole range goes to a single call on job index 0, which is expected to loop over
            // GetWorkStealingRange. With 10 items and a batch size of 4, that call receives 0–4,
            // 4–8 and 8–10, and then false. Unity spreads the batches over its worker threads
            // instead.
            Lookup(parameters.ReflectionData)((void*)parameters.JobDataPtr, ref ranges, 0);
            return default;
        }

        public static bool GetWorkStealingRange(ref JobRanges ranges, int jobIndex, out int beginIndex, out int endIndex)
        {
            beginIndex = ranges.NextIndex;
            if (beginIndex >= ranges.TotalIterationCount)
            {
                endIndex = beginIndex;
                return false;
            }
            endIndex = Math.Min(beginIndex + ranges.BatchSize, ranges.TotalIterationCount);
            ranges.NextIndex = endIndex;
            return true;
        }
    }

    /// <summary>Fills the [NativeSetThreadIndex] int fields of a job struct with the calling thread's index (0).</summary>
    internal static class JobThreadIndex<T> where T : struct
    {
        private static readonly FieldInfo[] Fields = Find();

        private static FieldInfo[] Find()
        {
            var found = new System.Collections.Generic.List<FieldInfo>();
            foreach (var field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.FieldType == typeof(int) && field.IsDefined(typeof(NativeSetThreadIndexAttribute), false))
                {
                    found.Add(field);
                }
            }
            return found.ToArray();
        }

        public static void Set(ref T job)
        {
            if (Fields.Length == 0)
            {
                return;
            }
            object boxed = job;
            foreach (var field in Fields)
            {
                field.SetValue(boxed, 0);
            }
            job = (T)boxed;
        }
    }
}
