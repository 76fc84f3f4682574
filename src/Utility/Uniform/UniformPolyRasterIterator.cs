/*
 * Lists the grid cells that a four-corner world polygon touches. Create clamps the polygon's
 * corner-wise minimum and maximum into the space and wraps a UniformSpaceIterator over the local
 * box between them. Next advances that iterator and skips cells whose world outline gets no true
 * flag from PolyCheck against the polygon.
 */
using System.Runtime.CompilerServices;
using Components;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Utility.Uniform
{
    public struct UniformPolyRasterIterator
    {
        private readonly UniformSpace      _space;
        private readonly float2x4          _poly;
        private          UniformSpaceIterator _iterator;

        /// <summary>
        /// Counts every cell of the box, including cells that Next would skip.
        /// </summary>
        public int Length => _iterator.Length;

        private UniformPolyRasterIterator(UniformSpace space, UniformSpaceIterator iterator, float2x4 poly)
        {
            _space    = space;
            _iterator = iterator;
            _poly     = poly;
        }

        public static UniformPolyRasterIterator Create(UniformSpace space, float2x4 poly)
        {
            // calculate bound
            var localMin = space.Clamp(math.min(math.min(poly.c0, poly.c1), math.min(poly.c2, poly.c3)));
            var localMax = space.Clamp(math.max(math.max(poly.c0, poly.c1), math.max(poly.c2, poly.c3)));
            
            var iterator = new UniformSpaceIterator(new UniformBound(space.WorldToLocal(localMin), space.WorldToLocal(localMax)));

            return new UniformPolyRasterIterator(space, iterator, poly);
        }

        public bool Next(out int2 localPosition, out bool4 rasterState)
        {
            localPosition = int2.zero;
            rasterState   = default;
            
            // state starts false, so the body runs at least once. The loop ends on the first cell
            // with any flag set, or when the iterator runs out.
            for (var state = false; !state; state = math.any(rasterState))
            {
                if (!_iterator.Next(out localPosition))
                {
                    rasterState = default;
                    return false;
                }
                var poly = _space.LocalToWorldPoly(localPosition);
                rasterState = poly.PolyCheck(_poly);
            }

            return true;
        }

        /// <summary>
        /// Unlike Next, nothing is skipped here, so rasterState may be all false.
        /// </summary>
        public int2 Get(int index, out bool4 rasterState)
        {
            var localPosition = _iterator.Get(index);
            var poly          = _space.LocalToWorldPoly(localPosition);
            rasterState = poly.PolyCheck(_poly);
            return localPosition;
        }
    }
}
