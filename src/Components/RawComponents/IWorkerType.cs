namespace Components.RawComponents
{
    /// <summary>
    /// Marks the profession tags, so the worker queries and the distribution job can take any
    /// profession as a type parameter.
    /// </summary>
    public interface IWorkerType
    {
    }
}
