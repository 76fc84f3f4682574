/*
 * Message component about a hunger death, with a flag telling whether a unit died.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    public struct HungerDeadMessage : IComponentData
    {
        public bool IsUnit;
    }
}
