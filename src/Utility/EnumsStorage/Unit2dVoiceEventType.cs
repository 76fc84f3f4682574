namespace Utility.EnumsStorage
{
    /// <summary>
    /// Non-positional voice lines; the audio bridge keeps one priority slot per value.
    /// </summary>
    public enum Unit2dVoiceEventType
    {
        Select = 0,
        SelectBonus = 1,
        Confirm = 2,
        ConfirmBonus = 3,
        Action = 4,
        Attack = 5,
        TaskAttack = 6,
        Done = 7,
        Death = 8,
        SelfDestroy = 9,
        CurseGround = 10,
        SkillBerserk = 11,
        SkillBrander = 12,
        SkillExplosiveArrow = 13,
        SkillHorseDose = 14,
        SkillLastStand = 15,
        SkillMassHeal = 16,
        SkillPlayerResurrection = 17,
        SkillPlayerSummon = 18,
        SkillRage = 19,
        SkillSpeeds = 20
    }
}
