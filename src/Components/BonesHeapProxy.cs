/*
 * Converts a bones heap by wrapping its inspector data in a blob asset referenced from the
 * BonesHeap component on the entity.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;
using Utility;

namespace Components
{
    [DisallowMultipleComponent]
    public class BonesHeapProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public BonesHeapData bonesHeapData;
        
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new BonesHeap
            {
                Blob = BlobConstructor.ConstructSharedImmutableData(bonesHeapData)
            });
        }
    }
}
