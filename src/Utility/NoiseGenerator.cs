/*
 * Builds a row-major height map from seeded multi-octave Perlin noise, then replaces each raw
 * height with a biome height picked by the cell's rank among all cells, so each biome gets a fixed
 * share of the map. Three override passes then run in fixed order, each able to overwrite the one
 * before: free ranges blend cells toward biomHeight around offset centers, the overrides list sets
 * exact values, and freeRangeCells are set to biomHeight. An optional overlay map with
 * allowedRange can force cells to 1 before ranking. The single-biome overload wraps its biome in
 * an array.
 */
using System;
using ScriptableObjectDefinitions.Structs;
using Unity.Mathematics;
using UnityEngine;
using Random = System.Random;

namespace Utility
{
    public static class NoiseGenerator
    {
        /// <summary>
        /// ниже 0.1 генерация равнин на полугексе имеет промежутки из-за m_rateNoiseTerrainHeight = 0.1f;
        /// </summary>
        public static float[] GenerateNoiseMap(int mapWidth, int mapHeight, int seed, float scale, int octaves,
            float persistence, float lacunarity, Vector2 offset, GenerationFreeRanges[] freeRanges,
            System.Collections.Generic.List<FreeRangeCell> freeRangeCells,
            EnumsStorage.GenerationFreeRangeType freeRangeType,
            float biomHeight, BiomType[] bioms,
            System.Collections.Generic.List<(int, float)> overrides, float2 allowedRange = new(), float[] overlayNoiseMap = null, bool halfSize = true)
        {
            // Cell (x, y) lives at index y * mapWidth + x, the layout every later pass relies on.
            var noiseMap = new float[mapWidth * mapHeight];

            // A seeded System.Random makes the octave offsets, and so the whole map, repeat for
            // the same seed and octave count.
            Random rand = new(seed);

            var octaveOffsets = new float2[octaves];
            for (int i = 0; i < octaves; i++)
            {
                // Next(-10000, 10000) yields -10000 to 9999; the offsets shift each octave to a
                // different region of the noise field.
                var offsetX = rand.Next(-10000, 10000) + offset.x;
                var offsetY = rand.Next(-10000, 10000) + offset.y;
                octaveOffsets[i] = new float2(offsetX, offsetY);
            }

            // This is to prevent division by zero when generating a new noise map.
            if (scale <= 0)
            {
                scale = 0.0001f;
            }

            var halfWidth = mapWidth / 2f;
            var halfHeight = mapHeight / 2f;
            // These are temporary variables used when remapping height values.
            var remap = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, float>>();

            for (int i = 0; i < mapWidth * mapHeight; i++)
            {
                var x = i % mapWidth;
                var y = i / mapWidth;
                var amplitude = 1f;
                var frequency = 1f;
                float noiseHeight = 0;

                // Coordinates are centered on the map middle before dividing by scale, so changing
                // scale zooms around the center rather than a corner.
                var position = new float2((x - halfWidth) / scale, (y - halfHeight) / scale);
                for (int j = 0; j < octaves; j++)
                {
                    // math.mad(a, b, c) is a * b + c, so each octave adds (cnoise * 2 - 1) *
                    // amplitude; with persistence 0.5 and lacunarity 2, the octaves use amplitudes
                    // 1, 0.5, 0.25 at frequencies 1, 2, 4.
                    noiseHeight = math.mad(math.mad(noise.cnoise(position * frequency + octaveOffsets[j]), 2, -1),
                        amplitude, noiseHeight);

                    amplitude *= persistence;
                    frequency *= lacunarity;
                }

                //Кладем сюда новый массив шумов (с пляжами) и на основе этого делаем наложения и проверки в диапазоне allowedRange
                if (math.any(allowedRange != new float2()) && overlayNoiseMap != null && (overlayNoiseMap[i] <= allowedRange.x || overlayNoiseMap[i] > allowedRange.y))
                    noiseHeight = 1;

                // A cell whose overlay value lies outside (allowedRange.x, allowedRange.y] now
                // holds 1, which ranks it among the highest; the overlay is read only when
                // allowedRange is non-zero and overlayNoiseMap is given, and it must then cover
                // every index.
                noiseMap[i] = noiseHeight;
                remap.Add(new System.Collections.Generic.KeyValuePair<int, float>(i, noiseHeight));
            }

            // Sort the tempList from low value to high value using float.CompareTo:
            remap.Sort((a, b) => a.Value.CompareTo(b.Value));
            // After the sort, a cell's position in remapped is its rank by raw height; List.Sort
            // is unstable, so cells with equal heights may come out in any order.
            var remapped = remap.ToArray();

            // Biome percentages determined from their height value. The height is exponentially sharper when Persistence is < 0.4f.
            var percentages = new float[bioms.Length];

            // Walks the biome bands from the lowest, adding each band's cell count to the running
            // total until the rank fits, then writes that band's height; a rank beyond the last
            // band keeps its raw noise value, and recursion depth is at most the biome count.
            void RecursivePercentageCheck(int forRemapValueIndex, float biomHeightForRemap, float totalPercentage, int currentPercentageIndex)
            {
                if (forRemapValueIndex <= totalPercentage)
                {
                    noiseMap[remapped[forRemapValueIndex].Key] = biomHeightForRemap;
                    return;
                }

                if (currentPercentageIndex + 1 < percentages.Length)
                {
                    RecursivePercentageCheck(forRemapValueIndex, bioms[currentPercentageIndex + 1].height,
                        totalPercentage + percentages[currentPercentageIndex + 1], currentPercentageIndex + 1);
                }
            }

            // Biome heights act as ascending cumulative fractions and bioms needs at least one
            // entry; with 100 cells and heights 0.3, 0.7, 1.0 the bands hold 30, 40, 30, so ranks
            // 0 to 30 get 0.3, 31 to 70 get 0.7 and 71 to 99 get 1.0.
            percentages[0] = remapped.Length * bioms[0].height;
            for (int i = 1; i < bioms.Length; i++)
            {
                percentages[i] = remapped.Length * (bioms[i].height - bioms[i - 1].height);
            }

            // Write all available heights to the noise map.
            for (int i = 0; i < remapped.Length; i++)
            {
                // Start this recursive function with the lowest height and total percentage value.
                RecursivePercentageCheck(i, bioms[0].height, percentages[0], 0);
            }

            //Free Ranges Next to the spawn and unique cells override
            // Generate the origin radius of the level.
            // Get the distance the radius should fall off to.
            // Get the noise map Perlin value offset by the origin propagation so no patterns emerge at communal corners.

            if (freeRanges.Length != 0)
            {
                // freeRanges must be non-null; each range is applied in turn on top of the map
                // left by the previous one.
                for (int i = 0; i < freeRanges.Length; i++)
                {
                    int2 freeRadius = new();
                    float noiseScale = 0f;
                    float noiseStrength = 0f;
                    float noisePower = 0f;
                    float2 rangeOffset = new();

                    // The type picks which settings block to read; Tree and every non-Bush type
                    // halve the radius and offset, while Bush uses them at full size.
                    switch (freeRangeType)
                    {
                        case EnumsStorage.GenerationFreeRangeType.Tree:
                            // int2 division truncates each component, so a radius of (5, 9)
                            // becomes (2, 4).
                            freeRadius = freeRanges[i].freeRangeTree.freeRangeRadius / 2;
                            //Так как это работает на всей карте, а не в пряжке 2х2 в полугекс - то превращаем в целые
                            noiseScale = freeRanges[i].freeRangeTree.freeRangeNoiseScale;
                            noiseStrength = freeRanges[i].freeRangeTree.freeRangeNoiseStrength;
                            noisePower = freeRanges[i].freeRangeTree.freeRangeFalloff;
                            rangeOffset = freeRanges[i].freeRangeOffset / 2f;
                            break;
                        case EnumsStorage.GenerationFreeRangeType.Bush:
                            freeRadius = freeRanges[i].freeRangeBerry.freeRangeRadius;
                            noiseScale = freeRanges[i].freeRangeBerry.freeRangeNoiseScale;
                            noiseStrength = freeRanges[i].freeRangeBerry.freeRangeNoiseStrength;
                            noisePower = freeRanges[i].freeRangeBerry.freeRangeFalloff;
                            rangeOffset = freeRanges[i].freeRangeOffset;
                            break;
                        default:
                            freeRadius = freeRanges[i].freeRangeCommon.freeRangeRadius / 2;
                            //Так как это работает на всей карте, а не в пряжке 2х2 в полугекс - то превращаем в целые
                            noiseScale = freeRanges[i].freeRangeCommon.freeRangeNoiseScale;
                            noiseStrength = freeRanges[i].freeRangeCommon.freeRangeNoiseStrength;
                            noisePower = freeRanges[i].freeRangeCommon.freeRangeFalloff;
                            rangeOffset = freeRanges[i].freeRangeOffset / 2f;
                            break;
                    }

                    // The range center sits at the map middle shifted by the offset, the same
                    // point the distance below is measured from.
                    var center = halfWidth + rangeOffset.x;
                    var centerHalf = halfHeight + rangeOffset.y;

                    // Both loops span freeRadius.y around the truncated center, giving a square of
                    // 2 * freeRadius.y + 1 cells per side; freeRadius.x only sets the inner disc
                    // that fully takes biomHeight.
                    for (int y = (int)centerHalf - freeRadius.y; y <= (int)centerHalf + freeRadius.y; ++y)
                    {
                        for (int x = (int)center - freeRadius.y; x <= (int)center + freeRadius.y; ++x)
                        {
                            // Parts of the square that fall off the map are skipped, so ranges
                            // near an edge are clipped.
                            if (x >= 0 && x < mapWidth && y >= 0 && y < mapHeight)
                            {
                                var cellIndex = math.mad(y, mapWidth, x);
                                // Reusing the first octave's offset ties the edge wobble to the
                                // seed; octaves must be at least 1, or octaveOffsets[0] does not
                                // exist.
                                float nx = (x - halfWidth) / noiseScale * 2f + octaveOffsets[0].x;
                                float ny = (y - halfHeight) / noiseScale * 2f + octaveOffsets[0].y;
                                // The offset is roughly within plus or minus noiseStrength and
                                // shifts the measured distance, making the boundary uneven.
                                float noiseOffset =
                                    (Mathf.PerlinNoise(nx, ny) * 2f - 1f) * noiseStrength;
                                var distance = (new Vector2(x, y) -
                                                new Vector2(halfWidth + rangeOffset.x, halfHeight + rangeOffset.y))
                                    .magnitude;

                                // Mathf.Lerp clamps t to 0..1: inside freeRadius.x the cell
                                // becomes biomHeight, and with radius (4, 10), power 2, distance 8
                                // and no offset, t is 0.64, giving biomHeight + 0.64 * (current -
                                // biomHeight).
                                noiseMap[cellIndex] = Mathf.Clamp01
                                (
                                    Mathf.Lerp(biomHeight, noiseMap[cellIndex],
                                        distance <= freeRadius.x
                                            ? 0
                                            : Mathf.Pow((distance + noiseOffset) / freeRadius.y, noisePower)
                                    )
                                );
                            }
                        }
                    }
                }
            }

            //Override Uniques
            for (int i = 0; i < overrides.Count; i++)
            {
                // Item1 is a flat map index and Item2 the exact height; these writes come after
                // the free ranges, so they win over them.
                noiseMap[overrides[i].Item1] = overrides[i].Item2;
            }


            // freeRangeCells may be null; written last, these cells end at biomHeight regardless
            // of all earlier passes.
            if (freeRangeCells != null)
            {
                for (int i = 0; i < freeRangeCells.Count; i++)
                {
                    // With halfSize, positions are halved by integer division, so (7, 5) maps to x
                    // 3, y 2, index 2 * mapWidth + 3.
                    var index = halfSize
                        ? math.mad(freeRangeCells[i].mapPosition.y / 2, mapWidth, freeRangeCells[i].mapPosition.x / 2) //half size
                        : math.mad(freeRangeCells[i].mapPosition.y, mapWidth, freeRangeCells[i].mapPosition.x); //full size
                    noiseMap[index] = biomHeight;
                }
            }

            return noiseMap;
        }

        public static float[] GenerateNoiseMap(int mapWidth, int mapHeight, int seed, float scale, int octaves,
            float persistence, float lacunarity, Vector2 offset, GenerationFreeRanges[] freeRanges,
            System.Collections.Generic.List<FreeRangeCell> freeRangeCells,
            EnumsStorage.GenerationFreeRangeType freeRangeType,
            float biomHeight, BiomType biom,
            System.Collections.Generic.List<(int, float)> overrides, float2 allowedRange = new(), float[] overlayNoiseMap = null, bool halfSize = true)
        {
            // Forwards to the array overload with a one-element biome array; that biome's height
            // then sets the only band.
            return GenerateNoiseMap(mapWidth, mapHeight, seed, scale, octaves, persistence, lacunarity, offset, freeRanges,
                freeRangeCells, freeRangeType, biomHeight, new[] { biom }, overrides, allowedRange, overlayNoiseMap, halfSize);
        }
    }
}
