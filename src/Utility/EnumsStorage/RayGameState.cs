using System;

namespace Utility.EnumsStorage
{
    /// <summary>
    /// Bits describing what is under the cursor ray.
    /// </summary>
    [Flags]
    public enum RayGameState
    {
        HasRay = 1 << 0,
        IsOverGui = 1 << 1,
        IsOverMinimap = 1 << 2,
        IsGroundWalkable = 1 << 3,
        IsRayBuilding = 1 << 4,
        IsRayEnemy = 1 << 5,
        IsRayPickable = 1 << 6,
        IsRayTower = 1 << 7,
        IsRayTowerAvailableSmallUnit = 1 << 8,
        IsRayTowerAvailableMiddleUnit = 1 << 9,
        IsRayTowerAvailableBigUnit = 1 << 10,
        IsShip = 1 << 11,
        IsZombiesConverter = 1 << 12,
        AvailableMovePosition = 1 << 13,
        AvailableAttackPosition = 1 << 14,
        // The ray state jobs mark a reachable target with the position flags, which the input and the cursors read
        // under these names.
        AvailableAttackTarget = AvailableMovePosition,
        AvailableAttackPoint = AvailableAttackPosition,
        AvailableUnitHeal = 1 << 17
    }
}
