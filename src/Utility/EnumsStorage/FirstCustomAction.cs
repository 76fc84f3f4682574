namespace Utility.EnumsStorage
{
    /// <summary>
    /// Custom action parameters of TowerOutSwitchState.
    /// </summary>
    public enum FirstCustomAction
    {
        TOWER_OUT = 0
    }
}
