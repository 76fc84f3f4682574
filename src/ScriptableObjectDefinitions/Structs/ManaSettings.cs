/*
 * Mana drop settings: a prefab identifier, a chance limited to 0–1 in the Inspector, and a maximum
 * count limited to 1–20.
 */
using System;
using Attributes;
using UnityEngine;


namespace ScriptableObjectDefinitions.Structs
{
    [Serializable]
    public struct ManaSettings
    {	
        [UniqueIdentifierReference(false)] public int prefabId;
        
        [Range(0f, 1f)] public float dropChance;
        [Range(1, 20)] public int maxDropCount;
    }
}
