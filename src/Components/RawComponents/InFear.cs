/*
 * Component marking fear, holding a single float fear cooldown.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct InFear: IComponentData
    {
        public float fearCooldown;
    }
}
