/*
 * Holds two integer prefab identifiers, one for men and one for women citizens, as one
 * serializable value.
 */
using UnityEngine;
using UnityEngine.Serialization;
using Attributes;

namespace ScriptableObjectDefinitions.Structs
{
    [System.Serializable]
    public struct CitizenPrefabReferenceSet
    {
        [UniqueIdentifierReference] public int manPrefab;
        [UniqueIdentifierReference] public int womanPrefab;
    }
}
