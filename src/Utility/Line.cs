using System.Runtime.CompilerServices;
using Unity.Mathematics;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// Line in slope-intercept form: y = angular * x + offset. With angular of zero, IntersectX
    /// divides by zero.
    /// </summary>
    public struct Line
    {
        public float angular;
        public float offset;
        
        /// <summary>
        /// Find X point by Y
        /// </summary>
        public float2 IntersectX(float y)
        {
            // Solves y = angular * x + offset for x. Example: angular 2, offset 1, y 5 gives x 2.
            return new float2((y - offset) / angular, y);
        }

        /// <summary>
        /// Find Y point by X
        /// </summary>
        public float2 IntersectY(float x)
        {
            return new float2(x, math.mad(x, angular, offset));
        }

        /// <summary>
        /// Find intersection between self and other line
        /// </summary>
        public float2 Intersect(Line line)
        {
            // Equal slopes make the denominator zero, so parallel lines give an infinite or NaN
            // point.
            float x = (offset - line.offset) / (line.angular - angular);
            float y = math.mad(x, angular, offset);
            return new float2(x, y);
        }

        public float2 IntersectNormal(float2 line)
        {
            // Foot of the perpendicular dropped from the given point onto this line. Example:
            // angular 1, offset 0, point (2,0) gives (1,1).
            float x = (angular * (line.y - offset) + line.x) / (1 + math.pow(angular, 2));
            float y = math.mad(x, angular, offset);
            return new float2(x, y);
        }

        /// <summary>
        /// Moves point to where this line crosses the box edge on the point's side, in a box
        /// centred on the origin with the given half size. Returns false and leaves point unchanged
        /// when neither edge crossing falls inside the box.
        /// </summary>
        public bool ClampPoint(ref float2 point, float2 boundHalfSize)
        {
            // Intersect by target axis on target
            float2 pointX = IntersectY(boundHalfSize.x.Directed(point.x));
            float2 pointY = IntersectX(boundHalfSize.y.Directed(point.y));

            // Check intersection with bound
            bool2 xBoundResult = pointX >= -boundHalfSize & pointX <= boundHalfSize;
            bool2 yBoundResult = pointY >= -boundHalfSize & pointY <= boundHalfSize;

            // If lines not intersect bound
            if (math.any(!xBoundResult) && math.any(!yBoundResult))
            {
                return false;
            }
            
            // If one line intersect bound
            if (math.any(!xBoundResult))
            {
                point = pointY;
            }
            else if (math.any(!yBoundResult))
            {
                point = pointX;
            }
            // If two lines intersect bound
            else
            {
                // When both edge crossings lie inside the box, the one nearer the original point
                // wins.
                point = math.distancesq(point, pointX) < math.distancesq(point, pointY) ? pointX : pointY;
            }

            return true;
        }
    }
}
