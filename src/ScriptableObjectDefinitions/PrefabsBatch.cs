/*
 * An asset grouping object definitions into one list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "prefabsBatch", menuName = "DNO/Settings/Prefabs Batch",
        order = 0)]
    public class PrefabsBatch : ScriptableObject
    {
        /// <summary>
        /// Starts as an empty list, so a fresh asset never holds null here.
        /// </summary>
        [SerializeField] public List<ObjectBaseDefinition> prefabs = new List<ObjectBaseDefinition>();
    }
}
