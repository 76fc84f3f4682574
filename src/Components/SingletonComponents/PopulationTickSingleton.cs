/*
 * Singleton holding the population tick time.
 */
using System;
using Unity.Entities;

namespace Components.SingletonComponents
{
    [Serializable]
    public struct PopulationTickSingleton : IComponentData
    {
        public float tickTime;
    }
}
