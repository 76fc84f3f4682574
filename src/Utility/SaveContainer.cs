/*
 * Defines the serializable snapshot of a game session. SaveContainer gathers map layers, economy
 * counters, units, buildings, wave setup and many optional blocks, and the structs and classes
 * below give the nested shapes some of those fields use. Two statistic helpers move values between
 * saved data and the global GameState: GetFromState reads both statistics, and the ToState methods
 * write them back. GetValidMissionId turns the stored mission fields into a mission id, and it
 * reads them differently for save version 1 and for later versions.
 */
using System;
using System.Runtime.Serialization;
using JetBrains.Annotations;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.ConfigOverrides;
using ScriptableObjectDefinitions.Structs;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// Contains all needed data to provide granular load of game world data
    /// </summary>
    [Serializable]
    public class SaveContainer
    {
        /// <summary>
        /// GetValidMissionId uses this value to decide how missionIndex and isSpecialMission are
        /// read: values above 1 take the index as a mission id as it stands.
        /// </summary>
        public int saveVersion;
        
        public int mapSeed;
        /// <summary>
        /// In version 1 saves this is an index, not an id. It is an index into the campaign tree or
        /// into the special-mission switch in GetValidMissionId.
        /// </summary>
        public int missionIndex;
        public int difficultyIndex;
        /// <summary>
        /// This flag is read only for version 1 saves. It chooses between the campaign-tree lookup
        /// and the special-mission switch.
        /// </summary>
        public bool isSpecialMission;

        /// <summary>
        /// Cell flag arrays hold one entry per map cell. Each entry is read with flag tests such as
        /// Water, in the same way SDFGenerator reads its input.
        /// </summary>
        public EnumsStorage.GlobalMapCellFlags[] biomMapFriendly;
        public EnumsStorage.GlobalMapCellFlags[] biomMapEnemy;
        public float[] shorelineSDF;

        public DiseaseSaveData[] diseases;
        public int[] fogMapStatic;

        //Buildings
        public int[] buildingQueue;
        public ResearchSaveData research;
        public ManaCounterSaveData[] manaCounter;
        public BuildingSaveData[] buildings;
        public ResourcesSaveData[] resources;
        public UnitSaveData[] units;
        public CitizenSaveData[] citizens;
        public FarmSaveData[] farms;
        
        // Helpers
        public Components.RawComponents.CameraSlot[] cameraSlots;
        public Components.SingletonComponents.CurrentSessionTimeSingleton sessionTime;
        public Components.SingletonComponents.PopulationTickSingleton populationTick;
        public Components.SingletonComponents.FoodConsumingTickSingleton foodConsumingTick;
        public Components.RawComponents.CurrentFood currentFood;
        public Components.RawComponents.CurrentMoney currentMoney;
        public Components.RawComponents.CurrentWood currentWood;
        public Components.RawComponents.CurrentStone currentStone;
        public Components.RawComponents.CurrentIron currentIron;
        public Components.RawComponents.CurrentSouls currentSouls;
        public ResourceStatData[] resourceStat;
        /// <summary>
        /// This field and the other nullable fields below can hold null, so code that restores them
        /// has to test for a value before using it.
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
        //not all maps this data, so it is optional
        [OptionalField] public ResourceSourcesSaveData[] resourcesSourcesSaveData;

        /// <summary>
        /// Fields marked OptionalField can be missing from stored data, so on load they can be left
        /// at their defaults. Where CanBeNull is also set, the annotation tells the analyzer to
        /// expect null.
        /// </summary>
        [OptionalField] public EnemySpawnerSaveData[] enemySpawnersSaveData;
        [OptionalField] public EnemyCitizenInterestPointSaveData[] enemyCitizenInterestPointsSaveData;
        [OptionalField] public SandboxOverrideSaveData? sandboxOverrideSaveData;
        [OptionalField] public EndlessOverrideSaveData? endlessOverrideSaveData;
        [CanBeNull, OptionalField] public DecorationsSaveData[] decorationsSaveData;
        [CanBeNull, OptionalField] public MapObjectPlacementSaveData[] storableMapPlacements;
        [CanBeNull, OptionalField] public EnemyCitizensSaveData[] enemyCitizensSaveData;
        [CanBeNull, OptionalField] public CaravansSaveData[] caravansSaveDataSaveData;
        [OptionalField] public Components.SingletonComponents.CustomResourceSingleton customResource;
        [CanBeNull, OptionalField] public DisastersConfigSaved disastersConfigSaveData;
        [OptionalField, CanBeNull] public Systems.CurrentDisasterSingleton? currentDisasterSaveData;
        [OptionalField, CanBeNull] public Systems.StartDisasterSingleton? startDisasterSaveData;
        [OptionalField, CanBeNull] public Systems.EndDisasterSingleton? endDisasterSaveData;
        [OptionalField, CanBeNull] public WaypointSaveData[] genericWaypoints;
        [OptionalField, CanBeNull] public Unity.Mathematics.float3[] cursedGround;
        [OptionalField] public Components.RawComponents.CurrentBones currentBones;
        [OptionalField] public Components.RawComponents.CurrentSpirit currentSpirit;
        [OptionalField] public UI.Sandbox.SandboxAttackSetSaved? sandboxAttackSet;
        [OptionalField, CanBeNull] public TwitchPollSaveData twitchPollSaveData;
        [OptionalField, CanBeNull] public AchievementsSaveData achievementsSaveData;

        /// <summary>
        /// Resolves the mission id that the stored fields point to. For saveVersion above 1 it
        /// returns missionIndex directly. For version 1 it looks up the campaign tree for regular
        /// missions, or uses the local switch for special ones. For example, saveVersion 1 with
        /// isSpecialMission true and missionIndex 4 returns -2.
        /// </summary>
        public int GetValidMissionId(CommonConfigurationDefinition сommonConfiguration)
        {
            // Maps a version 1 special-mission index to a fixed id. Index 0 is the only case that
            // reads the configuration, which gives the tutorial mission's id.
            int Get1VerSpecialMissionIdByIndex(int missionIdx)
            {
                switch (missionIdx)
                {
                    case 0: return сommonConfiguration.tutorialMission.missionId;
                    case 1: return -3;
                    case 2: return -4;
                    case 3: return -5;
                    case 4: return -2;
                    case 5: return -6;
                    case 6: return -7;
                    case 7: return -8;
                    case 8: return -9;

                    // An unknown index is logged and gives 0 instead of throwing, so callers
                    // receive 0 as the id.
                    default:
                        DNOLogger.Log($"Cant find special mission config by mission index {missionIdx}.Save version 1 ");
                        return 0;
                }
            }
            
            if (saveVersion > 1)
            {
                return missionIndex;
            }

            // The campaign-tree lookup indexes MissionConfigs directly, so missionIndex must be
            // within its range.
            if (!isSpecialMission)
            {
                // Regular version 1 missions stored their index in the campaign tree, which gives
                // the mission's own id.
                return сommonConfiguration.campaignMissionsTree.MissionConfigs[missionIndex].missionId;
            }

            return Get1VerSpecialMissionIdByIndex(missionIndex);
        }
    }
        
    /// <summary>
    /// One saved pickable drop request: the object id together with a four-component bound.
    /// </summary>
    [Serializable]
    public struct PickableDropRequestSaveData
    {
        public int objectId;
        public Unity.Mathematics.float4 dropBound;

        public PickableDropRequestSaveData(int objectId, Unity.Mathematics.float4 dropBound)
        {
            this.objectId = objectId;
            this.dropBound = dropBound;
        }
    }
    
    [Serializable]
    public struct ResourcesDeliveredSaveData
    {
        public int foodCurrentDayDelivered;
        public int foodLastDayDelivered;
        public int woodCurrentDayDelivered;
        public int woodLastDayDelivered;
        public int stoneCurrentDayDelivered;
        public int stoneLastDayDelivered;
        public int ironCurrentDayDelivered;
        public int ironLastDayDelivered;

        /// <summary>
        /// Copies the delivered wood, iron and stone counts into GameState. Last-day values are
        /// assigned field by field on LastDayResourcesStatistic. Current-day values are first read
        /// from CurrentResourcesStatistic, then changed, then stored back as a whole.
        /// </summary>
        public void ToState()
        {
            Systems.GameStateSystems.GameState.LastDayResourcesStatistic.wood = woodLastDayDelivered;
            Systems.GameStateSystems.GameState.LastDayResourcesStatistic.iron = ironLastDayDelivered;
            Systems.GameStateSystems.GameState.LastDayResourcesStatistic.stone = stoneLastDayDelivered;

            // The other members of the current statistic keep the values read here, because only
            // three members are changed before the store.
            UI.ResourcesStatisticContainer value =  Systems.GameStateSystems.GameState.CurrentResourcesStatistic;
            value.wood = woodCurrentDayDelivered;
            value.iron = ironCurrentDayDelivered;
            value.stone = stoneCurrentDayDelivered;
            // The changed value is written through CurrentResourcesStatisticRef.Value, not
            // assigned to CurrentResourcesStatistic.
            Systems.GameStateSystems.GameState.CurrentResourcesStatisticRef.Value = value;
        }
    }

    /// <summary>
    /// Saves both the current-day and last-day statistic containers whole, as a pair with
    /// GameState.
    /// </summary>
    [Serializable]
    public struct ResourcesStatisticSaveData
    {
        public UI.ResourcesStatisticContainer currentDayStatistic;
        public UI.ResourcesStatisticContainer lastDayStatistic;

        /// <summary>
        /// Captures both statistics from GameState as they are at the moment of the call.
        /// </summary>
        public static ResourcesStatisticSaveData GetFromState()
        {
            return new ResourcesStatisticSaveData
            {
               currentDayStatistic =  Systems.GameStateSystems.GameState.CurrentResourcesStatistic,
               lastDayStatistic = Systems.GameStateSystems.GameState.LastDayResourcesStatistic
            };
        }

        /// <summary>
        /// Restores the pair in the same two ways ResourcesDeliveredSaveData.ToState uses: last-day
        /// by direct assignment, current-day through CurrentResourcesStatisticRef.Value.
        /// </summary>
        public void ToState()
        {
            Systems.GameStateSystems.GameState.LastDayResourcesStatistic = lastDayStatistic;
            Systems.GameStateSystems.GameState.CurrentResourcesStatisticRef.Value = currentDayStatistic;
        }
    }

    /// <summary>
    /// Saved wave setup. It holds the wave list and the spawn point groups, and each wave holds its
    /// components, each of which holds its sub-waves.
    /// </summary>
    [Serializable]
    public class WavesConfigSaved
    {
        public bool withFinalWaveTrigger;
        public WavesMode waveCounterMode;
        public Unity.Mathematics.float2 wavesTarget;
        public WaveSaved[] waves;
        public WaveSpawnPointGroupsSaved waveSpawnPointGroups;

        /// <summary>
        /// One saved wave. It holds the stored settings for timing, prediction, notification,
        /// repeat and count or health increase, together with the dynamic state in waveDynamicData
        /// and its component list.
        /// </summary>
        [Serializable]
        public class WaveSaved
        {
            public WaveDynamicDataSaved waveDynamicData;
            public int waveId;
            public WaveType waveType;
            public float spawnTime;
            public PredictionMode predictionMode;
            public float predictionTimerOffset;
            public WaveNotificationType notificationType;
            public RepeatType repeatMode;
            public int repeatCount;
            public float repeatInterval;
            public bool preserveSpawnPoint;
            public RepeatType increaseCountMode;
            public int increaseCountInterval;
            public int increaseCountWaveStart;
            public int increaseCountWaveEnd;
            public float increaseCountMultiplier;
            public HealthIncreaseMode increaseHealthMode;
            public int increaseHealthInterval;
            public int increaseHealthWaveStart;
            public float increaseHealthPowerMultiplier;
            public int unitsCountTotal;
            public bool isFinalWave;
            public WaveComponentSaved[] waveComponents;
        }

        /// <summary>
        /// Runtime counters for a wave, saved so that a loaded game can carry on the schedule it
        /// had instead of starting it again.
        /// </summary>
        [Serializable]
        public class WaveDynamicDataSaved
        {
            public float nextSpawnTime;
            public int spawnsCount;
            public float countIncrease;
            public int healthIncrease;
            public int activeWaveReferenceId;
        }

        /// <summary>
        /// One saved wave component. It records its own id and its parent wave id, so the nesting
        /// can be checked against WaveSaved.waveId.
        /// </summary>
        [Serializable]
        public class WaveComponentSaved
        {
            public Systems.WaveComponentDynamicData waveComponentDynamicData;
            public int waveComponentId;
            public int parentWaveId;
            public WaveSide spawnSide;
            public int maximumFrontLength;
            /// <summary>
            /// The two inherit fields below are ids stored next to this flag, which switches point
            /// reuse from another wave component on or off.
            /// </summary>
            public bool usePointsFromAnotherWaveComponent;
            public int inheritPointsFromWave;
            public int inheritPointsFromWaveComponent;
            public int unitsCountTotal;
            public bool isLastSpawned;
            public Systems.WaveUnitsData[] unitsInWave;
            public SubWaveSaved[] subWaves;
        }

        /// <summary>
        /// One saved sub-wave. It holds both its component id and its wave id, together with its
        /// own dynamic data and its unit list.
        /// </summary>
        [Serializable]
        public class SubWaveSaved
        {
            public Systems.SubWaveDynamicData subWaveDynamicData;
            public int subWaveId;
            public int parentComponentId;
            public int parentWaveId;
            public float spawnOffset;
            public int unitsCountTotal;
            public bool isLastSpawned;
            public Systems.WaveUnitsData[] unitsInWave;
        }

        /// <summary>
        /// Spawn point groups are sorted into four arrays, one for each map side. Each group is a
        /// list of 2D points.
        /// </summary>
        [Serializable]
        public class WaveSpawnPointGroupsSaved
        {
            public WaveSpawnPointsSaved[] topGroups;
            public WaveSpawnPointsSaved[] rightGroups;
            public WaveSpawnPointsSaved[] bottomGroups;
            public WaveSpawnPointsSaved[] leftGroups;
        }

        [Serializable]
        public class WaveSpawnPointsSaved
        {
            public Unity.Mathematics.float2[] points;
        }
    }

    /// <summary>
    /// Saved state for poll handling: the next chance and check time, plus the poll types already
    /// processed and those still left.
    /// </summary>
    [Serializable]
    public class TwitchPollSaveData
    {
        public float nextPoolSpawnChance;
        public float nextPoolTimeCheck;
        public TwitchPollType[] processedPolls;
        public TwitchPollType[] leftPolls;
    }

    /// <summary>
    /// Counters and flags saved for achievement progress, including the unit type ids that have
    /// been trained.
    /// </summary>
    [Serializable]
    public class AchievementsSaveData
    {
        public int gatheredGold;
        public int lastGold;
        public bool siegeMachineWasTrained;
        public int portsDestroyed;
        public int marketPartsDestroyed;
        public int[] trainedUnitTypes;
    }
}
