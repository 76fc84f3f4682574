/*
 * Holds the game's shared runtime state as static fields that systems and UI read and write
 * directly, plus value-type bundles for common counters, resources, selection summaries and
 * per-building lookup data. GameState is the hub: ResourceState.AsResourcesContainer and several
 * SelectionCommonState properties read GameState fields at call time instead of storing copies, so
 * their results follow whatever those statics hold at that moment. ObjectsDataState owns seven
 * native containers that its constructor creates together and its Dispose releases together.
 * GameState itself allocates none of its static native containers, so each keeps its default,
 * uncreated value until something assigns it.
 */
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Components.Structs;
using Newtonsoft.Json;
using ScriptableObjectDefinitions;
using System;
using System.Collections.Generic;
using System.Linq;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Localization;
using Utility;
using Utility.EnumsStorage;
using UI;
using UI.HelpersStorage;
using UI.Sandbox;
using Unity.Collections.LowLevel.Unsafe;
using Utility.NativeContainers.UniformContainers;

namespace Systems.GameStateSystems
{
    public static class GameState
    {
        public static CommonState CommonState;
        public static ResourceState ResourceState;
        public static NativeReference<RayState> RayState;
        public static ResearchesState ResearchesState;
        public static IndicatorsState IndicatorsState;
        public static UIState UIState;

        /// <summary>
        /// Both tables are keyed by the same buttons-grid index, so one index can hold a primary
        /// and an alternative callback at the same time.
        /// </summary>
        public static NativeParallelHashMap<int, PlayerActionCallback> PlayerActionByButtonsGridIndex;
        public static NativeParallelHashMap<int, PlayerActionCallback> AlternativePlayerActionByButtonsGridIndex;

        /// <summary>
        /// SelectionCommonState.HasSelection, SelectionCount and MultipleSelection read this list's
        /// Length live, so an empty list makes all three report no selection.
        /// </summary>
        public static NativeList<Entity> SelectedEntities;
        public static NativeParallelHashMap<int, int> SelectedEntitiesObjectIdsCounts;
        public static NativeList<float> SelectedEntitiesHealthValues;
        public static NativeList<float> SelectedEntitiesHealthMaxValues;

        public static NativeList<SpawnerBatchState> SelectedSpawnerBatchValues;
        public static NativeArray<SquadState> SquadState;
        public static NativeParallelHashMap<int, int> SquadPriorityMap;
        public static NativeParallelHashMap<int, BetweenAreaRangeAttackData> UnitAreaMap;
        /// <summary>
        /// SelectedBuildingsState and SelectedUnitsState supply the flag checks used by
        /// SelectionCommonState's point-attack, filter, in-attack and siege properties.
        /// </summary>
        public static SelectionCommonState SelectionCommonState;
        public static SelectedUnitsState SelectedUnitsState;
        public static SelectedOtherState SelectedOtherState;
        public static SelectedSkillState SelectedSkillStateMerged;
        public static SelectedBuildingsState SelectedBuildingsState;
        public static SandboxCheatState SandboxCheatState;
        public static NativeList<Entity> AllowedUpgradeBuildings;
        public static NativeList<TowerPlaceData> SelectedTowerPlacesData;

        public static ObjectsDataState ObjectsDataState;

        public static NativeParallelHashMap<byte, int> WorkersCountByTypes;
        public static NativeParallelHashMap<byte, bool> WorkersTypesAvailability;
        public static WavesConfigNative WavesConfig;
        /// <summary>
        /// All returns true for an empty sequence, so a config with no waves counts as having no
        /// infinite waves; the LINQ call walks the waves again on every read.
        /// </summary>
        public static bool HasNoInfinityWaves =>
            WavesConfig.waves.All(w => w.increaseHealthMode != HealthIncreaseMode.Infinite);
        public static DisastersConfigNative DisastersConfig;
        public static CurrentSettingsSingleton Settings;
        public static DefaultSettingsSingleton DefaultSettings;
        public static BuildingsShopConfig CurrentBuildingsShop;
        public static Dictionary<int, ObjectUiData> ObjectsUIDataMap;
        public static NativeParallelHashMap<int, Entity> PrefabsMap;
        public static NativeParallelHashMap<int2, GridCellData> Grid;
        public static PlayerActionState PlayerActionState;
        public static NativeParallelHashSet<int> FormationAvailableState;
        public static NativeParallelHashMap<int, FormationGroupObject> FormationDefaultState;
        public static NativeParallelMultiHashMap<int, Entity> EntitiesForTrainByUnitID;
        public static NativeParallelHashMap<int, TrainItemState> BarracksShopStates;
        public static NativeParallelHashMap<int, TrainItemState> EngineerShopStates;
        public static NativeParallelHashMap<int, TrainItemState> StablesShopStates;
        public static NativeParallelHashMap<int, TrainItemState> SarangaBarracksShopStates;
        public static NativeParallelHashMap<int, TrainItemState> PogostShopStates;
        public static NativeParallelHashMap<int, TrainItemState> GhostShopStates;
        public static NativeParallelHashMap<int, TrainItemState> ZergShopStates;
        public static NativeParallelHashMap<int, TrainItemState> CadaverShopStates;
        /// <summary>
        /// EngeneerShopStates and EngineerShopStates are separate maps: GetShopStatesByType returns
        /// this one for UnitTrainerType.UndeadEngeneer and EngineerShopStates for
        /// UnitTrainerType.EngineerGuild.
        /// </summary>
        public static NativeParallelHashMap<int, TrainItemState> EngeneerShopStates;
        public static NativeParallelHashMap<int, TrainItemState> LichShopStates;
        public static NativeParallelHashMap<int, TrainItemState> ExplodeShopStates;
        public static NativeParallelHashMap<int, TrainItemState> EpicShopStates;
        public static NativeList<UnitTrainingProcess> SelectedTrainerProcesses;
        public static MarketSettingSingleton MarketSettings;
        public static SpellsSettingSingleton SpellsSettingSingleton;
        public static NativeList<ResourceStatData> ResourceStatisticPerDay;
        public static NativeReference<ResourcesStatisticContainer> CurrentResourcesStatisticRef;
        /// <summary>
        /// Reads Value from the NativeReference on each access, so the reference has to be created
        /// before this property is used.
        /// </summary>
        public static ResourcesStatisticContainer CurrentResourcesStatistic => CurrentResourcesStatisticRef.Value;
        public static ResourcesStatisticContainer LastDayResourcesStatistic;
        public static NativeReference<UndeadResourcesStatisticContainer> CurrentUndeadResourcesStatisticRef;
        public static UndeadResourcesStatisticContainer CurrentUndeadResourcesStatistic => CurrentUndeadResourcesStatisticRef.Value;
        public static UndeadResourcesStatisticContainer LastDayUndeadResourcesStatistic;
        
        /// <summary>
        /// Doubles the configured flight time and adds the unloading animation time once: with
        /// airShipFlightTime 10 and unloadingAnimTime 3 the result is 10 * 2 + 3 = 23.
        /// </summary>
        public static float AirShipFullFlightTime => MarketSettings.airShipFlightTime * 2 + Settings.globalSettings.data.unloadingAnimTime;
        public static HashSet<MissionTarget> missionTargets;
        public static Dictionary<int, int> ActiveWavesId;
        public static NativeArray<byte> RadiusCells;
        public static NativeArray<Color32> OverlayPixelArray;
        public static NativeArray<Color32> MinimapPixelArray;
        public static NativeUniformFlags<ConstructionCellType, ConstructionCellTypeConverter> ConstructionOverlayCellType;
        public static bool ConstructionAllowed;
        public static bool ShowNotAllowed;
        public static RadiusHighlightFlag RadiusHighlightFlag;
        public static NativeReference<SelectedSkillDataContainer> SelectedSkillDataContainer;
        public static GameStateUpdateFlag UpdateFlag;
        public static bool UpdateFromUI;
        public static bool GameStarted;
        public static MissionPickableDefinition CurrentPickableData;
        public static SandboxAttackSet SandboxAttackSet;

        public static NativeParallelHashMap<int, UndeadValueData> AllowanceDataByIdMap;
        public static NativeReference<int> UndeadAllowanceCalculation;
        public static NativeParallelHashMap<int, UndeadValueData> SpreaderDataByIdMap;
        public static NativeReference<int> UndeadSpreaderCalculation;
        public static NativeReference<int>  UndeadSpreaderEnabledCalculation;

        /// <summary>
        /// Checks the special-unit list held by DefaultSettings on every call, so a change to that
        /// list shows up on the next call.
        /// </summary>
        public static bool IsUnitSpecial(int id) => DefaultSettings.сommonConfiguration.globalSandboxConfig.specialUnitsList.Contains(id);
        public static bool IsUndead => Settings.missionConfiguration.faction == MissionConfiguration.GameFaction.Undead;
        /// <summary>
        /// Picks the undead summon data when the mission faction is Undead and the regular data
        /// otherwise, re-checking the faction on each read.
        /// </summary>
        public static SummonSpellData CurrentSummonSpellData => IsUndead 
            ? Settings.globalSettings.data.undeadSummonSpellData 
            : Settings.globalSettings.data.summonSpellData;

        /// <summary>
        /// Each trainer type maps to its own shop-state map. Any value without a branch here,
        /// including an integer cast to UnitTrainerType outside the listed cases, throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static NativeParallelHashMap<int, TrainItemState> GetShopStatesByType(UnitTrainerType type)
        {
            return type switch
            {
                UnitTrainerType.Barracks => BarracksShopStates,
                UnitTrainerType.EngineerGuild => EngineerShopStates,
                UnitTrainerType.Stables => StablesShopStates,
                UnitTrainerType.SarangaBarracks => SarangaBarracksShopStates,
                UnitTrainerType.UndeadPogost => PogostShopStates,
                UnitTrainerType.UndeadGhost => GhostShopStates,
                UnitTrainerType.UndeadZerg => ZergShopStates,
                UnitTrainerType.UndeadCadaver => CadaverShopStates,
                UnitTrainerType.UndeadEngeneer => EngeneerShopStates,
                UnitTrainerType.UndeadLich => LichShopStates,
                UnitTrainerType.UndeadExplode => ExplodeShopStates,
                UnitTrainerType.UndeadEpic => EpicShopStates,
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Non type of Unit trainer")
            };
        }
    }

    /// <summary>
    /// Because this struct only holds native container handles, copies of it refer to the same
    /// underlying storage, and disposing through one copy leaves every other copy holding disposed
    /// containers.
    /// </summary>
    public struct ObjectsDataState : IDisposable
    {
        public NativeParallelHashMap<byte, int> BuildingsCountsByType;
        public NativeParallelHashMap<byte, int> BuildingsMaxCountsByType;
        public NativeParallelHashMap<int, BuildingBaseData> BuildingsBaseData;
        public NativeParallelHashMap<int, PriceBaseData> PricesById;
        public NativeParallelHashMap<int, int> ResearchLockIdsByObjectID;

        public NativeParallelHashSet<int> ResearchLocksByObjectID;

        public NativeParallelHashMap<int, int> SameTypeIds;

        /// <summary>
        /// Creates all seven containers with the same allocator; the numbers are initial
        /// capacities.
        /// </summary>
        public ObjectsDataState(Allocator allocator)
        {
            BuildingsCountsByType = new NativeParallelHashMap<byte, int>(20, allocator);
            BuildingsMaxCountsByType = new NativeParallelHashMap<byte, int>(20, allocator);
            BuildingsBaseData = new NativeParallelHashMap<int, BuildingBaseData>(30, allocator);
            PricesById = new NativeParallelHashMap<int, PriceBaseData>(30, allocator);
            ResearchLockIdsByObjectID = new NativeParallelHashMap<int, int>(20, allocator);
            ResearchLocksByObjectID = new NativeParallelHashSet<int>(20, allocator);
            SameTypeIds = new NativeParallelHashMap<int, int>(20, allocator);
        }

        /// <summary>
        /// Проверка на то что лимит строений достигнут по указанному id здания.
        /// </summary>
        public bool BuildingLimitReached(int uniqueId)
        {
            // The indexer is used without a check, so uniqueId has to be present in
            // BuildingsBaseData. The building's type, narrowed to a byte, is the key for both
            // count maps.
            byte type = (byte)BuildingsBaseData[uniqueId].type;
            // A type with no recorded count is treated as below its limit and returns false
            // without reading BuildingsMaxCountsByType. Otherwise, with a max of 3, a count of 3
            // returns true and a count of 2 returns false.
            return BuildingsCountsByType.ContainsKey(type) && BuildingsMaxCountsByType[type] <= BuildingsCountsByType[type];
        }
        
        /// <summary>
        /// Проверка на то что лимит строений будет достигнут с учётом добавляемого здания по указанному id.
        /// </summary>
        public bool BuildingLimitPlusOneReached(int uniqueId)
        {
            byte type = (byte)BuildingsBaseData[uniqueId].type;
            // Counts the building about to be added: an existing count of 2 becomes 3, and a type
            // with no count yet becomes 1.
            int actualCount = BuildingsCountsByType.ContainsKey(type) ? BuildingsCountsByType[type] + 1 : 1;
            // Unlike BuildingLimitReached, this reads BuildingsMaxCountsByType unconditionally, so
            // every type checked here needs a max entry. With a max of 3, an actual count of 3
            // gives true; with a max of 1 and no existing buildings, the count of 1 also gives
            // true.
            return BuildingsMaxCountsByType[type] <= actualCount;
        }
        
        public int GetTownHallLevelRestriction(int uniqueId) => BuildingsBaseData[uniqueId].townHallLevelRestriction;
        
        public int GetIdSameTypeFiltered(int id)
        {
            // Returns the mapped id when SameTypeIds has an entry and the input id otherwise, so
            // ids without an entry pass through unchanged.
            return SameTypeIds.TryGetValue(id, out int resultId) ? resultId : id;
        }

        public void Dispose()
        {
            BuildingsCountsByType.Dispose();
            BuildingsMaxCountsByType.Dispose();
            BuildingsBaseData.Dispose();
            PricesById.Dispose();
            ResearchLockIdsByObjectID.Dispose();
            ResearchLocksByObjectID.Dispose();
            SameTypeIds.Dispose();
        }
    }

    /// <summary>
    /// A serializable bag of counters, flags and timers; nothing here enforces ranges or relations
    /// between fields, such as populationValue against populationMaxValue.
    /// </summary>
    [Serializable]
    public struct CommonState
    {
        public WorldToScreen worldToScreen;

        public int cellSize;
        public int playableMapCellSize;
        public int playableMapRealSize;
        public int playableMapIterationsCount;

        public float elapsedTime;
        public float partOfDayCycle;

        public TimeSpeed timeSpeed;
        public bool isDay;
        public int dayCount;

        public int obeliskLevel;
        public int townHallLevel;

        public bool deathRayInCast;
        public int homelessInsideTownhallCount;

        public int canBeRepairedGlobalCount;
        public int inRepairGlobalCount;
        
        public int armyUnitsCount;
        public int curseActiveSpreaderCount;
        public int inTrainingCount;
        public int graveDiggersCount;
        public int workerCount;

        /// <summary>
        /// dayCount starts from zero: a dayCount of 0 gives DayNumber 1.
        /// </summary>
        public int DayNumber => dayCount + 1;

        public int undeadArmyAllowance;
        public int undeadArmyMaxAllowance;

        public int undeadSpreader;
        public int undeadMaxSpreader;

        public float spiritProduceValue;

        public int populationValue;
        public int populationMaxValue;
        public int unemployedValue;
        public float totalBirthRate;
        public float foodConsumePerDay;
        public int enemyDeathCount;
        public int enemyCount;

        public int specialEnemyCount;
        public bool inConstruction;
        public SpellType activeSpellType;
        /// <summary>
        /// Any non-zero SpellType counts as active, so a zero SpellType is treated as no spell.
        /// </summary>
        public bool HasActiveSpell => activeSpellType != 0;

        public bool hasLinkFlag;

        public bool hasUnitTrainerFlag;

        public int towerOutIndex;

        public bool hasLinkLine;

        public bool hasMarket;
        public bool inWinOrLoseProcess;
        public bool inputBlockedByInnerEventSystem;

        public bool hasWorkshopPriority;
        public bool hasForesterPriority;
        public bool hasBuilderPriority;
        public bool hasGravediggerPriority;
        public bool hasWoodcutterPriority;
        public bool hasBerryPickerPriority;
        public bool hasSteelmakerPriority;
        public bool hasFarmerPriority;
        public bool hasFisherPriority;
        public bool hasInnKeeperPriority;
        public bool hasJoyManPriority;
        public bool hasStoneCutterPriority;
        public bool hasDoctorPriority;
        public bool hasResearcherPriority;

        public PriceBaseData globalRepairPrice;
        public bool globalAutoRepairOn;

        public bool overlayIsActive;

        public MarketDeal lastMarketDeal;
        public float airshipFlightTime;
        public float airshipFullUnloadingTime;
        public float airshipUnloadingTime;
        public AirshipState airshipState;

        public bool repeatDeal;
        public bool openMarketAfterUnload;
        public bool openMarketNotEnough;
        public float cameraRotation;
        public float2 openGateCooldown;
        public float2 closeGateCooldown;
        public float3 townhallPosition;
        public DisasterType currentDisaster;
        public bool hasMissionCustomPickable;
        public PredefinedMessagesCharacter predefinedMessageCharacterType;
        public bool inSaveProcess;

        public int zombieToConvertCount;
        public int bonesPerZombieRate;
    }

    public struct ResourceState
    {
        public int foodValue;
        public int foodMaxValue;

        public int woodValue;
        public int stoneValue;
        public int ironValue;
        public int moneyValue;
        public int soulsValue;
        public int bonesValue;
        
        public int bonesMaxValue;
        
        public int spiritValue;
        public int spiritMaxValue;
        
        public int wsiMaxValue;

        /// <summary>
        /// Builds a new container from the stored amounts and reads unemployed citizens and undead
        /// headroom from GameState.CommonState at call time, so the result depends on that static
        /// being current. Max values such as foodMaxValue are not carried over. Allowance and
        /// Spreader are remaining headroom clamped at zero: with undeadArmyMaxAllowance 10 and
        /// undeadArmyAllowance 7, Allowance is 3, and with 12 in use it is 0 rather than -2.
        /// </summary>
        public ResourcesContainer AsResourcesContainer =>
            new()
            {
                Food = foodValue,
                Wood = woodValue,
                Stone = stoneValue,
                Iron = ironValue,
                Money = moneyValue,
                Souls = soulsValue,
                Spirit = spiritValue,
                Bones = bonesValue,
                UnemployedCitizens = GameState.CommonState.unemployedValue,
                Allowance = math.max(0, GameState.CommonState.undeadArmyMaxAllowance - GameState.CommonState.undeadArmyAllowance),
                Spreader = math.max(0, GameState.CommonState.undeadMaxSpreader - GameState.CommonState.undeadSpreader)
            };
    }

    /// <summary>
    /// A value summary of the current selection. Several properties read GameState statics
    /// directly, so two equal instances can still give different results for those properties once
    /// the statics change.
    /// </summary>
    [Serializable]
    public struct SelectionCommonState : IEquatable<SelectionCommonState>
    {
        public int id;
        public FixedString64Bytes customName;
        public float progress;
        public bool hasProgress;

        public bool hasCaravan;
        public int trapsSelectedCount;
        public int buildingsSelectedCount;
        public int unitsSelectedCount;
        public int attackUnitsSelectedCount;
        public int enemiesSelectedCount;
        public int otherSelectedCount;

        public bool sameId;
        public bool allFullHP;

        public bool allBuildingsWithDisabledDestroy;
        public bool allBuildingsWithDisabledRepair;
        public bool hasUnderAttack;
        public bool hasRitualCircleSelected;

        public bool allWithHealth;
        public float maxHealthMultiplier;
        /// <summary>
        /// These three read GameState.SelectedEntities live instead of a stored count, which is why
        /// they take no part in Equals or GetHashCode.
        /// </summary>
        public bool HasSelection => GameState.SelectedEntities.Length > 0;
        public int SelectionCount => GameState.SelectedEntities.Length;
        public bool MultipleSelection => GameState.SelectedEntities.Length > 1;
        public ArmorType sameSelectionArmorType;
        public SelectionType selectionType;

        public bool notDefault;

        /// <summary>
        /// True when the selection has attack units, or buildings whose state has HasUnitOnTower,
        /// and neither the building nor the unit state carries HasNoPointAttack. AllNearestFilter
        /// and AllStrongestFilter below have the same shape with their own exclusion flags.
        /// </summary>
        public bool AllInPointAttack =>
            (attackUnitsSelectedCount > 0 ||
             (buildingsSelectedCount > 0 && GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasUnitOnTower))) &&
            !(GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasNoPointAttack) ||
              GameState.SelectedUnitsState.state.Has(SelectedUnitGameState.HasNoPointAttack));

        public bool AllNearestFilter =>
            (attackUnitsSelectedCount > 0 ||
             (buildingsSelectedCount > 0 && GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasUnitOnTower))) &&
            !(GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasNoNearestFilter) ||
              GameState.SelectedUnitsState.state.Has(SelectedUnitGameState.HasNoNearestFilter));

        public bool AllStrongestFilter =>
            (attackUnitsSelectedCount > 0 ||
             (buildingsSelectedCount > 0 && GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasUnitOnTower))) &&
            !(GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasNoStrongestFilter) ||
              GameState.SelectedUnitsState.state.Has(SelectedUnitGameState.HasNoStrongestFilter));
        
        /// <summary>
        /// Each side restricts only when it is present: with no buildings selected the building
        /// clause passes, and with no attack units the unit clause passes, so an empty selection
        /// gives true. Selected buildings also need HasUnitOnTower and no HasNoInAttack.
        /// </summary>
        public bool AllInAttack =>
            (buildingsSelectedCount <= 0 ||
             (GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasUnitOnTower) &&
              !GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasNoInAttack))) &&
            (attackUnitsSelectedCount <= 0 || !GameState.SelectedUnitsState.state.Has(SelectedUnitGameState.HasNoInAttack));
        public bool HasSiegeUnits => GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasSiegeUnits) ||
                                     GameState.SelectedUnitsState.state.Has(SelectedUnitGameState.HasSiegeUnits);

        public bool SingleSelection => selectionType == SelectionType.Single;
        public bool MultipleSame => selectionType == SelectionType.MultipleSame;

        /// <summary>
        /// Compares most stored fields but not customName, hasRitualCircleSelected or
        /// maxHealthMultiplier, so states that differ only in those are equal. progress uses
        /// float.Equals, which, unlike ==, treats two NaN values as equal.
        /// </summary>
        public bool Equals(SelectionCommonState other)
        {
            return
                id == other.id &&
                progress.Equals(other.progress) &&
                hasProgress == other.hasProgress &&
                buildingsSelectedCount == other.buildingsSelectedCount &&
                trapsSelectedCount == other.trapsSelectedCount &&
                unitsSelectedCount == other.unitsSelectedCount &&
                attackUnitsSelectedCount == other.attackUnitsSelectedCount &&
                enemiesSelectedCount == other.enemiesSelectedCount &&
                otherSelectedCount == other.otherSelectedCount &&
                sameId == other.sameId &&
                allFullHP == other.allFullHP &&
                hasUnderAttack == other.hasUnderAttack &&
                sameSelectionArmorType == other.sameSelectionArmorType &&
                selectionType == other.selectionType &&
                notDefault == other.notDefault &&
                allBuildingsWithDisabledDestroy == other.allBuildingsWithDisabledDestroy &&
                hasCaravan == other.hasCaravan &&
                allWithHealth == other.allWithHealth &&
                allBuildingsWithDisabledRepair == other.allBuildingsWithDisabledRepair;
        }

        public override bool Equals(object obj)
        {
            return obj is SelectionCommonState other && Equals(other);
        }

        /// <summary>
        /// Hashes the same fields that Equals compares, so equal values always get equal hashes;
        /// the enums are added as their int values.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = new HashCode();
            hashCode.Add(id);
            hashCode.Add(progress);
            hashCode.Add(hasProgress);
            hashCode.Add(trapsSelectedCount);
            hashCode.Add(buildingsSelectedCount);
            hashCode.Add(unitsSelectedCount);
            hashCode.Add(attackUnitsSelectedCount);
            hashCode.Add(enemiesSelectedCount);
            hashCode.Add(otherSelectedCount);
            hashCode.Add(hasCaravan);
            hashCode.Add(sameId);
            hashCode.Add(allFullHP);
            hashCode.Add(allBuildingsWithDisabledDestroy);
            hashCode.Add(allBuildingsWithDisabledRepair);
            hashCode.Add(allWithHealth);
            hashCode.Add(hasUnderAttack);
            hashCode.Add((int)sameSelectionArmorType);
            hashCode.Add((int)selectionType);
            hashCode.Add(notDefault);
            return hashCode.ToHashCode();
        }
    }
}
