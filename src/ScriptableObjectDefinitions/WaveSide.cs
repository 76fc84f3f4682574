using System;

namespace ScriptableObjectDefinitions {
    /// <summary>
    /// Flags enum of wave sides. Each side is one bit, Random is 0 (no bits set), and All combines
    /// the four sides, giving 2+4+8+16 = 30.
    /// </summary>
    [Flags]
    public enum WaveSide : byte {
        Random = 0,
        North = 0b0_0000_0010, //2,
        East = 0b0_0000_0100,  //4,
        West = 0b0_0000_1000,  //8,
        South = 0b0_0001_0000, //16,
        All = North | East | West | South
    }
}
