/*
 * Editor-created asset whose whole content is an array of EnvironmentPrefabsElement entries, held
 * in the field named sizes, for world generation.
 */
using Unity.Mathematics;
using UnityEngine;
using Utility;
using Random = Unity.Mathematics.Random;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "environmentPrefabsSet", menuName = "DNO/Generation/World Generation Prefabs Set", order = 1)]
    public class EnvironmentPrefabsSet : ScriptableObject
    {
        public EnvironmentPrefabsElement[] sizes;
    }
}
