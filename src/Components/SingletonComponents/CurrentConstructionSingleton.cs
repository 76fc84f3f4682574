/*
 * Singleton holding the object id of the current construction.
 */
using System;
using Unity.Entities;

namespace Components.SingletonComponents
{
    [Serializable]
    public struct CurrentConstructionSingleton : IComponentData
    {
        public int ObjectId;
    }
}
