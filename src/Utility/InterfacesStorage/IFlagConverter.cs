namespace Utility.InterfacesStorage
{
    /// <summary>
    /// Converts a flag enum to its int bits and back without boxing, so the flag containers can
    /// do bit maths on any enum through a converter struct.
    /// </summary>
    public interface IFlagConverter<TFlag> where TFlag : struct, System.Enum
    {
        public int Convert(TFlag flag);
        public TFlag Convert(int flag);
    }
}
