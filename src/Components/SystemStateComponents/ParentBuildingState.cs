/*
 * System-state component holding an Entity; it persists until explicitly removed.
 */
using System;
using Unity.Entities;

namespace Components.SystemStateComponents
{
    [Serializable]
    public struct ParentBuildingState : ISystemStateComponentData
    {
        public Entity value;
    }
}
