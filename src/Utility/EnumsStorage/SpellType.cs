namespace Utility.EnumsStorage
{
    /// <summary>
    /// Player spells. The spell buttons send these numbers as ChangeSpellType parameters: meteorite 1,
    /// heal 2, summon 3, death ray 6, undead resurrection 7.
    /// </summary>
    public enum SpellType : byte
    {
        None = 0,
        Meteorite = 1,
        Heal = 2,
        Summon = 3,
        DeathRay = 6,
        UndeadResurrection = 7
    }
}
