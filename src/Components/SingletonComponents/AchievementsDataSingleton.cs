/*
 * Singleton for achievement tracking: gold counters, a siege machine trained flag, counts of
 * destroyed ports and market parts, and a list of trained unit types.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using UnityEngine;

namespace Components.SingletonComponents
{
    [Serializable]
    public struct AchievementsDataSingleton: IComponentData
    {
        public int gatheredGold;
        public int lastGold;
        public bool siegeMachineWasTrained;
        public int portsDestroyed;
        public int marketPartsDestroyed;
        /// <summary>
        /// UnsafeList is not tracked or disposed by ECS; its owner must dispose it, and copies of
        /// this struct share the same buffer.
        /// </summary>
        public UnsafeList<int> trainedUnitTypesUnsafe;
    }
}
