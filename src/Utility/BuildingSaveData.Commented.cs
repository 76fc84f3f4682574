/*
 * BuildingSaveData holds one building's saved state in a single serializable record. It covers
 * identity, build, upgrade and repair flags, grid position with a byte orientation, health and
 * progress, and nested storage, tower-place and repair data. It also holds work-target and
 * army-assembly points, restrictions and spawner timers. Other save records, such as
 * BuilderSaveData and CitizenSaveData, point back at a building through int reference ids rather
 * than entities.
 */
using System;
using Components.RawComponents;
using Unity.Entities;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct BuildingSaveData
    {
        public int objectId;
        /// <summary>
        /// objectId and referenceId are separate ints; other records refer to this building through
        /// fields such as targetBuildingReferenceId.
        /// </summary>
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
        /// Unlike the other fields, construction and repair progress come in as component structs
        /// stored whole.
        /// </summary>
        public ConstructionWorkCollector constructionWorkCollector;
        public float progress;

        public StorageCollectorSaveData storage;
        //не обязательные

        public int employment;
        public TowerPlaceSaveData towerPlace;
        public int sourceReference;
        //Target

        public int workTargetLink;
        public float2 workTargetLinkPoint;

        public float2 armyAssemblyPoint;

        /// <summary>
        /// Each of wood, stone and iron has its own restriction flag rather than one mask.
        /// </summary>
        public bool woodRestriction;
        public bool stoneRestriction;
        public bool ironRestriction;
        
        public int nextLevelOverride;
        
        public bool hasAutoRepair;
        public RepairPersistentCollector repairCollector;

        /// <summary>
        /// An int mask over squad indexes, read bit by bit; its bit meaning is not set here.
        /// </summary>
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
