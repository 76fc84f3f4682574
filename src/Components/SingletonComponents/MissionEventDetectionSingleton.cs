/*
 * An empty managed ECS component that carries no fields.
 */
using System;
using Unity.Entities;

namespace Components.SingletonComponents
{
    [Serializable]
    public class MissionEventDetectionSingleton : IComponentData // stub
    {
        
    }
}
