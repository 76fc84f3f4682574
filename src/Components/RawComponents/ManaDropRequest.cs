/*
 * Requests a drop of the object with objectId, with its bounds given as a single float4.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    [Serializable]
    public struct ManaDropRequest : IComponentData
    {
        public int objectId;
        public float4 dropBound;

        public ManaDropRequest(int objectId, float4 dropBound)
        {
            this.objectId = objectId;
            this.dropBound = dropBound;
        }
    }
}
