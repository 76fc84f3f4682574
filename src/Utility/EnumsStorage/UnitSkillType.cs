using System;

namespace Utility.EnumsStorage
{
    /// <summary>
    /// Unit skills as bit flags: a unit's skill sets, its enabled and auto-cast masks are unions of
    /// these bits. Every bit needs its case in ConversionPostProcessingSystem.ProcessAllSkills.
    /// </summary>
    [Flags]
    public enum UnitSkillType
    {
        None = 0,
        Splash = 1 << 0,
        Critical = 1 << 1,
        Dodge = 1 << 2,
        ArrowsProtection = 1 << 3,
        MagicalShell = 1 << 4,
        KnockdownImmunity = 1 << 5,
        Berserk = 1 << 6,
        Heal = 1 << 7,
        MassHeal = 1 << 8,
        CavalryAttack = 1 << 9,
        BranderExplosion = 1 << 10,
        Rage = 1 << 11,
        LastStand = 1 << 12,
        SpearmanBonus = 1 << 13,
        Speeds = 1 << 14,
        HorseDose = 1 << 15,
        HealthRegen = 1 << 16,
        ExplosiveArrows = 1 << 17,
        Summon = 1 << 18,
        EnemyResurrection = 1 << 19,
        PlayerResurrection = 1 << 20,
        Kamikaze = 1 << 21,
        MeteorCast = 1 << 22,
        Cocoon = 1 << 23
    }
}
