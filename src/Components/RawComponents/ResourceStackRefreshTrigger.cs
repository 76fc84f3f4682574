/*
 * Trigger component naming the target entity whose resource stack is refreshed.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    public struct ResourceStackRefreshTrigger : IComponentData
    {
        public Entity target;
    }
}
