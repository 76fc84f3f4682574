/*
 * Serializable disease tuning values, plus two runtime fields hidden from the Inspector.
 */
using Unity.Mathematics;
using UnityEngine;

namespace ScriptableObjectDefinitions.Structs
{
    [System.Serializable]
    public struct DiseaseConfiguration
    {
        public float2 spawnRange;
        public float2 lifetime;
        [Range(0f, 1f)] public float spawnChance;
        [Range(0f, 1f)] public float mortalityChance;
        public float immunityPercent;
        [Range(0f, 1f)] public float spreadChance;
        public float spreadRadius;
        [Range(0f, 1f)] public float generatingImmunityChance;
        public float2 immunityLifetime;
    
        /// <summary>
        /// Because the struct is a value type, each copy carries its own startTime and processed,
        /// and writes to a copy don't reach the original.
        /// </summary>
        [HideInInspector] public float startTime;
        [HideInInspector] public bool processed;
    }   
}
