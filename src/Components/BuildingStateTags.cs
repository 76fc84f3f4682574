/*
 * Declares field-less marker components, so the only state each one carries is whether an entity
 * has it; adding or removing the tag is the whole change.
 */
using Unity.Entities;

namespace Components
{
    // Building visual state tags.

    public struct HideWhileBuild : IComponentData
    {
    }

    public struct HideBeforeBuild : IComponentData
    {
    }

    public struct WorkLinkEnabled : IComponentData
    {
    }

    public struct HideAfterBuild : IComponentData
    {
    }

    public struct HideOnDestroy : IComponentData
    {
    }

    public struct Particles : IComponentData
    {
    }

    public struct PlaceMergeTag : IComponentData
    {
    }
}
