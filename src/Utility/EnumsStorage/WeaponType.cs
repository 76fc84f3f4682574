namespace Utility.EnumsStorage
{
    /// <summary>
    /// Weapon classes, one column of the armor/weapon damage matrix each.
    /// </summary>
    public enum WeaponType
    {
        ColdWeapon = 0,
        SiegeWeapon = 1,
        DarkWeapon = 2
    }
}
