/*
 * Finds the map edge cells where waves can enter and turns a chosen group of them into spawn
 * positions. InitializeWavesSpawnEdges runs a Burst job synchronously over the global map; the job
 * scans all four sides and groups contiguous walkable edge cells per side.
 * GetWaveComponentSpawnCenterPoint takes a wave component's stored side, group and point index. It
 * snaps that point to its cell with GetInitialCellPos and shifts it along the edge by half the
 * span the component occupies.
 */
using System;
using ScriptableObjectDefinitions;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Utility;
using Utility.EnumsStorage;

namespace Systems
{
    public static class WavesUtilityData
    {
        public static void GetWaveComponentSpawnCenterPoint(ref WaveComponentNative waveComponent, out float2 cellPosition, WavesConfigNative wavesConfigNative, int cellSize)
        {
            var pointsGroup = wavesConfigNative.waveSpawnPointGroups.GetGroupForSide(
                waveComponent.waveComponentDynamicData.pointGroupSide,
                waveComponent.waveComponentDynamicData.pointGroupIndex
            );

            cellPosition = GetInitialCellPos(waveComponent.waveComponentDynamicData.pointIndex, pointsGroup, cellSize);

            // pointsCount * cellSize is integer math before the division. Example: 3 points with
            // cellSize 2 give 3, so a start at x = 7 moves to 10.
            float sizeHalf = waveComponent.waveComponentDynamicData.pointsCount * cellSize / 2f;

            // North and South edges run along x and East and West along y, so the shift follows
            // the edge; any other side throws.
            switch (waveComponent.waveComponentDynamicData.pointGroupSide)
            {
                case WaveSide.North:
                case WaveSide.South:
                    cellPosition.x += sizeHalf;
                    break;
                case WaveSide.East:
                case WaveSide.West:
                    cellPosition.y += sizeHalf;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        
        public static float2 GetInitialCellPos(int cellIndex, WaveSpawnPoints pointsGroup, int cellSize)
        {
            // Snaps the point to its cell's lower corner and then adds 1 on both axes. Example:
            // point (7.5, -3) with cellSize 2 gives floor(3.75, -1.5) = (3, -2), then (6, -4) + 1
            // = (7, -3).
            return math.floor(pointsGroup[cellIndex] / cellSize) * cellSize + 1;
        }
        
        public static WaveSpawnPointGroups InitializeWavesSpawnEdges(Utility.NativeContainers.GlobalMap globalMap)
        {
            // A job cannot return a value, so it writes its result through this reference, which
            // is freed here once Run has finished synchronously.
            var spawnPointsGroups   = new NativeReference<WaveSpawnPointGroups>(Allocator.TempJob, NativeArrayOptions.ClearMemory);
            spawnPointsGroups.Value = default;
            BuildWavesSpawnEdgesJob.Run(globalMap, spawnPointsGroups);
            
            var spawnEdges = spawnPointsGroups.Value;
            // Only the reference is freed; the returned groups keep their own native storage,
            // which their owner must dispose, as WavesConfigNative.Dispose does.
            spawnPointsGroups.Dispose();
            return spawnEdges;
        }
        
        [BurstCompile]
        private struct BuildWavesSpawnEdgesJob : IJob
        {
            [ReadOnly] private Utility.NativeContainers.GlobalMap    _globalMap;
            private NativeReference<WaveSpawnPointGroups> _spawnPointsGroups;

            public static void Run(Utility.NativeContainers.GlobalMap globalMap, NativeReference<WaveSpawnPointGroups> spawnPointsGroups)
            {
                new BuildWavesSpawnEdgesJob()
                {
                    _globalMap    = globalMap,
                    _spawnPointsGroups    = spawnPointsGroups
                }.Run();
            }

            public void Execute()
            {
                // Value hands back a copy of the struct, so pushes go into this local, which is
                // written back at the end; without that write the result would be lost.
                var waveSpawnPointGroups = _spawnPointsGroups.Value;

                int globalMapHalfRealSize = _globalMap.PlayableMapRealSizeHalf;
                // One flag per side records whether the previous index on that side was accepted.
                // A gap resets it, so the next accepted cell starts a new group. Example: bottom
                // cells 0 and 1 walkable, 2 blocked and 3 walkable give groups [0,1] and [3].
                bool topAppendedLast = false;
                bool rightAppendedLast = false;
                bool leftAppendedLast = false;
                bool bottomAppendedLast = false;
                
                // index walks cells along all four sides at once, and the position along an edge
                // is -half + 1 + index * CellSize. Example: half size 10, CellSize 2 and index 3
                // give -3.
                for (int index = 0; index < _globalMap.PlayableMapCellSize; ++index)
                {
                    //1. PICK EDGE LINE
                    OrientationType currentOrientation = OrientationType.Bottom;
                    //2. PICK CELL POSITIONS AT THIS LINE
                    float2 firstCellPos = new float2(
                        -globalMapHalfRealSize + 1f + index * _globalMap.CellSize, 
                        -globalMapHalfRealSize + 1f);
                    // The first probe lies 1 unit inside the playable edge and this one 1 unit
                    // outside it. A cell is used only when both the edge cell and the area just
                    // beyond are walkable, and only the inner point is stored.
                    float2 secondCellPos = new float2(
                        -globalMapHalfRealSize + 1f + index * _globalMap.CellSize, 
                        -globalMapHalfRealSize - 1f);
                    
                    //3. IF THEY ARE BOTH WALKABLE, ADD THIS CELL POSITION INTO SPAWN EDGE
                    if (
                        UtilityMethods.IsAllBitSet(_globalMap.GetFullMapCellValueByPos(firstCellPos), GlobalMapCellFlags.Walkable) && 
                        UtilityMethods.IsAllBitSet(_globalMap.GetFullMapCellValueByPos(secondCellPos), GlobalMapCellFlags.Walkable))
                    {
                        waveSpawnPointGroups.Push(currentOrientation, firstCellPos, !bottomAppendedLast);
                        bottomAppendedLast = true;
                    }
                    else
                    {
                        bottomAppendedLast = false;
                    }
                    
                    // Top, Left and Right repeat the same test mirrored onto their own edges, each
                    // with its own run flag.
                    currentOrientation = OrientationType.Top;
                    firstCellPos = new float2(
                        -globalMapHalfRealSize + 1f + index * _globalMap.CellSize, 
                        globalMapHalfRealSize - 1f);
                    secondCellPos = new float2(
                        -globalMapHalfRealSize + 1f + index * _globalMap.CellSize, 
                        globalMapHalfRealSize + 1f);

                    if (
                        UtilityMethods.IsAllBitSet(_globalMap.GetFullMapCellValueByPos(firstCellPos), GlobalMapCellFlags.Walkable) && 
                        UtilityMethods.IsAllBitSet(_globalMap.GetFullMapCellValueByPos(secondCellPos), GlobalMapCellFlags.Walkable))
                    {
                        waveSpawnPointGroups.Push(currentOrientation, firstCellPos, !topAppendedLast);
                        topAppendedLast = true;
                    }
                    else
                    {
                        topAppendedLast = false;
                    }
                    
                    currentOrientation = OrientationType.Left;
                    firstCellPos = new float2(
                        -globalMapHalfRealSize + 1f, 
                        -globalMapHalfRealSize + 1f + index * _globalMap.CellSize);
                    secondCellPos = new float2(
                        -globalMapHalfRealSize - 1f, 
                        -globalMapHalfRealSize + 1f + index * _globalMap.CellSize);

                    if (
                        UtilityMethods.IsAllBitSet(_globalMap.GetFullMapCellValueByPos(firstCellPos), GlobalMapCellFlags.Walkable) && 
                        UtilityMethods.IsAllBitSet(_globalMap.GetFullMapCellValueByPos(secondCellPos), GlobalMapCellFlags.Walkable))
                    {
                        waveSpawnPointGroups.Push(currentOrientation, firstCellPos, !leftAppendedLast);
                        leftAppendedLast = true;
                    }
                    else
                    {
                        leftAppendedLast = false;
                    }
                    
                    currentOrientation = OrientationType.Right;
                    firstCellPos = new float2(
                        globalMapHalfRealSize - 1f, 
                        -globalMapHalfRealSize + 1f + index * _globalMap.CellSize);
                    secondCellPos = new float2(
                        globalMapHalfRealSize + 1f, 
                        -globalMapHalfRealSize + 1f + index * _globalMap.CellSize);

                    if (
                        UtilityMethods.IsAllBitSet(_globalMap.GetFullMapCellValueByPos(firstCellPos), GlobalMapCellFlags.Walkable) && 
                        UtilityMethods.IsAllBitSet(_globalMap.GetFullMapCellValueByPos(secondCellPos), GlobalMapCellFlags.Walkable))
                    {
                        waveSpawnPointGroups.Push(currentOrientation, firstCellPos, !rightAppendedLast);
                        rightAppendedLast = true;
                    }
                    else
                    {
                        rightAppendedLast = false;
                    }
                }

                _spawnPointsGroups.Value = waveSpawnPointGroups;
            }
        }
    }
}
