/*
 * Declares the byte-sized enums that name sound, UI and music events, plus one struct of ambient
 * blend factors, and none of these types has behaviour. Every enum except ProjectileHitSoundType
 * numbers its members by declaration order, starting at zero.
 */
namespace Audio
{
    /// <summary>
    /// Serialized fields store the enum's number, so these explicit assignments keep saved data
    /// pointing at the same sound if members are reordered. None = 0 is what a default-initialized
    /// field reads as.
    /// </summary>
    [System.Serializable]
    public enum ProjectileHitSoundType : byte
    {
        None = 0,
        Catapult = 1,
        Trebuchet = 2,
        UndeadCatapult = 3,
        ExplosiveArrow = 4
    }

    /// <summary>
    /// Values follow declaration order, from WaveStart = 0 through NewDayUndead = 28. Inserting a
    /// member anywhere but the end shifts every later value and changes the meaning of any stored
    /// or serialized number.
    /// </summary>
    public enum NotificationAudioEventType : byte
    {
        WaveStart,
        Win,
        Lose,
        Meteorite,
        MeteoriteRain,
        Summon,
        Heal,
        Lightning,
        Disease,
        Homeless,
        Hungry,
        WaveAttack,
        WaveAttackAllSide,
        WaveAttackLast,
        WaveAttackHuge,
        UnitUnderAttack,
        CitizenUnderAttack,
        CivilianBuildingUnderAttack,
        WallsBuildingUnderAttack,
        TownhallDestroy,
        NewDay,
        ResearchComplete,
        ResearchNewUnit,
        ResearchNewBuilding,
        ResearchNewTech,
        PeopleDieFromHunger,
        SoldiersDieFromHunger,
        FortificationsUnderAttack,
        NewDayUndead
    }

    public enum ActionAudioEventType : byte
    {
        SmallBuild,
        MediumBuild,
        BigBuild,
        DestroySmallByPlayer,
        DestroyMediumByPlayer,
        DestroyBigByPlayer,
        SetFlag,
        BuildingStop,
        BuildingUpgrade,
        TrapBuild
    }

    public enum MapOneShotEventType : byte
    {
        CatapultStone,
        TrebuchetStone,
        UndeadCatapultStone,
        MeteoriteStone,
        SummonOne,
        GateOpen,
        GateClose,
        CrystalPickUp,
        ResourcePickUp,
        DestroySmallByDamage,
        DestroyMediumByDamage,
        DestroyBigByDamage,
        BranderExplode,
        KamikazeExplode,
        OilTrap,
        MineTrap,
        ArrowExplode,
        ResurrectFromSkill,
        SummonFromSkill,
        CocoonExplode,
        CocoonEnter,
        SummonBoss,
        SummonLich,
        UndeadKamikazeExplode,
        UndeadChestExplode,
        NativesBomberExplode,
        NativesChestExplode,
        BossMeteorite,
        HealSkill,
        AirshipUnload,
        DestroyByPlayerDamage,
        PinataBorn
    }

    public enum UIAudioEvent : byte
    {
        Click,
        Highlight,
        DisabledClick,
        CloseClick,
        DiscardClick,
        ScrollOpen,
        ScrollClose,
        Slider
    }

    /// <summary>
    /// Seven independent float factors with no range enforced here, and a default instance has
    /// every factor at zero.
    /// </summary>
    public struct AmbientSoundData
    {
        public float height;
        public float dayTime;
        public float tropic;
        public float cave;
        public float swamp;
        public float sea;
        public float snow;
    }

    /// <summary>
    /// None is the zero value, so a default-initialized MusicState field starts as None.
    /// </summary>
    public enum MusicState : byte
    {
        None,
        Menu,
        Idle,
        Battle,
        Manual
    }
}
