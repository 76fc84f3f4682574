using System;

namespace Utility.EnumsStorage
{
    /// <summary>
    /// Bit flags of one global map cell. A cell combines a terrain bit (Grass, Water, cliffs),
    /// the Walkable bit, overlay bits (forests, single objects, bushes), resource bits and state
    /// bits set during play (EmptySource, Reserved). Biome and resource definitions carry these
    /// masks as data, and cells are tested with IsAllBitSet or IsAnyBitSet.
    /// </summary>
    [Flags]
    public enum GlobalMapCellFlags
    {
        /// <summary>
        /// No bit set; also what the map reports for a cell outside it.
        /// </summary>
        None = 0,
        /// <summary>
        /// Same value as None; the map generator writes it for cells that take no part in a mask.
        /// </summary>
        Null = 0,
        /// <summary>
        /// Units may stand on the cell and buildings may be placed on it. Buildings clear it under
        /// their footprint.
        /// </summary>
        Walkable = 1 << 0,
        Grass = 1 << 1,
        Water = 1 << 2,
        /// <summary>
        /// Marks a cliff of any height; biome masks set it together with SmallCliff or BigCliff,
        /// so a building restricted to cliffs accepts both.
        /// </summary>
        Cliff = 1 << 3,
        SmallCliff = 1 << 4,
        BigCliff = 1 << 5,
        LightForest = 1 << 6,
        HardForest = 1 << 7,
        SingleTree = 1 << 8,
        SingleStone = 1 << 9,
        BerryBush = 1 << 10,
        /// <summary>
        /// Marks a resource deposit of any kind; resource masks set it together with the kind,
        /// so a building restricted to resources accepts every deposit.
        /// </summary>
        Resource = 1 << 11,
        StoneResource = 1 << 12,
        IronResource = 1 << 13,
        FishResource = 1 << 14,
        InfiniteStoneResource = 1 << 15,
        InfiniteIronResource = 1 << 16,
        /// <summary>
        /// Set on the cells of a deposit that has run out.
        /// </summary>
        EmptySource = 1 << 17,
        EnemyImmortalStructure = 1 << 18,
        /// <summary>
        /// Set while a worker has claimed the cell, for example for planting.
        /// </summary>
        Reserved = 1 << 19,
        /// <summary>
        /// Set by the map generator on every cell inside the playable square.
        /// </summary>
        InPlayableMap = 1 << 20,
    }
}
