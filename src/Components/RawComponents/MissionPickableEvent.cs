/*
 * Event component reporting a picked mission object by its id and a count.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct MissionPickableEvent : IComponentData
    {
        public int objectId;
        public int count;
    }
}
