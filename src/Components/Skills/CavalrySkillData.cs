/*
 * Component with one flag recording whether the cavalry attack has started, set by its
 * constructor.
 */
using Unity.Entities;

namespace Components.Skills
{
    [System.Serializable]
    public struct CavalrySkillData : IComponentData
    {
        public bool cavalryAttackStarted;

        public CavalrySkillData(bool cavalryAttackStarted)
        {
            this.cavalryAttackStarted = cavalryAttackStarted;
        }
    }
}
