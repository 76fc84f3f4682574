// Stand-in for Unity.Jobs.JobHandle: jobs run on the calling thread when scheduled, so every handle is complete.
using Unity.Collections;

namespace Unity.Jobs
{
    public struct JobHandle
    {
        public bool IsCompleted => true;

        public void Complete()
        {
        }

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1)
        {
            return default;
        }

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1, JobHandle job2)
        {
            return default;
        }

        public static JobHandle CombineDependencies(NativeArray<JobHandle> jobs)
        {
            return default;
        }
    }
}
