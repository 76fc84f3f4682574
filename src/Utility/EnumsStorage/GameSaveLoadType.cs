namespace Utility.EnumsStorage
{
    /// <summary>
    /// Quick save/load action parameter.
    /// </summary>
    public enum GameSaveLoadType
    {
        Save = 0,
        Load = 1
    }
}
