/*
 * Component storing an entity's OrientationType value.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Components.RawComponents
{
    [Serializable]
    public struct Orientation : IComponentData
    {
        public OrientationType value;
    }
}
