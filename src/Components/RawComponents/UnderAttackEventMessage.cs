/*
 * Under attack event with a 2D world position and four flags describing what was attacked.
 */
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Components.RawComponents
{
    public struct UnderAttackEventMessage : IComponentData
    {
        public float2 WorldPos;
        public bool IsBuilding, IsCivilian, IsTownhall, IsWall;
    }
}
