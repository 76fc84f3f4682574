/*
 * Editor asset naming a single prefab by its integer identifier, for soul stone source generation.
 */
using Attributes;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "soulStoneSourcePrefabsSet", menuName = "DNO/Generation/World Generation Soul Source Prefabs Set", order = 1)]
    public class SoulStoneSourcePrefabsSet : ScriptableObject
    {
        [UniqueIdentifierReference(false)] 
        public int prefab;
    }
}
