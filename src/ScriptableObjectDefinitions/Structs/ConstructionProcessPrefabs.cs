/*
 * Bundles seven integer prefab identifiers for construction: a dust effect, plus pillars and
 * scaffolds in corner, line and cell variants, each tagged with UniqueIdentifierReference.
 */
using Attributes;
using UnityEngine;

namespace ScriptableObjectDefinitions.Structs
{
    [System.Serializable]
    public struct ConstructionProcessPrefabs
    {
        [UniqueIdentifierReference] public int constructionDust;
        [UniqueIdentifierReference] public int cornerPillars;
        [UniqueIdentifierReference] public int linePillars;
        [UniqueIdentifierReference] public int cellPillars;
        [UniqueIdentifierReference] public int cornerScaffold;
        [UniqueIdentifierReference] public int lineScaffold;
        [UniqueIdentifierReference] public int cellScaffold;
    }
}
