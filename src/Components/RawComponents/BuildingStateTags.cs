/*
 * Empty markers for a building's current phases; several can sit on one entity at once, and
 * nothing here makes them exclusive.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    // Building and construction state tags.

    public struct InConstruction : IComponentData
    {
    }

    public struct Selected : IComponentData
    {
    }

    public struct InUpgrade : IComponentData
    {
    }

    public struct InTraining : IComponentData
    {
    }

    public struct InRepair : IComponentData
    {
    }

    /// <summary>
    /// A custom tag, not Unity's Disabled, so entities that carry it still match ordinary queries
    /// unless a query excludes it.
    /// </summary>
    public struct InternalDisable : IComponentData
    {
    }

    public struct ConstructionOnPause : IComponentData
    {
    }

    public struct AutoRepair : IComponentData
    {
    }

    public struct CurrentFarmFieldForConstruction : IComponentData
    {
    }

    public struct Damaged : IComponentData
    {
    }

    public struct ResearchObjectLock : IComponentData
    {
    }

    public struct GateStateImmediate : IComponentData
    {
    }

    public struct Hovered : IComponentData
    {
    }

    public struct OilTrapTrigger : IComponentData
    {
    }

    public struct OilTrapVisual : IComponentData
    {
    }

    public struct TrapTag : IComponentData
    {
    }

    /// <summary>
    /// An entity holds a tag at most once, so adding ConstructionQueueChanged, RefreshParticles or
    /// ForceWorkerPlaceReorder again before removal records nothing extra.
    /// </summary>
    public struct ConstructionQueueChanged : IComponentData
    {
    }

    public struct HighlighterEnabled : IComponentData
    {
    }

    public struct RefreshParticles : IComponentData
    {
    }

    public struct ForceWorkerPlaceReorder : IComponentData
    {
    }
}
