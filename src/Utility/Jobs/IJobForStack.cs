/*
 * A Unity job interface: the attribute names the producer type that schedules it, and Execute
 * takes an unmanaged stack value and an execution index.
 */
using Unity.Jobs.LowLevel.Unsafe;

namespace Utility.Jobs
{
    [JobProducerType(typeof(JobParallelForStackExtensions.JobForStackProducer<,>))]
    public interface IJobForStack<in TValue> where TValue : unmanaged
    {
        public void Execute(TValue stackValue, int executeIndex);
    }
}
