/*
 * Describes an initial army: a spawn type and center, a unit count and a prefab identifier. It
 * also has extra fields that attributes tie to either the Formation or the Random spawn type.
 */
using System;
using Attributes;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;

namespace ScriptableObjectDefinitions.Structs
{
    [Serializable]
    public struct InitialArmyData
    {
        public InitialArmySpawnType spawnType;
        public float2 spawnCenterPosition;
        
        [ValueDependField(nameof(spawnType), InitialArmySpawnType.Formation)] 
        public int formationWidth;
        [ValueDependField(nameof(spawnType), InitialArmySpawnType.Formation)] 
        public float formationDensity;
        /// <summary>
        /// FormerlySerializedAs lets values saved under the misspelled name formationAngel keep
        /// loading.
        /// </summary>
        [ValueDependField(nameof(spawnType), InitialArmySpawnType.Formation)][FormerlySerializedAs("formationAngel")]
        public float formationAngle;
        
        [ValueDependField(nameof(spawnType), InitialArmySpawnType.Random)]
        [Range(1, 100)]
        public float spawnRadius;
        
        public int count;
        [UniqueIdentifierReference] public int prefab;
    }

    /// <summary>
    /// Unity stores this enum by its integer value, so renumbering Random or Formation would change
    /// what saved data means.
    /// </summary>
    [Serializable]
    public enum InitialArmySpawnType
    {
        Random = 0,
        Formation = 1
    }
}
