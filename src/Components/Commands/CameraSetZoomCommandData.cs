/*
 * Component data carrying a single zoom value for a set-zoom camera command.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.Commands
{
    [Serializable]
    public struct CameraSetZoomCommandData : IComponentData
    {
        public float zoom;
    }
}
