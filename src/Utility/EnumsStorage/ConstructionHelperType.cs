namespace Utility.EnumsStorage
{
    /// <summary>
    /// Construction helper visuals.
    /// </summary>
    public enum ConstructionHelperType
    {
        Scaffold = 0,
        Dust = 1,
        SmallPillar = 2
    }
}
