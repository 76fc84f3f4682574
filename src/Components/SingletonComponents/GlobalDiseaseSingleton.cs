/*
 * Two disease singletons: one holds a spread chance modifier, the other a new speed multiplier.
 */
using Unity.Entities;

namespace Components.SingletonComponents
{
    public struct GlobalDiseaseSingleton : IComponentData
    {
        public float spreadChanceModify;
    }

    public struct GlobalDiseaseSpeedSingleton : IComponentData
    {
        public float newSpeedMultiplier;
    }
}
