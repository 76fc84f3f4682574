/*
 * Cursor appearances numbered 0 to 7 in order, so Default is also the enum's default value.
 */
namespace Utility.EnumsStorage
{
    /// <summary>
    /// Cursor looks.
    /// </summary>
    public enum CursorViewType
    {
        Default = 0,
        Load = 1,
        Interaction = 2,
        Target = 3,
        AttackTarget = 4,
        ForbidAttackTarget = 5,
        InputTower = 6,
        Draw = 7
    }
}
