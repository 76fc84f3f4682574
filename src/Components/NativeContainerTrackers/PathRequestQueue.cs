/*
 * Managed ECS component that inherits a shared native queue handler of PathRequest items.
 */
using Unity.Entities;
using Utility;

namespace Components.NativeContainerTrackers
{
    public class PathRequestQueue : SharedNativeQueueHandler<PathRequest>, IComponentData
    { }
}
