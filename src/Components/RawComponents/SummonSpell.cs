/*
 * SummonSpell holds a summon in progress, next summon time, remaining count, position and radius
 * factor; SummonSpellPoint holds one summon position and its time.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    [Serializable]
    public struct SummonSpell : IComponentData
    {
        public float timeForNextSummon;
        public int remainingCount;
        public float3 position;
        public float radiusFactor;
    }
    
    [Serializable]
    public struct SummonSpellPoint : IComponentData
    {
        public float3 position;
        public float timeForSummon;
    }
}
