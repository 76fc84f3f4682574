/*
 * Component marking hunger, holding the time at which the hungry state ends.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct Hungry: IComponentData
    {
        public float hungryEndTime;
    }
}
