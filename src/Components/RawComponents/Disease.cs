/*
 * Disease holds the active disease index and end time; DiseaseImmunity is a buffer of index and
 * end time pairs with two kept inline.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct Disease : IComponentData
    {
        public int Index;
        public float DiseaseEndTime;
    }
    
    [InternalBufferCapacity(2)]
    public struct DiseaseImmunity : IBufferElementData
    {
        public int Index;
        public float EndTime;
    }
}
