/*
 * Visits the cells of a square map in square rings of growing size around a start point. The
 * constructor converts the world start to a map cell, with the map centered on the world origin,
 * and sets the first ring at distance minRage. Each MoveNext moves one cell along the current
 * ring, and after the ring's last cell FinalizeLevel widens the box by one on every side. Current
 * and the related getters read the cell at the current position and return false when it lies
 * outside the bounds.
 */
using Unity.Collections;
using Unity.Mathematics;

namespace Utility
{
    public struct WaveSearchIterator<T> where T : unmanaged
    {
        private Utility.EnumsStorage.OrientationType _side;
        private          int                _cellSize;
        /// <summary>
        /// Cells are valid only in [0, _bounds) on both axes, while the row stride for indexing
        /// stays _mapSize. A smaller bounds therefore limits the search to the low corner of the
        /// map.
        /// </summary>
        private          int                _bounds;
        private          int                _mapSize;
        private          int                _mapSizeHalf;
        private          NativeArray<T>   _iterateMap;
        private          T                _current;
        private          bool             _end;
        private          int              _searchLevel;
        private          int              _searchLevelLimit;
        private          int2              _currentPosition;
        private          int2              _beginPosition;
        private          int2              _endPosition;

        public bool LevelFinished => _end;

        private bool InsideBounds(int2 mapPosition)
        {
            return mapPosition.x >= 0 && mapPosition.y >= 0
                                      && mapPosition.x < _bounds && mapPosition.y < _bounds;
        }

        private bool GetMapIndex(int2 mapPosition, out int mapIndex)
        {
            if (InsideBounds(mapPosition))
            {
                mapIndex = math.mad(mapPosition.y, _mapSize, mapPosition.x);
                return true;
            }

            mapIndex = -1;
            return false;
        }

        private bool GetMapPosition(float2 pos, out int2 mapPosition)
        {
            // With cellSize 10 and mapSize 8, world (-5, 12) floors to (-1, 1) and shifts by 4 to
            // cell (3, 5). CurrentWorldPosition maps that back to the cell center (-5, 15).
            mapPosition = (int2)math.floor(pos / _cellSize) + _mapSizeHalf;
            return InsideBounds(mapPosition);
        }

        private void FinalizeLevel()
        {
            _end           =  true;
            _searchLevel++;
            // Widening both corners by one grows each ring side by two cells. The walk restarts at
            // the new lower-left corner on the Bottom side.
            _beginPosition -= 1;
            _endPosition   += 1;

            _currentPosition = _beginPosition;
            _side                =  Utility.EnumsStorage.OrientationType.Bottom;
        }

        public WaveSearchIterator(NativeArray<T> iterateMap, int cellSize, int mapSize, float2 startPosition,
                                  int                                        range, int    bounds = 0, int minRage = 0)
        {
            // Zero-initialises every field before the assignments below, as a struct constructor
            // requires.
            this          = new WaveSearchIterator<T>();
            _cellSize     = cellSize;
            _bounds       = bounds > 0 ? bounds : mapSize;
            _mapSize      = mapSize;
            _mapSizeHalf  = mapSize / 2;
            _iterateMap   = iterateMap;
            // The return value is ignored: a start outside the bounds still yields rings, and
            // Current and its siblings return false for the cells outside.
            GetMapPosition(startPosition, out var beginPosition);
            _searchLevel      = minRage;
            _searchLevelLimit = range;
            _beginPosition    = beginPosition - _searchLevel;
            _endPosition      = beginPosition + _searchLevel;
            // The iterator already stands on its first cell here, which is the start cell when
            // minRage is 0, so callers read Current before the first MoveNext.
            _currentPosition  = _beginPosition;
            _end              = false;
            _side             = Utility.EnumsStorage.OrientationType.Bottom;
        }

        public bool CurrentWorldPosition(out float2 value)
        {
            value = default;
            if (!InsideBounds(_currentPosition))
                return false;

            value = ((float2)_currentPosition - _mapSizeHalf) * _cellSize + _cellSize / 2f;
            return true;
        }

        public bool CurrentMapPosition(out int2 value)
        {
            value = default;
            if (!InsideBounds(_currentPosition))
                return false;

            value = _currentPosition;
            return true;
        }

        public bool Current(out T value)
        {
            value = default;
            if (!GetMapIndex(_currentPosition, out var mapIndex))
                return false;

            value = _iterateMap[mapIndex];
            return true;
        }

        public bool CurrentIndex(out int index)
        {
            index = -1;
            return GetMapIndex(_currentPosition, out index);
        }

        public bool MoveNext()
        {
            // LevelFinished is true only right after the call that moved onto a new ring.
            _end = false;
            var stay = false;
            
            // A level-0 ring is the start cell alone, so the first move goes straight to ring 1.
            if (_searchLevel == 0)
            {
                FinalizeLevel();
                return _searchLevel <= _searchLevelLimit;
            }
            
            // The side order per ring is the Bottom row (y = begin) left to right, then the Top
            // row (y = end), then the Left and Right columns without their corners. For start cell
            // (5,5) at level 1 this gives (4,4), (5,4), (6,4), (4,6), (5,6), (6,6), (4,5), (6,5).
            switch (_side)
            {
                case Utility.EnumsStorage.OrientationType.Top:
                    _currentPosition.x++;
                    stay = _currentPosition.x > _endPosition.x;
                    break;
                case Utility.EnumsStorage.OrientationType.Right:
                    _currentPosition.y++;
                    stay = _currentPosition.y > _endPosition.y - 1;
                    break;
                case Utility.EnumsStorage.OrientationType.Bottom:
                    _currentPosition.x++;
                    stay = _currentPosition.x > _endPosition.x;
                    break;
                case Utility.EnumsStorage.OrientationType.Left:
                    _currentPosition.y++;
                    stay = _currentPosition.y > _endPosition.y - 1;
                    break;
            }

            // Each case sets the first cell of the next side, so that cell is the one this call
            // reports.
            if (stay)
            {
                switch (_side)
                {
                    case Utility.EnumsStorage.OrientationType.Top:
                        _currentPosition.x = _beginPosition.x;
                        _currentPosition.y = _beginPosition.y + 1;
                        _side              = Utility.EnumsStorage.OrientationType.Left;
                        break;
                    case Utility.EnumsStorage.OrientationType.Right:
                        FinalizeLevel();
                        break;
                    case Utility.EnumsStorage.OrientationType.Bottom:
                        _currentPosition.x = _beginPosition.x;
                        _currentPosition.y = _endPosition.y;
                        _side              = Utility.EnumsStorage.OrientationType.Top;
                        break;
                    case Utility.EnumsStorage.OrientationType.Left:
                        _currentPosition.x = _endPosition.x;
                        _currentPosition.y = _beginPosition.y + 1;
                        _side              = Utility.EnumsStorage.OrientationType.Right;
                        break;
                }
            }
            
            // Becomes false once the ring level passes range; the ring at level range itself is
            // still visited.
            return _searchLevel <= _searchLevelLimit;
            
        }
    }
}
