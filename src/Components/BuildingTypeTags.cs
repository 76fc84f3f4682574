/*
 * Gives every building kind its own empty component type, so systems can match a kind with a query
 * filter or HasComponent instead of comparing a stored value.
 */
using Unity.Entities;

namespace Components
{
    // Building kind tags added by the building proxies.

    public struct TownHall : IComponentData
    {
    }

    public struct BuilderHouse : IComponentData
    {
    }

    public struct FisherHouse : IComponentData
    {
    }

    public struct Market : IComponentData
    {
    }

    public struct BerryPickerHouse : IComponentData
    {
    }

    public struct GravediggerHouse : IComponentData
    {
    }

    public struct IronMine : IComponentData
    {
    }

    public struct SawmillHouse : IComponentData
    {
    }

    public struct StoneMine : IComponentData
    {
    }

    public struct SoulMine : IComponentData
    {
    }

    public struct Tavern : IComponentData
    {
    }

    public struct Workshop : IComponentData
    {
    }

    public struct ForesterHouse : IComponentData
    {
    }

    public struct House : IComponentData
    {
    }

    /// <summary>
    /// Despite the Data suffix, this is an empty tag like its neighbours; there are no values to
    /// read.
    /// </summary>
    public struct ResearchProducerData : IComponentData
    {
    }

    public struct Barraks : IComponentData
    {
    }

    public struct Scaffold : IComponentData
    {
    }

    public struct Dust : IComponentData
    {
    }

    public struct Pillar : IComponentData
    {
    }

    public struct EngineerGuild : IComponentData
    {
    }

    public struct Fountain : IComponentData
    {
    }

    public struct RitualCircleTag : IComponentData
    {
    }

    public struct Stables : IComponentData
    {
    }

    /// <summary>
    /// A different type from IronMine, so a query on IronMine does not match an entity that carries
    /// only InfiniteIronMine; InfiniteStoneMine and StoneMine split the same way.
    /// </summary>
    public struct InfiniteIronMine : IComponentData
    {
    }

    public struct InfiniteStoneMine : IComponentData
    {
    }

    public struct Obelisk : IComponentData
    {
    }

    /// <summary>
    /// Likewise separate from TownHall; code that must treat both as a town hall has to test for
    /// each.
    /// </summary>
    public struct TownHallAlternative : IComponentData
    {
    }

    public struct University : IComponentData
    {
    }

    public struct Granary : IComponentData
    {
    }
}
