/*
 * The base asset for an object: prefab id, texts, prefab and icon, with prefabId shown read-only
 * in the inspector.
 */
using Attributes;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    [System.Serializable]
    public class ObjectBaseDefinition : ScriptableObject
    {
        [InspectorReadOnly] public int prefabId;
        public string description;
        public string friendlyName;
        public GameObject prefabRef;
        public Sprite iconRef;
    }
}
