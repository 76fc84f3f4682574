namespace Utility.EnumsStorage
{
    /// <summary>
    /// GameTimeControl action parameter. The UI and mission code send literals: 2 toggles the window
    /// pause, 3/4/5 pick the first/second/third speed, 8 pauses.
    /// </summary>
    public enum TimeScaleTaskType
    {
        None = 0,
        TogglePause = 1,
        ToggleWindow = 2,
        FirstSpeed = 3,
        SecondSpeed = 4,
        ThirdSpeed = 5,
        Increase = 6,
        Decrease = 7,
        Pause = 8
    }
}
