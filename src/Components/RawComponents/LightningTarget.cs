/*
 * Marks an entity as a lightning target, with one float time value.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct LightningTarget : IComponentData
    {
        public float time;
    }
}
