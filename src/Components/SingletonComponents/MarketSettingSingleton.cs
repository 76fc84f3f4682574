/*
 * Market settings singleton: exchange rates for all resources plus air ship flight and unload
 * animation times.
 */
using System;
using ScriptableObjectDefinitions.Structs;
using Unity.Entities;

namespace Components.SingletonComponents
{
    [Serializable]
    public struct MarketSettingSingleton : IComponentData
    {
        public AllResourcesExchangeRates resourcesExchangeRates;
        public float airShipFlightTime;
        public float airShipUnloadAnimTime;
    }
}
