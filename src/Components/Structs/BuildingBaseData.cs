/*
 * Serializable building settings: footprint, level and type, builder and scaffold counts, upgrade
 * limits, destroy animation timings, and flags that turn off destroying or repairing.
 */
using Utility.EnumsStorage;
using UnityEngine;

namespace Components.Structs
{
    [System.Serializable]
    public struct BuildingBaseData
    {
        public int length;
        public int width;
        public int level;
        public BuildingType type;
        public int maxBuildersCount;
        public int additionalScaffoldsLevelsCount;
        public int scaffoldsVerticalOffset;
        public int townHallLevelRestriction;
        public int upgradePriority;
        
        public float destroyNoiseStrength;
        public float destroyNoiseSpeed;
        public float destroyTime;
        public float destroyTimeOffset;
        public float destroyMoveSpeed;
        public float destroyMoveAcceleration;
        public float destroyDustTimeOffset;
        public float destroyDustMoveSpeed;
        public float destroyDustMoveAcceleration;

        public bool disableDestroy;
        public bool disableRepair;
        
        /// <summary>
        /// HideInInspector hides these fields from the inspector while Unity still serializes them,
        /// so their values come from code or saved data.
        /// </summary>
        [HideInInspector] public float attackTriggerRadius;
        [HideInInspector] public bool disableManaDrop;
        
        [HideInInspector] public BuildingSize size;
        [HideInInspector] public LookOrientation restrictedSide;
        [HideInInspector] public GlobalMapCellFlags restrictedFlag;

        /// <summary>
        /// The side and the flag must both be nonzero; either one at 0 means no restriction.
        /// </summary>
        public bool HasPlacementRestriction => restrictedSide != 0 && restrictedFlag != 0;
    }
}
