/*
 * Holds a camera's projection matrix, world position, up, right and forward axes, pixel size and a
 * scale factor as plain value fields. Create copies them from a Camera at one moment, so the
 * struct does not follow later camera changes.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = Unity.Mathematics.Random;

namespace Utility
{
    public struct WorldToScreen
    {
        public float4x4 ProjectionMatrix;
        public float3 Position;
        public float3 Up;
        public float3 Right;
        public float3 Forward;
        public float PixelWidth;
        public float PixelHeight;
        public float ScaleFactor;

        /// <summary>
        /// scaleFactor defaults to 1; pixel width and height are converted from int to float.
        /// </summary>
        public static WorldToScreen Create(Camera camera, float scaleFactor = 1)
        {
            var cameraTransform = camera.transform;
            return new WorldToScreen
            {
                ProjectionMatrix = camera.projectionMatrix,
                Position = cameraTransform.position,
                Up = cameraTransform.up,
                Right = cameraTransform.right,
                Forward = cameraTransform.forward,
                PixelWidth = camera.pixelWidth,
                PixelHeight = camera.pixelHeight,
                ScaleFactor = scaleFactor
            };
        }
    }
}
