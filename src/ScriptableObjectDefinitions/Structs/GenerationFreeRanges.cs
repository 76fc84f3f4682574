/*
 * GenerationFreeRangeParams is one reusable block of radius and noise values. GenerationFreeRanges
 * holds three of these blocks (common, trees and berry) under Inspector headers, plus a shared
 * offset and a flag about placing unique objects. Editing the shared block type changes all three
 * sets at once.
 */
using System;
using UnityEngine;

namespace ScriptableObjectDefinitions.Structs
{
    [Serializable]
    public struct GenerationFreeRangeParams
    {
        public Unity.Mathematics.int2 freeRangeRadius;
        public float freeRangeNoiseStrength;
        public float freeRangeNoiseScale;
        public float freeRangeFalloff;
    }

    [Serializable]
    public struct GenerationFreeRanges
    {
        public bool prohibitPlacingUniqueObjects;
        
        [Header("Free range common")]
        public GenerationFreeRangeParams freeRangeCommon;

        [Header("Free range trees")]
        public GenerationFreeRangeParams freeRangeTree;
        [Header("Free range berry")]
        public GenerationFreeRangeParams freeRangeBerry;

        public Unity.Mathematics.float2 freeRangeOffset;
    }
}
