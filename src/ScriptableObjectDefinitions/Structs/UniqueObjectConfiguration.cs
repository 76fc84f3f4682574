/*
 * Nests the unique-object spawn data. A configuration holds an offset and several spawn circles.
 * Each circle holds a float2 range and an array of prefabs, and each prefab carries an identifier
 * and an int2 count range.
 */
using System;
using Attributes;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;

namespace ScriptableObjectDefinitions.Structs
{
    [Serializable]
    public struct UniqueObjects
    {
        public UniquePrefabData[] prefabs;
        public float2 circleRange;
    }   
    
    [Serializable]
    public struct UniqueObjectsConfiguration
    {
        public float2 circlesOffset;
        public UniqueObjects[] spawnCircles;
    }   
    
    [Serializable]
    public struct UniquePrefabData
    {
        [UniqueIdentifierReference]
        public int prefab;
        public int2 countOnMapRange;
    }
}
