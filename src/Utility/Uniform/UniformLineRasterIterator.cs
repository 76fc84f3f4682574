/*
 * Steps through the grid cells that a straight segment passes, one cell per call, by accumulating
 * an error value as a line rasterizer does. Create turns the endpoints into local cells, builds
 * the box spanning them and seeds the fault from where the start point sits in its cell. Next then
 * moves one cell along x or y, depending on whether the fault has passed one cell size. It reports
 * whether the cell it returns lies in that box, so callers loop until it returns false.
 */
using System;
using System.Runtime.CompilerServices;
using Components;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Utility.Uniform
{
    [Serializable]
    public struct UniformLineRasterIterator
    {
        private readonly UniformBound _bound;
        private readonly int2         _direction;
        private readonly float        _faultDelta;
        private readonly int          _maxFault;
        private          int2         _currentPosition;
        private          float        _currentFault;

        private UniformLineRasterIterator(UniformBound             bound, int2 direction, int2 position, int maxFault, float faultDelta,
                                          float currentFault)
        {
            _bound           = bound;
            _currentPosition = position;
            _maxFault        = maxFault;
            _faultDelta      = faultDelta;
            _currentFault    = currentFault;
            _direction       = direction;
        }

        public static UniformLineRasterIterator Create(UniformSpace space, int2 from, int2 to)
        {
            var worldFrom = space.LocalToWorldCenter(from);
            var worldTo  = space.LocalToWorldCenter(to);
            // Integer cells are mapped to their world centers, so the walk starts mid-cell.
            return Create(space, worldFrom, worldTo);
        }
        public static UniformLineRasterIterator Create(UniformSpace space, float2 from , float2 to)
        {
            var delta      = to - from;

            var direction = UtilityMethods.Directed(1, delta);

            var localFrom = space.WorldToLocal(from);

            // bound
            var localMin   = space.WorldToLocal(from);
            var localMax   = space.WorldToLocal(to);
            var worldBound = space.LocalToWorldBound(localMin);
            
            var bound = new UniformBound(math.min(localMin, localMax), math.max(localMin, localMax));
            
            // With faultDelta 0 and fault 0 the fault never exceeds a non-negative _maxFault, so
            // Next only steps in x. The NaN-y case below starts at float.MaxValue, so Next only
            // steps in y.
            if(math.isnan(delta.x))
            {
                direction.y = 0;
                return new UniformLineRasterIterator(bound, direction, localFrom, space.UnitPerUnit, 0, 0);
            }

            if(math.isnan(delta.y))
            {
                direction.x = 0;
                return new UniformLineRasterIterator(bound, direction, localFrom, space.UnitPerUnit, 0,
                                                     float.MaxValue);
            }
            
            var faultDelta = math.abs(delta.y / delta.x);
            var bounds     = new float4(worldBound.z - from.x, from.y - worldBound.y, from.x - worldBound.x, worldBound.w - from.y);
            bounds = math.select(bounds.xyzw,
                                 bounds.zwxy,
                                 direction.xyxy < 0);
            // The fault is the slope times the distance to the next x edge, plus the distance back
            // to the trailing y edge. With cell size 1, slope 0.5 and a centered start it is 0.75,
            // and Next then goes x (1.25), y (0.25), x (0.75), x (1.25), y.
            var currentFault = math.mad(faultDelta, bounds.x, bounds.y);

            // calculate once per line in cost of execution time;
            faultDelta *= space.UnitPerUnit;

            return new UniformLineRasterIterator(bound, direction, localFrom, space.UnitPerUnit, faultDelta,
                                                 currentFault);
        }

        public bool Next(out int2 localPosition)
        {
            localPosition = _currentPosition;
            // The returned position is the one from before this step, so the first call yields the
            // start cell.
            if (_currentFault > _maxFault)
            {
                _currentFault     -= _maxFault;
                _currentPosition.y += _direction.y;
                return _bound.Contains(localPosition);
            }

            _currentFault     += _faultDelta;
            _currentPosition.x += _direction.x;
            return _bound.Contains(localPosition);
        }
    }
}
