/*
 * Steps through the cell positions of a UniformBound, keeping a running index.
 */
using Unity.Burst;
using Unity.Mathematics;

namespace Utility.Uniform
{
    public struct UniformSpaceIterator
    {
        private readonly UniformBound _uniformBound;
        private int _index;

        public int Length => _uniformBound.Length;

        public UniformSpaceIterator(UniformBound uniformBound)
        {
            _index = 0;
            _uniformBound = uniformBound;
        }

        public UniformSpaceIterator(int4 bound)
        {
            _index = 0;
            _uniformBound = new UniformBound(bound);
        }

        /// <summary>
        /// Returns the position at the current index and then advances, giving true for indices 0
        /// to Length - 1. With Length 4, calls one to four return true and the fifth returns false.
        /// </summary>
        public bool Next(out int2 localPosition)
        {
            localPosition = _uniformBound.Get(_index++);
            return _index <= _uniformBound.Length;
        }

        public int2 Get(int index)
        {
            return _uniformBound.Get(index);
        }
    }
}
