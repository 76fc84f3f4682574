/*
 * Request component for a construction helper: a referenced entity, an additional level count and
 * a vertical offset.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct ConstructionHelperRequest : IComponentData
    {
        public Entity reference;
        public int additionalLevelsCount;
        public float verticalOffset;
    }
}
