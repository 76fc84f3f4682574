/*
 * Holds the animal spawn entries and a fear range. The Range attribute keeps the fear range
 * between 10 and 30 in the inspector, and it defaults to 30.
 */
using ScriptableObjectDefinitions.Structs;
using UnityEngine;
using Utility.EnumsStorage;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "animalsConfigDefinition", menuName = "DNO/Settings/Animals Config", order = 0)]
    public class AnimalsConfiguration : ScriptableObject
    {
        [Space]
        public AnimalSpawn[] animals;
        [Range(10f, 30f)]
        public float fearRange = 30f;
    }
}
