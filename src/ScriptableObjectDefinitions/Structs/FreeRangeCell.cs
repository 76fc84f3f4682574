/*
 * Marks one map cell, addressed by its integer position, as blocked or not.
 */
using System;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;

namespace ScriptableObjectDefinitions.Structs
{
    [Serializable]
    public struct FreeRangeCell
    {
        public int2 mapPosition;
        public bool blocked;
    }
}
