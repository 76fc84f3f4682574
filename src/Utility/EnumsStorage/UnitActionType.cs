namespace Utility.EnumsStorage
{
    /// <summary>
    /// Pending unit action mode; the grid buttons and filters use Move = 1 and Attack = 3 as
    /// UnitSwitchAction parameters. Non and None both mean no mode.
    /// </summary>
    public enum UnitActionType
    {
        None = 0,
        Non = None,
        Move = 1,
        Patrol = 2,
        Attack = 3,
        AttackPoint = 4
    }
}
