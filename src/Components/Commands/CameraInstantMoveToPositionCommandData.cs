/*
 * Holds one float3 position as ECS component data for an instant camera move command.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.Commands
{
    [Serializable]
    public struct CameraInstantMoveToPositionCommandData : IComponentData
    {
        public float3 position;
    }
}
