/*
 * Dynamic buffer element describing one queued unit command: a group id, the command and source
 * skill types, and a point, direction and entity. The three Create overloads fill the point and
 * direction, the entity alone, or the entity and point.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Components.RawComponents.FightComponents
{
    /// <summary>
    /// A capacity of 0 keeps no elements inside the chunk, so every element of this buffer is
    /// stored in memory outside it.
    /// </summary>
    [Serializable]
    [InternalBufferCapacity(0)]
    public struct UnitQueueCommand : IBufferElementData
    {
        public int groupId;
        public float2 point;
        public float2 direction;
        public Entity entity;
        public UnitSkillType sourceSkill;
        public UnitQueueCommandType commandType;

        public static UnitQueueCommand Create(int groupId, UnitQueueCommandType commandType, UnitSkillType sourceSkill,
            float2 point, float2 direction)
        {
            return new UnitQueueCommand
            {
                point = point,
                direction = direction,
                groupId = groupId,
                sourceSkill = sourceSkill,
                entity = Entity.Null,
                commandType = commandType
            };
        }

        public static UnitQueueCommand Create(int groupId, UnitQueueCommandType commandType, UnitSkillType sourceSkill, Entity e)
        {

            // Entity-only command: both point components are set to -999 and the direction is left
            // at (0, 0).
            return new UnitQueueCommand
            {
                point = -999.0f,
                groupId = groupId,
                sourceSkill = sourceSkill,
                entity = e,
                commandType = commandType
            };
        }
        
        public static UnitQueueCommand  Create(int groupId, UnitQueueCommandType commandType, UnitSkillType sourceSkill, Entity e, float2 point)
        {
            // Direction is left at (0, 0) here; only the first overload sets it.
            return new UnitQueueCommand
            {
                point = point,
                groupId = groupId,
                sourceSkill = sourceSkill,
                entity = e,
                commandType = commandType
            };
        }
    }
}
