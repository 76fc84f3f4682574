namespace Utility.EnumsStorage
{
    /// <summary>
    /// Dialogue messages raised by game events.
    /// </summary>
    public enum PredefinedCustomDialogueMessageType
    {
        HungerInTheCity = 0,
        CounselorFoodNotEnough = 1
    }
}
