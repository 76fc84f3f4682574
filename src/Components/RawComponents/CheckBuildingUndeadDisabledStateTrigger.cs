/*
 * Holds one target entity for a trigger component; the constructor only stores the entity it is
 * given.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    [Serializable]
    public struct CheckBuildingUndeadDisabledStateTrigger : IComponentData
    {
        public Entity Target;

        public CheckBuildingUndeadDisabledStateTrigger(Entity target)
        {
            Target = target;
        }
    }
}
