/*
 * Inspector-editable grass settings: the material, the compute shader that builds blade geometry,
 * blade curvature, height and width with their variances, the maximum bend, and camera-distance
 * LOD parameters with a falloff range. Fields with initializers start at those defaults on a new
 * instance.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using UnityEngine;

namespace Utility
{
    [Serializable]
    public class GrassSettings
    {
        [Tooltip("The material to render the grass mesh")]
        public Material material;
        /// <summary>
        /// No initializer, so it starts at 0; material and grassComputeShader likewise start null
        /// until assigned.
        /// </summary>
        [Tooltip("The maximum bend of a blade of grass, as a multiplier to 90 degrees")]
        public float maxBendAngle;
        [Tooltip("The grass geometry creating compute shader")]
        public ComputeShader grassComputeShader;

        [Tooltip("The maximim number of grass segments. Note this is also bounded by the max value set in the compute shader")]
        public int maxSegments = 3;

        [Tooltip("The blade curvature shape")]
        public float bladeCurvature = 1;

        [Tooltip("The base height of a blade")]
        public float bladeHeight = 1;

        [Tooltip("The height variance of a blade")]
        public float bladeHeightVariance = 0.1f;

        [Tooltip("The base width of a blade")]
        public float bladeWidth = 1;

        [Tooltip("The width variance of a blade")]
        public float bladeWidthVariance = 0.1f;

        /// <summary>
        /// The default 3 sits below the cameraLODMax default of 30.
        /// </summary>
        [Tooltip("The minimum distance from the camera before blades will begin to be simplified")]
        public float cameraLODMin = 3;

        [Tooltip("The distance from the camera at which blades will be most simplified")]
        public float cameraLODMax = 30;

        [Tooltip("Controls how quickly blades are simplified")]
        public float cameraLODFactor = 1;

        /// <summary>
        /// Defaults to (0,0).
        /// </summary>
        [Tooltip("Controls range within which grass will fall off")]
        public float2 _CameraClampFalloff = float2.zero;
    }
}
