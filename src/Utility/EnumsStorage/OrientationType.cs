namespace Utility.EnumsStorage
{
    /// <summary>
    /// Quarter-turn orientation, clockwise from Top. Rotate/Add step the byte value modulo 4, and
    /// Constants.Rotations is indexed by it; Bottom (2) is the default building rotation.
    /// </summary>
    public enum OrientationType : byte
    {
        Top = 0,
        Right = 1,
        Bottom = 2,
        Left = 3
    }
}
