/*
 * Fills the shared overlay pixel array with a two-color radius mask, one pixel per map cell, on
 * worker threads. Schedule reads the radius cells and grid size from GameState and queues the job
 * behind the given handle. Each pixel reads its cell through the same vertical row flip as the
 * construction overlay, so both masks line up.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace Systems.GameStateSystems
{
    [BurstCompile]
    public struct GenerateOverlayMaskRadiusJob : IJobParallelFor
    {
        [ReadOnly] private NativeArray<byte> _radiusCells;

        [ReadOnly] private Color32 _emptyColor;
        [ReadOnly] private Color32 _radiusColor;

        [ReadOnly] private int _playableMapCellSize;

        private NativeArray<Color32> _pixelsArray;

        /// <summary>
        /// The job runs one pixel per index in batches of 128, and readers must complete the
        /// returned handle before using the pixels.
        /// </summary>
        public static JobHandle Schedule(JobHandle handle)
        {
            handle = new GenerateOverlayMaskRadiusJob()
            {
                _radiusCells = GameState.RadiusCells,

                _emptyColor = new Color32(0, 0, 255, 0),
                _radiusColor = new Color32(128, 128, 0, 0),

                _pixelsArray = GameState.OverlayPixelArray,

                _playableMapCellSize = GameState.CommonState.playableMapCellSize
            }.Schedule(GameState.OverlayPixelArray.Length, 128, handle);

            return handle;
        }

        public void Execute(int index)
        {
            int cellX = index % _playableMapCellSize;
            int cellY = index / _playableMapCellSize;

            // Flips the row so that pixel row 0 reads the last row of radius cells. With size 10,
            // index 3 reads cell 93.
            int inverseInedx = ((_playableMapCellSize - 1 - cellY) * _playableMapCellSize) + cellX;

            _pixelsArray[index] = _emptyColor;

            // Any positive count marks a covered cell, and every other cell keeps the empty color.
            if (_radiusCells[inverseInedx] > 0)
            {
                _pixelsArray[index] = _radiusColor;
            }
        }
    }
}
