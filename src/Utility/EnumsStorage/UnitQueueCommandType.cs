namespace Utility.EnumsStorage
{
    /// <summary>
    /// Kinds of queued unit commands; Undefined marks items from saves older than version 6.
    /// </summary>
    public enum UnitQueueCommandType : byte
    {
        Undefined = 0,
        ForceMove = 1,
        Attack = 2,
        AttackInMove = 3,
        Patrol = 4,
        HoldToggle = 5,
        Cast = 6,
        UnitToTower = 7,
        ZombiesConvert = 8
    }
}
