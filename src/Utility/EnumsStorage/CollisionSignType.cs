using System;

namespace Utility.EnumsStorage
{
    /// <summary>
    /// Collision sign bits; UnitCollisionSystem tests them as numbers (1 unit, 2 citizen, 8 in fight,
    /// 16 enemy, 32 chill, 64 moving, 128 heavy).
    /// </summary>
    [Flags]
    public enum CollisionSignType : byte
    {
        UnitSign = 1 << 0,
        CitizenSign = 1 << 1,
        InWave = 1 << 2,
        InFightSign = 1 << 3,
        EnemySign = 1 << 4,
        ChillSing = 1 << 5,
        MoveSign = 1 << 6,
        IsHeavy = 1 << 7
    }
}
