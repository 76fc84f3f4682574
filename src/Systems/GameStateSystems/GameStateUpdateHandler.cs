/*
 * Sets up the long-lived state for a game-state update system that runs after ConstructionSystem
 * in the gameplay initialization group. OnCreateSimulation prepares the archetype storage, builds
 * the queries and gives the static GameState fresh containers. It also allocates this system's own
 * single-value native references and caches, then lets the system update only while a set of game,
 * UI and resource singletons exist. The persistent native allocations are owned by this system and
 * GameState, and stay alive until something disposes them. OnStartRunning does no work.
 */
using System.Collections.Generic;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using Systems.ComponentSystemGroups;
using Systems.ConstructionSystems;
using Systems.InputSystems;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UI;
using UI.HelpersStorage;
using Utility;

namespace Systems.GameStateSystems
{
    [UpdateAfter(typeof(ConstructionSystem))]
    [UpdateInGroup(typeof(GameplayInitializationSystemsGroup))]
    public partial class GameStateUpdateHandler : SystemBaseSimulation
    {
        #region FieldsAndProperties

        #region Queries

        /// <summary>
        /// Queries whose names pair each part of game state (progress, health, selection,
        /// resources, camera, UI and so on) with a refresh; they are plain fields, so each holds
        /// its default value until InitQueries assigns it.
        /// </summary>
        private EntityQuery _stateUpdateQuery;
        private EntityQuery _stateUpdateProgressQuery;
        private EntityQuery _stateRayUpdateQuery;
        private EntityQuery _stateUpdateHealthQuery;
        private EntityQuery _stateUpdateUnitsQuery;
        private EntityQuery _stateUpdateBuildingsQuery;
        private EntityQuery _stateUpdateOtherQuery;
        private EntityQuery _stateUpdateSelectionQuery;
        private EntityQuery _stateUpdateResourcesQuery;
        private EntityQuery _stateUpdateGlobalRepairQuery;
        private EntityQuery _stateUpdateSearchFilterQuery;
        private EntityQuery _stateUpdateTimeScaleQuery;
        private EntityQuery _stateUpdateSpellsQuery;
        private EntityQuery _stateUpdateWorkersQuery;
        private EntityQuery _stateUpdatePopulationQuery;
        private EntityQuery _stateUpdateLocalizationQuery;
        private EntityQuery _stateUpdateSquadsQuery;
        private EntityQuery _stateUpdateResearchesQuery;
        private EntityQuery _stateUpdateCameraQuery;
        private EntityQuery _stateUpdateMinimapQuery;
        private EntityQuery _stateUpdateUIQuery;
        private EntityQuery _stateUpdateOverlayQuery;
        private EntityQuery _stateUpdateLinkFlagQuery;
        private EntityQuery _stateUpdateGrassQuery;
        private EntityQuery _stateUpdateIndicatorsQuery;
        private EntityQuery _stateUpdateResearchProgressQuery;
        private EntityQuery _stateUpdateHotkeySettingsQuery;
        private EntityQuery _stateUpdatePlayerInputStateQuery;
        private EntityQuery _stateDailyStatisticUpdateQuery;
        private EntityQuery _towerPlacementUpdateQuery;
        private EntityQuery _formationOrderUpdateQuery;
        private EntityQuery _stateArmyLimitUpdateQuery;

        /// <summary>
        /// Queries over world objects of the player and the town, such as buildings, houses,
        /// storages, citizens, gates, markets and undead-related entities.
        /// </summary>
        private EntityQuery _playerBuildingsQuery;
        private EntityQuery _forRepairBuildingsQuery;
        private EntityQuery _inRepairQuery;
        private EntityQuery _deathRayQuery;
        private EntityQuery _housesQuery;
        private EntityQuery _burialsQuery;
        private EntityQuery _obeliskQuery;
        private EntityQuery _townHallQuery;
        private EntityQuery _storagesQuery;
        private EntityQuery _citizenQuery;
        private EntityQuery _unemployedCitizensQuery;
        private EntityQuery _gatesQuery;
        private EntityQuery _marketsQuery;
        private EntityQuery _undeadSpreaderQuery;
        private EntityQuery _undeadAllowanceQuery;
        private EntityQuery _undeadCitizenQuery;

        /// <summary>
        /// Queries for objects that are still under construction, split by the kind of effect they
        /// contribute (work radius, food, produce, housemates, hospital).
        /// </summary>
        private EntityQuery _inConstructionWorkRadiusQuery;
        private EntityQuery _inConstructionAffectorQuery;
        private EntityQuery _inConstructionAffectorFood;
        private EntityQuery _inConstructionAffectorProduce;
        private EntityQuery _inConstructionAffectorHousemates;
        private EntityQuery _inConstructionAffectorHospital;
        private EntityQuery _inConstructionQuery;

        private EntityQuery _activeWavesQuery;
        private EntityQuery _linkQuery;

        //selected
        private EntityQuery _selectedEntitiesQuery;
        /// <summary>
        /// One query per kind of selected object; each narrows the selection to a single kind so
        /// its part of the selection state can be filled in without testing every selected entity.
        /// </summary>
        private EntityQuery _selectedUnitsQuery;
        private EntityQuery _selectedAttackUnitsQuery;
        private EntityQuery _selectedTrapsQuery;
        private EntityQuery _selectedBuildingsQuery;
        private EntityQuery _selectedOtherQuery;
        private EntityQuery _selectedEnemiesQuery;
        private EntityQuery _selectedProducersQuery;
        private EntityQuery _selectedResourceGatheringQuery;
        private EntityQuery _selectedStoragesQuery;
        private EntityQuery _selectedHousesQuery;
        private EntityQuery _selectedTowersQuery;
        private EntityQuery _selectedWithIndicatorsQuery;
        private EntityQuery _selectedHospitalsQuery;
        private EntityQuery _selectedAutoRepairQuery;
        private EntityQuery _selectedGatesQuery;
        private EntityQuery _selectedNextLevelQuery;
        private EntityQuery _selectedWorkersEmploymentQuery;
        private EntityQuery _selectedPriceBaseQuery;
        private EntityQuery _selectedInBuildQuery;
        private EntityQuery _selectedInUpgradeQuery;
        private EntityQuery _selectedInBuildPauseQuery;
        private EntityQuery _selectedInRepairQuery;
        private EntityQuery _selectedProduceSpeedModifierQuery;
        private EntityQuery _selectedFoodConsumingModifierQuery;
        private EntityQuery _selectedWorkRadiusQuery;
        private EntityQuery _selectedAffectorQuery;
        private EntityQuery _selectedAllRadiusTypeQuery;
        private EntityQuery _selectedCurseSpreaderQuery;
        private EntityQuery _selectedCurseSpreaderWithoutBuildingQuery;
        private EntityQuery _curseSpreaderSelectedAndBuildingsQuery;
        private EntityQuery _selectedTavernsQuery;
        private EntityQuery _selectedOilTrapsQuery;
        private EntityQuery _selectedMineTrapsQuery;
        private EntityQuery _selectedSpikeTrapsQuery;
        private EntityQuery _selectedWorkshopsQuery;
        private EntityQuery _selectedFountainsQuery;
        private EntityQuery _selectedTownhallQuery;
        private EntityQuery _selectedMarketsQuery;
        private EntityQuery _selectedResearchProducersQuery;
        private EntityQuery _selectedTrainersQuery;
        private EntityQuery _selectedWoodStorageRestrictedQuery;
        private EntityQuery _selectedStoneStorageRestrictedQuery;
        private EntityQuery _selectedIronStorageRestrictedQuery;
        private EntityQuery _selectedWorkTargetLinkQuery;
        private EntityQuery _selectedWorkTargetLinkEnabledQuery;
        private EntityQuery _selectedAffectorsQuery;
        private EntityQuery _selectedRayUnitQuery;
        private EntityQuery _selectedRayTowerQuery;
        private EntityQuery _selectedEnemySpawnerQuery;
        private EntityQuery _selectedStallQuery;
        private EntityQuery _selectedBurialsQuery;
        private EntityQuery _enemyQuery;
        private EntityQuery _specialEnemyQuery;
        private EntityQuery _selectedZombiesConverterQuery;
        private EntityQuery _undeadStallQuery;
        private EntityQuery _completeBuildingQuery;
        private EntityQuery _squadUpdateQuery;
        private EntityQuery _sarangaRitualCirclesQuery;

        /// <summary>
        /// Selection queries for caravans and zombie conversion; the three queries named with
        /// numbers after them are declared the same way and are set up elsewhere.
        /// </summary>
        private EntityQuery _selectedCaravansQuery;
        private EntityQuery _zombiesConverterQuery;
        private EntityQuery _zombieToConvertQuery;
        private EntityQuery __query_16;
        private EntityQuery __query_31;
        private EntityQuery __query_32;

        #endregion

        /// <summary>
        /// Static maps from a byte key to a query, so a single copy is shared by every instance of
        /// this system in every world; neither map is allocated in OnCreateSimulation.
        /// </summary>
        private static NativeParallelHashMap<byte, EntityQuery> _workerQueryByType;
        private static NativeParallelHashMap<byte, EntityQuery> _workerBuildingQueryByWorkerType;

        #region References

        /// <summary>
        /// Single-value native slots that jobs can read and write; each is zeroed at creation, so
        /// its value starts as default of its struct.
        /// </summary>
        private NativeReference<GameStateUpdateFlag> _updateFlagReference;
        private NativeReference<CommonState> _commonStateReference;
        private NativeReference<ResourceState> _resourceStateReference;
        private NativeReference<SelectionCommonState> _selectedCommonStateReference;
        private NativeReference<SelectedOtherState> _selectedOtherStateReference;
        private NativeReference<SelectedUnitsState> _selectedUnitsStateReference;
        private NativeReference<SelectedBuildingsState> _selectedBuildingsStateReference;

        #endregion

        /// <summary>
        /// A zeroed int slot, so it starts at 0.
        /// </summary>
        private NativeReference<int> _intRef;
        /// <summary>
        /// Native lists of int3 and float2 values that are declared here but not allocated in
        /// OnCreateSimulation.
        /// </summary>
        private NativeList<int3> _radiusAndOdds;
        private NativeList<float2> _positions;
        /// <summary>
        /// Plain struct copies of the selection states, held on the managed system object instead
        /// of in native memory, so jobs cannot reach them directly.
        /// </summary>
        private SelectionCommonState _previousSelectionCommonState;
        private SelectedUnitsState _previousSelectedUnitsState;
        private SelectedOtherState _previousSelectedOtherState;
        private SelectedBuildingsState _previousSelectedBuildingsState;
        /// <summary>
        /// A set of int2 pairs; because it is a set, adding a pair that is already present leaves
        /// one entry.
        /// </summary>
        private NativeParallelHashSet<int2> _attackRangeRequests;
        /// <summary>
        /// Reference to the camera controller system; OnCreateSimulation does not assign it, so it
        /// is null until set.
        /// </summary>
        private CameraControllerSystem _cameraControllerSystem;

        #endregion

        /// <summary>
        /// Runs once when the system is created: prepare archetype storage, build queries, replace
        /// every GameState container, allocate private references, then register the singletons
        /// required for updates.
        /// </summary>
        protected override void OnCreateSimulation()
        {
            // Gets this system's EntityManager, so it works against the world this system belongs
            // to.
            GameStateUpdateTasksUtility.InitializeArchetypesStorage(EntityManager);

            InitQueries();

            // Assigns new values to the static GameState fields, so a second creation of the
            // system replaces whatever containers the previous one left there.
            GameState.CommonState = new CommonState();
            GameState.ResourceState = new ResourceState();
            // RayState lives in a native reference rather than a plain struct, so jobs can share
            // it; ClearMemory starts it at default.
            GameState.RayState =
                new NativeReference<RayState>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            GameState.UIState = new UIState();
            GameState.SelectionCommonState = new SelectionCommonState();
            GameState.SelectedUnitsState = new SelectedUnitsState();
            GameState.SelectedBuildingsState = new SelectedBuildingsState();
            // IndicatorsState takes an allocator, so it allocates its own native containers, and
            // those last as long as the persistent allocation does.
            GameState.IndicatorsState = new IndicatorsState(Allocator.Persistent);
            GameState.SelectedEntities = new NativeList<Entity>(Allocator.Persistent);
            // The 30 is only the starting capacity; a hash map grows when single-threaded adds
            // exceed it, but a parallel writer cannot grow it.
            GameState.SelectedEntitiesObjectIdsCounts = new NativeParallelHashMap<int, int>(30, Allocator.Persistent);
            GameState.SelectedEntitiesHealthValues = new NativeList<float>(Allocator.Persistent);
            GameState.SelectedEntitiesHealthMaxValues = new NativeList<float>(Allocator.Persistent);
            GameState.AllowedUpgradeBuildings = new NativeList<Entity>(Allocator.Persistent);
            GameState.SelectedTowerPlacesData = new NativeList<TowerPlaceData>(Allocator.Persistent);
            // Both worker maps use byte keys and a starting capacity of 14; one holds counts and
            // the other holds availability flags for the same keys.
            GameState.WorkersCountByTypes =
                new NativeParallelHashMap<byte, int>(14,
                    Allocator.Persistent);
            GameState.WorkersTypesAvailability =
                new NativeParallelHashMap<byte, bool>(14,
                    Allocator.Persistent);
            // Statistic containers start zeroed, so every counter begins at 0.
            GameState.CurrentResourcesStatisticRef =
                new NativeReference<ResourcesStatisticContainer>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            GameState.CurrentUndeadResourcesStatisticRef = new NativeReference<UndeadResourcesStatisticContainer>(
                Allocator.Persistent, NativeArrayOptions.ClearMemory);
            GameState.ObjectsDataState = new ObjectsDataState(Allocator.Persistent);
            GameState.PlayerActionState = new PlayerActionState(Allocator.Persistent);
            // A multi hash map, so a single unit id can map to several entities; lookups have to
            // walk every value stored under that key.
            GameState.EntitiesForTrainByUnitID =
                new NativeParallelMultiHashMap<int, Entity>(15,
                    Allocator.Persistent);
            // Each shop gets its own map from int id to TrainItemState with starting capacity 15,
            // so the shops hold separate state even when they share ids.
            GameState.BarracksShopStates = new NativeParallelHashMap<int, TrainItemState>(
                15, Allocator.Persistent);
            GameState.EngineerShopStates = new NativeParallelHashMap<int, TrainItemState>(
                15, Allocator.Persistent);
            GameState.StablesShopStates = new NativeParallelHashMap<int, TrainItemState>(
                15, Allocator.Persistent);
            GameState.SarangaBarracksShopStates = new NativeParallelHashMap<int, TrainItemState>(
                15, Allocator.Persistent);
            GameState.PogostShopStates = new NativeParallelHashMap<int, TrainItemState>(
                15, Allocator.Persistent);
            GameState.GhostShopStates = new NativeParallelHashMap<int, TrainItemState>(
                15, Allocator.Persistent);
            GameState.ZergShopStates = new NativeParallelHashMap<int, TrainItemState>(
                15, Allocator.Persistent);
            GameState.CadaverShopStates = new NativeParallelHashMap<int, TrainItemState>(
                15, Allocator.Persistent);
            GameState.EngeneerShopStates = new NativeParallelHashMap<int, TrainItemState>(
                15, Allocator.Persistent);
            GameState.LichShopStates = new NativeParallelHashMap<int, TrainItemState>(
                15, Allocator.Persistent);
            GameState.ExplodeShopStates =
                new NativeParallelHashMap<int, TrainItemState>(15,
                    Allocator.Persistent);
            GameState.EpicShopStates =
                new NativeParallelHashMap<int, TrainItemState>(15,
                    Allocator.Persistent);
            GameState.SelectedTrainerProcesses = new NativeList<UnitTrainingProcess>(Allocator.Persistent);
            // Both maps go from a buttons-grid index to a callback, one for the main action and
            // one for the alternative action, so each grid cell can have both.
            GameState.PlayerActionByButtonsGridIndex = new NativeParallelHashMap<int, PlayerActionCallback>(
                15, Allocator.Persistent);
            GameState.AlternativePlayerActionByButtonsGridIndex = new NativeParallelHashMap<int, PlayerActionCallback>(
                15, Allocator.Persistent);
            // ActiveWavesId and missionTargets are managed collections, so Burst-compiled jobs
            // cannot use them.
            GameState.ActiveWavesId = new Dictionary<int, int>();
            // Fixed length of 8, zeroed; a NativeArray never resizes, so only indices 0 to 7 are
            // valid.
            GameState.SquadState = new NativeArray<SquadState>(8, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            // Both maps are keyed by int with starting capacity 128.
            GameState.SquadPriorityMap = new NativeParallelHashMap<int, int>(128, Allocator.Persistent);
            GameState.UnitAreaMap = new NativeParallelHashMap<int, BetweenAreaRangeAttackData>(128, Allocator.Persistent);
            // Starts zeroed, so the selected-skill data begins as default.
            GameState.SelectedSkillDataContainer = new NativeReference<SelectedSkillDataContainer>(
                Allocator.Persistent, NativeArrayOptions.ClearMemory);
            GameState.missionTargets = new HashSet<MissionTarget>();
            GameState.SelectedSpawnerBatchValues = new NativeList<SpawnerBatchState>(Allocator.Persistent);
            // The sandbox state's spawn map starts with capacity 100, and its spawn radius starts
            // at 0.
            GameState.SandboxCheatState.spawnMap = new NativeParallelHashMap<int, int>(100, Allocator.Persistent);
            GameState.SandboxCheatState.spawnRadius = new NativeReference<float>(Allocator.Persistent,
                NativeArrayOptions.ClearMemory);
            // The formation set and map share the same starting capacity of 128.
            GameState.FormationAvailableState = new NativeParallelHashSet<int>(128, Allocator.Persistent);
            GameState.FormationDefaultState = new NativeParallelHashMap<int, FormationGroupObject>(128, Allocator.Persistent);
            // The allowance and spreader maps both map an int id to UndeadValueData, each with
            // starting capacity 8.
            GameState.AllowanceDataByIdMap = new NativeParallelHashMap<int, UndeadValueData>(8, Allocator.Persistent);
            GameState.SpreaderDataByIdMap = new NativeParallelHashMap<int, UndeadValueData>(8, Allocator.Persistent);
            // Three int slots that start at 0.
            GameState.UndeadAllowanceCalculation = new NativeReference<int>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            GameState.UndeadSpreaderCalculation = new NativeReference<int>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            GameState.UndeadSpreaderEnabledCalculation = new NativeReference<int>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            
            #region SelectionCache

            // Unlike the GameState values set above, these references are private to this system.
            _updateFlagReference = new NativeReference<GameStateUpdateFlag>(Allocator.Persistent,
                NativeArrayOptions.ClearMemory);
            _commonStateReference =
                new NativeReference<CommonState>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            _resourceStateReference =
                new NativeReference<ResourceState>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            _selectedCommonStateReference = new NativeReference<SelectionCommonState>(Allocator.Persistent,
                NativeArrayOptions.ClearMemory);
            _selectedUnitsStateReference = new NativeReference<SelectedUnitsState>(Allocator.Persistent,
                NativeArrayOptions.ClearMemory);
            _selectedOtherStateReference = new NativeReference<SelectedOtherState>(Allocator.Persistent,
                NativeArrayOptions.ClearMemory);
            _selectedBuildingsStateReference = new NativeReference<SelectedBuildingsState>(Allocator.Persistent,
                NativeArrayOptions.ClearMemory);
            _intRef = new NativeReference<int>(Allocator.Persistent, NativeArrayOptions.ClearMemory);

            #endregion

            #region SelectedCache

            // Starting capacity 32.
            _attackRangeRequests = new NativeParallelHashSet<int2>(32, Allocator.Persistent);

            #endregion

            // Adding these requirements means OnUpdate is skipped until an entity with each listed
            // component exists.
            this.RequireSingletonForUpdate<GameRunningSingleton>();
            this.RequireSingletonForUpdate<CurrentSettingsSingleton>();
            this.RequireSingletonForUpdate<MainCameraRoot>();
            this.RequireSingletonForUpdate<UILoadedSingleton>();
            this.RequireSingletonForUpdate<CitizensLifecycleSingleton>();

            // Adds the five current-resource components (wood, stone, iron, money, food) to the
            // same requirement, so updates wait until all of them exist.
            this.RequireSingletonForUpdate<CurrentWood>();
            this.RequireSingletonForUpdate<CurrentStone>();
            this.RequireSingletonForUpdate<CurrentIron>();
            this.RequireSingletonForUpdate<CurrentMoney>();
            this.RequireSingletonForUpdate<CurrentFood>();
        }

        /// <summary>
        /// Empty override: it does no work when the system starts running, and any OnStartRunning
        /// behaviour in the base class does not run because base is not called.
        /// </summary>
        protected override void OnStartRunning()
        {
        }
    }
}
