/*
 * Component holding an entity's integer object id.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct ObjectId : IComponentData
    {
        public int value;
    }
}
