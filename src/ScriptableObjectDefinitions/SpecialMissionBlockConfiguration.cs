/*
 * A titled block of special missions with a sprite. GetMissionById searches the missions of every
 * block.
 */
using Attributes;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    [System.Serializable]
    public class SpecialMissionBlockConfiguration
    {
        public string name;
        public Sprite sprite;
        public string blockTitle;
        public string blockDescription;

        
        public MissionConfiguration[] missions;
    }
}
