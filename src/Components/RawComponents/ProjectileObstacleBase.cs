using System;
using Components.Structs;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Components.RawComponents
{
    /// <summary>
    /// A box (possibly narrowing to its top) that stops projectiles. data holds the box in the
    /// entity's local space; worldSpaceGroundAABB is its ground bound at the current placement,
    /// recomputed whenever the entity is placed or moved. Disabled obstacles are skipped by the
    /// projectile checks.
    /// </summary>
    [Serializable]
    public struct ProjectileObstacleBase : IComponentData
    {
        public ProjectileObstacleBaseData data;
        public bool enabled;
        public float4 worldSpaceGroundAABB;

        /// <summary>
        /// Builds the local box from a collision obstacle: the base sits on y = 0, the top at
        /// height, both centred on the origin.
        /// </summary>
        public static ProjectileObstacleBase Create(CollisionObstacleBaseData baseData)
        {
            var bottom = new float2(baseData.width, baseData.length) * 0.5f;
            var top = new float2(baseData.topWidth, baseData.topLength) * 0.5f;
            var result = new ProjectileObstacleBase { enabled = true };
            result.data.BottomPoints = new float3x4(new float3(-bottom.x, 0f, -bottom.y),
                new float3(-bottom.x, 0f, bottom.y), new float3(bottom.x, 0f, bottom.y),
                new float3(bottom.x, 0f, -bottom.y));
            result.data.TopPoints = new float3x4(new float3(-top.x, baseData.height, -top.y),
                new float3(-top.x, baseData.height, top.y), new float3(top.x, baseData.height, top.y),
                new float3(top.x, baseData.height, -top.y));
            var extent = math.max(bottom, top);
            result.data.Min = new float3(-extent.x, 0f, -extent.y);
            result.data.Max = new float3(extent.x, baseData.height, extent.y);
            var centre = (result.data.Min + result.data.Max) * 0.5f;
            result.data.Frustum = new Frustum
            {
                p0 = GetPlane(result.data.GetSideRectByIndex(0), centre),
                p1 = GetPlane(result.data.GetSideRectByIndex(1), centre),
                p2 = GetPlane(result.data.GetSideRectByIndex(2), centre),
                p3 = GetPlane(result.data.GetSideRectByIndex(3), centre),
                p4 = GetPlane(result.data.GetSideRectByIndex(4), centre),
                p5 = GetPlane(result.data.GetSideRectByIndex(5), centre),
            };
            return result;
        }

        /// <summary>
        /// Plane of a face as (outward normal, offset): a point p is inside when
        /// dot(normal, p) + offset is at most zero.
        /// </summary>
        private static float4 GetPlane(float3x4 face, float3 centre)
        {
            var normal = math.normalizesafe(math.cross(face.c1 - face.c0, face.c2 - face.c0));
            if (math.lengthsq(normal) < 0.5f)
            {
                normal = math.normalizesafe(math.cross(face.c2 - face.c0, face.c3 - face.c0));
            }
            if (math.dot(normal, face.c0 - centre) < 0f)
            {
                normal = -normal;
            }
            return new float4(normal, -math.dot(normal, face.c0));
        }

        /// <summary>
        /// Ground bound (min x, min z, max x, max z) of the box placed by localToWorld.
        /// </summary>
        public void CalculateWorldSpaceGroundAABB(float4x4 localToWorld)
        {
            var min = new float2(float.MaxValue);
            var max = new float2(float.MinValue);
            for (var i = 0; i < 4; i++)
            {
                var bottom = math.transform(localToWorld, data.BottomPoints[i]).xz;
                var top = math.transform(localToWorld, data.TopPoints[i]).xz;
                min = math.min(min, math.min(bottom, top));
                max = math.max(max, math.max(bottom, top));
            }
            worldSpaceGroundAABB = new float4(min, max);
        }

        /// <summary>
        /// Whether the segment from..to (world space) enters the box; intersection is the entry
        /// point, or from when the segment starts inside. With calculateNormal, normal is the
        /// world-space normal of the face hit; otherwise it is zero.
        /// </summary>
        public bool IntersectFrustum(LocalToWorld localToWorld, float3 from, float3 to, out float3 intersection,
            out float3 normal, bool calculateNormal)
        {
            intersection = from;
            normal = float3.zero;
            var worldToLocal = math.inverse(localToWorld.Value);
            var localFrom = math.transform(worldToLocal, from);
            var localDirection = math.transform(worldToLocal, to) - localFrom;
            var enter = 0f;
            var exit = 1f;
            var enterPlane = -1;
            for (var i = 0; i < 6; i++)
            {
                var plane = data.Frustum[i];
                var distance = math.dot(plane.xyz, localFrom) + plane.w;
                var speed = math.dot(plane.xyz, localDirection);
                if (math.abs(speed) <= math.EPSILON)
                {
                    if (distance > 0f)
                    {
                        return false;
                    }
                    continue;
                }
                var t = -distance / speed;
                if (speed < 0f)
                {
                    if (t > enter)
                    {
                        enter = t;
                        enterPlane = i;
                    }
                }
                else if (t < exit)
                {
                    exit = t;
                }
                if (enter > exit)
                {
                    return false;
                }
            }
            intersection = from + (to - from) * enter;
            if (calculateNormal && enterPlane >= 0)
            {
                normal = math.normalizesafe(math.rotate(localToWorld.Value, data.Frustum[enterPlane].xyz));
            }
            return true;
        }
    }
}
