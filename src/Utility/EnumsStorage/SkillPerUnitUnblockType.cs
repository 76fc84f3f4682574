namespace Utility.EnumsStorage
{
    /// <summary>
    /// What unblocks a per-unit skill.
    /// </summary>
    public enum SkillPerUnitUnblockType
    {
        None = 0,
        Health = 1,
        Custom = 2
    }
}
