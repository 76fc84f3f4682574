/*
 * An empty managed ECS component that has no fields or methods.
 */
using System;
using ScriptableObjectDefinitions;
using Unity.Entities;

namespace Components.SingletonComponents
{
    [Serializable]
    public class AudioDataSingleton : IComponentData
    {
        
    }
}
