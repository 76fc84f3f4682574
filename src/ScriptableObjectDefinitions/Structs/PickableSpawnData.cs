/*
 * Describes how a pickable object spawns: its identifier, a spawn type, a count and chance for
 * random mode (chance limited to 0–1 in the Inspector), and per-group and min/max group counts.
 */
using System;
using Attributes;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace ScriptableObjectDefinitions.Structs
{
    [Serializable]
    public struct PickableSpawnData
    {
        [UniqueIdentifierReference(false)] 
        public int objectId;

        public EnumsStorage.PickableSpawnType spawnType;
        
        public int randomMaxCount;
        [UnityEngine.Range(0f, 1f)]
        public float randomChance;
        
        public int perGroupCount;
        public int minGroupCount;
        public int maxGroupCount;
    }   
}
