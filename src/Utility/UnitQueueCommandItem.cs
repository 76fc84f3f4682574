/*
 * One queued unit command: group id, target point, a reference id, the command type, the source
 * skill and a direction. Point and direction are 2D, and the target can be a point or a referenced
 * object.
 */
using Unity.Entities;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Utility
{
    [System.Serializable]
    public struct UnitQueueCommandItem
    {
        public int groupId;
        public float2 point;
        public int referenceId;
        public UnitQueueCommandType commandType;
        public UnitSkillType sourceSkill;
        public float2 direction;
    }
}
