using Unity.Collections;

namespace ScriptableObjectDefinitions.Structs
{
    /// <summary>
    /// Map-generation helpers shared by the world loader.
    /// </summary>
    public static class GameConstants
    {
        /// <summary>
        /// Marks the listed grass free-range cells in the per-cell buffer (one int per full-map
        /// cell, row by row): a listed cell gets 1, a listed but blocked cell stays 0, and cells
        /// outside the map are skipped.
        /// </summary>
        public static void ApplyGrassFreeRanges(ref int width, ref NativeArray<int> coveredGrassData,
            ref NativeList<FreeRangeCell> freeRangeCells)
        {
            for (var i = 0; i < freeRangeCells.Length; i++)
            {
                var cell = freeRangeCells[i];
                if (cell.blocked || cell.mapPosition.x < 0 || cell.mapPosition.y < 0 || cell.mapPosition.x >= width)
                {
                    continue;
                }
                var index = cell.mapPosition.y * width + cell.mapPosition.x;
                if (index < coveredGrassData.Length)
                {
                    coveredGrassData[index] = 1;
                }
            }
        }
    }
}
