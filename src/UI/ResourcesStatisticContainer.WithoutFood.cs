/*
 * Serializable daily resource counters, with food split into three separate sources and tree
 * counts kept as cut versus planted.
 */
using UnityEngine;

namespace UI {
    [System.Serializable]
    public struct ResourcesStatisticContainer {
        public int foodByFarms;
        public int foodByFishers;
        public int foodByBerrypickers;
        
        public int wood;
        public int treesCutted, treesPlanted;
        
        public int stone;
        public int iron;

    }
}
