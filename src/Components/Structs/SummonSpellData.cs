/*
 * Serializable summon spell settings: cost and obelisk level, a radius factor per unit, target,
 * final-target and light ids, a creature count and prefab id, and three timings for the process,
 * the summon itself and the visual effect before it.
 */
using System;
using Attributes;

namespace Components.Structs
{
    [Serializable]
    public struct SummonSpellData
    {
        public int summonCost;
        public int summonObeliskLevel;
        public float summonRadiusPerUnitFactor;
        [UniqueIdentifierReference] public int summonTarget;
        [UniqueIdentifierReference] public int summonFinalTarget;
        [UniqueIdentifierReference] public int summonLight;
        public int summonCount;
        public float summonProcessTime;
        public float summonTime;
        public float preSummonVfxTime;
        [UniqueIdentifierReference] public int summonCreaturePrefab;

    }
}
