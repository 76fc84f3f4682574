/*
 * Names each warning the UI can show, numbered 0 to 22 in order; wave warnings come in plain,
 * strong and upgraded forms, for one side and for all sides.
 */
namespace Utility.EnumsStorage
{
    /// <summary>
    /// Warning messages the UI knows how to show.
    /// </summary>
    public enum PredefinedWarningMessageType
    {
        /// <summary>
        /// Zero, so an unset value of this type means WaveComing.
        /// </summary>
        WaveComing = 0,
        WaveComingStrong = 1,
        WaveComingUpgraded = 2,
        AllSidesWave = 3,
        AllSidesWaveStrong = 4,
        AllSidesWaveUpgraded = 5,
        FinalWave = 6,
        Strength = 7,
        GameSaved = 8,
        HungerInTheCity = 9,
        PeopleDieFromHunger = 10,
        SoldiersDieFromHunger = 11,
        Drought = 12,
        DroughtStarted = 13,
        DroughtEnded = 14,
        RitualStarted = 15,
        TownHallUpgraded = 16,
        AirshipReturned = 17,
        UndeadResurrectionLimit = 18,
        CantCastHere = 19,
        CantMoveHere = 20,
        CantShootHere = 21,
        DEBUG_Feature_In_Progress = 22
    }
}
