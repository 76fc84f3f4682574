/*
 * Immutable pair of a section shape and an orientation, compared by value. Matching Equals, == and
 * GetHashCode make equal pairs interchangeable, for example as dictionary keys.
 */
using System;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components
{
    [Serializable]
    public readonly struct SectionViewData
    {
        public readonly EnumsStorage.SectionShapeType shape;
        public readonly EnumsStorage.OrientationType orientation;

        public SectionViewData(EnumsStorage.SectionShapeType shapeType, EnumsStorage.OrientationType orientationType)
        {
            shape = shapeType;
            orientation = orientationType;
        }

        public static bool operator ==(SectionViewData a, SectionViewData b)
        {
            return a.shape == b.shape && a.orientation == b.orientation;
        }

        public static bool operator !=(SectionViewData a, SectionViewData b)
        {
            return !(a == b);
        }

        public bool Equals(SectionViewData other)
        {
            return shape == other.shape && orientation == other.orientation;
        }

        public override bool Equals(object obj)
        {
            return obj is SectionViewData other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Multiplying the shape by 397 before the XOR spreads the two values; for example,
            // shape 1 and orientation 2 hash to 397 ^ 2 = 399.
            return ((int) shape * 397) ^ (int) orientation;
        }
    }
}
