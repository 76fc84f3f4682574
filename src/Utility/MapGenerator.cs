/*
 * Builds a two-layer tile map on a worker thread from a difficulty preset's generator settings.
 * Terrain, forest and connectivity are worked out on a half-resolution noise grid, which is then
 * upscaled to double size per axis for bushes, cell flags, scattered stones and trees, and
 * resource placement. The fields copy the settings once per run, and _noiseMap is the shared
 * height field that the flood fills, threshold cuts, passage drawing and biome growth read and
 * overwrite in sequence. While the half-resolution stage runs, map width, height and play size are
 * halved in the shared config and restored before upscaling, so the index helpers work on
 * whichever resolution is current. Resources are placed last, using footprints, clearance strips
 * and closed-cell sets, and the finished flags are copied into both returned maps before the main
 * one gets its SDF pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;
using Unity.Mathematics;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using UnityEngine.Serialization;
using Utility.NativeContainers;
using Utility.EnumsStorage;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Utility;
using static Unity.Mathematics.math;

namespace Utility
{
public class MapGenerator
{
    /// <summary>
    /// Generator preset taken from the difficulty configuration. Its nested data is read throughout
    /// a run and also temporarily rewritten: the seed, the map sizes and the additional biome spawn
    /// values.
    /// </summary>
    ScriptableObjectDefinitions.MapGeneratorDefinition _data;
    
    /// <summary>
    /// Working height field with one float per cell in row-major order. It holds half-resolution
    /// values during terrain shaping and full-resolution values after UpscaleMap. Each cell's
    /// height is compared against biome height thresholds to decide its biome.
    /// </summary>
    float[] _noiseMap;

    /// <summary>
    /// Side length in cells of the square playable area. It is halved for the half-resolution stage
    /// and doubled back afterwards, so IsInPlayMapRange and IsInAllowedRangeForResourcePlacement
    /// follow the current resolution.
    /// </summary>
    float _playMapSize = 0;
    /// <summary>
    /// Copied cell size, passed to the GlobalMap constructors.
    /// </summary>
    int _cellSize = 0;
    /// <summary>
    /// Number of cells trimmed from each edge of the playable square when testing where resources
    /// may go.
    /// </summary>
    int _nonBuildBufferCellsSize = 0;
    /// <summary>
    /// Copies preset values into the fields and returns a thread that has not been started, so the
    /// caller must call Start. The thread generates both maps, runs the SDF pass on the main one
    /// only, and invokes the callback on the worker thread. Nothing here disposes the persistently
    /// allocated maps, so that falls to the receiving side. The thread reads the fields set here,
    /// so calling this again on the same instance before the previous thread finishes replaces the
    /// settings that thread reads.
    /// </summary>
    public Thread GenerateMapAsync(Action<GlobalMap, GlobalMap> callback, DifficultyConfiguration data)
    {
        _data = data.mapGenerator;
        _playMapSize = data.mapGenerator.data.common.playableMapSize;
        _cellSize = data.mapGenerator.data.common.cellSize;
        _nonBuildBufferCellsSize = data.mapGenerator.data.common.nonBuildBufferCellsSize;
        return new Thread(() =>
        {
            // additional receives a separate copy of the same cell flags; only map goes through
            // the SDF step below.
            GlobalMap map = GenerateMap(out GlobalMap additional);
            GenerateMapSDF(ref map);
            callback(map, additional);
        });
    }

    /// <summary>
    /// Hands raw pointers to the SDF generator: the cell flags read-only and the shoreline SDF
    /// buffer writable, together with the cell count and the map size. The pointers are valid only
    /// while the GlobalMap's native containers are alive, and nothing here disposes them before the
    /// callback runs.
    /// </summary>
    unsafe void GenerateMapSDF(ref GlobalMap globalMap)
    {
        int cellsCount = globalMap.FullCellMap.Length;

        var rawMap = globalMap.ShorelineSDFMap;

        var gridPtr = (GlobalMapCellFlags*)globalMap.FullCellMap.GetUnsafeReadOnlyPtr();
        var resultPtr = (float*)rawMap.GetUnsafePtr();
        
        SDFGenerator.GenerateBurstCompiled(gridPtr, resultPtr, cellsCount, globalMap.MapFullCellSize);
    }

    /// <summary>
    /// Runs the whole pipeline in order. It chooses the seed and collects overrides, then builds
    /// half-resolution terrain and forest noise with small-area cleanup and walkable-area
    /// connection, and grows additional biomes. After that it upscales, adds bush noise, classifies
    /// the flags of each cell, scatters single stones and trees, and places resources. It returns
    /// the main map and hands back a second map with identical flags. Config sizes changed along
    /// the way are restored before it returns.
    /// </summary>
    GlobalMap GenerateMap(out GlobalMap additionalGlobalMap)
    {
        // Both maps are sized from the full width and play size, before they are halved below.
        var globalMap = new GlobalMap(_data.data.common.mapWidth, _cellSize, (int)_playMapSize, Allocator.Persistent);
        additionalGlobalMap = new GlobalMap(_data.data.common.mapWidth, _cellSize, (int)_playMapSize, Allocator.Persistent);
        
        // Keeps the configured seed so that an override can be undone at the end. With randomSeed
        // and no override, the time-based seed stays written into the config after the run.
        var seed = _data.data.seed;
        // use seed override for debug only
        if (_data.data.seedOverride > 0)
        {
            _data.data.seed = _data.data.seedOverride;
        }
        else if (_data.data.randomSeed)
        {
            // abs keeps the seed non-negative. The seed is later multiplied and offset to derive
            // the other generators' seeds.
            _data.data.seed = abs(DateTime.Now.GetHashCode());
        }

        DNOLogger.Log($"Start map with seed: {_data.data.seed}");
        
        // Must run before the sizes are halved: it reads the full mapWidth and divides positions
        // by two itself for the half-resolution terrain and forest grids.
        PrepareBiomeOverrides(out var biomeOverride, out var forestOverride, out var bushOverride);

        // From here until the sizes are doubled again, every index, range and flood-fill helper
        // works on the half-resolution grid. For example, a 200-wide map becomes 100 wide and a
        // play size of 60 becomes 30.
        _playMapSize = _playMapSize / 2f;
        _data.data.common.mapWidth = _data.data.common.mapWidth / 2;
        _data.data.common.mapHeight = _data.data.common.mapHeight / 2;
        
        // The biome with id 1 supplies a height passed into noise generation; First throws if no
        // biome has that id.
        _noiseMap = NoiseGenerator.GenerateNoiseMap(_data.data.common.mapWidth, _data.data.common.mapHeight,
            _data.data.seed,
            _data.data.common.noiseScale,
            _data.data.common.octaves,
            _data.data.common.persistence,
            _data.data.common.lacunarity,
            _data.data.common.offset,
            _data.data.common.freeRanges,
            _data.data.freeRangeCells,
            GenerationFreeRangeType.Common,
            _data.data.bioms.First(x => x.id == 1).height,
            _data.data.bioms,
            biomeOverride);

        // Noise bands for forest and bushes. The band of the placement biome runs from the
        // previous biome's height (or 0 for the first biome) up to its own height. With biome
        // heights 0.3, 0.5 and 0.8 and the target at index 1, the band is (0.3, 0.5). This relies
        // on bioms being ordered by ascending height, the same ordering the classification loop
        // assumes. If no biome id matches, the band stays (0, 0).
        float2 forestNoiseRange = new float2();
        float2 bushNoiseRange = new float2();
        for (int i = 0; i < _data.data.bioms.Length; i++)
        {
            if (_data.data.forestGenerationConfig.placeBiom == _data.data.bioms[i].id)
            {
                forestNoiseRange.x = i > 0 ? _data.data.bioms[i-1].height : 0;
                forestNoiseRange.y = _data.data.bioms[i].height;
            }

            if (_data.data.berryBushes.placeBiom == _data.data.bioms[i].id)
            {
                bushNoiseRange.x = i > 0 ? _data.data.bioms[i-1].height : 0;
                bushNoiseRange.y = _data.data.bioms[i].height;
            }
        }
        
        // Three passes of small-area cleanup inside the playable area. Each pass rebuilds the
        // areas from the updated noise, so patches that are still small after earlier replacements
        // are cut by a later pass.
        CutThreshold(true);
        CutThreshold(true);
        CutThreshold(true);

        // Forest noise uses a derived seed (seed × 397) and receives the cleaned terrain noise and
        // the forest band, so it has to come after the threshold passes.
        var forestNoiseMap = NoiseGenerator.GenerateNoiseMap(_data.data.common.mapWidth, _data.data.common.mapHeight,
            _data.data.seed * 397,
            _data.data.forestGenerationConfig.noiseScale,
            _data.data.forestGenerationConfig.octaves,
            _data.data.forestGenerationConfig.persistence,
            _data.data.forestGenerationConfig.lacunarity,
            _data.data.common.offset,
            _data.data.common.freeRanges,
            _data.data.freeRangeTreesCells,
            GenerationFreeRangeType.Tree,
            1,
            _data.data.forestGenerationConfig.forestBioms,
            forestOverride,
            forestNoiseRange, _noiseMap);
        
        // The first connection pass covers the whole half-resolution map, not just the playable
        // area.
        ProcessMapConnections(false);

        // For an int seed, GetHashCode returns the value itself, so this generator is seeded
        // directly by the seed.
        var rnd = new System.Random(_data.data.seed.GetHashCode());

        var additionalBiomesWithResources = new List<AdditionalBiomesResourcePlacement>();
        if (_data.data.additionalBiomSpawns != null && _data.data.additionalBiomSpawns?.Length > 0)
        {
            // Holds candidate cells per spawn entry. closeSetGlobal collects claimed cells and
            // safety margins across all entries, so later biomes do not grow into earlier ones.
            var allowedCellsForAdditionalBioms = PrepareAdditionalBiomesCells();
            var closeSetGlobal = new HashSet<int>();
            for (int i = 0; i < _data.data.additionalBiomSpawns.Length; i++)
            {
                var placementsBefore = additionalBiomesWithResources.Count;
                // A placement is added only when the spawned biome defines resources and has
                // candidate cells, so comparing the counts tells whether this iteration produced
                // one.
                ProcessAdditionalBioms(additionalBiomesWithResources, i, allowedCellsForAdditionalBioms, closeSetGlobal, _noiseMap, forestNoiseMap, ref rnd, _data.data.additionalBiomSpawns[i]);
                // Reconnects the playable area after each grown biome, because growth can cut
                // paths. Passing the new placement's cell array lets DrawCircle mark passage cells
                // there with -1, so those cells later count as outside the biome.
                ProcessMapConnections(true, additionalBiomesWithResources.Count > placementsBefore ? additionalBiomesWithResources.Last().setBiomeCells : null);
            }
        }
        // Final playable-area connection pass; it also runs when there are no additional spawns.
        ProcessMapConnections(true);
        
        // Full resolution has to be restored before upscaling, because UpscaleMap reads the
        // restored width and height and halves them itself.
        _data.data.common.mapWidth = _data.data.common.mapWidth * 2;
        _data.data.common.mapHeight = _data.data.common.mapHeight * 2;
        _playMapSize = _playMapSize * 2f;
        
        // Nearest-neighbour upscale turns each half-resolution cell into a 2×2 block, so noise
        // heights, forest values and the 2/0/-1 biome markers keep their meaning.
        _noiseMap = UpscaleMap(_noiseMap);
        forestNoiseMap = UpscaleMap(forestNoiseMap);
        for (int i = 0; i < additionalBiomesWithResources.Count; i++)
        {
            if (additionalBiomesWithResources[i].setBiomeCells != null)
            {
                var tmpPlacement = additionalBiomesWithResources[i];
                tmpPlacement.setBiomeCells = UpscaleMap(additionalBiomesWithResources[i].setBiomeCells);
                additionalBiomesWithResources[i] = tmpPlacement;
            }
        }

        // Bush noise is generated after upscaling, at full resolution, with seed × 512 and the
        // bush band. This is why bush overrides were indexed at full resolution.
        var bushesNoiseMap = NoiseGenerator.GenerateNoiseMap(_data.data.common.mapWidth, _data.data.common.mapHeight,
            _data.data.seed * 512,
            _data.data.berryBushes.noiseScale,
            _data.data.berryBushes.octaves,
            _data.data.berryBushes.persistence,
            _data.data.berryBushes.lacunarity,
            _data.data.common.offset,
            _data.data.common.freeRanges,
            _data.data.freeRangeBerriesCells,
            GenerationFreeRangeType.Bush,
            1,
            _data.data.berryBushes.biom,
            bushOverride,
            bushNoiseRange, _noiseMap, false);
        
        
        // Removes bush patches that are too small or too large. Zeroed cells carry no bushes,
        // because classification needs a value above 0.
        CutBushThreshold(_data.data.berryBushes.biom, _data.data.berryBushes.maxThreshold, _data.data.berryBushes.cutToMaxThreshold, ref bushesNoiseMap);

        // Despite its name, this is the total cell count at full resolution, width × height.
        var mapWidth = _data.data.common.mapHeight * _data.data.common.mapWidth;
        var biomMap = new GlobalMapCellFlags[mapWidth];
        var setBiomMap = new GlobalMapCellFlags[mapWidth];
        
        // Classifies each cell. The terrain biome comes from the first height threshold the noise
        // does not exceed, and a cell above every threshold gets no biome flags.
        for (int i = 0; i < mapWidth; i++)
        {
            var item = _noiseMap[i];
            var itemForestBiom = forestNoiseMap[i];
            var bushOverrideCell = bushesNoiseMap[i];

            for (int j = 0; j < _data.data.bioms.Length; j++)
            {
                // For example, with heights 0.3, 0.5 and 0.8, a noise value of 0.42 selects the
                // second biome and stops the search.
                if (item <= _data.data.bioms[j].height)
                {
                    int x = i % _data.data.common.mapWidth;
                    int y = i / _data.data.common.mapWidth;

                    if (IsInPlayMapRange(x, y))
                    {
                        biomMap[i].SetBit(GlobalMapCellFlags.InPlayableMap);
                    }
                    var cellMaskData = _data.data.bioms[j].cellMask;
                    biomMap[i].SetBit(cellMaskData);
                    break;
                }
            }

            // Forest and bush flags are added only on top of grass cells.
            if (biomMap[i].IsAllBitSet(GlobalMapCellFlags.Grass))
            {
                for (int j = 0; j < _data.data.forestGenerationConfig.forestBioms.Length; j++)
                {
                    // A forest value of 0 is excluded. Grown additional biomes set the forest
                    // noise to 0 on their cells, so no forest appears there.
                    if (itemForestBiom > 0 && itemForestBiom <= _data.data.forestGenerationConfig.forestBioms[j].height)
                    {
                        int x = i % _data.data.common.mapWidth;
                        int y = i / _data.data.common.mapWidth;

                        if (IsInPlayMapRange(x, y))
                        {
                            biomMap[i].SetBit(GlobalMapCellFlags.InPlayableMap);
                        }

                        var cellMaskData = _data.data.forestGenerationConfig.forestBioms[j].cellMask;
                        biomMap[i].SetBit(cellMaskData);
                        break;
                    }
                }

                // A bush cell needs a bush value in (0, bush height]. It can share the cell with a
                // forest flag set just above.
                if (bushOverrideCell > 0 && bushOverrideCell <= _data.data.berryBushes.biom.height)
                {
                    int x = i % _data.data.common.mapWidth;
                    int y = i / _data.data.common.mapWidth;

                    if (IsInPlayMapRange(x, y))
                    {
                        biomMap[i].SetBit(GlobalMapCellFlags.InPlayableMap);
                    }

                    var cellMaskData = _data.data.berryBushes.biom.cellMask;
                    biomMap[i].SetBit(cellMaskData);
                }
            }

            // setBiomMap keeps only walkable grass inside the playable area. It serves as the
            // allowed-cell mask around additional biomes when their check maps are built.
            setBiomMap[i] = (biomMap[i].IsAllBitSet(GlobalMapCellFlags.Grass | GlobalMapCellFlags.Walkable) &&
                             biomMap[i].IsAllBitSet(GlobalMapCellFlags.InPlayableMap))
                ? GlobalMapCellFlags.Grass | GlobalMapCellFlags.Walkable
                : GlobalMapCellFlags.Null;
        }
        
        // A separately seeded generator (seed + 1) serves both the spawn counts and all resource
        // placement, so the order of its draws fixes the result for a given seed.
        var rnd2 = Unity.Mathematics.Random.CreateFromIndex((uint)(_data.data.seed + 1));
        var additionalResourcesGenerationList = new List<ResourceGeneration>();
        for (int i = 0; i < additionalBiomesWithResources.Count; i++)
        {
            if (additionalBiomesWithResources[i].setBiomeCells != null)
            {
                // Check map for one grown biome. Cells inside it get that biome's mask, and
                // outside cells keep only walkable playable grass. Footprints need the biome mask,
                // while clearance strips need grass and can reach past the biome edge.
                var additionalPosMap = new GlobalMapCellFlags[_noiseMap.Length];
                for (int j = 0; j < additionalBiomesWithResources[i].setBiomeCells.Length; j++)
                {
                    // Marker values: 2 is a grown biome cell, 0 is untouched, and -1 is a passage
                    // cell stamped by DrawCircle. Anything below 2 is treated as outside the
                    // biome.
                    if (additionalBiomesWithResources[i].setBiomeCells[j] < 2)
                    {
                        // Map bound
                        if (setBiomMap[j].IsAllBitSet(GlobalMapCellFlags.Grass | GlobalMapCellFlags.Walkable))
                        {
                            additionalPosMap[j] = GlobalMapCellFlags.Grass | GlobalMapCellFlags.Walkable;
                        }
                    }
                    else
                    {
                        // Inside additional biome
                        additionalPosMap[j] |= additionalBiomesWithResources[i].placeBiom.cellMask;
                    }
                }
                for (int j = 0; j < additionalBiomesWithResources[i].biom.resources.Length; j++)
                {
                    // Only resource types that have a footprint in GetSizesForResource may be
                    // placed in additional biomes; any other type throws.
                    switch (additionalBiomesWithResources[i].biom.resources[j].setMask)
                    {
                        case GlobalMapCellFlags.StoneResource:
                        case GlobalMapCellFlags.IronResource:
                        case GlobalMapCellFlags.FishResource:
                        case GlobalMapCellFlags.InfiniteIronResource:
                        case GlobalMapCellFlags.InfiniteStoneResource:
                        case GlobalMapCellFlags.EnemyImmortalStructure:
                            break;
                        default:
                            throw new ArgumentOutOfRangeException("Not allowed resource type!");
                    }
                    
                    additionalResourcesGenerationList.Add(new ResourceGeneration
                    {
                        resource = additionalBiomesWithResources[i].biom.resources[j],
                        placeBiomId = additionalBiomesWithResources[i].biom.biomId,
                        placeBiomMask = _data.data.bioms.First(x => x.id == additionalBiomesWithResources[i].biom.biomId).cellMask,
                        spawnCount = rnd2.NextInt(additionalBiomesWithResources[i].biom.resources[j].resourceSourcesCount.x,
                            additionalBiomesWithResources[i].biom.resources[j].resourceSourcesCount.y + 1),
                        checkCells = additionalPosMap
                    });
                }
            }
        }
        
        // Stones are scattered before trees so that tree placement can skip stone cells; both work
        // on the full-resolution flags.
        ProcessSingleStones(ref biomMap, _data.data.common.freeRanges);
        ProcessSingleTree(ref biomMap, _data.data.freeRangeTreesCells);
        
        // Resources go last so their footprints are written onto the finished biome flags.
        GenerateResources(additionalResourcesGenerationList, biomMap, ref rnd2);
        
        // Both maps receive the same flags; only the main one is processed further, by the SDF
        // pass.
        globalMap.CopyFrom(biomMap);
        additionalGlobalMap.CopyFrom(biomMap);
        // Only the override case restores the original seed.
        if (_data.data.seedOverride > 0)
        {
            _data.data.seed = seed;
        }
        return globalMap;
    }

    /// <summary>
    /// Builds the standard resource list and groups both lists by placement biome, then places
    /// additional-biome resources first. Both passes share the closed-cell sets and the
    /// blocked-cell set, so standard resources cannot overlap or crowd the ones already placed. The
    /// setBiomMap argument is the flag array that receives the resource bits.
    /// </summary>
    void GenerateResources(List<ResourceGeneration> additionalResourcesGenerationList, GlobalMapCellFlags[] setBiomMap, ref Unity.Mathematics.Random random)
    {
        var resourcesGenerationList = new List<ResourceGeneration>();
        for (int i = 0; i < _data.data.resources.Length; i++)
        {
            // First throws if a resource names a biome id that is missing from bioms.
            var setMask = _data.data.bioms.First(x => x.id == _data.data.resources[i].placeBiomId).cellMask;
            resourcesGenerationList.Add(new ResourceGeneration
            {
                resource = _data.data.resources[i],
                placeBiomId = _data.data.resources[i].placeBiomId,
                placeBiomMask = setMask,
                spawnCount = random.NextInt(_data.data.resources[i].resourceSourcesCount.x,
                    _data.data.resources[i].resourceSourcesCount.y + 1),
                checkCells = setBiomMap
            });
        }
        
        var closedSetTotal = new HashSet<int2>();
        var closedSetPlaceMap = new Dictionary<GlobalMapCellFlags, HashSet<int2>>();
        
        BuildSharedBiomPlacements(additionalResourcesGenerationList, out var additionalGenerationMap);
        BuildSharedBiomPlacements(resourcesGenerationList, out var generationMap);
        
        var blockedByInitialObjectsAndCellsMap = BuildBlockedByInitialObjectsAndCellsMap(_data.data.initialMapObjects, _data.data.placementCellsOverrides);
        
        ProcessResourcesGeneration(
            additionalGenerationMap, 
            closedSetTotal, 
            closedSetPlaceMap, 
            setBiomMap,
            blockedByInitialObjectsAndCellsMap,
            ref random);
        
        
        ProcessResourcesGeneration(
            generationMap, 
            closedSetTotal, 
            closedSetPlaceMap, 
            setBiomMap, 
            blockedByInitialObjectsAndCellsMap,
            ref random);
    }

    /// <summary>
    /// Turns the world-space rectangles of initial objects and placement overrides into grid cells
    /// that no resource may use. Each rectangle is shrunk by 0.1 on every side before floor and
    /// ceil, so an edge lying exactly on a cell border does not claim the neighbouring cell. The
    /// result is divided by the cell size and shifted by half the map width, which puts the world
    /// origin at the map centre.
    /// </summary>
    HashSet<int2> BuildBlockedByInitialObjectsAndCellsMap(List<MapObjectSpawn> dataInitialMapObjects, List<MapObjectPlacement> dataPlacementCellsOverrides)
    {
        var blockedCells = new HashSet<int2>();
        for (int i = 0; i < dataInitialMapObjects.Count; i++)
        {
            var aabbRadius = (float2)dataInitialMapObjects[i].placement.aabbSize / 2.0f;
            var center = dataInitialMapObjects[i].placement.position;
                
            // Example: center (0,0), size (4,4), cellSize 2, mapWidth 200. floor(-1.9) = -2
            // becomes -1 and then 99; ceil(1.9) = 2 becomes 1 and then 101; so cells 99 to 100 are
            // blocked on each axis. The division is integer and truncates toward zero.
            int2 gridMin = (int2)math.floor(center - aabbRadius + 0.1f) / _data.data.common.cellSize + _data.data.common.mapWidth / 2;
            int2 gridMax = (int2)math.ceil(center + aabbRadius - 0.1f) / _data.data.common.cellSize + _data.data.common.mapWidth / 2;
            for (int y = gridMin.y; y < gridMax.y; y++)
            {
                for (int x = gridMin.x; x < gridMax.x; x++)
                {
                    blockedCells.Add(new int2(x, y));
                }
            }
        }
        
        // Placement overrides go through the same conversion as the objects above.
        for (int i = 0; i < dataPlacementCellsOverrides.Count; i++)
        {
            var aabbRadius = (float2)dataPlacementCellsOverrides[i].aabbSize / 2.0f;
            var center = dataPlacementCellsOverrides[i].position;
                
            int2 gridMin = (int2)math.floor(center - aabbRadius + 0.1f) / _data.data.common.cellSize + _data.data.common.mapWidth / 2;
            int2 gridMax = (int2)math.ceil(center + aabbRadius - 0.1f) / _data.data.common.cellSize + _data.data.common.mapWidth / 2;
            for (int y = gridMin.y; y < gridMax.y; y++)
            {
                for (int x = gridMin.x; x < gridMax.x; x++)
                {
                    blockedCells.Add(new int2(x, y));
                }
            }
        }
        
        //Initial placement objects (not all of it are planned to place on map, but in any case we don't want spawn anything inside that radius from those objects)

        return blockedCells;
    }

    /// <summary>
    /// Places every resource group, interleaving resources by ratio. Within a biome, a resource may
    /// be placed only while its share of the counts already placed there does not exceed its share
    /// of the requested counts; once it does, the loop moves on to the next resource. Full passes
    /// repeat until a pass places nothing. A resource whose candidates all fail without a single
    /// placement is marked complete, so later passes skip it.
    /// </summary>
    void ProcessResourcesGeneration(Dictionary<int, List<ResourceGeneration>> resourcesInSameBiom, HashSet<int2> closedSetTotal,
        Dictionary<GlobalMapCellFlags, HashSet<int2>> closedSetPlaceMap, GlobalMapCellFlags[] setBiomMap, HashSet<int2> blockedByInitialObjectsAndCellsMap,
        ref Unity.Mathematics.Random random)
    {
        var allowedCellsList = new List<int>();
        var biomIds = resourcesInSameBiom.Keys.ToArray();
        var totalMapCells = _data.data.common.mapWidth * _data.data.common.mapHeight;
        
        InitializeSpawnedMap(biomIds, resourcesInSameBiom, out var cellsSpawnedMap);
        BuildResourcesInitialRatio(resourcesInSameBiom, out var initialResourceRatio);
        
        bool hadSuccessfulPlacementsInOuterLoop;
        do
        {
            // The flag works inversely: true means nothing has been placed in this pass yet. Any
            // placement sets it false and forces another pass.
            hadSuccessfulPlacementsInOuterLoop = true;
            
            for (int i = 0; i < biomIds.Length; i++)
            {
                var biomId = biomIds[i];
                var resourcePlacements = resourcesInSameBiom[biomId];
                var cellsSpawned = cellsSpawnedMap[biomId];
                var initialResourceRatioLocal = initialResourceRatio[biomId];

                for (int j = 0; j < resourcePlacements.Count; j++)
                {
                    var resourcePlacement = resourcePlacements[j];
                    var currentlySpawnedCount = cellsSpawned[j];
                    var remainingToSpawn = resourcePlacement.spawnCount - currentlySpawnedCount;
                    
                    if (remainingToSpawn <= 0)
                    {
                        continue;
                    }
                    
                    allowedCellsList.Clear();
                    // The candidate list is rebuilt from the whole map each time. Placements only
                    // add resource bits and never remove the biome mask, so occupied cells are
                    // rejected by the closed sets in CanPlaceResource instead.
                    for (int cellIndex = 0; cellIndex < totalMapCells; cellIndex++)
                    {
                        if (resourcePlacement.checkCells[cellIndex].IsAllBitSet(resourcePlacement.placeBiomMask))
                        {
                            allowedCellsList.Add(cellIndex);
                        }
                    }
                    
                    bool successfulPlacementsInInnerLoopOccured = true;
                    while (allowedCellsList.Count > 0 && remainingToSpawn > 0)
                    {
                        // Ratio example: requested counts 6 and 2 give targets 0.75 and 0.25. With
                        // nothing placed the sum is 0, every share is NaN and the comparison is
                        // false, so the first placement is never blocked. After one A, A's share
                        // of 1.0 exceeds 0.75 and A stops. B then places at share 0, and its next
                        // attempt sees 0.5 > 0.25 and stops. The next pass places A at shares 0.5,
                        // 0.67 and 0.75, and stops at 0.8.
                        BuildCurrentResourcesRatio(cellsSpawned, out var currentResourceRatio);
                        
                        var currentRatioLocalValue = currentResourceRatio[j];
                        if (currentRatioLocalValue > initialResourceRatioLocal[j])
                        {
                            successfulPlacementsInInnerLoopOccured = false;
                            break;
                        }
                        
                        // Cells are drawn without replacement, so each candidate is tried at most
                        // once per rebuilt list.
                        var randomListIndex = random.NextInt(0, allowedCellsList.Count);
                        var currentCellIndex = allowedCellsList[randomListIndex];
                        allowedCellsList.RemoveAt(randomListIndex);
                        
                        var mapIndex = new int2(currentCellIndex % _data.data.common.mapWidth, currentCellIndex / _data.data.common.mapWidth);
                        
                        // Orientations are tried in the fixed order of _orientationMasks, and the
                        // first that fits is used; x means vertical and y means flip.
                        for (int orientationIndex = 0; orientationIndex < 4; orientationIndex++)
                        {
                            var orientationMask = _orientationMasks[orientationIndex];
                            
                            if (!CanPlaceResource(
                                resourcePlacement.checkCells, 
                                resourcePlacement.placeBiomMask, 
                                resourcePlacement.resource.setMask,
                                closedSetPlaceMap,
                                closedSetTotal, 
                                mapIndex,
                                GetSizesForResource(resourcePlacement.resource.setMask),
                                orientationMask.x,
                                orientationMask.y,
                                blockedByInitialObjectsAndCellsMap,
                                out var placeBound,
                                out var totalBound))
                            {
                                continue;
                            }
                            
                            // Footprint cells are closed only for the same resource type, which
                            // CanPlaceResource checks around new footprints. The larger total
                            // bound, which includes the clearance strip, is closed for every type.
                            CloseCellsByBound(closedSetPlaceMap, resourcePlacement.resource.setMask, placeBound);
                            CloseCellsByBound(closedSetTotal, totalBound);
                            // Writes the resource bit into the flags over the footprint only, not
                            // over the strip.
                            SetCellsByBound(setBiomMap, resourcePlacement.resource.setMask, placeBound);
                            
                            cellsSpawned[j]++;
                            hadSuccessfulPlacementsInOuterLoop = false;
                            successfulPlacementsInInnerLoopOccured = false;
                            remainingToSpawn--;
                            
                            break;
                        }
                    }
                    
                    // Still true only when the loop placed nothing and was not stopped by the
                    // ratio check, meaning the candidate list ran out. Setting the count to the
                    // target stops further attempts.
                    if (successfulPlacementsInInnerLoopOccured)
                    {
                        cellsSpawned[j] = resourcePlacement.spawnCount;
                    }
                }
            }
        } while (!hadSuccessfulPlacementsInOuterLoop);
    }

    /// <summary>
    /// Returns (width, height, clearance) in cells. Width and height describe the footprint before
    /// rotation, and clearance is the depth of the walkable strip required beside it. Unknown types
    /// throw, with a message pointing at the map preset.
    /// </summary>
    int3 GetSizesForResource(GlobalMapCellFlags resource)
    {
        switch (resource)
        {
            case GlobalMapCellFlags.StoneResource:
                return new int3(2, 1, 2);
            case GlobalMapCellFlags.IronResource:
                return new int3(2, 1, 2);
            case GlobalMapCellFlags.FishResource:
                return new int3(2, 1, 2);
            case GlobalMapCellFlags.InfiniteIronResource:
                return new int3(4, 1, 2);
            case GlobalMapCellFlags.InfiniteStoneResource:
                return new int3(4, 1, 3);
            case GlobalMapCellFlags.EnemyImmortalStructure:
                return new int3(2, 2, 2);
            default:
                throw new ArgumentOutOfRangeException(nameof(resource), resource, "Not supported resource type for generation! Check Map Preset configuration!");
        }
    }

    /// <summary>
    /// Closes the bound's cells in the set for one resource type. CanPlaceResource creates the set
    /// for the flag before any successful placement, so the missing-key branch only logs.
    /// </summary>
    void CloseCellsByBound(Dictionary<GlobalMapCellFlags, HashSet<int2>> closedSetForFlag, GlobalMapCellFlags flag, int4 bound)
    {
        if (!closedSetForFlag.ContainsKey(flag))
        {
            Debug.LogError("Invalid flag does not exist in closedSetForFlag map");
            return;
        }

        CloseCellsByBound(closedSetForFlag[flag], bound);
    }

    /// <summary>
    /// Bounds are (minX, minY, maxX, maxY) with exclusive maxima.
    /// </summary>
    void CloseCellsByBound(HashSet<int2> closedSet, int4 bound)
    {
        for (int cellY = bound.y; cellY < bound.w; cellY++)
        {
            for (int cellX = bound.x; cellX < bound.z; cellX++)
            {
                closedSet.Add(new int2(cellX, cellY));
            }
        }
    }

    /// <summary>
    /// ORs the mask in, keeping the existing biome bits. Indexes use the current mapWidth as the
    /// row stride.
    /// </summary>
    void SetCellsByBound(GlobalMapCellFlags[] setBiomMap, GlobalMapCellFlags setMask, int4 bound)
    {
        for (int cellY = bound.y; cellY < bound.w; cellY++)
        {
            for (int cellX = bound.x; cellX < bound.z; cellX++)
            {
                setBiomMap[GetMapIndex(new int2(cellX, cellY))] |= setMask;
            }
        }
    }

    /// <summary>
    /// Tests one orientation of a resource footprint at startCell, in three steps. First, a
    /// one-cell ring around the footprint must hold no cell of the same resource. Next, every
    /// footprint cell must be in the placement range, not closed for any resource, carry the
    /// placement biome mask and not be blocked. Last, the clearance strip must meet the same
    /// conditions, with walkable grass in place of the biome mask. On failure both bounds stay
    /// zero.
    /// </summary>
    bool CanPlaceResource(
        GlobalMapCellFlags[] checkMap, 
        GlobalMapCellFlags placeBiomFlag, 
        GlobalMapCellFlags resourceFlag, 
        Dictionary<GlobalMapCellFlags, HashSet<int2>> closedSetPlaceMap, 
        HashSet<int2> closedSetTotal, 
        int2 startCell, 
        int3 sizes, 
        bool vertical, 
        bool flip, 
        HashSet<int2> blockedByInitialObjectsAndCellsMap, 
        out int4 placeBound,
        out int4 totalBound)
    {
        placeBound = new int4();
        totalBound = new int4();

        if (!closedSetPlaceMap.ContainsKey(resourceFlag))
        {
            closedSetPlaceMap.Add(resourceFlag, new HashSet<int2>());
        }
        var sameResourceClosedCells = closedSetPlaceMap[resourceFlag];
        
        
        int width = sizes.x;
        int height = sizes.y;
        int separate = sizes.z;
        var separateResourceFlag = GlobalMapCellFlags.Grass | GlobalMapCellFlags.Walkable;
        
        int2 minCell = startCell;
        // Vertical swaps the footprint axes: a (4,1) footprint covers 4 cells along x when
        // horizontal and 4 cells along y when vertical.
        int2 maxCell = startCell + (vertical ? new int2(height, width) : new int2(width, height));
        
        // Left and right columns of the ring, corners included, since y runs from one below the
        // footprint to one past it. Ring cells outside the placement range are ignored rather than
        // rejected.
        for (int y = minCell.y - 1; y < maxCell.y + 1; y++)
        {
            if (IsInAllowedRangeForResourcePlacement(new int2(minCell.x - 1, y)) && sameResourceClosedCells.Contains(new int2(minCell.x - 1, y)))
            {
                return false;
            }
            
            if (IsInAllowedRangeForResourcePlacement(new int2(maxCell.x, y)) && sameResourceClosedCells.Contains(new int2(maxCell.x, y)))
            {
                return false;
            }
        }
        
        // Top and bottom rows of the ring without the corners, which the loop above already
        // covered.
        for (int x = minCell.x; x < maxCell.x; x++)
        {
            if (IsInAllowedRangeForResourcePlacement(new int2(x, minCell.y - 1)) && sameResourceClosedCells.Contains(new int2(x, minCell.y - 1)))
            {
                return false;
            }

            if (IsInAllowedRangeForResourcePlacement(new int2(x, maxCell.y)) && sameResourceClosedCells.Contains(new int2(x, maxCell.y)))
            {
                return false;
            }
        }
        
        for (int y = minCell.y; y < maxCell.y; y++)
        {
            for (int x = minCell.x; x < maxCell.x; x++)
            {
                if (!IsValidForResourceCell(new int2(x, y), closedSetTotal, checkMap, placeBiomFlag))
                {
                    return false;
                }

                if (blockedByInitialObjectsAndCellsMap.Contains(new int2(x, y)))
                {
                    return false;
                }
            }
        }
        
        // Position and far corner of the clearance strip, relative to startCell. A vertical
        // footprint gets the strip on +x when flipped and on -x otherwise; a horizontal one gets
        // it on -y when flipped and on +y otherwise. In every case the strip is as long as the
        // footprint's width value and clearance cells deep.
        int2 filler = vertical
            ? flip ? new int2(height, 0) : new int2(-separate, 0)
            : flip ? new int2(0, -separate) : new int2(0, height);
        int2 fillerSizes = vertical
            ? flip ? new int2(separate + height, width) : new int2(0, width)
            : flip ? new int2(width, 0) : new int2(width, separate + height);

        // Example: a stone (2,1,2) placed horizontally, not flipped, at (10,10). The footprint
        // covers x 10–11 at y 10, the strip covers x 10–11 at y 11–12, and the total bound is
        // (10,10)–(12,13).
        int2 fillMinCell = startCell + filler;
        int2 fillMaxCell = startCell + fillerSizes;
        
        for (int y = fillMinCell.y; y < fillMaxCell.y; y++)
        {
            for (int x = fillMinCell.x; x < fillMaxCell.x; x++)
            {
                if (!IsValidForResourceCell(new int2(x, y), closedSetTotal, checkMap, separateResourceFlag))
                {
                    return false;
                }

                if (blockedByInitialObjectsAndCellsMap.Contains(new int2(x, y)))
                {
                    return false;
                }
            }
        }

        placeBound = new int4(minCell, maxCell);
            
        // The total bound is the box around both the footprint and the strip; it is what gets
        // closed for all resource types.
        var totalMinCell = math.min(minCell, fillMinCell);
        var totalMaxCell = math.max(maxCell, fillMaxCell);
        totalBound = new int4(totalMinCell, totalMaxCell);
        
        return true;
    }

    /// <summary>
    /// A cell qualifies when it lies in the placement range, is not closed for any resource, and
    /// holds every bit of checkFlag.
    /// </summary>
    bool IsValidForResourceCell(int2 cell, HashSet<int2> closedSetTotal, GlobalMapCellFlags[] checkMap, GlobalMapCellFlags checkFlag)
    {
        if (!IsInAllowedRangeForResourcePlacement(cell) || closedSetTotal.Contains(cell))
        {
            return false;
        }

        var cellIndex = GetMapIndex(cell);

        if (!checkMap[cellIndex].IsAllBitSet(checkFlag))
        {
            return false;
        }
        
        return true;
    }

    /// <summary>
    /// Row-major index on the current mapWidth.
    /// </summary>
    int GetMapIndex(int2 cell)
    {
        return cell.y * _data.data.common.mapWidth + cell.x;
    }

    /// <summary>
    /// Square around the map centre with side _playMapSize, shrunk by the buffer on each side.
    /// Example: width 200, play size 100 and buffer 5 allow coordinates 55 to 144 on both axes.
    /// </summary>
    bool IsInAllowedRangeForResourcePlacement(int2 cell)
    {
        return 
            cell.x >= _data.data.common.mapWidth / 2 - _playMapSize / 2f + _nonBuildBufferCellsSize && 
            cell.x < _data.data.common.mapWidth / 2 + _playMapSize / 2f - _nonBuildBufferCellsSize &&
            cell.y >= _data.data.common.mapWidth / 2 - _playMapSize / 2f + _nonBuildBufferCellsSize &&
            cell.y < _data.data.common.mapWidth / 2 + _playMapSize / 2f - _nonBuildBufferCellsSize;
    }
    
    /// <summary>
    /// Groups by placeBiomId and keeps list order inside each group. That order is the index shared
    /// by the spawned-count and ratio lists.
    /// </summary>
    void BuildSharedBiomPlacements(List<ResourceGeneration> generationList, out Dictionary<int, List<ResourceGeneration>> generationMap)
    {
        generationMap = new Dictionary<int, List<ResourceGeneration>>();
        for (int i = 0; i < generationList.Count; i++)
        {
            var biomIndex = generationList[i].placeBiomId;
            if (!generationMap.ContainsKey(biomIndex))
            {
                generationMap.Add(biomIndex, new List<ResourceGeneration>());
            }
            
            generationMap[biomIndex].Add(generationList[i]);
        }
    }

    /// <summary>
    /// Target share of each resource within its biome group, computed from the requested spawn
    /// counts.
    /// </summary>
    void BuildResourcesInitialRatio(Dictionary<int, List<ResourceGeneration>> generationMap, out Dictionary<int, List<float>> ratios)
    {
        ratios = new Dictionary<int, List<float>>();
        
        var biomIds = generationMap.Keys.ToArray();
        for (int i = 0; i < biomIds.Length; i++)
        {
            BuildResourcesRatio(generationMap[biomIds[i]], out var ratio);
            ratios.Add(biomIds[i], ratio);
        }
    }

    /// <summary>
    /// Each share is spawnCount divided by the group sum, so 6 and 2 give 0.75 and 0.25. A zero sum
    /// yields NaN shares, which never trip the ratio comparison.
    /// </summary>
    void BuildResourcesRatio(List<ResourceGeneration> resources, out List<float> ratio)
    {
        ratio = new List<float>();
        int sum = 0;
        for (int i = 0; i < resources.Count; i++)
        {
            sum += resources[i].spawnCount;
        }

        for (int i = 0; i < resources.Count; i++)
        {
            ratio.Add((float)resources[i].spawnCount / sum);
        }
    }

    /// <summary>
    /// Same division over the placed counts. It is called before every placement attempt, so while
    /// nothing is placed all shares are NaN.
    /// </summary>
    void BuildCurrentResourcesRatio(List<int> currentlySpawnedMap, out List<float> ratio)
    {
        ratio = new List<float>();
        int sum = 0;
        for (int i = 0; i < currentlySpawnedMap.Count; i++)
        {
            sum += currentlySpawnedMap[i];
        }

        for (int i = 0; i < currentlySpawnedMap.Count; i++)
        {
            ratio.Add((float)currentlySpawnedMap[i] / sum);
        }
    }

    /// <summary>
    /// One zero counter per resource, in the same order as the grouped lists.
    /// </summary>
    void InitializeSpawnedMap(int[] biomIds, Dictionary<int, List<ResourceGeneration>> resourcesInSameBiom, out Dictionary<int, List<int>> currentlySpawnedMap)
    {
        currentlySpawnedMap = new Dictionary<int, List<int>>();
        for (int i = 0; i < biomIds.Length; i++)
        {
            var biomId = biomIds[i];
            currentlySpawnedMap.Add(biomId, new List<int>());
            var resAmount = resourcesInSameBiom[biomId];
            for (int j = 0; j < resAmount.Count; j++)
            {
                currentlySpawnedMap[biomId].Add(0);
            }
        }
    }

    /// <summary>
    /// Splits the configured overrides into three lists of (cell index, height). Ids below 4 target
    /// terrain biomes and ids 4–5 target forest biomes, both indexed on the half-resolution grid by
    /// halving the position; larger ids target bushes at full resolution. It runs before halving,
    /// so mapWidth here is the full width. Example: position (10,7) on a 200-wide map gives half
    /// index 3 × 100 + 5 = 305, or bush index 7 × 200 + 10 = 1410.
    /// </summary>
    void PrepareBiomeOverrides(out List<(int, float)> biomeOverride, out List<(int, float)> forestOverride, out List<(int, float)> bushOverride)
    {
        biomeOverride = new List<(int, float)>();
        forestOverride = new List<(int, float)>();
        bushOverride = new List<(int, float)>();
        
        for (int i = 0; i < _data.data.biomOverrides.Count; i++)
        {
            BiomCellOverride biomOverride = _data.data.biomOverrides[i];
            // Both coordinates are checked against the width; out-of-range entries are logged and
            // skipped.
            if (any(biomOverride.mapPosition < 0) || any(biomOverride.mapPosition >= _data.data.common.mapWidth))
            {
                Debug.LogError($"Invalid biom override index:{i}, {biomOverride.mapPosition} outside of map bounds {_data.data.common.mapWidth}");
                continue;
            }

            BiomType biom;
            List<(int, float)> cellsMap;
            int index;
            if (biomOverride.biomId < 4)
            {
                // First throws when no biome has the id.
                biom = _data.data.bioms.First(x => x.id == biomOverride.biomId);
                cellsMap = biomeOverride;
                index = mad(biomOverride.mapPosition.y / 2, _data.data.common.mapWidth / 2, biomOverride.mapPosition.x / 2);
            }
            else if (biomOverride.biomId < 6)
            {
                biom = _data.data.forestGenerationConfig.forestBioms.First(x => x.id == biomOverride.biomId);
                cellsMap = forestOverride;
                index = mad(biomOverride.mapPosition.y / 2, _data.data.common.mapWidth / 2, biomOverride.mapPosition.x / 2);
            }
            else
            {
                biom = _data.data.berryBushes.biom;
                cellsMap = bushOverride;
                index = mad(biomOverride.mapPosition.y, _data.data.common.mapWidth, biomOverride.mapPosition.x);
            }

            // An override stores the biome's upper height, which later puts the cell in that
            // biome's band.
            var height = biom.height;
            cellsMap.Add((index, height));
        }
    }

    /// <summary>
    /// Collects, for each spawn entry, the half-resolution cells whose distance from the spawn
    /// point falls within the entry's radius range. The cell's noise must also lie in the band of
    /// the second biome in array order: above bioms[0] and at most bioms[1]. Spawn radius and
    /// position are converted to half-resolution cell units in place in the shared config, and the
    /// loop at the end multiplies them back.
    /// </summary>
    List<HashSet<int2>> PrepareAdditionalBiomesCells()
    {
        var biomCellsList = new List<HashSet<int2>>();
        for (int i = 0; i < _data.data.additionalBiomSpawns.Length; i++)
        {
            _data.data.additionalBiomSpawns[i].biomeSpawnRadiusFromTo /= 2;
            _data.data.additionalBiomSpawns[i].worldSpawnPosition /= _data.data.common.cellSize;
            _data.data.additionalBiomSpawns[i].worldSpawnPosition /= 2;
            biomCellsList.Add(new HashSet<int2>());
        }

        for (int y = 0; y < _data.data.common.mapHeight; y++)
        {
            for (int x = 0; x < _data.data.common.mapWidth; x++)
            {
                var cellIndex = mad(y, _data.data.common.mapHeight, x);
                for (int i = 0; i < _data.data.additionalBiomSpawns.Length; i++)
                {
                    // Spawn positions are relative to the map centre, hence the half-size offset.
                    var spawnPos = _data.data.additionalBiomSpawns[i].worldSpawnPosition +
                                   new int2(_data.data.common.mapWidth / 2, _data.data.common.mapHeight / 2);

                    var distance = math.distance(new float2(x, y), spawnPos);
                    if (distance >= _data.data.additionalBiomSpawns[i].biomeSpawnRadiusFromTo.x &&
                        distance <= _data.data.additionalBiomSpawns[i].biomeSpawnRadiusFromTo.y &&
                        _noiseMap[cellIndex] > _data.data.bioms[0].height && 
                        _noiseMap[cellIndex] <= _data.data.bioms[1].height)
                    {
                        biomCellsList[i].Add(new int2(x, y));
                    }
                }
            }
        }

        for (int i = 0; i < _data.data.additionalBiomSpawns.Length; i++)
        {
            _data.data.additionalBiomSpawns[i].biomeSpawnRadiusFromTo *= 2;
            _data.data.additionalBiomSpawns[i].worldSpawnPosition *= 2;
            _data.data.additionalBiomSpawns[i].worldSpawnPosition *= _data.data.common.cellSize;
        }

        return biomCellsList;
    }

    /// <summary>
    /// Grows one additional biome from a random candidate cell, with a cell budget drawn
    /// inclusively from minimumAdditionalCellsCount. Growth happens only if bioms contains the
    /// requested id. When the biome defines resources, a cell array sized to the half-resolution
    /// map records the grown cells and the placement joins the list. Afterwards a margin around the
    /// grown bounds is closed to later spawns. An entry with no candidate cells is skipped
    /// entirely.
    /// </summary>
    void ProcessAdditionalBioms(List<AdditionalBiomesResourcePlacement> additionalBiomesWithResources, int biomIndex, List<HashSet<int2>> additionalBiomesCells, HashSet<int> closedList, float[] noiseMap, float[] forestNoiseMap, ref System.Random rnd, AdditionalBiomArea biom)
    {
        if (additionalBiomesCells[biomIndex].Count == 0)
        {
            return;
        }
        
        var rndCellIndex = rnd.Next(0, additionalBiomesCells[biomIndex].Count);
        // Picks a random element in the set's enumeration order; the HashSet has to be copied to
        // an array to index it.
        var pos = additionalBiomesCells[biomIndex].ToArray()[rndCellIndex];
        var cellsCount = rnd.Next(biom.minimumAdditionalCellsCount.x, biom.minimumAdditionalCellsCount.y + 1);

        var openSet = new List<int2>();
        var biomeBounds = new int4(pos, pos);

        ScriptableObjectDefinitions.Structs.AdditionalBiomesResourcePlacement placement =
            new AdditionalBiomesResourcePlacement()
            {
                biom = biom,
                setBiomeCells = biom.resources.Length > 0 ? new float[_noiseMap.Length] : null
            };
        
        // The start cell goes into the open set so that the first growth step removes it like any
        // other claimed cell.
        openSet.Add(pos);
        for (int i = 0; i < _data.data.bioms.Length; i++)
        {
            if (_data.data.bioms[i].id == biom.biomId)
            {
                placement.placeBiom = _data.data.bioms[i];

                var setValue = _data.data.bioms[i].height;
                RecursiveTraversAdditionalBioms(placement, additionalBiomesCells, ref cellsCount, setValue, pos,
                    ref biomeBounds, ref closedList,
                    ref openSet,
                    ref noiseMap,
                    ref forestNoiseMap, ref rnd);
                
                break;
            }
        }

        if (biom.resources.Length > 0)
        {
            additionalBiomesWithResources.Add(placement);
        }

        AddSaveZoneToAdditionalBiom(additionalBiomesCells, closedList, biomeBounds);
    }

    /// <summary>
    /// Closes a three-cell margin around the biome's bounding box and removes it from every entry's
    /// candidates. For example, bounds (10,10)–(14,12) close x 7–17 and y 7–15.
    /// </summary>
    void AddSaveZoneToAdditionalBiom(List<HashSet<int2>> additionalBiomesCells, HashSet<int> closedList, int4 biomeBounds)
    {
        for (int y = biomeBounds.y - 3; y <= biomeBounds.w + 3; y++)
        {
            for (int x = biomeBounds.x - 3; x <= biomeBounds.z + 3; x++)
            {
                var cell = new int2(x, y);
                var worldCellIndex = mad(cell.y, _data.data.common.mapHeight, cell.x);
                RemoveCellFromAllowed(additionalBiomesCells, cell);
                closedList.Add(worldCellIndex);
            }
        }
    }

    /// <summary>
    /// Removes the cell from every spawn entry's candidate set, so no later entry can start there.
    /// </summary>
    void RemoveCellFromAllowed(List<HashSet<int2>> additionalBiomesCells, int2 pos)
    {
        for (int i = 0; i < additionalBiomesCells.Count; i++)
        {
            if (additionalBiomesCells[i].Contains(pos))
            {
                additionalBiomesCells[i].Remove(pos);
            }
        }
    }

    /// <summary>
    /// Randomised growth that claims one cell per call. It claims pos, adds the 4-neighbours that
    /// keep the bounds within limits to the open set, then recurses on a random open cell until the
    /// budget runs out or the open set empties. Recursion depth equals the number of cells claimed,
    /// so a large budget means a deep call stack.
    /// </summary>
    void RecursiveTraversAdditionalBioms(
        AdditionalBiomesResourcePlacement resourcePlacement, 
        List<HashSet<int2>> additionalBiomesCells, ref int cellsCount, float setValue,
        int2 pos, 
        ref int4 biomeBounds,
        ref HashSet<int> closedList, 
        ref List<int2> openSet, 
        ref float[] noiseMap, 
        ref float[] forestNoiseMap, 
        ref System.Random rnd)
    {
        // The budget counts every claimed cell, including the start cell.
        cellsCount--;
        var worldCellIndex = mad(pos.y, _data.data.common.mapHeight, pos.x);
        
        // Writing the biome's upper height into the noise makes later classification pick that
        // biome. A forest value of 0 keeps forest off the cell, and closing the index stops other
        // spawns from growing here.
        noiseMap[worldCellIndex] = setValue;
        forestNoiseMap[worldCellIndex] = 0;
        
        closedList.Add(worldCellIndex);

        openSet.Remove(pos);
        
        if (resourcePlacement.setBiomeCells != null)
        {
            // Marker 2 identifies grown cells when the resource check maps are built.
            resourcePlacement.setBiomeCells[worldCellIndex] = 2;
        }

        RemoveCellFromAllowed(additionalBiomesCells, pos);

        // A neighbour is accepted only if the bounding box that includes it stays narrower than
        // biomMaxWidth and lower than biomMaxHeight, measured as max minus min. A max width of 5
        // therefore allows spans of up to 5 cells. Accepted neighbours expand the stored bounds
        // even if they are never claimed.
        var neighbours = new [] { pos + new int2(0, 1), pos + new int2(1, 0), pos + new int2(0, -1), pos + new int2(-1, 0) };
        for (int i = 0; i < neighbours.Length; i++)
        {
            var curNeighBour = neighbours[i];
            var biomeRectangle = new int4(min(biomeBounds.xy, curNeighBour), max(biomeBounds.zw, curNeighBour));
            var newRectangleSize = biomeRectangle.zw - biomeRectangle.xy;

            var width = newRectangleSize.x;
            var height = newRectangleSize.y;
            if (width < resourcePlacement.biom.biomMaxWidth && 
                height < resourcePlacement.biom.biomMaxHeight &&
                !closedList.Contains(mad(curNeighBour.y, _data.data.common.mapHeight, curNeighBour.x))
                && !openSet.Contains(curNeighBour))
            {
                biomeBounds = biomeRectangle;
                openSet.Add(curNeighBour);
            } 
        }

        if (cellsCount > 0 && openSet.Count > 0)
        {
            pos = openSet[rnd.Next(0, openSet.Count)];
            RecursiveTraversAdditionalBioms(resourcePlacement, additionalBiomesCells, ref cellsCount, setValue, pos, ref biomeBounds, ref closedList,
                ref openSet, ref noiseMap, ref forestNoiseMap, ref rnd);
        }
    }

    /// <summary>
    /// Doubles the resolution by nearest neighbour, so it must run after width and height are back
    /// at full size. Example: full-resolution cell (5,3) reads half-resolution cell (2,1), at index
    /// 1 × (height/2) + 2.
    /// </summary>
    float[] UpscaleMap(float[] map)
    {
        var clonedMap = new float[_data.data.common.mapWidth * _data.data.common.mapHeight];
        for (int y = 0; y < _data.data.common.mapHeight; y++)
        {
            for (int x = 0; x < _data.data.common.mapWidth; x++)
            {
                var floorX = (int)floor(x / 2f);
                var floorY = (int)floor(y / 2f);
                var worldMapIndex = mad(y, _data.data.common.mapHeight, x);
                var genMapIndex = mad(floorY, _data.data.common.mapHeight / 2, floorX);
                clonedMap[worldMapIndex] = map[genMapIndex];
            }
        }
        
        return clonedMap;
    }

    /// <summary>
    /// Sets SingleTree on cells matching singleTreeSpawner's placement biome, with a fillPercent %
    /// chance per cell. Cells listed as free tree cells and cells already holding a single stone
    /// are skipped. Despite its name, skip = true means the cell qualifies.
    /// </summary>
    void ProcessSingleTree(ref GlobalMapCellFlags[] biomMap, List<FreeRangeCell> freeRangeTreesCells)
    {
        var rnd = new System.Random(_data.data.seed.GetHashCode());
        int[] map = new int[_data.data.common.mapWidth * _data.data.common.mapHeight];
        Dictionary<int2, Empty> position = new Dictionary<int2, Empty>();
        if (freeRangeTreesCells != null)
        {
            for (int i = 0; i < freeRangeTreesCells.Count; i++)
            {
                // Dictionary.Add throws if the free tree list contains a duplicate position.
                position.Add(freeRangeTreesCells[i].mapPosition, Empty.Null);
            }
        }
        
        for (int y = 0; y < _data.data.common.mapHeight; y++)
        {
            for (int x = 0; x < _data.data.common.mapWidth; x++)
            {
                if (!position.ContainsKey(new int2(x, y)) && !biomMap[y * _data.data.common.mapWidth + x].IsAllBitSet(GlobalMapCellFlags.SingleStone))
                {
                    bool skip = false;
                    // A terrain biome flag carrying the spawner's id makes the cell eligible.
                    for (int i = 0; i < _data.data.bioms.Length; i++)
                    {
                        if (biomMap[y * _data.data.common.mapWidth + x].IsAllBitSet(_data.data.bioms[i].cellMask) && _data.data.singleTreeSpawner.placeBiomId == _data.data.bioms[i].id)
                        {
                            skip = true;
                            break;
                        }
                    }
            
                    // The first forest biome whose mask is fully set decides: a different id makes
                    // the cell ineligible, and the same id makes it eligible even when no terrain
                    // biome matched.
                    for (int i = 0; i < _data.data.forestGenerationConfig.forestBioms.Length; i++)
                    {
                        var bitSet = biomMap[y * _data.data.common.mapWidth + x].IsAllBitSet(_data.data.forestGenerationConfig.forestBioms[i].cellMask);
                        if (bitSet && _data.data.singleTreeSpawner.placeBiomId != _data.data.forestGenerationConfig.forestBioms[i].id)
                        {
                            skip = false;
                            break;
                        }
                        
                        if (bitSet && _data.data.singleTreeSpawner.placeBiomId == _data.data.forestGenerationConfig.forestBioms[i].id)
                        {
                            skip = true;
                            break;
                        }
                    }
                    // & does not short-circuit, so rnd.Next runs for every visited cell whether or
                    // not it qualifies. This keeps the random sequence independent of eligibility.
                    map[y * _data.data.common.mapWidth + x] =
                        (rnd.Next(0, 100) < _data.data.singleTreeSpawner.fillPercent) &
                        skip
                            ? 1
                            : 0;

                    // This test draws its own number, separate from the one stored in map.
                    if ((rnd.Next(0, 100) < _data.data.singleTreeSpawner.fillPercent) & skip)
                    {
                        biomMap[y * _data.data.common.mapWidth + x].SetBit(GlobalMapCellFlags.SingleTree);
                    }
                }
            }
        }
    }


    /// <summary>
    /// Sets SingleStone on eligible cells outside every free range, with a fillPercent % chance per
    /// cell, using a generator seeded from seed + 150. Eligibility follows the same terrain and
    /// forest id rules as ProcessSingleTree.
    /// </summary>
    void ProcessSingleStones(ref GlobalMapCellFlags[] biomMap, GenerationFreeRanges[] freeRanges)
    {
        var rnd = new System.Random((_data.data.seed + 150).GetHashCode());
        float cx = _data.data.common.mapWidth / 2f;
        float cy = _data.data.common.mapHeight / 2f;

        for (int x = 0; x < _data.data.common.mapWidth; x++)
        {
            for (int y = 0; y < _data.data.common.mapHeight; y++)
            {
                bool excludeByRange = false;
                for (int i = 0; i < freeRanges.Length; i++)
                {
                    // A cell is excluded when its distance from the map centre plus the range
                    // offset is at most the radius's x value, so a radius of 10 excludes a disc
                    // about 20 cells across. With no free ranges, nothing is excluded.
                    excludeByRange = ((new Vector2(x, y) - new Vector2(cx + freeRanges[i].freeRangeOffset.x, cy + freeRanges[i].freeRangeOffset.y)).magnitude /
                        freeRanges[i].freeRangeCommon.freeRangeRadius.x <= 1);
                    if (excludeByRange)
                        break;
                }

                if (!excludeByRange)
                {
                    bool skip = false;
                    for (int i = 0; i < _data.data.bioms.Length; i++)
                    {
                        if (biomMap[y * _data.data.common.mapWidth + x].IsAllBitSet(_data.data.bioms[i].cellMask) && _data.data.singleStoneSpawner.placeBiomId == _data.data.bioms[i].id)
                        {
                            skip = true;
                            break;
                        }
                    }
            
                    for (int i = 0; i < _data.data.forestGenerationConfig.forestBioms.Length; i++)
                    {
                        var bitSet = biomMap[y * _data.data.common.mapWidth + x].IsAllBitSet(_data.data.forestGenerationConfig.forestBioms[i].cellMask);
                        if (bitSet && _data.data.singleStoneSpawner.placeBiomId != _data.data.forestGenerationConfig.forestBioms[i].id)
                        {
                            skip = false;
                            break;
                        }
                        
                        if (bitSet && _data.data.singleStoneSpawner.placeBiomId == _data.data.forestGenerationConfig.forestBioms[i].id)
                        {
                            skip = true;
                            break;
                        }
                    }
                    
                    // The & again keeps one draw per cell outside the free ranges.
                    if ((rnd.Next(0, 100) < _data.data.singleStoneSpawner.fillPercent) & skip)
                    {
                        biomMap[y * _data.data.common.mapWidth + x].SetBit(GlobalMapCellFlags.SingleStone);
                    }
                }
            }
        }
    }

    /// <summary>
    ///  Cuts biom areas if they too small
    /// </summary>
    void CutThreshold(bool inPlayableArea = false)
    {
        // Works band by band, each band being (previous height, own height] with 0 as the lower
        // end of the first. Each area within the band takes the height of the biome named by
        // overrideId, and later bands see the replacements made for earlier ones in the same call.
        // First throws when overrideId names no biome.
        for (int i = 0; i < _data.data.bioms.Length; i++)
        {
            UnityEngine.Vector2 ranges = i == 0
                ? new Vector2(0, _data.data.bioms[i].height)
                : new Vector2(_data.data.bioms[i - 1].height, _data.data.bioms[i].height);
            var allTiles = GetBiomsAreas(ranges, inPlayableArea);
            var subCellHeight = _data.data.bioms.First(x => x.id == _data.data.bioms[i].overrideId).height;
            foreach (var biomArea in allTiles)
            {
                // For example, a thresholdSize of 10 replaces a 7-cell patch and keeps an 11-cell
                // one.
                if (biomArea.Count <= _data.data.bioms[i].thresholdSize)
                {
                    foreach (var tile in biomArea)
                    {
                        var tileIndex = mad(tile.y, _data.data.common.mapHeight, tile.x);
                        _noiseMap[tileIndex] = subCellHeight;
                    }
                }
            }
        }
    }

    /// <summary>
    ///  Cuts bush spawn areas if they too small
    /// </summary>
    void CutBushThreshold(BiomType biom, int maxThreshold, bool cutToMaxThreshold, ref float[] map)
    {
        // Bush areas are cells with values in (0, height]; excludeZero stops zero cells from
        // starting an area.
        UnityEngine.Vector2 ranges = new Vector2(0, biom.height);
        var allTiles = GetBiomsAreas(ranges, ref map, true);
        foreach (var biomArea in allTiles)
        {
            // Areas smaller than thresholdSize are zeroed; the test is strict, unlike the terrain
            // cut's.
            if (biomArea.Count < biom.thresholdSize)
            {
                foreach (var tile in biomArea)
                {
                    var tileIndex = mad(tile.y, _data.data.common.mapHeight, tile.x);
                    map[tileIndex] = 0;
                }
            }

            // Oversized areas are either trimmed to maxThreshold or zeroed completely. Trimming
            // drops tiles from the end of the breadth-first order, which are the ones farthest in
            // steps from the seed cell.
            if (biomArea.Count > maxThreshold)
            {
                if (cutToMaxThreshold)
                {
                    while (biomArea.Count > maxThreshold)
                    {
                        var tile = biomArea[biomArea.Count - 1];
                        var tileIndex = mad(tile.y, _data.data.common.mapHeight, tile.x);
                        map[tileIndex] = 0;
                        biomArea.RemoveAt(biomArea.Count - 1);
                    }
                }
                else
                {
                    foreach (var tile in biomArea)
                    {
                        var tileIndex = mad(tile.y, _data.data.common.mapHeight, tile.x);
                        map[tileIndex] = 0;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Bounds of the grid at the current resolution.
    /// </summary>
    bool IsInMapRange(int x, int y)
    {
        return x >= 0 && x < _data.data.common.mapWidth && y >= 0 && y < _data.data.common.mapHeight;
    }

    /// <summary>
    /// Playable square centred on mapWidth/2 with side _playMapSize at the current resolution. At
    /// half resolution, a width of 100 and a play size of 30 allow 35 ≤ x &lt; 65.
    /// </summary>
    bool IsInPlayMapRange(int x, int y)
    {
        return 
            x >= _data.data.common.mapWidth / 2 - _playMapSize / 2f && 
            x < _data.data.common.mapWidth / 2 + _playMapSize / 2f &&
            y >= _data.data.common.mapWidth / 2 - _playMapSize / 2f &&
            y < _data.data.common.mapWidth / 2 + _playMapSize / 2f;
    }

    /// <summary>
    /// Stamps a filled disc of radius r at c into the noise with height biom, clipped to the map.
    /// When a marker array is given, the stamped cells are set to -1 there. A radius of 1 gives a
    /// plus shape of 5 cells.
    /// </summary>
    void DrawCircle(int2 c, int r, float biom, float[] additionalBiomesAllowedCells = null)
    {
        for (int x = -r; x <= r; x++)
        {
            for (int y = -r; y <= r; y++)
            {
                if (x * x + y * y <= r * r)
                {
                    int drawX = c.x + x;
                    int drawY = c.y + y;
                    if (IsInMapRange(drawX, drawY))
                    {
                        var index = mad(drawY, _data.data.common.mapHeight, drawX);
                        _noiseMap[index] = biom;
                        
                        if (additionalBiomesAllowedCells != null)
                        {
                            additionalBiomesAllowedCells[index] = -1;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Integer line in the Bresenham style from start toward end. It emits one cell per step along
    /// the major axis and stops before end, so equal endpoints return an empty list. Example:
    /// (0,0)→(4,2) gives (0,0), (1,1), (2,1), (3,2).
    /// </summary>
    List<int2> GetConnectionLine(int2 start, int2 end)
    {
        var line = new List<int2>();
        int x = start.x;
        int y = start.y;
        int dx = end.x - start.x;
        int dy = end.y - start.y;
        bool steep = false;
        int xIncrement = Math.Sign(dx);
        int yIncrement = Math.Sign(dy);
        int dXCorrected = Mathf.Abs(dx);
        int dYCorrected = Mathf.Abs(dy);
        if (dXCorrected < dYCorrected)
        {
            steep = true;
            dXCorrected = Mathf.Abs(dy);
            dYCorrected = Mathf.Abs(dx);
            xIncrement = Math.Sign(dy);
            yIncrement = Math.Sign(dx);
        }

        // Starting the error term at half the major length centres the minor-axis steps along the
        // line.
        int gradientAccumulation = dXCorrected / 2;
        for (int i = 0; i < dXCorrected; i++)
        {
            line.Add(new int2(x, y));
            if (steep)
            {
                y += xIncrement;
            }
            else
            {
                x += xIncrement;
            }

            gradientAccumulation += dYCorrected;
            if (gradientAccumulation >= dXCorrected)
            {
                if (steep)
                {
                    x += yIncrement;
                }
                else
                {
                    y += yIncrement;
                }

                gradientAccumulation -= dXCorrected;
            }
        }

        return line;
    }

    /// <summary>
    /// Joins separate walkable areas by carving passages, in two modes. In the first, every area
    /// with no links is joined to its nearest other area by edge-tile distance, and then the method
    /// calls itself in the second mode. There, areas are split into reachable and unreachable from
    /// the main area, and one passage is carved between the closest pair across the split. The
    /// second mode recurses until a pass finds no pair; each passage marks the unreachable side
    /// reachable, so the unreachable set shrinks each time.
    /// </summary>
    void ConnectClosestBioms(List<WalkableBiomArea> allBioms, bool forceAccessibilityFromMainBiom, float[] additionalBiomesAllowedCells = null)
    {
        var walkableBiomAreas = new List<WalkableBiomArea>();
        var connectedBiomsAreas = new List<WalkableBiomArea>();
        
        if (forceAccessibilityFromMainBiom)
        {
            foreach (var walkableArea in allBioms)
            {
                if (walkableArea.isAccessableFromMainArea)
                {
                    connectedBiomsAreas.Add(walkableArea);
                }
                else
                {
                    walkableBiomAreas.Add(walkableArea);
                }
            }
        }
        else
        {
            walkableBiomAreas = allBioms;
            connectedBiomsAreas = allBioms;
        }

        float shortestDistanceBetweenRooms = 0;
        int2 bestTileA = new int2();
        int2 bestTileB = new int2();
        WalkableBiomArea walkableidBioArea = new WalkableBiomArea();
        WalkableBiomArea mainBiomArea = new WalkableBiomArea();
        bool connectionFound = false;
        foreach (var biomArea in walkableBiomAreas)
        {
            if (!forceAccessibilityFromMainBiom)
            {
                // Reset for each area so that its first candidate pair is accepted.
                // shortestDistanceBetweenRooms carries over, but the !connectionFound test takes
                // precedence.
                connectionFound = false;
                if (biomArea.connectedAreas.Count > 0)
                {
                    continue;
                }
            }

            foreach (var otherBiomArea in connectedBiomsAreas)
            {
                if (biomArea == otherBiomArea || biomArea.IsConnected(otherBiomArea))
                {
                    continue;
                }

                for (int i = 0; i < biomArea.biomAreaEdgeTiles.Count; i++)
                {
                    for (int j = 0; j < otherBiomArea.biomAreaEdgeTiles.Count; j++)
                    {
                        var tileA = biomArea.biomAreaEdgeTiles[i];
                        var tileB = otherBiomArea.biomAreaEdgeTiles[j];
                        // Squared distance truncated to an int; comparing squares still picks the
                        // nearest pair.
                        var distanceBetweenTiles = (int)(Mathf.Pow(tileA.x - tileB.x, 2f) + Mathf.Pow(tileA.y - tileB.y, 2f));

                        if (distanceBetweenTiles < shortestDistanceBetweenRooms || !connectionFound)
                        {
                            connectionFound = true;
                            shortestDistanceBetweenRooms = distanceBetweenTiles;
                            bestTileA = tileA;
                            bestTileB = tileB;
                            walkableidBioArea = biomArea;
                            mainBiomArea = otherBiomArea;
                        }
                    }
                }
            }

            // The first mode carves one passage per unlinked area inside the loop, and later areas
            // see those links through connectedAreas and IsConnected.
            if (connectionFound && !forceAccessibilityFromMainBiom)
            {
                CreatePassage(walkableidBioArea, mainBiomArea, bestTileA, bestTileB, additionalBiomesAllowedCells);
            }
        }
        
        // The second mode carves only the best pair found across all unreachable areas in each
        // call, then recurses to recompute the split.
        if (connectionFound && forceAccessibilityFromMainBiom)
        {
            CreatePassage(walkableidBioArea, mainBiomArea, bestTileA, bestTileB, additionalBiomesAllowedCells);
            ConnectClosestBioms(allBioms, true, additionalBiomesAllowedCells);
        }

        if (!forceAccessibilityFromMainBiom)
        {
            ConnectClosestBioms(allBioms, true, additionalBiomesAllowedCells);
        }
    }

    /// <summary>
    /// Finds walkable areas on the current noise, makes the largest one the main area and connects
    /// the rest. walkableBioms holds indices into bioms, each turned into the band (previous
    /// height, own height], with index 0 starting at 0. Sorting puts the largest area first via
    /// CompareTo, and an empty area list makes the [0] access throw.
    /// </summary>
    void ProcessMapConnections(bool inPlayableArea, float[] additionalBiomesAllowedCells = null)
    {
        var walkableRange = new Vector2[_data.data.walkableBioms.Length];
        for (int i = 0; i < _data.data.walkableBioms.Length; i++)
        {
            walkableRange[i] = _data.data.walkableBioms[i] == 0
                ? new Vector2(0, _data.data.bioms[_data.data.walkableBioms[i]].height)
                : new Vector2(_data.data.bioms[_data.data.walkableBioms[i] - 1].height,
                    _data.data.bioms[_data.data.walkableBioms[i]].height);
        }

        var walkableBioms = GetWalkableBiomsAreas(walkableRange, inPlayableArea);
        walkableBioms.Sort();
        walkableBioms[0].isAccessableFromMainArea = true;

        ConnectClosestBioms(walkableBioms, false, additionalBiomesAllowedCells);
    }
    
    /// <summary>
    /// Scans the cells column by column. Each unvisited walkable cell starts a flood fill whose
    /// tiles are marked so they start no other area. Walkable means the noise lies in one of the
    /// bands, with a strict lower bound.
    /// </summary>
    List<WalkableBiomArea> GetWalkableBiomsAreas(Vector2[] tileTypeRange, bool inPlayableArea)
    {
        List<WalkableBiomArea> areas = new List<WalkableBiomArea>();
        var map = new int[_data.data.common.mapWidth, _data.data.common.mapHeight];

        for (int x = 0; x < _data.data.common.mapWidth; x++)
        {
            for (int y = 0; y < _data.data.common.mapHeight; y++)
            {
                if (inPlayableArea && !IsInPlayMapRange(x, y))
                {
                    continue;
                }
                
                var walkable = false;
                var outerCellIndex = mad(y, _data.data.common.mapHeight, x);
                for (int i = 0; i < tileTypeRange.Length; i++)
                {
                    if (_noiseMap[outerCellIndex] > tileTypeRange[i].x && _noiseMap[outerCellIndex] <= tileTypeRange[i].y)
                    {
                        walkable = true;
                        break;
                    }
                }
                
                var item = map[x, y];
                if (item == 0 & walkable)
                {
                    var walkableArea = GetWalkableBiomAreaTiles(x, y, tileTypeRange, inPlayableArea);
                    areas.Add(walkableArea);
                    foreach (var tile in walkableArea.biomAreaTiles)
                    {
                        map[tile.x, tile.y] = 1;
                    }
                }
            }
        }

        return areas;
    }

    /// <summary>
    /// Breadth-first fill over 4-neighbours; the 3×3 loop keeps only cells sharing a row or column
    /// with the current one. Each call allocates its own full-size visited array. Edge tiles are
    /// computed afterwards with the same bands and play-area restriction.
    /// </summary>
    WalkableBiomArea GetWalkableBiomAreaTiles(int startX, int startY, Vector2[] tileTypeRange, bool inPlayableArea)
    {
        WalkableBiomArea walkableBiomArea = new WalkableBiomArea();
        walkableBiomArea.data = this;
        walkableBiomArea.biomAreaTiles = new List<int2>();
        var map = new int[_data.data.common.mapWidth, _data.data.common.mapHeight];
        Queue<int2> queue = new Queue<int2>();
        
        queue.Enqueue(new int2(startX, startY));
        map[startX, startY] = 1;

        while (queue.Count > 0)
        {
            var item = queue.Dequeue();
            walkableBiomArea.biomAreaTiles.Add(item);

            for (int x = item.x - 1; x <= item.x + 1; x++)
            {
                for (int y = item.y - 1; y <= item.y + 1; y++)
                {
                    if (IsInMapRange(x, y))
                    {
                        if (y == item.y || x == item.x)
                        {
                            if (inPlayableArea && !IsInPlayMapRange(x, y))
                            {
                                continue;
                            }
                            
                            var walkable = false;
                            var cellCalculated = mad(y, _data.data.common.mapHeight, x);
                            for (int i = 0; i < tileTypeRange.Length; i++)
                            {
                                if (_noiseMap[cellCalculated] > tileTypeRange[i].x && _noiseMap[cellCalculated] <= tileTypeRange[i].y)
                                {
                                    walkable = true;
                                    break;
                                }
                            }
                            

                            var mapItem = map[x, y];
                            if (mapItem == 0 & walkable)
                            {
                                map[x, y] = 1;
                                queue.Enqueue(new int2(x, y));
                            }
                        }
                    }
                }
            }
        }

        walkableBiomArea.UpdateState(tileTypeRange, _noiseMap, inPlayableArea);
        return walkableBiomArea;
    }

    /// <summary>
    /// Links the two areas, then paints a passage along the line from tileA toward tileB using the
    /// height of the biome whose band contains tileA's noise. Bands are found by id: id 0 covers
    /// (0, height], and any other id covers (height of id − 1, height]; First throws if none
    /// matches. Example: with id 0 at 0.3 and id 1 at 0.5, tileA noise of 0.42 paints 0.5.
    /// </summary>
    void CreatePassage(WalkableBiomArea areaA, WalkableBiomArea areaB, int2 tileA, int2 tileB, float[] additionalBiomesAllowedCells = null)
    {
        WalkableBiomArea.ConnectBiomAreas(areaA, areaB);
        var line = GetConnectionLine(tileA, tileB);
        
        var cellCalculated = mad(tileA.y, _data.data.common.mapHeight, tileA.x);
        var heightA = _noiseMap[cellCalculated];

        var tolerance = _data.data.bioms.First(x => heightA > (x.id == 0
            ? 0
            : _data.data.bioms.First(y => y.id == x.id - 1).height) && heightA <= x.height);

        foreach (var c in line)
        {
            DrawCircle(c, _data.data.common.connectionsRadius, tolerance.height, additionalBiomesAllowedCells);
        }
    }
    
    /// <summary>
    /// Same 4-neighbour fill over _noiseMap for a single band. When the lower end is 0.01 or less
    /// it is inclusive, so noise of exactly 0 belongs to the first band.
    /// </summary>
    List<int2> GetBiomAreaTiles(int startX, int startY, Vector2 tileTypeRange, bool inPlayableArea = false)
    {
        List<int2> tileArea = new List<int2>();
        var map = new int[_data.data.common.mapWidth, _data.data.common.mapHeight];
        Queue<int2> queue = new Queue<int2>();
        queue.Enqueue(new int2(startX, startY));
        map[startX, startY] = 1;

        while (queue.Count > 0)
        {
            var item = queue.Dequeue();
            tileArea.Add(item);

            for (int x = item.x - 1; x <= item.x + 1; x++)
            {
                for (int y = item.y - 1; y <= item.y + 1; y++)
                {
                    if (IsInMapRange(x, y))
                    {
                        if (y == item.y || x == item.x)
                        {
                            if (inPlayableArea && !IsInPlayMapRange(x, y))
                            {
                                continue;
                            }

                            var worldMapIndex = mad(y, _data.data.common.mapHeight, x);
                            var mapItem = map[x, y];
                            if (mapItem == 0)
                            {
                                if ((tileTypeRange.x <= 0.01f ? _noiseMap[worldMapIndex] >= tileTypeRange.x : _noiseMap[worldMapIndex] > tileTypeRange.x) && _noiseMap[worldMapIndex] <= tileTypeRange.y)
                                {
                                    map[x, y] = 1;
                                    queue.Enqueue(new int2(x, y));
                                }
                            }
                        }
                    }
                }
            }
        }

        return tileArea;
    }

    /// <summary>
    /// Splits the grid into connected areas of one band, optionally only inside the playable
    /// square. Each area's tiles are marked so they cannot seed a second area.
    /// </summary>
    List<List<int2>> GetBiomsAreas(Vector2 tileTypeRange, bool inPlayableArea = false)
    {
        List<List<int2>> biomAreas = new List<List<int2>>();
        var map = new int[_data.data.common.mapWidth, _data.data.common.mapHeight];
        for (int x = 0; x < _data.data.common.mapWidth; x++)
        {
            for (int y = 0; y < _data.data.common.mapHeight; y++)
            {
                if (inPlayableArea && !IsInPlayMapRange(x, y))
                {
                    continue;
                }

                var worldMapIndex = mad(y, _data.data.common.mapHeight, x);
                var item = map[x, y];
                if (item == 0)
                {
                    if ((tileTypeRange.x <= 0.01f ? _noiseMap[worldMapIndex] >= tileTypeRange.x : _noiseMap[worldMapIndex] > tileTypeRange.x ) && _noiseMap[worldMapIndex] <= tileTypeRange.y)
                    {
                        var tileArea = GetBiomAreaTiles(x, y, tileTypeRange, inPlayableArea);
                        biomAreas.Add(tileArea);
                        foreach (var tile in tileArea)
                        {
                            map[tile.x, tile.y] = 1;
                        }
                    }
                }
            }
        }

        return biomAreas;
    }

    /// <summary>
    /// Same area split for an arbitrary map passed in. excludeZero forces a strict lower bound when
    /// seeding. The fill in the overload below always uses a strict lower bound, so zero cells
    /// never join an area whose range starts at 0.
    /// </summary>
    List<List<int2>> GetBiomsAreas(Vector2 tileTypeRange, ref float[] map, bool excludeZero = false)
    {
        List<List<int2>> biomAreas = new List<List<int2>>();
        var cellProcessedMap = new int[_data.data.common.mapWidth, _data.data.common.mapHeight];
        for (int x = 0; x < _data.data.common.mapWidth; x++)
        {
            for (int y = 0; y < _data.data.common.mapHeight; y++)
            {
                var worldMapIndex = mad(y, _data.data.common.mapHeight, x);
                var item = cellProcessedMap[x, y];
                if (item == 0)
                {
                    if ((tileTypeRange.x <= 0.01f && !excludeZero ? map[worldMapIndex] >= tileTypeRange.x : map[worldMapIndex] > tileTypeRange.x ) && map[worldMapIndex] <= tileTypeRange.y)
                    {
                        var tileArea = GetBiomAreaTiles(x, y, tileTypeRange, ref map);
                        biomAreas.Add(tileArea);
                        foreach (var tile in tileArea)
                        {
                            cellProcessedMap[tile.x, tile.y] = 1;
                        }
                    }
                }
            }
        }

        return biomAreas;
    }

    /// <summary>
    /// Flood fill over the given map; it reads map but never writes to it.
    /// </summary>
    List<int2> GetBiomAreaTiles(int startX, int startY, Vector2 tileTypeRange, ref float[] map)
    {
        List<int2> tileArea = new List<int2>();
        var cellProcessedMap = new int[_data.data.common.mapWidth, _data.data.common.mapHeight];
        Queue<int2> queue = new Queue<int2>();
        queue.Enqueue(new int2(startX, startY));
        cellProcessedMap[startX, startY] = 1;

        while (queue.Count > 0)
        {
            var item = queue.Dequeue();
            tileArea.Add(item);

            for (int x = item.x - 1; x <= item.x + 1; x++)
            {
                for (int y = item.y - 1; y <= item.y + 1; y++)
                {
                    if (IsInMapRange(x, y))
                    {
                        if (y == item.y || x == item.x)
                        {
                            var worldMapIndex = mad(y, _data.data.common.mapHeight, x);
                            var mapItem = cellProcessedMap[x, y];
                            if (mapItem == 0)
                            {
                                if (map[worldMapIndex] > tileTypeRange.x && map[worldMapIndex] <= tileTypeRange.y)
                                {
                                    cellProcessedMap[x, y] = 1;
                                    queue.Enqueue(new int2(x, y));
                                }
                            }
                        }
                    }
                }
            }
        }

        return tileArea;
    }

    /// <summary>
    /// Pairs of (vertical, flip), tried in this order by ProcessResourcesGeneration.
    /// </summary>
    private bool2[] _orientationMasks = new bool2[]
    {
        new bool2(true, true), new bool2(true, false), new bool2(false, true), new bool2(false, false),
    };

    /// <summary>
    /// Node in the walkable-area graph used by the connection passes. It holds the area's tiles,
    /// its edge tiles, its direct links and whether it is reachable from the main area; sorting
    /// orders nodes by descending size.
    /// </summary>
    class WalkableBiomArea : IComparable<WalkableBiomArea>
    {
        public List<int2> biomAreaTiles;
        public List<int2> biomAreaEdgeTiles;
        public List<WalkableBiomArea> connectedAreas;
        public int size;
        public bool isAccessableFromMainArea;
        /// <summary>
        /// Owner used for map size and play-range checks in UpdateState.
        /// </summary>
        public MapGenerator data;
        

        public WalkableBiomArea()
        {
        }

        /// <summary>
        /// Builds a node from the given tiles and computes its edge tiles over the whole map.
        /// </summary>
        public WalkableBiomArea(List<int2> tiles, Vector2[] ranges, float[] map, MapGenerator data)
        {
            this.data = data;
            this.biomAreaTiles = tiles;
            UpdateState(ranges, map);
        }

        /// <summary>
        /// Recomputes the size and edge tiles, and clears the links. A tile is an edge tile when
        /// one of its 3×3 neighbours, diagonals included, lies in the map (and in the play square
        /// when inPlayableArea) and falls in none of the bands. Neighbours outside those limits are
        /// ignored, so the map border alone does not create edges. Each tile is added at most once.
        /// </summary>
        public void UpdateState(Vector2[] ranges, float[] map, bool inPlayableArea = false)
        {
            if (biomAreaTiles == null)
                return;

            size = biomAreaTiles.Count;
            connectedAreas = new List<WalkableBiomArea>();
            biomAreaEdgeTiles = new List<int2>();
            foreach (var tile in biomAreaTiles)
            {
                for (int x = tile.x - 1; x <= tile.x + 1; x++)
                {
                    bool foundEdgeTile = false;
                    for (int y = tile.y - 1; y <= tile.y + 1; y++)
                    {
                        if (x >= 0 && x < data._data.data.common.mapWidth && y >= 0 &&
                            y < data._data.data.common.mapHeight)
                        {
                            if (inPlayableArea && !data.IsInPlayMapRange(x, y))
                            {
                                continue;
                            }
                            
                            var walkable = false;
                            var mapIndex = mad(y, data._data.data.common.mapHeight, x);
                            for (int i = 0; i < ranges.Length; i++)
                            {
                                if (map[mapIndex] > ranges[i].x && map[mapIndex] <= ranges[i].y)
                                {
                                    walkable = true;
                                }
                            }

                            if (!walkable)
                            {
                                biomAreaEdgeTiles.Add(tile);
                                foundEdgeTile = true;
                                break;
                            }
                        }
                    }

                    if (foundEdgeTile)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Marks this area and every area linked to it as reachable. The guard stops the walk at
        /// areas already marked, so cycles end.
        /// </summary>
        public void SetAccessableFromMainRoom()
        {
            if (!isAccessableFromMainArea)
            {
                isAccessableFromMainArea = true;
                foreach (var connectedArea in connectedAreas)
                {
                    connectedArea.SetAccessableFromMainRoom();
                }
            }
        }

        /// <summary>
        /// Propagates reachability from whichever side has it, then links both directions. Two
        /// unreachable areas are linked without either becoming reachable.
        /// </summary>
        public static void ConnectBiomAreas(WalkableBiomArea areaA, WalkableBiomArea areaB)
        {
            if (areaA.isAccessableFromMainArea)
            {
                areaB.SetAccessableFromMainRoom();
            }
            else if (areaB.isAccessableFromMainArea)
            {
                areaA.SetAccessableFromMainRoom();
            }

            areaA.connectedAreas.Add(areaB);
            areaB.connectedAreas.Add(areaA);
        }

        /// <summary>
        /// The comparison is reversed, so List.Sort puts the largest area first.
        /// </summary>
        public int CompareTo(WalkableBiomArea other)
        {
            return other.size.CompareTo(size);
        }

        /// <summary>
        /// Checks direct links only, not reachability through other areas.
        /// </summary>
        public bool IsConnected(WalkableBiomArea otherArea)
        {
            return connectedAreas.Contains(otherArea);
        }
    }
}
}
