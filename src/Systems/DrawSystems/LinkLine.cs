/*
 * Component holding the two 2D endpoints of a line, From and To.
 */
using UnityEngine;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Unity.Rendering;


namespace Systems.DrawSystems
{
    public struct LinkLine : IComponentData
    {
        public float2 From;
        public float2 To;
    }
}
