/*
 * Saved unit commands: the save object ties a reference id to an array of command items, and the
 * array keeps their stored order.
 */
using Unity.Mathematics;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;

namespace Utility {
    [System.Serializable]
    public class UnitQueueCommandSave {
        public int referenceId;
        public UnitQueueCommandItem[] commands;
    }
    
    [System.Serializable]
    public struct UnitQueueCommandItem {
        public int groupId;
        public float2 point;
        public int referenceId;
        public UnitQueueCommandType commandType;
        public UnitSkillType sourceSkill;
        public float2 direction;
    }
}
