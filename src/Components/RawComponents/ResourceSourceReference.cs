/*
 * Component linking an entity to its resource source entity.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct ResourceSourceReference : IComponentData
    {
        public Entity sourceReference;
    }
}
