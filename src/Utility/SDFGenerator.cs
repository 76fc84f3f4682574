/*
 * Builds a signed distance field over a row-major cell map. For each cell it finds the Euclidean
 * distance, in cells, to the nearest cell whose Water flag differs from its own. The value is
 * positive for water cells and negative for all other cells.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using System.Runtime.CompilerServices;

namespace Utility
{
    [BurstCompile]
    public static class SDFGenerator
    {
        [BurstCompile]
        public static unsafe void GenerateBurstCompiled([ReadOnly, NoAlias] EnumsStorage.GlobalMapCellFlags* fullCellMap,
                                                        [WriteOnly, NoAlias] float* result, int count, int mapWidth)
        {
            for (int i = 0; i < count; ++i)
            {
                bool isWater = fullCellMap[i].IsAnyBitSet(EnumsStorage.GlobalMapCellFlags.Water);
                float water = isWater ? 1 : -1;

                // The flat index is split into column and row. For example, with mapWidth 4, i = 6
                // gives (2, 1).
                var pixelIndex = new int2() { x = i % mapWidth, y = i / mapWidth };
                // This start value is the result when no cell of the other kind exists: every cell
                // then gets mapWidth squared times its sign.
                float minDistance = (float)mapWidth * mapWidth;

                // The search is brute force: each cell is compared with every other cell, so the
                // cost grows with count squared.
                for (int c = 0; c < count; ++c)
                {
                    if (i == c || fullCellMap[c].IsAnyBitSet(EnumsStorage.GlobalMapCellFlags.Water) == isWater)
                    {
                        continue;
                    }

                    int2 compareIndex = new int2() { x = c % mapWidth, y = c / mapWidth };
                    float distance = math.distance(pixelIndex, compareIndex);
                    if (distance < minDistance)
                    {
                        minDistance = distance;
                    }
                }

                result[i] = minDistance * water;
            }
        }
    }
}
