/*
 * Stores the entity to fight; the constructor only assigns it.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct FightTarget : IComponentData
    {
        public Entity Target;

        public FightTarget(Entity target)
        {
            Target = target;
        }
    }
}
