namespace Utility.EnumsStorage
{
    /// <summary>
    /// Work-radius change of selected buildings.
    /// </summary>
    public enum BuildingWorkerRadiusActionType
    {
        Increase = 0,
        Decrease = 1
    }
}
