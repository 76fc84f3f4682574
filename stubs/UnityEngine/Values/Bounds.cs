// Stand-in for UnityEngine.Bounds: an axis-aligned 3D box given by its centre and extents (half-size).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Bounds : IEquatable<Bounds>
    {
        Vector3 _center;
        Vector3 _extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            _center = center;
            _extents = size * 0.5f;
        }

        public Vector3 center { get => _center; set => _center = value; }
        public Vector3 extents { get => _extents; set => _extents = value; }

        // Setting min keeps max in place.
        public Vector3 min
        {
            get => _center - _extents;
            set
            {
                Vector3 oldMax = max;
                _center = (value + oldMax) * 0.5f;
                _extents = (oldMax - value) * 0.5f;
            }
        }

        public Vector3 max => _center + _extents;

        // Grows the size by amount along each axis.
        public void Expand(float amount)
        {
            amount *= 0.5f;
            _extents += new Vector3(amount, amount, amount);
        }

        public bool Equals(Bounds other) => _center.Equals(other._center) && _extents.Equals(other._extents);
        public override bool Equals(object other) => other is Bounds b && Equals(b);
        public override int GetHashCode() => _center.GetHashCode() ^ (_extents.GetHashCode() << 2);
        public override string ToString() => $"Center: {_center}, Extents: {_extents}";
    }
}
