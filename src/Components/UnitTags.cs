/*
 * Declares empty Unity ECS component structs that carry no data, so an entity is marked only by
 * having or lacking one, and queries select or exclude entities by these markers.
 */
using Unity.Entities;

namespace Components
{
    // Unit kind and state tags.

    public struct IsInside : IComponentData
    {
    }

    public struct Unit : IComponentData
    {
    }

    public struct ToInside : IComponentData
    {
    }

    public struct WithFinalWave : IComponentData
    {
    }

    public struct SiegeUnit : IComponentData
    {
    }

    public struct Archer : IComponentData
    {
    }

    public struct DetectableObject : IComponentData
    {
    }

    public struct FormationViewAnimated : IComponentData
    {
    }

    public struct SpecialUnitTag : IComponentData
    {
    }

    public struct UnitTrainerFlag : IComponentData
    {
    }
}
