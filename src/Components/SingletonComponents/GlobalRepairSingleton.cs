/*
 * Singleton flag for global auto repair.
 */
using System;
using Unity.Entities;

namespace Components.SingletonComponents
{
    [Serializable]
    public struct GlobalRepairSingleton: IComponentData
    {
        public bool globalAutoRepairEnabled;
    }
}
