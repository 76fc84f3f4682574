/*
 * Worker components: a worker's building and search timer, the resource it carries, a distribution
 * delay, worker places, the worker point layout, a work start time, and the target entity with an
 * int2 point.
 */
using System;
using System.Runtime.CompilerServices;
using FMODUnity;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Serialization;
using Utility;
using Utility.EnumsStorage;

namespace Components
{
    [Serializable]
    public struct Worker : IComponentData
    {
        public Entity workerBuilding;
        public float searchTimer;
    }

    [Serializable]
    public struct WorkerCatchResource : IComponentData
    {
        public ResourceType type;
        public int count;
    }
    
    public struct WorkerDistributionDelay : IComponentData
    {
        public float allowedTime;
    }

    /// <summary>
    /// Up to 10 worker entities are stored inline per entity before the buffer moves to heap
    /// memory.
    /// </summary>
    [InternalBufferCapacity(10)]
    [Serializable]
    public struct WorkerPlace : IBufferElementData
    {
        public Entity Worker;
    }

    /// <summary>
    /// Plain struct, not a component; WorkersEmployment stores these in a blob array.
    /// </summary>
    [Serializable]
    public struct WorkerPoint
    {
        public float3 position;
        public float rotationY;
        public AnimationType animation;
    }
    
    [Serializable]
    public struct WorkerProcess : IComponentData
    {
        public float workStartTime;
    }
    
    [Serializable]
    public struct WorkerTarget : IComponentData
    {
        public Entity target;
        public int2 point;
    }
}
