/*
 * Component holding a single float progress value.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct Progress : IComponentData
    {
        public float Value;
    }
}
