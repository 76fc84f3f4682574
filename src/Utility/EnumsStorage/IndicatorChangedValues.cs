namespace Utility.EnumsStorage
{
    /// <summary>
    /// Values a system passes as a UI indicator request's additional data (an int) to say which
    /// change made it; 0 is the default "no data".
    /// </summary>
    public static class IndicatorChangedValues
    {
        public const int CorpseResurrect = 1;
    }
}
