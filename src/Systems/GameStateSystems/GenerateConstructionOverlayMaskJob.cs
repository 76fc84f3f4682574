/*
 * Builds the construction overlay texture by writing one Color32 per map cell into the shared
 * overlay pixel array on worker threads. Schedule copies the cell flags, radius cells and map
 * settings from GameState into a job and queues it behind the given handle. Each Execute maps its
 * pixel to a vertically flipped cell and writes a base color for inside or outside the play zone.
 * For play-zone cells that are not barricades, it then overwrites that color in a fixed order, and
 * the last write wins.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers.UniformContainers;

namespace Systems.GameStateSystems
{
    [BurstCompile]
    public struct GenerateConstructionOverlayMaskJob : IJobParallelFor
    {
        /// <summary>
        /// Per-cell radius counts, read at the flipped index; any value above zero marks the cell
        /// as inside a radius.
        /// </summary>
        [ReadOnly] private NativeArray<byte> _radiusCells;
        [ReadOnly] private NativeUniformFlags<ConstructionCellType, ConstructionCellTypeConverter> _cellType;

        [ReadOnly] private Color32 _emptyColor;
        [ReadOnly] private Color32 _outsideColor;
        [ReadOnly] private Color32 _allowedColor;
        [ReadOnly] private Color32 _radiusColor;
        [ReadOnly] private Color32 _notAllowedColor;
        [ReadOnly] private Color32 _blockedColor;

        /// <summary>
        /// Width and height of the square cell grid, which the pixel indexing depends on. The pixel
        /// array should hold the square of this value, and the flag and radius arrays must cover
        /// every flipped index.
        /// </summary>
        [ReadOnly] private int _playableMapCellSize;
        [ReadOnly] private bool _showNotAllowed;
        [ReadOnly] private bool _canBuild;
        [ReadOnly] private bool _hasRadius;
        /// <summary>
        /// Width of the border band, counted in cells from each edge, in which building is not
        /// allowed.
        /// </summary>
        [ReadOnly] private int _nonBuildBufferCellsSize;



        private NativeArray<Color32> _pixelsArray;
        /// <summary>
        /// The job runs once per pixel in batches of 128 and writes the shared OverlayPixelArray,
        /// so readers must complete the returned handle first.
        /// </summary>
        public static JobHandle Schedule(bool showNotAllowed, bool canBuild, bool hasRadius, JobHandle handle)
        {
            handle = new GenerateConstructionOverlayMaskJob()
            {
                _cellType = GameState.ConstructionOverlayCellType,
                _radiusCells = GameState.RadiusCells,

                _emptyColor = new Color32(0, 0, 255, 0),
                _outsideColor = new Color32(0, 0, 128, 0),
                _allowedColor = new Color32(0, 128, 0, 0),
                _radiusColor = new Color32(128, 128, 0, 0),
                _notAllowedColor = new Color32(255, 0, 0, 0),
                _blockedColor = new Color32(0, 255, 0, 0),

                _pixelsArray = GameState.OverlayPixelArray,

                _playableMapCellSize = GameState.CommonState.playableMapCellSize,
                _showNotAllowed = showNotAllowed,
                _canBuild = canBuild, 
                _hasRadius = hasRadius,
                _nonBuildBufferCellsSize = GameState.Settings.missionDifficultyConfiguration.mapGenerator.data.common.nonBuildBufferCellsSize
            }.Schedule(GameState.OverlayPixelArray.Length, 128, handle);

            return handle;
        }

        public void Execute(int index)
        {
            // Row-major split: with size 64, index 65 gives cellX 1 and cellY 1.
            int cellX = index % _playableMapCellSize;
            int cellY = index / _playableMapCellSize;

            // With size 64 and a buffer of 4, only cells whose x and y both lie from 4 to 59 count
            // as play zone.
            bool isInPlayZone = cellX >= _nonBuildBufferCellsSize
                && cellY >= _nonBuildBufferCellsSize
                && cellX < _playableMapCellSize - _nonBuildBufferCellsSize
                && cellY < _playableMapCellSize - _nonBuildBufferCellsSize;

            // Flips the row so that pixel row 0 reads the last cell row. With size 64, index 65
            // reads cell (62 * 64) + 1 = 3969.
            int inverseInedx = ((_playableMapCellSize - 1 - cellY) * _playableMapCellSize) + cellX;

            if (isInPlayZone)
            {
                _pixelsArray[index] = _emptyColor;
            }
            else
            {
                _pixelsArray[index] = _outsideColor;
            }

            if (!_cellType.HasFlag(inverseInedx, ConstructionCellType.IsBarricade) && isInPlayZone)
            {
                // Empty or rubble cells count as buildable. They show the radius color only when a
                // radius is active and the cell is covered, and the allowed color otherwise.
                if (_cellType.HasFlag(inverseInedx, ConstructionCellType.IsEmpty) || _cellType.HasFlag(inverseInedx, ConstructionCellType.IsRubble))
                {
                    if (_hasRadius && _radiusCells[inverseInedx] > 0)
                    {
                        _pixelsArray[index] = _radiusColor;
                    }
                    else
                    {
                        _pixelsArray[index] = _allowedColor;
                    }
                }
                else
                {
                    // Without showNotAllowed, other cells keep the empty color set above.
                    if (_showNotAllowed)
                    {
                        _pixelsArray[index] = _notAllowedColor;
                    }
                }

                // This condition holds when building is off or when either the empty flag or the
                // rubble flag is missing. In those cases an obstacle is painted with the
                // not-allowed color even when showNotAllowed is false.
                if (!_canBuild || !_cellType.HasFlag(inverseInedx, ConstructionCellType.IsEmpty) || !_cellType.HasFlag(inverseInedx, ConstructionCellType.IsRubble))
                {
                    if (_cellType.HasFlag(inverseInedx, ConstructionCellType.IsObstacle))
                    {
                        _pixelsArray[index] = _notAllowedColor;
                    }
                }

                // A blocking building is written last, so its color overrides every earlier choice
                // for the cell.
                if (_cellType.HasFlag(inverseInedx, ConstructionCellType.IsBlockingBuilding))
                {
                    _pixelsArray[index] = _blockedColor;
                }
            }
        }
    }
}
