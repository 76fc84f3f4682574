/*
 * Per-unit skill state: a fixed base delay between casts, the running countdown of that delay, and
 * bit flags for auto-cast and blocked skills.
 */
using System;
using Unity.Entities;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components.Skills
{
    [Serializable]
    public struct SkillsData : IComponentData
    {
        public readonly float castBetweenSkillsCooldownBase;
        
        //Mutable data
        public float castBetweenSkillsCooldown;
        public EnumsStorage.UnitSkillType autoCastSkillsState;
        public EnumsStorage.UnitSkillType blockedPerUnitSkills;
        
        /// <summary>
        /// True only when every bit of type is also set in autoCastSkillsState.
        /// </summary>
        public bool AutoCastEnabled(EnumsStorage.UnitSkillType type) => UtilityMethods.IsAllBitSet(autoCastSkillsState, type);

        /// <summary>
        /// The parameter fills the readonly base delay; the running delay starts at zero and
        /// auto-cast starts at None, while the blocked flags are copied as given.
        /// </summary>
        public SkillsData(float castBetweenSkillsCooldown, EnumsStorage.UnitSkillType blockedPerUnitSkills)
        {
            this.castBetweenSkillsCooldown = 0.0f;
            this.autoCastSkillsState = EnumsStorage.UnitSkillType.None;
            this.blockedPerUnitSkills = blockedPerUnitSkills;
            this.castBetweenSkillsCooldownBase = castBetweenSkillsCooldown;
        }
    }
}
