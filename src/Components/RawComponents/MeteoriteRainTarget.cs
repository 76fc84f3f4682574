/*
 * Meteorite rain target data: an angle offset and a time value.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct MeteoriteRainTarget : IComponentData
    {
        public float angleOffset;
        public float time;
    }
}
