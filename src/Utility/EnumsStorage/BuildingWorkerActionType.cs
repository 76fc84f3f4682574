namespace Utility.EnumsStorage
{
    /// <summary>
    /// Worker-limit actions on selected buildings. AddWorkers and RemoveWorkers are the same actions as
    /// AddWorker and RemoveWorker.
    /// </summary>
    public enum BuildingWorkerActionType
    {
        AddWorker = 0,
        AddWorkers = AddWorker,
        RemoveWorker = 1,
        RemoveWorkers = RemoveWorker,
        FillWorkers = 2,
        CleanWorkers = 3
    }
}
