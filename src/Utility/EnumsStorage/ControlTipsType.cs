namespace Utility.EnumsStorage
{
    /// <summary>
    /// Which control-tips panel is shown; Non and None both mean no panel.
    /// </summary>
    public enum ControlTipsType
    {
        None = 0,
        Non = None,
        UnitControl = 1,
        Construction = 2,
        SectionConstruction = 3,
        TrapsConstruction = 4,
        CopyBuilding = 5,
        CopyBuildingAndSetFlag = 6,
        SetFlag = 7,
        SandboxBrush = 8
    }
}
