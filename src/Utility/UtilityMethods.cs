using System;
using System.Text;
using Components;
using Components.RawComponents;
using Components.Structs;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Random = Unity.Mathematics.Random;

namespace Utility
{
    /// <summary>
    /// Shared helpers: flag bits, grid neighbours, 2D/3D geometry on the XZ ground plane, shot
    /// ballistics, region path search and a few formatting helpers. Bounds are packed as
    /// float4/int4 (min x, min z, max x, max z).
    /// </summary>
    public static class UtilityMethods
    {
        private const int WeaponTypesCount = (int)WeaponType.DarkWeapon + 1;

        #region Flags

        /// <summary>
        /// Reads the enum's bits whatever its underlying size, without boxing.
        /// </summary>
        private static ulong ToBits<T>(T value) where T : struct, Enum
        {
            switch (System.Runtime.CompilerServices.Unsafe.SizeOf<T>())
            {
                case 1: return System.Runtime.CompilerServices.Unsafe.As<T, byte>(ref value);
                case 2: return System.Runtime.CompilerServices.Unsafe.As<T, ushort>(ref value);
                case 4: return System.Runtime.CompilerServices.Unsafe.As<T, uint>(ref value);
                default: return System.Runtime.CompilerServices.Unsafe.As<T, ulong>(ref value);
            }
        }

        private static T FromBits<T>(ulong bits) where T : struct, Enum
        {
            var result = default(T);
            switch (System.Runtime.CompilerServices.Unsafe.SizeOf<T>())
            {
                case 1: System.Runtime.CompilerServices.Unsafe.As<T, byte>(ref result) = (byte)bits; break;
                case 2: System.Runtime.CompilerServices.Unsafe.As<T, ushort>(ref result) = (ushort)bits; break;
                case 4: System.Runtime.CompilerServices.Unsafe.As<T, uint>(ref result) = (uint)bits; break;
                default: System.Runtime.CompilerServices.Unsafe.As<T, ulong>(ref result) = bits; break;
            }
            return result;
        }

        /// <summary>
        /// True when every bit of flag is set in value; an empty flag always matches.
        /// </summary>
        public static bool IsAllBitSet<T>(T value, T flag) where T : struct, Enum
        {
            var flagBits = ToBits(flag);
            return (ToBits(value) & flagBits) == flagBits;
        }

        /// <summary>
        /// True when value and flag share at least one bit.
        /// </summary>
        public static bool IsAnyBitSet<T>(this T value, T flag) where T : struct, Enum
        {
            return (ToBits(value) & ToBits(flag)) != 0;
        }

        public static void SetBit<T>(this ref T value, T flag) where T : struct, Enum
        {
            value = FromBits<T>(ToBits(value) | ToBits(flag));
        }

        public static void UnsetBit<T>(this ref T value, T flag) where T : struct, Enum
        {
            value = FromBits<T>(ToBits(value) & ~ToBits(flag));
        }

        /// <summary>
        /// The enum's number, for action parameters that carry it as an int.
        /// </summary>
        public static int AsInt<T>(this T value) where T : struct, Enum
        {
            return (int)ToBits(value);
        }

        public static bool HasFlag(byte value, byte flag)
        {
            return (value & flag) == flag;
        }

        public static bool HasAnyFlag(byte value, int flag)
        {
            return (value & flag) != 0;
        }

        /// <summary>
        /// True when both values carry every bit of flag.
        /// </summary>
        public static bool HasFlagBoth(byte first, byte second, int flag)
        {
            return (first & flag) == flag && (second & flag) == flag;
        }

        #endregion

        #region Grid

        public static int2 Left(int2 position) => new int2(position.x - 1, position.y);
        public static int2 Right(int2 position) => new int2(position.x + 1, position.y);
        public static int2 Top(int2 position) => new int2(position.x, position.y + 1);
        public static int2 Bottom(int2 position) => new int2(position.x, position.y - 1);

        /// <summary>
        /// The neighbouring cell on the given side.
        /// </summary>
        public static int2 MoveTo(this int2 position, OrientationType orientation)
        {
            switch (orientation)
            {
                case OrientationType.Top: return position.Top();
                case OrientationType.Right: return position.Right();
                case OrientationType.Bottom: return position.Bottom();
                default: return position.Left();
            }
        }

        /// <summary>
        /// Number of cells an inclusive cell rectangle (min xy, max zw) covers.
        /// </summary>
        public static int GetUniformLength(this int4 bound)
        {
            return (bound.z - bound.x + 1) * (bound.w - bound.y + 1);
        }

        /// <summary>
        /// The first cell, in row-major order from the lower corner, that both inclusive cell
        /// rectangles cover: the lower corner of their overlap.
        /// </summary>
        public static int2 GetFirstIntersect(this int4 bound, int4 other)
        {
            return math.max(bound.xy, other.xy);
        }

        /// <summary>
        /// The side facing the other way: Top and Bottom swap, Left and Right swap.
        /// </summary>
        public static OrientationType InverseOrientation(OrientationType orientation)
        {
            return (OrientationType)(((byte)orientation + 2) % 4);
        }

        /// <summary>
        /// Steps value by one in the given direction within min..max, wrapping past either end.
        /// </summary>
        public static int ClampCircleStep(int value, bool positive, int min, int max)
        {
            var next = value + (positive ? 1 : -1);
            if (next > max)
            {
                return min;
            }
            return next < min ? max : next;
        }

        /// <summary>
        /// Manhattan distance between two coarse region cells.
        /// </summary>
        public static int HeuristicValue(int2 from, int2 to)
        {
            return math.csum(math.abs(to - from));
        }

        /// <summary>
        /// Whether a footprint is centred on a cell (odd width) rather than on a cell corner. The
        /// radius in cells stays as it is; the odd flag tells CircleIntersectRect to add the
        /// centre cell's half size.
        /// </summary>
        public static bool GetIsOddBuildingAndModifyRadius(int width, int length, ref int radius)
        {
            radius = math.max(radius, 0);
            return (width & 1) == 1 || (length & 1) == 1;
        }

        /// <summary>
        /// Whether a circle of radius cells around center touches the cell rectangle; odd
        /// footprints reach half a cell further.
        /// </summary>
        public static bool CircleIntersectRect(int4 rect, float2 center, int radius, int cellSize, bool isOdd)
        {
            var worldRadius = radius * cellSize + (isOdd ? cellSize * 0.5f : 0f);
            return CircleIntersectRect(rect, center, worldRadius);
        }

        public static bool CircleIntersectRect(this int4 rect, float2 center, float radius)
        {
            var closest = math.clamp(center, rect.xy, rect.zw);
            return math.distancesq(closest, center) <= radius * radius;
        }

        public static bool CircleIntersectRect(this float4 rect, float2 center, float radius)
        {
            var closest = math.clamp(center, rect.xy, rect.zw);
            return math.distancesq(closest, center) <= radius * radius;
        }

        #endregion

        #region Geometry

        /// <summary>
        /// The point of the rectangle min..max nearest to point; a point inside is returned as is.
        /// </summary>
        public static float2 ClosestPointOnRect(float2 min, float2 max, float2 point)
        {
            return math.clamp(point, math.min(min, max), math.max(min, max));
        }

        public static float2 ClosestPointOnRect(this int4 rect, float2 point)
        {
            return ClosestPointOnRect(rect.xy, rect.zw, point);
        }

        public static float2 ClosestPointOnRect(this float4 rect, float2 point)
        {
            return ClosestPointOnRect(rect.xy, rect.zw, point);
        }

        public static bool IsInCircle(this float2 point, float2 center, float radius)
        {
            return math.distancesq(point, center) <= radius * radius;
        }

        public static bool2 IsBetween(float2 value, float2 min, float2 max)
        {
            return value >= min & value <= max;
        }

        public static bool IsAnyDifferent(this float2 value, float2 other)
        {
            return math.any(value != other);
        }

        public static bool IsAllBetween(this float2 value, float2 min, float2 max)
        {
            return math.all(IsBetween(value, min, max));
        }

        public static bool IsAllBetween(float2 value, float4 bound)
        {
            return IsAllBetween(value, bound.xy, bound.zw);
        }

        public static bool IsDifferent(float first, float second)
        {
            return math.abs(first - second) > math.EPSILON;
        }

        /// <summary>
        /// value with the sign of direction (zero counts as positive).
        /// </summary>
        public static float Directed(this float value, float direction)
        {
            return direction < 0f ? -value : value;
        }

        /// <summary>
        /// value per axis, with the sign of that axis of direction: a grid step toward it.
        /// </summary>
        public static int2 Directed(int value, float2 direction)
        {
            return new int2(direction.x < 0f ? -value : value, direction.y < 0f ? -value : value);
        }

        public static float2 Directed(float value, float2 direction)
        {
            return new float2(Directed(value, direction.x), Directed(value, direction.y));
        }

        public static float2 Directed(this float2 value, float2 direction)
        {
            return new float2(Directed(value.x, direction.x), Directed(value.y, direction.y));
        }

        /// <summary>
        /// Moves current toward target like a critically damped spring that settles in about
        /// smoothTime; velocity carries the spring's speed from call to call. It never
        /// overshoots the target.
        /// </summary>
        public static float2 SmoothDamp(float2 current, float2 target, ref float2 velocity, float smoothTime,
            float deltaTime)
        {
            smoothTime = math.max(0.0001f, smoothTime);
            var omega = 2f / smoothTime;
            var x = omega * deltaTime;
            var decay = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            var change = current - target;
            var temp = (velocity + omega * change) * deltaTime;
            velocity = (velocity - omega * temp) * decay;
            var result = target + (change + temp) * decay;
            if (math.dot(target - current, result - target) > 0f)
            {
                result = target;
                velocity = deltaTime > 0f ? (result - target) / deltaTime : float2.zero;
            }
            return result;
        }

        /// <summary>
        /// Where the line through segment (xy to zw) meets the line through other (xy to zw).
        /// linesIntersect is false for parallel lines (intersection is then NaN);
        /// segmentsIntersect tells whether the crossing lies on both segments.
        /// </summary>
        public static void FindLinesIntersection(float4 segment, float4 other, out bool linesIntersect,
            out bool segmentsIntersect, out float2 intersection)
        {
            var direction = segment.zw - segment.xy;
            var otherDirection = other.zw - other.xy;
            var denominator = direction.x * otherDirection.y - direction.y * otherDirection.x;
            if (math.abs(denominator) < math.EPSILON)
            {
                linesIntersect = false;
                segmentsIntersect = false;
                intersection = new float2(float.NaN);
                return;
            }
            linesIntersect = true;
            var offset = other.xy - segment.xy;
            var t = (offset.x * otherDirection.y - offset.y * otherDirection.x) / denominator;
            var u = (offset.x * direction.y - offset.y * direction.x) / denominator;
            intersection = segment.xy + direction * t;
            segmentsIntersect = t >= 0f && t <= 1f && u >= 0f && u <= 1f;
        }

        public static float2 ClampMagnitude(float2 vector, float maxLength)
        {
            var lengthSq = math.lengthsq(vector);
            if (lengthSq <= maxLength * maxLength)
            {
                return vector;
            }
            return vector * (maxLength / math.sqrt(lengthSq));
        }

        /// <summary>
        /// A uniform random point in a disc of the given radius around the origin. The caller's
        /// generator state advances.
        /// </summary>
        public static float2 GetRandomInCircle(in Random random, float radius)
        {
            return GetRandomInCircle(random, radius, 0f);
        }

        /// <summary>
        /// A uniform random point in the ring between minRadius and maxRadius.
        /// </summary>
        public static unsafe float2 GetRandomInCircle(in Random random, float maxRadius, float minRadius)
        {
            fixed (Random* state = &random)
            {
                var angle = state->NextFloat(0f, 2f * math.PI);
                var minSq = minRadius * minRadius;
                var distance = math.sqrt(minSq + state->NextFloat() * (maxRadius * maxRadius - minSq));
                return new float2(math.cos(angle), math.sin(angle)) * distance;
            }
        }

        /// <summary>
        /// Transforms a local XZ point by the matrix, ignoring height.
        /// </summary>
        public static float2 FastMulXZ(this float4x4 matrix, float2 local)
        {
            return new float2(
                matrix.c0.x * local.x + matrix.c2.x * local.y + matrix.c3.x,
                matrix.c0.z * local.x + matrix.c2.z * local.y + matrix.c3.z);
        }

        /// <summary>
        /// Transforms the four corners of a local rectangle (min x, min z, max x, max z).
        /// </summary>
        public static float2x4 FastMulXZ(this float4x4 matrix, float4 localBound)
        {
            return new float2x4(
                FastMulXZ(matrix, localBound.xy),
                FastMulXZ(matrix, localBound.zy),
                FastMulXZ(matrix, localBound.zw),
                FastMulXZ(matrix, localBound.xw));
        }

        /// <summary>
        /// Axis-aligned bound of four points.
        /// </summary>
        public static float4 MinMax(this float2x4 points)
        {
            var min = math.min(math.min(points.c0, points.c1), math.min(points.c2, points.c3));
            var max = math.max(math.max(points.c0, points.c1), math.max(points.c2, points.c3));
            return new float4(min, max);
        }

        public static float4 WorldToWorldBound(float2 position, float radius)
        {
            return new float4(position - radius, position + radius);
        }

        /// <summary>
        /// Ground bound of a rectangle of the given half sizes placed by the matrix.
        /// </summary>
        public static float4 WorldToWorldBound(float4x4 localToWorld, float halfWidth, float halfLength)
        {
            return MinMax(FastMulXZ(localToWorld, new float4(-halfWidth, -halfLength, halfWidth, halfLength)));
        }

        public static float4 WorldToWorldBound(float4x4 localToWorld, float halfSize)
        {
            return WorldToWorldBound(localToWorld, halfSize, halfSize);
        }

        public static float4 WorldToWorldBound(float4x4 localToWorld, float2 halfSize)
        {
            return WorldToWorldBound(localToWorld, halfSize.x, halfSize.y);
        }

        public static bool BoundBoundCollision(float4 first, float4 second)
        {
            return math.all(first.xy <= second.zw & second.xy <= first.zw);
        }

        /// <summary>
        /// Whether the circle touches the bound; normal points from the bound to the centre.
        /// </summary>
        public static bool CircleBoundCollision(float2 center, float radius, float4 bound, out float2 normal)
        {
            var closest = math.clamp(center, bound.xy, bound.zw);
            var delta = center - closest;
            normal = math.normalizesafe(delta);
            return math.lengthsq(delta) <= radius * radius;
        }

        /// <summary>
        /// Whether two circles overlap. intersectPointDistance holds the overlap depth and the
        /// distance between centres; normal points from the second circle to the first.
        /// </summary>
        public static bool CircleCircleCollision(float2 firstCenter, float2 secondCenter, float firstRadius,
            float secondRadius, out float2 intersectPointDistance, out float2 normal)
        {
            var delta = firstCenter - secondCenter;
            var distance = math.length(delta);
            var radiusSum = firstRadius + secondRadius;
            normal = distance > math.EPSILON ? delta / distance : new float2(1f, 0f);
            intersectPointDistance = new float2(radiusSum - distance, distance);
            return distance < radiusSum;
        }

        public static bool CircleCircleIntersections(float2 firstCenter, float firstRadius, float2 secondCenter,
            float secondRadius)
        {
            var radiusSum = firstRadius + secondRadius;
            return math.distancesq(firstCenter, secondCenter) <= radiusSum * radiusSum;
        }

        /// <summary>
        /// Crossings of the segment from..to with the circle; each component tells whether that
        /// crossing lies on the segment.
        /// </summary>
        public static bool2 LineCircleIntersections(float2 center, float radius, float2 from, float2 to,
            out float2 first, out float2 second)
        {
            var direction = to - from;
            var offset = from - center;
            var a = math.dot(direction, direction);
            var b = 2f * math.dot(offset, direction);
            var c = math.dot(offset, offset) - radius * radius;
            first = second = from;
            if (a <= math.EPSILON)
            {
                return false;
            }
            var discriminant = b * b - 4f * a * c;
            if (discriminant < 0f)
            {
                return false;
            }
            var root = math.sqrt(discriminant);
            var t1 = (-b - root) / (2f * a);
            var t2 = (-b + root) / (2f * a);
            first = from + direction * t1;
            second = from + direction * t2;
            return new bool2(t1 >= 0f && t1 <= 1f, t2 >= 0f && t2 <= 1f);
        }

        /// <summary>
        /// Where the segment enters and leaves an upright cylinder standing on base: a crossing of
        /// its wall, or an end of the segment that lies inside it. Points outside the cylinder's
        /// height do not count.
        /// </summary>
        public static bool2 LineCylinderIntersections(float3 basePosition, float radius, float height, float3 from,
            float3 to, out float3 first, out float3 second)
        {
            var result = LineCircleIntersections(basePosition.xz, radius, from.xz, to.xz, out var firstXZ,
                out var secondXZ);
            var direction = to - from;
            var horizontalLengthSq = math.lengthsq(direction.xz);
            var t1 = horizontalLengthSq > math.EPSILON ? math.dot(firstXZ - from.xz, direction.xz) / horizontalLengthSq : 0f;
            var t2 = horizontalLengthSq > math.EPSILON ? math.dot(secondXZ - from.xz, direction.xz) / horizontalLengthSq : 0f;
            // A segment that starts or ends inside the circle meets the cylinder there, without
            // crossing its wall on the segment.
            if (math.distancesq(from.xz, basePosition.xz) <= radius * radius)
            {
                t1 = 0f;
                result.x = true;
            }
            if (math.distancesq(to.xz, basePosition.xz) <= radius * radius)
            {
                t2 = 1f;
                result.y = true;
            }
            first = from + direction * t1;
            second = from + direction * t2;
            var bottom = basePosition.y;
            var top = basePosition.y + height;
            result.x &= first.y >= bottom && first.y <= top;
            result.y &= second.y >= bottom && second.y <= top;
            return result;
        }

        /// <summary>
        /// Where the ray from origin along direction meets the plane; false when it runs parallel.
        /// </summary>
        public static bool RayPlaneIntersect(float3 direction, float3 origin, float3 planeNormal, float3 planePoint,
            out float3 point)
        {
            var denominator = math.dot(direction, planeNormal);
            if (math.abs(denominator) <= math.EPSILON)
            {
                point = origin;
                return false;
            }
            var t = math.dot(planePoint - origin, planeNormal) / denominator;
            point = origin + direction * t;
            return true;
        }

        /// <summary>
        /// Whether the segment from..to crosses the bound (Liang-Barsky on the ground plane).
        /// </summary>
        public static bool IsIntersect(float2 from, float2 to, float4 bound)
        {
            var tFrom = 0f;
            var tTo = 1f;
            return ClipSegment(from, to - from, bound, ref tFrom, ref tTo);
        }

        /// <summary>
        /// Cuts the segment to the part inside the ground bound; false when none is inside.
        /// </summary>
        public static bool ClampLine(float4 bound, ref float3 from, ref float3 to)
        {
            var tFrom = 0f;
            var tTo = 1f;
            var direction = to - from;
            if (!ClipSegment(from.xz, direction.xz, bound, ref tFrom, ref tTo))
            {
                return false;
            }
            var start = from;
            from = start + direction * tFrom;
            to = start + direction * tTo;
            return true;
        }

        public static bool ClampLine(float4 bound, ref float2 from, ref float2 to)
        {
            var tFrom = 0f;
            var tTo = 1f;
            var direction = to - from;
            if (!ClipSegment(from, direction, bound, ref tFrom, ref tTo))
            {
                return false;
            }
            var start = from;
            from = start + direction * tFrom;
            to = start + direction * tTo;
            return true;
        }

        private static bool ClipSegment(float2 from, float2 direction, float4 bound, ref float tFrom, ref float tTo)
        {
            for (var axis = 0; axis < 2; axis++)
            {
                var d = direction[axis];
                var min = axis == 0 ? bound.x : bound.y;
                var max = axis == 0 ? bound.z : bound.w;
                if (math.abs(d) <= math.EPSILON)
                {
                    if (from[axis] < min || from[axis] > max)
                    {
                        return false;
                    }
                    continue;
                }
                var t1 = (min - from[axis]) / d;
                var t2 = (max - from[axis]) / d;
                tFrom = math.max(tFrom, math.min(t1, t2));
                tTo = math.min(tTo, math.max(t1, t2));
                if (tFrom > tTo)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Whether point lies in the quadrilateral a-b-c-d (either winding).
        /// </summary>
        public static bool PolygonCheck(float2 point, float2 a, float2 b, float2 c, float2 d)
        {
            return PointInPolygon(point, new float2x4(a, b, c, d));
        }

        /// <summary>
        /// Per corner of the cell, whether it lies inside the polygon.
        /// </summary>
        public static bool4 PolyCheck(this float2x4 cell, float2x4 polygon)
        {
            return new bool4(PointInPolygon(cell.c0, polygon), PointInPolygon(cell.c1, polygon),
                PointInPolygon(cell.c2, polygon), PointInPolygon(cell.c3, polygon));
        }

        private static bool PointInPolygon(float2 point, float2x4 polygon)
        {
            var inside = false;
            for (int i = 0, j = 3; i < 4; j = i++)
            {
                var pi = polygon[i];
                var pj = polygon[j];
                if ((pi.y > point.y) != (pj.y > point.y) &&
                    point.x < (pj.x - pi.x) * (point.y - pi.y) / (pj.y - pi.y) + pi.x)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        public static bool IntersectFrustum(ProjectileObstacleBase obstacle, LocalToWorld localToWorld, float3 from,
            float3 to, out float3 intersection, out float3 normal, bool calculateNormal)
        {
            return obstacle.IntersectFrustum(localToWorld, from, to, out intersection, out normal, calculateNormal);
        }

        #endregion

        #region Ballistics

        /// <summary>
        /// Damage at distance: full at the centre, reduced by attenuation (0..1) at the radius.
        /// </summary>
        public static float GetDamageWithAttenuation(float distanceSq, float damage, float radiusSq, float attenuation)
        {
            if (radiusSq <= 0f)
            {
                return damage;
            }
            var t = math.saturate(math.sqrt(distanceSq / radiusSq));
            return damage * (1f - attenuation * t);
        }

        /// <summary>
        /// The point where a shot of projectileSpeed from shooter meets a target moving along
        /// heading at targetSpeed; time is the flight time. A target that cannot be caught gives
        /// its current position.
        /// </summary>
        public static float2 CalculateProactivePoint(float2 shooter, float projectileSpeed, float2 target,
            float2 heading, float targetSpeed, out float time)
        {
            var offset = target - shooter;
            var velocity = heading * targetSpeed;
            var a = math.dot(velocity, velocity) - projectileSpeed * projectileSpeed;
            var b = 2f * math.dot(offset, velocity);
            var c = math.dot(offset, offset);
            time = -1f;
            if (math.abs(a) <= math.EPSILON)
            {
                if (math.abs(b) > math.EPSILON)
                {
                    time = -c / b;
                }
            }
            else
            {
                var discriminant = b * b - 4f * a * c;
                if (discriminant >= 0f)
                {
                    var root = math.sqrt(discriminant);
                    var t1 = (-b - root) / (2f * a);
                    var t2 = (-b + root) / (2f * a);
                    time = t1 > 0f && (t1 < t2 || t2 <= 0f) ? t1 : t2;
                }
            }
            if (time <= 0f)
            {
                time = projectileSpeed > 0f ? math.length(offset) / projectileSpeed : 0f;
                return target;
            }
            return target + velocity * time;
        }

        /// <summary>
        /// Gravity (negative, applied as velocity.y += gravity * dt) and starting vertical
        /// velocity for an arc from startY through peakY to endY in flyTime.
        /// </summary>
        public static void CalculateGravityAndYVelocity(out float gravity, out float yVelocity, float startY,
            float endY, float peakY, float flyTime)
        {
            peakY = math.max(peakY, math.max(startY, endY));
            var rise = math.sqrt(2f * (peakY - startY));
            var fall = math.sqrt(2f * (peakY - endY));
            var sqrtGravity = flyTime > 0f ? (rise + fall) / flyTime : 0f;
            gravity = -sqrtGravity * sqrtGravity;
            yVelocity = sqrtGravity * rise;
        }

        /// <summary>
        /// Aims a shot at a moving target: heading is the intercept point on the ground, velocity
        /// the launch velocity with the arc reaching peakY.
        /// </summary>
        public static void CalculateShootVectorAndGravity(out float3 velocity, out float gravity, out float2 heading,
            float3 start, float3 target, float2 targetHeading, float projectileSpeed, float targetSpeed, float peakY)
        {
            heading = CalculateProactivePoint(start.xz, projectileSpeed, target.xz, math.normalizesafe(targetHeading),
                targetSpeed, out var flyTime);
            CalculateGravityAndYVelocity(out gravity, out var yVelocity, start.y, target.y, peakY, flyTime);
            velocity = (math.normalizesafe(heading - start.xz) * projectileSpeed).ToF3(yVelocity);
        }

        #endregion

        #region Entities

        /// <summary>
        /// Sets the building's map bounds from a placement that LocalToWorld does not show yet.
        /// </summary>
        public static void PrecomputeBuildingBounds(Entity entity, float3 position, quaternion rotation,
            float cellSizeHalf, EntityManager entityManager)
        {
            if (!entityManager.HasComponent<BuildingBase>(entity))
            {
                return;
            }
            var buildingBase = entityManager.GetComponentData<BuildingBase>(entity);
            var halfSize = new float2(buildingBase.value.Value.width, buildingBase.value.Value.length) * cellSizeHalf;
            var localToWorld = float4x4.TRS(position, rotation, 1f);
            buildingBase.currentMapWorldBounds =
                (int4)math.round(MinMax(FastMulXZ(localToWorld, new float4(-halfSize, halfSize))));
            entityManager.SetComponentData(entity, buildingBase);
        }

        /// <summary>
        /// Gives the projectile obstacles of a freshly placed object their ground bounds at the
        /// placement (and creates them from CollisionObstacleBase where missing); disabled
        /// obstacles stay off until construction starts.
        /// </summary>
        public static void PrecomputeProjectileObstacles(EntityManager entityManager, Entity entity, float3 position,
            quaternion rotation, ref EntityCommandBuffer commandBuffer, bool disabled)
        {
            var rootMatrix = float4x4.TRS(position, rotation, 1f);
            if (!entityManager.HasComponent<LinkedEntityGroup>(entity))
            {
                PrecomputeProjectileObstacle(entityManager, entity, entity, rootMatrix, ref commandBuffer, disabled);
                return;
            }
            var group = entityManager.GetBuffer<LinkedEntityGroup>(entity).ToNativeArray(Allocator.Temp);
            for (var i = 0; i < group.Length; i++)
            {
                PrecomputeProjectileObstacle(entityManager, entity, group[i].Value, rootMatrix, ref commandBuffer, disabled);
            }
            group.Dispose();
        }

        public static void PrecomputeProjectileObstacles(EntityManager entityManager, Entity entity, float3 position,
            quaternion rotation, ref EntityCommandBuffer commandBuffer)
        {
            PrecomputeProjectileObstacles(entityManager, entity, position, rotation, ref commandBuffer, false);
        }

        /// <summary>
        /// The same, applied to the entity manager at once.
        /// </summary>
        public static void PrecomputeProjectileObstacles(EntityManager entityManager, Entity entity, float3 position,
            quaternion rotation)
        {
            var commandBuffer = new EntityCommandBuffer(Allocator.Temp);
            PrecomputeProjectileObstacles(entityManager, entity, position, rotation, ref commandBuffer, false);
            commandBuffer.Playback(entityManager);
            commandBuffer.Dispose();
        }

        private static void PrecomputeProjectileObstacle(EntityManager entityManager, Entity root, Entity child,
            float4x4 rootMatrix, ref EntityCommandBuffer commandBuffer, bool disabled)
        {
            var hasObstacle = entityManager.HasComponent<ProjectileObstacleBase>(child);
            if (!hasObstacle && !entityManager.HasComponent<CollisionObstacleBase>(child))
            {
                return;
            }
            var matrix = rootMatrix;
            if (child != root)
            {
                var localTranslation = entityManager.HasComponent<Translation>(child)
                    ? entityManager.GetComponentData<Translation>(child).Value
                    : float3.zero;
                var localRotation = entityManager.HasComponent<Rotation>(child)
                    ? entityManager.GetComponentData<Rotation>(child).Value
                    : quaternion.identity;
                matrix = math.mul(rootMatrix, float4x4.TRS(localTranslation, localRotation, 1f));
            }
            var obstacle = hasObstacle
                ? entityManager.GetComponentData<ProjectileObstacleBase>(child)
                : ProjectileObstacleBase.Create(entityManager.GetComponentData<CollisionObstacleBase>(child).value.Value);
            obstacle.enabled = !disabled;
            obstacle.CalculateWorldSpaceGroundAABB(matrix);
            if (hasObstacle)
            {
                commandBuffer.SetComponent(child, obstacle);
            }
            else
            {
                commandBuffer.AddComponent(child, obstacle);
            }
        }

        /// <summary>
        /// The indicator view value for one indicator bit: x is the bit index (the icon), y marks
        /// it active; the horizontal offset (z) is set by the caller.
        /// </summary>
        public static ActiveIndicator GetIndicator(IndicatorType type)
        {
            var index = math.tzcnt((uint)type);
            return new ActiveIndicator { Value = new float4(index, 1f, 0f, 0f) };
        }

        /// <summary>
        /// A* over the region graph from one region to another. When a path exists and is shorter
        /// than bestLength (in region hops), bestLength takes its length and found is true.
        /// </summary>
        public static void FindRegionsPath(ref int bestLength, NativeParallelHashMap<int, Region> regions,
            NativeParallelHashMap<int, RegionLink> links, NativeParallelHashMap<int, AStarTopLevelNode> closedSet,
            NativeHeap<AStarTopLevelNode> openSet, int fromRegionId, int toRegionId, out bool found)
        {
            found = false;
            if (!regions.ContainsKey(fromRegionId) || !regions.ContainsKey(toRegionId))
            {
                return;
            }
            var targetRegion = regions[toRegionId];
            if (regions[fromRegionId].areaId != targetRegion.areaId)
            {
                return;
            }
            closedSet.Clear();
            openSet.Clear();
            var targetCell = targetRegion.minBounds / 20;
            openSet.PushGrow(new AStarTopLevelNode { regionId = fromRegionId, parentRegionId = -1 });
            while (openSet.Length > 0)
            {
                var currentNode = openSet.Pop();
                closedSet.TryAdd(currentNode.regionId, currentNode);
                if (currentNode.regionId == toRegionId)
                {
                    var length = currentNode.gCost / 10;
                    if (length < bestLength)
                    {
                        bestLength = length;
                        found = true;
                    }
                    return;
                }
                var currentRegion = regions[currentNode.regionId];
                for (var i = 0; i < currentRegion.LinksCount; i++)
                {
                    var link = links[currentRegion.GetLink(i)];
                    var neighbourId = link.regions.x != currentRegion.regionId ? link.regions.x : link.regions.y;
                    if (closedSet.ContainsKey(neighbourId) || !regions.ContainsKey(neighbourId))
                    {
                        continue;
                    }
                    var neighbourNode = new AStarTopLevelNode { regionId = neighbourId, parentRegionId = -1 };
                    var isInOpenSet = openSet.ContainsValue(neighbourNode, out var heapIndex);
                    if (isInOpenSet)
                    {
                        neighbourNode = openSet[heapIndex];
                    }
                    var newGCost = currentNode.gCost + 10;
                    if (newGCost < neighbourNode.gCost || !isInOpenSet)
                    {
                        neighbourNode.hCost = HeuristicValue(regions[neighbourId].minBounds / 20, targetCell);
                        neighbourNode.gCost = newGCost;
                        neighbourNode.parentRegionId = currentNode.regionId;
                        if (!isInOpenSet)
                        {
                            openSet.PushGrow(neighbourNode);
                        }
                        else
                        {
                            neighbourNode.HeapIndex = heapIndex;
                            openSet.Update(neighbourNode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The same search over the open and closed sets of a search set.
        /// </summary>
        public static void FindRegionsPath(ref int bestLength, AStarSearchSetUtility searchSet,
            NativeParallelHashMap<int, Region> regions, NativeParallelHashMap<int, RegionLink> links, int fromRegionId,
            int toRegionId, out bool found)
        {
            FindRegionsPath(ref bestLength, regions, links, searchSet.ClosedSet, searchSet.OpenSet, fromRegionId,
                toRegionId, out found);
        }

        #endregion

        #region Containers

        public delegate void RefAction<T>(ref T value);

        /// <summary>
        /// Runs action on the value in place and hands the changed value back, for struct fields
        /// that cannot be passed by ref.
        /// </summary>
        public static T Do<T>(this T value, RefAction<T> action) where T : struct
        {
            action(ref value);
            return value;
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this NativeParallelHashMap<TKey, TValue> map, TKey key,
            TValue defaultValue)
            where TKey : struct, IEquatable<TKey>
            where TValue : struct
        {
            return map.TryGetValue(key, out var value) ? value : defaultValue;
        }

        #endregion

        #region Formatting and UI

        /// <summary>
        /// Short number for the UI: 950 stays "950", 1250 gives "1.2K", 3400000 gives "3.4M".
        /// </summary>
        public static string GetAbbreviatedNumber(int value)
        {
            return GetAbbreviatedNumber((float)value);
        }

        public static string GetAbbreviatedNumber(float value)
        {
            var absolute = math.abs(value);
            if (absolute < 1000f)
            {
                return ((int)math.round(value)).ToString();
            }
            if (absolute < 1000000f)
            {
                return FormatAbbreviated(value / 1000f) + "K";
            }
            return FormatAbbreviated(value / 1000000f) + "M";
        }

        private static string FormatAbbreviated(float value)
        {
            var truncated = math.trunc(value * 10f) / 10f;
            return truncated.ToString(math.abs(truncated) >= 100f ? "0" : "0.#",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Roman numeral of a positive number; 0 or less gives an empty string.
        /// </summary>
        public static string GetRomeNumber(int number)
        {
            var values = new[] { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            var symbols = new[] { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            var builder = new StringBuilder();
            for (var i = 0; i < values.Length && number > 0; i++)
            {
                while (number >= values[i])
                {
                    builder.Append(symbols[i]);
                    number -= values[i];
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Index of an armor/weapon pair in the flat armor-weapon matrix: one row per armor type,
        /// one column per weapon type.
        /// </summary>
        public static int GetArmorWeaponMatrixIndex(ArmorType armorType, WeaponType weaponType)
        {
            return (int)armorType * WeaponTypesCount + (int)weaponType;
        }

        /// <summary>
        /// Leaves the field so keys go back to the game.
        /// </summary>
        public static void Unfocus(this TMP_InputField inputField)
        {
            if (inputField != null && inputField.isFocused)
            {
                inputField.DeactivateInputField();
            }
        }

        #endregion
    }

    /// <summary>
    /// Extension forms of the UtilityMethods helpers that callers use both ways: as
    /// value.Member(...) and, through using static, as a plain Member(value, ...). A using static
    /// import leaves extension methods out of plain calls, so the plain forms stay in
    /// UtilityMethods and forward from here.
    /// </summary>
    public static class UtilityExtensions
    {
        /// <summary>
        /// A reference to the element at index, so a job can read or write it in place.
        /// </summary>
        public static unsafe ref T ElementAt<T>(this NativeArray<T> array, int index) where T : struct =>
            ref Unity.Collections.LowLevel.Unsafe.UnsafeUtility.ArrayElementAsRef<T>(Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility.GetUnsafePtr(array), index);

        public static bool IsAllBitSet<T>(this T value, T flag) where T : struct, Enum =>
            UtilityMethods.IsAllBitSet(value, flag);

        public static int2 Left(this int2 position) => UtilityMethods.Left(position);
        public static int2 Right(this int2 position) => UtilityMethods.Right(position);
        public static int2 Top(this int2 position) => UtilityMethods.Top(position);
        public static int2 Bottom(this int2 position) => UtilityMethods.Bottom(position);

        public static float2 GetRandomInCircle(this in Random random, float radius) =>
            UtilityMethods.GetRandomInCircle(random, radius);

        public static float2 GetRandomInCircle(this in Random random, float maxRadius, float minRadius) =>
            UtilityMethods.GetRandomInCircle(random, maxRadius, minRadius);

        public static float4 WorldToWorldBound(this float2 position, float radius) =>
            UtilityMethods.WorldToWorldBound(position, radius);

        public static float4 WorldToWorldBound(this float4x4 localToWorld, float halfWidth, float halfLength) =>
            UtilityMethods.WorldToWorldBound(localToWorld, halfWidth, halfLength);

        public static float4 WorldToWorldBound(this float4x4 localToWorld, float halfSize) =>
            UtilityMethods.WorldToWorldBound(localToWorld, halfSize);

        public static float4 WorldToWorldBound(this float4x4 localToWorld, float2 halfSize) =>
            UtilityMethods.WorldToWorldBound(localToWorld, halfSize);

        public static int GetArmorWeaponMatrixIndex(this ArmorType armorType, WeaponType weaponType) =>
            UtilityMethods.GetArmorWeaponMatrixIndex(armorType, weaponType);

        public static string GetAbbreviatedNumber(this int value) => UtilityMethods.GetAbbreviatedNumber(value);
        public static string GetAbbreviatedNumber(this float value) => UtilityMethods.GetAbbreviatedNumber(value);
    }
}
