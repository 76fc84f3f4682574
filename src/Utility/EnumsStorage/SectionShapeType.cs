namespace Utility.EnumsStorage
{
    /// <summary>
    /// Wall section shapes by their neighbours: straight, corner, tee, cross.
    /// </summary>
    public enum SectionShapeType : byte
    {
        SectionI = 0,
        SectionL = 1,
        SectionT = 2,
        SectionX = 3
    }
}
