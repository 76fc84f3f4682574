/*
 * Serializable pair of resource statistic containers, one for the current day and one for the day
 * before.
 */
using UI;
using UnityEngine;

namespace Utility {
    [System.Serializable]
    public struct ResourcesStatisticSaveData {
        public ResourcesStatisticContainer currentDayStatistic;
        public ResourcesStatisticContainer lastDayStatistic;
    }
}
