/*
 * Event describing a pickable resource to show: its 2D position, its amount and its
 * PickableResourceType.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    [Serializable]
    public struct PickableViewEvent : IComponentData
    {
        public float2 position;
        public int value;
        public PickableResourceType type;

        public PickableViewEvent(float2 position, int value, PickableResourceType type)
        {
            this.position = position;
            this.value = value;
            this.type = type;
        }
    }
}
