/*
 * Singleton holding the tick time for food consumption.
 */
using System;
using Unity.Entities;

namespace Components.SingletonComponents
{
    [Serializable]
    public struct FoodConsumingTickSingleton : IComponentData
    {
        public float tickTime;
    }
}
