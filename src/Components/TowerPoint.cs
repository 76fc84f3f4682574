/*
 * Plain struct, not a component, for a tower point: a float3 position and a rotation.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;
using Utility;
using Utility.EnumsStorage;

namespace Components
{
    [Serializable]
    public struct TowerPoint
    {
        public float3 position;
        public float rotation;
    }
}
