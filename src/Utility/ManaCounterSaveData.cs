/*
 * Saves a mana counter: object id, mana count, kill count and ManaDropData.
 */
using System;

namespace Utility
{
    [Serializable]
    public struct ManaCounterSaveData
    {
        public int objectId;
        public int manaCount;
        public int killCount;
        public ManaDropData manaDropData;
    }

}
