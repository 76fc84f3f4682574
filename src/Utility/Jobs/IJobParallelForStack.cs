/*
 * A parallel Unity job interface: its producer type calls Execute with a job index, an item index
 * and an unmanaged stack value.
 */
using Unity.Jobs.LowLevel.Unsafe;

namespace Utility.Jobs
{
    [JobProducerType(typeof(JobParallelForStackExtensions.JobParallelForStackProducer<,>))]
    public interface IJobParallelForStack<in TValue> where TValue : unmanaged
    {
        public void Execute(int jobIndex, int itemIndex, TValue stackValue);
    }
}
