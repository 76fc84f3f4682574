namespace Utility.EnumsStorage
{
    /// <summary>
    /// Ambient sound template of a map.
    /// </summary>
    public enum SoundBiome
    {
        Default = 0,
        Capital = 1,
        Cave = 2,
        Fall = 3,
        Sea = 4,
        Snow = 5,
        Swamp = 6,
        Tropic = 7,
        Undead = 8
    }
}
