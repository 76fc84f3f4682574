/*
 * Singleton of citizen lifecycle rates: a born coefficient, food consumed per tick and worker
 * performance per second.
 */
using System;
using Unity.Entities;

namespace Components.SingletonComponents
{
    [Serializable]
    public struct CitizensLifecycleSingleton : IComponentData
    {
        public float bornCoefficient;
        public float consumeFoodCountPerTick;
        public float workersPerformancePerSecond;
    }
}
