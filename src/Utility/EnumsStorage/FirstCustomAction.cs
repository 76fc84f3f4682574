namespace Utility.EnumsStorage
{
    /// <summary>
    /// Custom action parameters of TowerOutSwitchState: the tower-out button's value, the one the action state offers it
    /// under (above 40, every place of the tower).
    /// </summary>
    public enum FirstCustomAction
    {
        TOWER_OUT = 50
    }
}
