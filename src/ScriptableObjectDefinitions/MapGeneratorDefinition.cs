/*
 * Editor asset that wraps a single MapGeneratorData value, created from the World Generation
 * Preset menu entry.
 */
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "worldGenerationPreset", menuName = "DNO/Generation/World Generation Preset", order = 1)]
    public class MapGeneratorDefinition : ScriptableObject
    {
        public Structs.MapGeneratorData data;
    }
}
