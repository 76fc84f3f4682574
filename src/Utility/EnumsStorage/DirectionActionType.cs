namespace Utility.EnumsStorage
{
    /// <summary>
    /// Axis direction carried by directional actions.
    /// </summary>
    public enum DirectionActionType
    {
        Negative = 0,
        Positive = 1
    }
}
