/*
 * Singleton counting killed enemies as an integer.
 */
using System;
using Unity.Entities;

namespace Components.SingletonComponents
{
    [Serializable]
    public struct KilledEnemiesCounterSingleton: IComponentData
    {
        public int value;
    }
}
