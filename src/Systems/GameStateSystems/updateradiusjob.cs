/*
 * Rebuilds the per-cell radius bitmask in GameState.RadiusCells: one parallel Execute call per
 * cell of the playable map ORs in the flag byte of every radius entry whose circle touches that
 * cell. The radius and position lists come from FillRadiusesJob and are read pairwise by index.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Utility;
using Utility.NativeContainers;

namespace Systems.GameStateSystems
{
    [BurstCompile]
    public struct UpdateRadiusJob : IJobParallelFor
    {
        [ReadOnly]
        private int _playableMapCellSize;
        [ReadOnly]
        private int _cellSize;
        [ReadOnly]
        private NativeList<int3> _radiusAndOdds;
        [ReadOnly]
        private NativeList<float2> _positions;

        private int _halfMapCellSize;
        private NativeArray<byte> _radiusCells;
        private bool _isInitialUpdate;

        public static JobHandle Schedule(NativeList<int3> radiusAndOdds, NativeList<float2> positions, JobHandle handle, bool initialUpdate = true)
        {
            handle = new UpdateRadiusJob()
            {
                _playableMapCellSize = GameState.CommonState.playableMapCellSize,
                _cellSize = GameState.CommonState.cellSize,
                _halfMapCellSize = GameState.CommonState.playableMapCellSize / 2,
                _radiusCells = GameState.RadiusCells,
                _radiusAndOdds = radiusAndOdds,
                _positions = positions,
                _isInitialUpdate = initialUpdate,
            }.Schedule(GameState.CommonState.playableMapCellSize * GameState.CommonState.playableMapCellSize, 128, handle);

            return handle;
        }

        public void Execute(int index)
        {
            // Shifts the cell coordinates from the flat index by half the map size and scales them
            // by _cellSize to get the cell's corner in world units; the rect below spans that
            // corner to corner + _cellSize.
            int2 cell = (GlobalMap.GetCellByIndex(index, _playableMapCellSize) - _halfMapCellSize) * _cellSize;

            // Each cell is written only by its own Execute call, so clearing and OR-ing need no
            // synchronisation; without initialUpdate the new flags add to what is already stored.
            if (_isInitialUpdate)
                _radiusCells[index] = 0;

            for (int i = 0; i < _radiusAndOdds.Length; i++)
            {
                int radius = _radiusAndOdds[i].x;
                bool isOddBase = _radiusAndOdds[i].y > 0;
                float2 point = _positions[i];
                if (UtilityMethods.CircleIntersectRect(new int4(cell, cell + _cellSize), point, radius, _cellSize, isOddBase))
                {
                    byte flag = (byte)_radiusAndOdds[i].z;
                    _radiusCells[index] |= flag;
                }
            }
        }
    }
}
