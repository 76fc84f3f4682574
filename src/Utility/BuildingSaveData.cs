/*
 * Flat serializable record of one building's state, holding identifiers, build and repair flags,
 * position, health, storage, targets, restrictions, timers and spawn counters as public fields.
 * Because it is a struct, assigning or passing it copies every field, including the embedded
 * ConstructionWorkCollector, so edits made to a copy don't reach the original.
 */
using System;
using Components.RawComponents;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct BuildingSaveData
    {
        public int objectId;
        public int referenceId;
        public bool inBuild;
        public bool inBuildPause;
        public bool inUpgrade;
        public bool inRepair;
        public float2 position;
        public byte orientation;
        public float health;
        public int workRadius;
        /// <summary>
        /// Stored by value, so its construction state, work amounts and worker count are serialized
        /// together with this record.
        /// </summary>
        public ConstructionWorkCollector constructionWorkCollector;
        public float progress;
        public StorageCollectorSaveData storage;

        public int employment;
        public TowerPlaceSaveData towerPlace;
        public int sourceReference;

        public int workTargetLink;
        public float2 workTargetLinkPoint;
        public float2 armyAssemblyPoint;

        public bool woodRestriction;
        public bool stoneRestriction;
        public bool ironRestriction;
        public int nextLevelOverride;

        public bool hasAutoRepair;
        public RepairPersistentCollector repairCollector;

        public int squadIndexesMask;

        public float constructionTime;
        public bool gateState;
        public bool isPaused;
        public bool visualState;

        public float innerMissionEventObjectValue;
        public int spawnedCount;
        public float nextSpawnTime;
        public float oilTrapCooldown;
        public float innerMissionEventObjectAdditionalValue;
        public int spawnGroup;
        public float selfProduceTick;
        public bool undeadDisabled;

        public bool selfProducePaused;
        public bool burialAutoConvert;
    }
}
