/*
 * Immutable pair of a 2D move point and a squared distance to a target.
 */
using System.Runtime.CompilerServices;
using Unity.Mathematics;

namespace Utility
{
    public readonly struct BetweenAreaRangeAttackData
    {
        public readonly float2 MovePoint;
        public readonly float TargetDistanceSq;

        public BetweenAreaRangeAttackData(float2 movePoint, float targetDistanceSq)
        {
            MovePoint = movePoint;
            TargetDistanceSq = targetDistanceSq;
        }
    }
}
