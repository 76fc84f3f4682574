namespace Utility.EnumsStorage
{
    /// <summary>
    /// Animation slot numbers written to the _MMAnimationProperty_Type shader property. Systems also
    /// write some slots as literals: 1 is the idle slot, 5 to 8 the worker walk slots (5 plain, 6
    /// carrying, 7 carrying dirty wood), 13 and 14 the corpse deaths.
    /// </summary>
    public enum AnimationType
    {
        Static = 0,
        Idle1 = 1,
        Walk1 = 2,
        Action1 = 3,
        Action3 = 4,
        Walk = 5,
        Walk_ResourceBig = 6,
        Walk_Alt = 7,
        MoveShoot = 8,
        Idle = 9,
        Idle_ResourceBig = 10,
        Idle_Alt = 11,
        Action_Pickup = 12,
        Death = 13,
        Death_static = 14,
        Action_Alt = 15
    }
}
