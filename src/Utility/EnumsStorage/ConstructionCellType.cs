using System;

namespace Utility.EnumsStorage
{
    /// <summary>
    /// Per-cell construction flags. ConstructionCellTypeConverter keeps only the low 8 bits, so the
    /// construction jobs share eight bits, and the names the different jobs use for the same meaning
    /// stand for the same bit.
    /// </summary>
    [Flags]
    public enum ConstructionCellType : byte
    {
        Allowed = 1 << 0,
        Allow = Allowed,
        IsEmpty = Allowed,
        IsRubble = Allowed,
        CanPlaceReserved = Allowed,
        Walkable = Allowed,
        Path = Allowed,
        ConstructionAvailable = Allowed,
        SectionMerge = Allowed,
        Blocked = 1 << 1,
        Forbidden = Blocked,
        Disallow = Blocked,
        IsObstacle = Blocked,
        NonConstructibleArea = Blocked,
        Building = 1 << 2,
        IsBlockingBuilding = Building,
        Selected = Building,
        Wall = 1 << 3,
        Section = Wall,
        Disabled = Wall,
        IsBarricade = Wall,
        Target = 1 << 4,
        Placement = Target,
        SectionPreview = Target,
        Buildable = Target,
        CanBeInstantiate = 1 << 5,
        InFog = 1 << 6,
        Construction = 1 << 7
    }
}
