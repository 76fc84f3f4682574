/*
 * Holds one day's serializable counts of gathered food by source, wood, tree cutting and planting,
 * stone and iron.
 */
using System;
using UnityEngine;

namespace UI
{
    [Serializable]
    public struct ResourcesStatisticContainer
    {
        public int foodByFarms;
        public int foodByFishers;
        public int foodByBerrypickers;

        public int wood;
        public int treesCutted;
        public int treesPlanted;

        public int stone;
        public int iron;

        /// <summary>
        /// Computed total of the three food sources: for example 12 from farms, 5 from fishers and
        /// 3 from berry pickers gives 20.
        /// </summary>
        public int Food => foodByFarms + foodByFishers + foodByBerrypickers;
    }
}
