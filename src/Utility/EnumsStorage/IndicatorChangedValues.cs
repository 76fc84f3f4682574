namespace Utility.EnumsStorage
{
    /// <summary>
    /// Global values of a UI indicator that a system changes.
    /// </summary>
    public enum IndicatorChangedValues
    {
        CorpseResurrect = 0
    }
}
