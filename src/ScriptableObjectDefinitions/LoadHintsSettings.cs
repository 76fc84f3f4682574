/*
 * Editor asset of hint entries: each pairs a locale key with the DifficultyConfiguration values it
 * supports, and a separate string array holds the sandbox hints.
 */
using System;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "LoadHintsSettings", menuName = "DNO/Settings/Load Hints Settings", order = 0)]
    public class LoadHintsSettings : ScriptableObject
    {
        [Serializable]
        public struct LoadHintData
        {
            public string localeKey;

            public DifficultyConfiguration[] supportedMissions;
        }
        public LoadHintData[] hints;
        
        public string[] sandBoxHints;

    }
}
