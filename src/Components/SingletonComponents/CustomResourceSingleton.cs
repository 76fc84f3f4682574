/*
 * Singleton holding one integer custom resource value.
 */
using Unity.Entities;

namespace Components.SingletonComponents
{
    [System.Serializable]
    public struct CustomResourceSingleton : IComponentData
    {
        public int value;
    }
}
