/*
 * Gathers a game's saved state into one serializable value with no methods: seed, mission and
 * difficulty choices, map layers as plain arrays, per-object records as arrays of save-data types,
 * and copies of singleton and raw component values. Code elsewhere fills these fields to write a
 * save and reads them back to restore it.
 */
using System;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using Unity.Properties;
using UnityEngine;
using Systems;
using UI.Sandbox;
using ScriptableObjectDefinitions.ConfigOverrides;
using Unity.Mathematics;
using UnityEngine.Serialization;

namespace Utility
{
    /// <summary>
    /// The attribute lets serializers that require it, such as Unity's, include this struct's
    /// public fields. Because it is a struct, assigning a SaveContainer copies the field values,
    /// but every array field in the copy still refers to the same array as the original.
    /// </summary>
    [Serializable]
    public struct SaveContainer
    {
        public int saveVersion;
        public int mapSeed;
        public int missionIndex;
        public int difficultyIndex;
        public bool isSpecialMission;
        /// <summary>
        /// The friendly and enemy sides each get their own flag array, so one side's map can change
        /// without touching the other.
        /// </summary>
        public EnumsStorage.GlobalMapCellFlags[] biomMapFriendly;
        public EnumsStorage.GlobalMapCellFlags[] biomMapEnemy;
        public float[] shorelineSDF;
        public DiseaseSaveData[] diseases;
        public int[] fogMapStatic;
        public int[] buildingQueue;
        public ResearchSaveData research;
        public ManaCounterSaveData[] manaCounter;
        public BuildingSaveData[] buildings;
        public ResourcesSaveData[] resources;
        public UnitSaveData[] units;
        public CitizenSaveData[] citizens;
        public FarmSaveData[] farms;
        //singleton rawcomponent
        public Components.RawComponents.CameraSlot[] cameraSlots;
        /// <summary>
        /// Each stockpile amount is stored as its own component value rather than gathered into one
        /// array, so each can be read back straight into its component.
        /// </summary>
        public Components.RawComponents.CurrentFood currentFood;
        public Components.RawComponents.CurrentMoney currentMoney;
        public Components.RawComponents.CurrentWood currentWood;
        public Components.RawComponents.CurrentStone currentStone;
        public Components.RawComponents.CurrentIron currentIron;
        public Components.RawComponents.CurrentSouls currentSouls;
        public Components.SingletonComponents.CurrentSessionTimeSingleton sessionTime;
        public Components.SingletonComponents.PopulationTickSingleton populationTick;
        public Components.SingletonComponents.FoodConsumingTickSingleton foodConsumingTick;

        public ResourceStatData[] resourceStat;
        /// <summary>
        /// Being nullable, this field can hold no tutorial state at all, and code that reads it
        /// must check HasValue before using Value.
        /// </summary>
        public Components.SingletonComponents.Tutorial? tutorial;

        public Components.SingletonComponents.KilledEnemiesCounterSingleton deathCounter;
        public NavigationAgentSaveData[] navigations;
        public TreeSaveData[] treeSaveData;
        public BerryBushSaveData[] berryBushSaveData;
        public CorpseSaveData[] corpsesSaveData;
        public WallMergeSaveData[] wallMergeSaveData;
        public WorkersPrioritySaveData[] workersPrioritySaveData;
        public MissionsSaveData missionsSaveData;
        public EventTriggersSaveData triggersSaveData;
        public ArmyTrainingSaveData[] armyTrainingSaveData;
        /// <summary>
        /// Like the tutorial field, the market data is nullable and may be absent from a save.
        /// </summary>
        public MarketSaveData? marketSaveData;
        public PickableResourcesSaveData[] pickableResourcesSaveData;
        public PickableDropRequestSaveData[] pickableDropRequestSaveData;
        public Components.SingletonComponents.GlobalRepairSingleton globalRepairSingleton;
        public SimpleAnimalsSaveData[] simpleAnimalsSaveData;
        public BoidAnimalsSaveData[] boidAnimalsSaveData;
        public ResourceSourcePairsSaveData[] resourceSourcePairsSaveData;

        public WaveHolderSaveData[] waveHolderSaveData;
        public WavesConfigSaved wavesConfigSaveData;
        public WayTrackSaveData[] wayTrackSaveData;
        public UnitQueueCommandSave[] unitQueueCommands;

        public ResourcesDeliveredSaveData resourcesDeliveredSaveData;
        public GhostCitizenReferenceSaveData[] ghostCitizenReferences;

        public ResourcesStatisticSaveData resourcesStatisticSaveData;

        public FormationSaveData formationSaveData;

        /// <summary>
        /// FormerlySerializedAs lets Unity load data written under the old field name into this
        /// renamed field, so older serialized data keeps this array.
        /// </summary>
        [FormerlySerializedAs("buildingUnquieManyData")] 
        public ResourceSourcesSaveData[] resourcesSourcesSaveData;

        /// <summary>
        /// Same rename mapping as above, so spawner records stored under the old name still load
        /// here.
        /// </summary>
        [FormerlySerializedAs("enemySpawnDatas")] 
        public EnemySpawnerSaveData[] enemySpawnersSaveData;
        public EnemyCitizenInterestPointSaveData[] enemyCitizenInterestPointsSaveData;
        /// <summary>
        /// The sandbox and endless overrides are both nullable, so either, both or neither can be
        /// present in one save.
        /// </summary>
        public SandboxOverrideSaveData? sandboxOverrideSaveData;
        public EndlessOverrideSaveData? endlessOverrideSaveData;

        public DecorationsSaveData[] decorationsSaveData;

        public MapObjectPlacementSaveData[] storableMapPlacements;
        public EnemyCitizensSaveData[] enemyCitizensSaveData;
        public CaravansSaveData[] caravansSaveDataSaveData;
        
        public Components.SingletonComponents.CustomResourceSingleton customResource;
        public DisastersConfigSaved disastersConfigSaveData;
        /// <summary>
        /// The current, start and end disaster singletons are each nullable and saved independently
        /// of one another.
        /// </summary>
        public CurrentDisasterSingleton? currentDisasterSaveData;
        public StartDisasterSingleton? startDisasterSaveData;
        public EndDisasterSingleton? endDisasterSaveData;
        public WaypointSaveData[] genericWaypoints;
        /// <summary>
        /// Cursed ground is kept as bare float3 positions instead of a dedicated save-data type.
        /// </summary>
        public float3[] cursedGround;

        /// <summary>
        /// Bones and spirit sit apart from the other Current* amounts but are saved the same way,
        /// as whole component values.
        /// </summary>
        public Components.RawComponents.CurrentBones currentBones;
        public Components.RawComponents.CurrentSpirit currentSpirit;

        /// <summary>
        /// Nullable, so a save may carry no sandbox attack set.
        /// </summary>
        public SandboxAttackSetSaved? sandboxAttackSet;

        public TwitchPollSaveData twitchPollSaveData;

        public AchievementsSaveData achievementsSaveData;
    }
}
