/*
 * Describes one map object to place: its placement and its stored food, wood, stone, iron and
 * bones amounts. It also holds an object identifier and count for a tower, and a spawn group,
 * index and radius.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine.Serialization;

namespace ScriptableObjectDefinitions.Structs
{
    [Serializable]
    public struct MapObjectSpawn
    {
        public MapObjectPlacement placement;
        
        public int storedFood;
        public int storedWood;
        public int storedStone;
        public int storedIron;
        public int storedBones;
        
        public int objectIdOnTower;
        public int countOnTower;
        
        public int spawnGroup;
        public int spawnIndex;
        public float spawnRadius;
    }   
}
