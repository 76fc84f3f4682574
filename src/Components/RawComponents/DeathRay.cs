/*
 * Death ray state with two time values, to end and to effect, plus a fixed flag.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct DeathRay : IComponentData
    {
        public float timeToEnd;
        public float timeToEffect;
        public bool isFixed;
    }
}
