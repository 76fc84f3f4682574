/*
 * Component holding the object id of the previous level.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct PreviousLevel : IComponentData
    {
        public int objectId;
    }
}
