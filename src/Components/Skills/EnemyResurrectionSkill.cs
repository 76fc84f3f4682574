/*
 * Resurrection skill settings: cast duration, apply delay, cooldown, maximum cast range, animation
 * type, effect id and effect lifetime.
 */
using System;
using Attributes;
using UnityEngine.Serialization;
using Utility.EnumsStorage;

namespace Components.Skills
{
    [Serializable]
    public struct EnemyResurrectionSkill
    {
        public float castDuration;
        public float applyDelay;
        public float cooldown;
        /// <summary>
        /// FormerlySerializedAs lets values saved under castRange load into castRangeMax.
        /// </summary>
        [FormerlySerializedAs("castRange")] public float castRangeMax;

        public AnimationType animationType;
        [UniqueIdentifierReference] public int effect;
        public float effectLifetime;
    }
}
