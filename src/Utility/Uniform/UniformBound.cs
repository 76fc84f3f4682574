/*
 * Describes an inclusive rectangle of integer cells and converts between cell coordinates and a
 * row-major index, so the cells can live in a flat array of Length entries; equality compares only
 * Bound, since width and length are derived from it.
 */
using System.Runtime.CompilerServices;
using Attributes;
using Unity.Entities;
using Unity.Mathematics;

namespace Utility.Uniform
{
    public readonly struct UniformBound
    {
        private readonly int _width;
        public readonly int4 Bound; // Bounding box = R2(min,max)
        public readonly int  Length; // Array length = (Bound.z-Bound.x+1) * (Bound.w-Bound.y+1)

        public UniformBound(int4 bound) : this()
        {
            Bound  = bound;
            _width = Bound.z - Bound.x + 1;
            Length = _width * (Bound.w - Bound.y + 1);
        }

        public UniformBound(int2 leftBottom, int2 rightTop) : this(new int4(leftBottom, rightTop))
        {
        }

        public static bool operator !=(UniformBound x, UniformBound a)
        {
            return math.any(x.Bound != a.Bound);
        }

        public static bool operator ==(UniformBound x, UniformBound a)
        {
            return math.all(x.Bound == a.Bound);
        }
        /// <summary>
        /// Inverse of GetInternalIndex: for Bound (2,3,5,6) the width is 4, so index 5 gives x 1
        /// and y 1, which is cell (3,4). Indices at or past Length fall outside the box.
        /// </summary>
        public int2 Get(int index)
        {
            var x = index % _width;
            var y = (index - x) / _width;
            return Bound.xy + math.int2(x, y);
        }

        public int GetInternalIndex(int2 localPosition)
        {
            var line = localPosition - Bound.xy;
            return line.y * _width + line.x;
        }

        public bool Contains(int2 localPosition)
        {
            return math.all(UtilityMethods.IsBetween((float2)localPosition, Bound.xy, Bound.zw));
        }
        
        
        [ExcludeFromDocs]
        public override string ToString()
        {
            return $"{Bound}:{Length}";
        }
    }
}
