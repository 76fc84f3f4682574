/*
 * A distinct component type over the same PathRequest queue base, so systems fetch this queue
 * separately from PathRequestQueue.
 */
using Unity.Entities;
using Utility;

namespace Components.NativeContainerTrackers
{
    public class PathRequestQueueEnemy : SharedNativeQueueHandler<PathRequest>, IComponentData
    { }
}
