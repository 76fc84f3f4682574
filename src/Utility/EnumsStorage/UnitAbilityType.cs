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
        // The action state offers the buttons' values under the names of the units and towers that have them.
        Summon = PlayerSummon,
        TowerHeal = AutoHeal,
        TowerRage = Rage,
        LichZombieConvert = PlayerResurrection,
        LichSkeletonResurrection = PlayerAutoResurrection,
        GhoulsBerserkify = Berserk,
        SoulsLastStand = LastStand,
        HorsemanLightSpeed = Speeds,
        EnemyHorsemaHorsesDose = HorseDose,
        LichHeal = MassHeal,
        HorsemanFireArrows = ExplosiveArrows
    }
}
