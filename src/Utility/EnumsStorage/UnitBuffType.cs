namespace Utility.EnumsStorage
{
    /// <summary>
    /// Auto-cast toggles; the value is the UnitSkillType bit that UnitAutoCast receives.
    /// </summary>
    public enum UnitBuffType
    {
        AutoHealPlayer = (int)UnitSkillType.Heal,
        PlayerAutoResurrection = (int)UnitSkillType.PlayerResurrection
    }
}
