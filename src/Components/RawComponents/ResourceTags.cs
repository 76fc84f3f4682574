/*
 * Empty markers for resource sources and storages, including one restriction tag per resource,
 * tested only for presence.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    // Resource source and storage state tags.

    public struct SourceResourceEmpty : IComponentData
    {
    }

    public struct IronRestriction : IComponentData
    {
    }

    public struct StoneRestriction : IComponentData
    {
    }

    public struct WoodRestriction : IComponentData
    {
    }

    public struct OnStorage : IComponentData
    {
    }

    public struct IsFullStorage : IComponentData
    {
    }

    public struct IsEmptySource : IComponentData
    {
    }

    public struct CleanableDecoration : IComponentData
    {
    }
}
