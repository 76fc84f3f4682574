/*
 * Parameters for delayed destruction: time left, an underground move velocity with acceleration,
 * and a delay before moving.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    [System.Serializable]
    public struct DelayedDestroy : IComponentData
    {
        public float timeLeft;
        public float undergroundMoveVelocity;
        public float acceleration;
        public float timeDelayBeforeMove;
    }
}
