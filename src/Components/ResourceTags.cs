/*
 * One empty tag per resource kind; an entity's kind is known only from which tag it has.
 */
using Unity.Entities;

namespace Components
{
    // Resource kind tags of resource stacks, sources and pickables.

    public struct Food : IComponentData
    {
    }

    public struct Iron : IComponentData
    {
    }

    public struct SpiritStorage : IComponentData
    {
    }

    public struct Stone : IComponentData
    {
    }

    public struct Wood : IComponentData
    {
    }

    public struct Bone : IComponentData
    {
    }

    /// <summary>
    /// FoodSource is a separate type from Food, so a query on Food finds no sources; Iron and
    /// IronSource, and Stone and StoneSource, split the same way.
    /// </summary>
    public struct FoodSource : IComponentData
    {
    }

    public struct HealPickable : IComponentData
    {
    }

    public struct IronSource : IComponentData
    {
    }

    public struct MissionPickable : IComponentData
    {
    }

    public struct StoneSource : IComponentData
    {
    }
}
