/*
 * Declares ECS data for indicator entities: a request naming a target, an indicator type and a
 * show flag, entity links between an indicator and what it tracks, and a small inline buffer of
 * indicator types. None of these types has behaviour.
 */
using Unity.Entities;
using Unity.Mathematics;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components
{
    [System.Serializable]
    public struct Indicator : IComponentData
    {
        public Entity TrackableReference;
    }
    
    [System.Serializable]
    public struct IndicatorReference : IComponentData
    {
        public Entity IndicatorEntity;
    }

    [System.Serializable]
    public struct IndicatorAnchor : IComponentData
    {
        /// <summary>
        /// Because this is a blob reference, the float3 is read-only and can be shared by every
        /// entity that holds the same reference.
        /// </summary>
        public BlobAssetReference<float3> Value;
    }
    
    [System.Serializable]
    public struct IndicatorRequest : IComponentData
    {
        public Entity Target;
        public EnumsStorage.IndicatorType Type;
        public bool Show;
    }

    [System.Serializable]
    public struct IndicatorRotator : IComponentData
    {
        public float Cooldown;
        public int Indicator;
    }
    
    [System.Serializable]
    public struct IndicatorViewType : IComponentData
    {
        public EnumsStorage.IndicatorType Value;
    }
    
    /// <summary>
    /// Up to three types are stored inline in the chunk, and a fourth moves the buffer's contents
    /// to separate heap memory.
    /// </summary>
    [System.Serializable]
    [InternalBufferCapacity(3)]
    public struct IndicatorPool : IBufferElementData
    {
        public EnumsStorage.IndicatorType Type;
    }
    
    public struct LinkFlagReference : IComponentData
    {
        public Entity Value;
    }
}
