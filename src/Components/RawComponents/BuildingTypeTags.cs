/*
 * TowerData has no fields despite its name; both types are empty tags.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    // Building kind tags.

    public struct TowerData : IComponentData
    {
    }

    public struct Section : IComponentData
    {
    }
}
