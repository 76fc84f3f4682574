/*
 * Serializable delivery counters for food, wood, stone and iron, with each resource keeping a
 * current-day total next to the previous day's total.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Utility {
    [System.Serializable]
    public struct ResourcesDeliveredSaveData {
        public int foodCurrentDayDelivered, foodLastDayDelivered;
        public int woodCurrentDayDelivered, woodLastDayDelivered;
        public int stoneCurrentDayDelivered, stoneLastDayDelivered;
        public int ironCurrentDayDelivered, ironLastDayDelivered;
    }
}
