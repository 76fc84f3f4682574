namespace Utility.EnumsStorage
{
    /// <summary>
    /// Unit abilities sent as UnitAbility parameters; the skill buttons send 0 to 11 as literals.
    /// </summary>
    public enum UnitAbilityType
    {
        AutoHeal = 0,
        Berserk = 1,
        BranderExplosion = 2,
        Rage = 3,
        LastStand = 4,
        Speeds = 5,
        HorseDose = 6,
        ExplosiveArrows = 7,
        PlayerResurrection = 8,
        PlayerAutoResurrection = 9,
        MassHeal = 10,
        PlayerSummon = 11,
        Summon = 12,
        TowerHeal = 13,
        TowerRage = 14,
        LichZombieConvert = 15,
        LichSkeletonResurrection = 16,
        GhoulsBerserkify = 17,
        SoulsLastStand = 18,
        HorsemanLightSpeed = 19,
        EnemyHorsemaHorsesDose = 20,
        LichHeal = 21,
        HorsemanFireArrows = 22
    }
}
