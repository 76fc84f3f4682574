/*
 * Three UnitSkillType values for a unit: the skills it can have, the ones enabled by default, and
 * the ones currently enabled.
 */
using System;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components.Skills
{
    [Serializable]
    public struct SkillsHeader
    {
        public EnumsStorage.UnitSkillType allSkillsForUnit;
        public EnumsStorage.UnitSkillType enabledByDefault;
        public EnumsStorage.UnitSkillType currentlyEnabledSkills;
    }

}
