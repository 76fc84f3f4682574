/*
 * Saves one simple animal: position, float4 rotation, object id and its AnimalTarget component.
 */
using System;
using Components;
using Unity.Mathematics;
namespace Utility
{
    [Serializable]
    public struct SimpleAnimalsSaveData
    {
        public float3 position;
        public float4 rotation;
        public int objectId;
        public AnimalTarget animalTarget;
    }
}
