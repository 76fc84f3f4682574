/*
 * Serializable undead resurrection spell settings: cost, required obelisk level, an integer range,
 * and ids for target, final target and spawn effects.
 */
using System;
using Attributes;

namespace Components.Structs
{
    [Serializable]
    public struct UndeadResurrectionSpellData
    {
        public int cost;
        public int obeliskLevel;
        public int range;
        [UniqueIdentifierReference] public int target;
        [UniqueIdentifierReference] public int finalTarget;
        [UniqueIdentifierReference] public int spawnEffect;
    }
}
