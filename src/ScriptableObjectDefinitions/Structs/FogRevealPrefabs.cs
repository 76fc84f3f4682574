/*
 * Holds two integer prefab identifiers for fog-reveal objects, each tagged with
 * UniqueIdentifierReference.
 */
using Attributes;
using UnityEngine;

namespace ScriptableObjectDefinitions.Structs
{
    [System.Serializable]
    public struct FogRevealPrefabs
    {
        [UniqueIdentifierReference] public int bossInMission5FogReveal;
        [UniqueIdentifierReference] public int deadTargetReveal;
    }
}
