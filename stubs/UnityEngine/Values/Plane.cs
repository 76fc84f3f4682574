// Stand-in for UnityEngine.Plane: a plane given by its unit normal and distance from the origin.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Plane
    {
        Vector3 _normal;
        float _distance;

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            _normal = inNormal.normalized;
            _distance = -Vector3.Dot(_normal, inPoint);
        }

        // enter is the distance along the ray to the plane: 0 and false when the ray is parallel to it,
        // negative and false when the plane is behind the ray's origin.
        public bool Raycast(Ray ray, out float enter)
        {
            float along = Vector3.Dot(ray.direction, _normal);
            float toPlane = -Vector3.Dot(ray.origin, _normal) - _distance;
            if (MathF.Abs(along) < float.Epsilon)
            {
                enter = 0f;
                return false;
            }
            enter = toPlane / along;
            return enter > 0f;
        }
    }
}
