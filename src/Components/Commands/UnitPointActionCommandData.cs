/*
 * Command data for a unit action aimed at a ground point: a 2D position and direction, the
 * entities hit by unit and building rays, an await flag, the command state and three extra button
 * flags.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Utility;
using Utility.EnumsStorage;

namespace Components.Commands
{
    [Serializable]
    public struct UnitPointActionCommandData : IComponentData
    {
        public float2 groundPosition;
        public float2 groundDirection;
        public bool isAwait;

        public Entity unitRayEntity;
        public Entity buildingRayEntity;
        
        public UnitCommandsState command;
        public bool3 additionalButtons;
    }
}
