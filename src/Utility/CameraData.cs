/*
 * Camera input for one update: move, rotate and zoom amounts plus flags for whether each came from
 * the mouse.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct CameraData
    {
        public float2 move;
        public float2 rotate;
        public float zoom;
        public bool isMouseMove;
        public bool isMouseRotate;
        public bool isMouseZoom;

        /// <summary>
        /// Mouse flags are ignored; zoom counts only when its magnitude exceeds float.Epsilon, so a
        /// zoom of exactly 0 gives false.
        /// </summary>
        public bool HasAny()
        {
            if (math.any(move))
            {
                return true;
            }

            if (math.any(rotate))
            {
                return true;
            }

            return math.abs(zoom) > float.Epsilon;
        }
        
        /// <summary>
        /// Defined as the negation of ==.
        /// </summary>
        public static bool operator !=(CameraData a, CameraData b)
        {
            return a == b == false;
        }

        /// <summary>
        /// Exact float comparison of every component, plus all three flags.
        /// </summary>
        public static bool operator ==(CameraData a, CameraData b)
        {
            return math.all(a.move == b.move) &&
                   math.all(a.rotate == b.rotate) &&
                   a.zoom == b.zoom &&
                   a.isMouseMove == b.isMouseMove &&
                   a.isMouseRotate == b.isMouseRotate &&
                   a.isMouseZoom == b.isMouseZoom;
        }
    }
}
