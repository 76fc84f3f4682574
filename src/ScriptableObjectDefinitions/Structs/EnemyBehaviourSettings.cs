/*
 * Holds an enemy search rectangle as a float2 and a separate search-radius override value.
 */
using System;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;

namespace ScriptableObjectDefinitions.Structs
{
    [Serializable]
    public struct EnemyBehaviourSettings
    {
        public float2 searchRect;
        public float searchRadiusOverride;
    }
}
