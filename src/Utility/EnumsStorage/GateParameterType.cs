namespace Utility.EnumsStorage
{
    /// <summary>
    /// AllGateOpenClose parameter: the main buttons send 0 to open every gate and 1 to close them.
    /// </summary>
    public enum GateParameterType
    {
        Open = 0,
        Close = 1
    }
}
