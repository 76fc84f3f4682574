/*
 * Turns the per-building construction work counters into ECS changes for buildings under
 * construction, upgrade or repair. Schedule packs type handles, lookups, two command buffers and
 * the caller's shared collections into the job and runs it over a query. Execute skips chunks
 * whose ConstructionWorkCollector has not changed, builds one CurrentInfo per chunk, refreshes it
 * for each entity and hands it to ProcessBuilding. An unfinished entity goes through
 * ProcessConstructionProgress, which starts work once and then updates health, progress and fill
 * visuals. A finished one goes through ProcessConstructionDone: a fresh construction is revealed
 * and wired up in place, while an upgrade instantiates the next-level prefab, moves state onto the
 * copy and destroys the old entity. Completed object ids and old-to-new tower and wall-merge pairs
 * are collected into collections the caller owns.
 */
using Components;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SingletonComponents;
using Components.Structs;
using Door407.Integrations.Runtime;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Systems.IndicatorsSystems;
using Systems.WorkersDistribution;
using UI.HelpersStorage;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.EntityCommands;
using EnumsStorage = Utility.EnumsStorage;
using HighlightUtility = Systems.HighlightUtility;
using TowerPlacesUtility = Utility.TowerPlacesUtility;
using Components.RawComponents.UIComponents;

namespace Systems.ConstructionSystems
{
    /// <summary>
    /// Handles marked ReadOnly are used only to read chunk arrays or to test presence. The few
    /// fields without ReadOnly are written during the run, either through the command buffers or
    /// directly through component lookups.
    /// </summary>
    [BurstCompile]
    public struct ProcessConstructionChangesJob : IJobEntityBatch
    {
        /// <summary>
        /// This is the only handle opened for writing. Execute compares its change version with
        /// _lastSystemVersion to skip untouched chunks. After ProcessBuilding has changed the state
        /// bits on a local copy, Execute writes that copy back through this handle.
        /// </summary>
        private ComponentTypeHandle<ConstructionWorkCollector> _constructionWorkCollectorHandleRW;
        [ReadOnly] private EntityTypeHandle _entityHandleRO;
        /// <summary>
        /// Many of these handles serve only as presence tests: CurrentInfo calls batchInChunk.Has
        /// on them to build flags that hold for the whole chunk. Execute passes the ones whose
        /// arrays it reads to InitPerEntityData for each entity, substituting default when the
        /// chunk lacks the component.
        /// </summary>
        [ReadOnly] private BufferTypeHandle<UnitTrainingProcess> _unitTrainingProcessBufferHandleRO;
        [ReadOnly] private BufferTypeHandle<LinkedEntityGroup> _linkedEntityGroupBufferHandleRO;
        [ReadOnly] private BufferTypeHandle<FarmFieldElement> _farmFieldElementBufferHandleRO;
        [ReadOnly] private BufferTypeHandle<WorkerPlace> _workerPlaceBufferHandleRO;
        [ReadOnly] private BufferTypeHandle<Housemate> _housemateBufferHandleRO;
        [ReadOnly] private BufferTypeHandle<Child> _childBufferHandleRO;
        [ReadOnly] private ComponentTypeHandle<BuildingProcessVisualState> _buildingProcessVisualStateHandleRO;
        [ReadOnly] private ComponentTypeHandle<ResourceSourceReference> _resourceSourceReferenceHandleRO;
        [ReadOnly] private ComponentTypeHandle<FoodConsumingAffector> _foodConsumingAffectorHandleRO;
        [ReadOnly] private ComponentTypeHandle<MaxHousematesAffector> _maxHousematesAffectorHandleRO;
        [ReadOnly] private ComponentTypeHandle<ResourceGatheringTime> _resourceGatheringTimeHandleRO;
        [ReadOnly] private ComponentTypeHandle<ProduceSpeedAffector> _produceSpeedAffectorHandleRO;
        [ReadOnly] private ComponentTypeHandle<ProgressBarReference> _progressBarReferenceHandleRO;
        [ReadOnly] private ComponentTypeHandle<ResearchAffectedData> _researchAffectedDataHandleRO;
        [ReadOnly] private ComponentTypeHandle<ConstructionOnPause> _constructionOnPauseHandleRO;
        [ReadOnly] private ComponentTypeHandle<SourceResourceEmpty> _sourceResourceEmptyHandleRO;
        [ReadOnly] private ComponentTypeHandle<IndicatorReference> _indicatorReferenceHandleRO;
        [ReadOnly] private ComponentTypeHandle<HighlighterEnabled> _highlighterEnabledHandleRO;
        [ReadOnly] private ComponentTypeHandle<HealthBarReference> _healthBarReferenceHandleRO;
        [ReadOnly] private ComponentTypeHandle<PlayingAudioSource> _playingAudioSourceHandleRO;
        [ReadOnly] private ComponentTypeHandle<LinkFlagReference> _linkFlagReferenceHandleRO;
        [ReadOnly] private ComponentTypeHandle<WorkersEmployment> _workersEmploymentHandleRO;
        [ReadOnly] private ComponentTypeHandle<OverrideNextLevel> _overrideNextLevelHandleRO;
        [ReadOnly] private ComponentTypeHandle<GateLeafReference> _gateLeafReferenceHandleRO;
        [ReadOnly] private ComponentTypeHandle<BurialGroundBase> _burialGroundBaseHandleRO;
        [ReadOnly] private ComponentTypeHandle<BerryPickerHouse> _berryPickerHouseHandleRO;
        [ReadOnly] private ComponentTypeHandle<GravediggerHouse> _gravediggerHouseHandleRO;
        [ReadOnly] private ComponentTypeHandle<StoneRestriction> _stoneRestrictionHandleRO;
        [ReadOnly] private ComponentTypeHandle<WoodRestriction> _woodRestrictionHandleRO;
        [ReadOnly] private ComponentTypeHandle<SectionBuilding> _sectionBuildingHandleRO;
        [ReadOnly] private ComponentTypeHandle<SectionSkinning> _sectionSkinningHandleRO;
        [ReadOnly] private ComponentTypeHandle<IronRestriction> _ironRestrictionHandleRO;
        [ReadOnly] private ComponentTypeHandle<InConstruction> _inConstructionHandleRO;
        [ReadOnly] private ComponentTypeHandle<WorkTargetLink> _workTargetLinkHandleRO;
        [ReadOnly] private ComponentTypeHandle<ForesterHouse> _foresterHouseHandleRO;
        [ReadOnly] private ComponentTypeHandle<NextLevelBase> _nextLevelBaseHandleRO;
        [ReadOnly] private ComponentTypeHandle<IsFullStorage> _isFullStorageHandleRO;
        [ReadOnly] private ComponentTypeHandle<StoneStorage> _stoneStorageHandleRO;
        [ReadOnly] private ComponentTypeHandle<LocalToWorld> _localToWorldHandleRO;
        [ReadOnly] private ComponentTypeHandle<BuilderHouse> _builderHouseHandleRO;
        [ReadOnly] private ComponentTypeHandle<BuildingBase> _buildingBaseHandleRO;
        [ReadOnly] private ComponentTypeHandle<SawmillHouse> _sawmillHouseHandleRO;
        [ReadOnly] private ComponentTypeHandle<ProducerBase> _producerBaseHandleRO;
        [ReadOnly] private ComponentTypeHandle<HospitalBase> _hospitalBaseHandleRO;
        [ReadOnly] private ComponentTypeHandle<UndeadArmyLimiter> _armyLimiterHandleRO;
        [ReadOnly] private ComponentTypeHandle<FisherHouse> _fisherHouseHandleRO;
        [ReadOnly] private ComponentTypeHandle<Orientation> _orientationHandleRO;
        [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
        [ReadOnly] private ComponentTypeHandle<WoodStorage> _woodStorageHandleRO;
        [ReadOnly] private ComponentTypeHandle<BonesStorage> _bonesStorageHandleRO;
        [ReadOnly] private ComponentTypeHandle<IronStorage> _ironStorageHandleRO;
        [ReadOnly] private ComponentTypeHandle<FoodStorage> _foodStorageHandleRO;
        [ReadOnly] private ComponentTypeHandle<UnitTrainer> _unitTrainerHandleRO;
        [ReadOnly] private ComponentTypeHandle<SquadMarker> _squadMarkerHandleRO;
        [ReadOnly] private ComponentTypeHandle<OilTrapBase> _oilTrapBaseHandleRO;
        [ReadOnly] private ComponentTypeHandle<University> _universityHandleRO;
        [ReadOnly] private ComponentTypeHandle<WorkRadius> _workRadiusHandleRO;
        [ReadOnly] private ComponentTypeHandle<HealthBase> _healthBaseHandleRO;
        [ReadOnly] private ComponentTypeHandle<TowerPlace> _towerPlaceHandleRO;
        [ReadOnly] private ComponentTypeHandle<GateState> _gateStateHandleRO;
        [ReadOnly] private ComponentTypeHandle<InUpgrade> _inUpgradeHandleRO;
        [ReadOnly] private ComponentTypeHandle<StoneMine> _stoneMineHandleRO;
        [ReadOnly] private ComponentTypeHandle<Workshop> _workshopHandleRO;
        [ReadOnly] private ComponentTypeHandle<Rotation> _rotationHandleRO;
        [ReadOnly] private ComponentTypeHandle<IronMine> _ironMineHandleRO;
        [ReadOnly] private ComponentTypeHandle<SoulMine> _soulMineHandleRO;
        [ReadOnly] private ComponentTypeHandle<Progress> _progressHandleRO;
        [ReadOnly] private ComponentTypeHandle<InRepair> _inRepairHandleRO;
        [ReadOnly] private ComponentTypeHandle<GateBase> _gateBaseHandleRO;
        [ReadOnly] private ComponentTypeHandle<Selected> _selectedHandleRO;
        [ReadOnly] private ComponentTypeHandle<TownHall> _townhallHandleRO;
        [ReadOnly] private ComponentTypeHandle<Damaged> _damagedHandleRO;
        [ReadOnly] private ComponentTypeHandle<Tavern> _tavernHandleRO;
        [ReadOnly] private ComponentTypeHandle<Health> _healthHandleRO;
        [ReadOnly] private ComponentTypeHandle<House> _houseHandleRO;
        [ReadOnly] private ComponentTypeHandle<Farm> _farmHandleRO;
        /// <summary>
        /// These lookups are written inside the job without going through a command buffer.
        /// Resource source amounts, resource source maxima and bar fill percentages are changed at
        /// once, so later entities in the same run already see the new values. WallMergeGroup is
        /// only read here, in InitPerEntityData.
        /// </summary>
        private BufferFromEntity<WallMergeGroup> _wallMergeGroupDataRW;
        private ComponentDataFromEntity<ResourceSourceBase> _resourceSourceBaseDataRW;
        private ComponentDataFromEntity<BarFillPercent> _barFillPercentDataRW;
        private ComponentDataFromEntity<ResourceSource> _resourceSourceDataRW;
        /// <summary>
        /// Random-access read-only lookups for entities other than the chunk's own: linked
        /// children, next-level prefabs, workers and housemates, indicator children, farm fields
        /// and wall merge children.
        /// </summary>
        [ReadOnly] private BufferFromEntity<LinkedEntityGroup> _linkedEntityGroupDataRO;
        [ReadOnly] private BufferFromEntity<Child> _childBufferRO;
        [ReadOnly] private ComponentDataFromEntity<BuildingProcessVisualState> _buildingProcessVisualStateDataRO;
        [ReadOnly] private ComponentDataFromEntity<ResearchHealthAffectData> _researchHealthAffectDataDataRO;
        [ReadOnly] private ComponentDataFromEntity<NavigationObstacleBase> _navigationObstacleBaseDataRO;
        [ReadOnly] private ComponentDataFromEntity<ProjectileObstacleBase> _projectileObstacleBaseDataRO;
        [ReadOnly] private ComponentDataFromEntity<ResearchAffectedData> _researchAffectedDataDataRO;
        [ReadOnly] private ComponentDataFromEntity<WorkersEmployment> _workersEmploymentDataRO;
        [ReadOnly] private ComponentDataFromEntity<IndicatorViewType> _indicatorViewTypeDataRO;
        [ReadOnly] private ComponentDataFromEntity<BurialGroundBase> _burialGroundBaseDataRO;
        [ReadOnly] private ComponentDataFromEntity<HideAfterBuild> _hideAfterBuildDataRO;
        [ReadOnly] private ComponentDataFromEntity<HideWhileBuild> _hideWhileBuildDataRO;
        [ReadOnly] private ComponentDataFromEntity<PreviousLevel> _previousLevelDataRO;
        [ReadOnly] private ComponentDataFromEntity<LocalToWorld> _localToWorldDataRO;
        [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBaseDataRO;
        [ReadOnly] private ComponentDataFromEntity<ProducerBase> _producerBaseDataRO;
        [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
        [ReadOnly] private ComponentDataFromEntity<Orientation> _orientationDataRO;
        [ReadOnly] private ComponentDataFromEntity<UnitTrainer> _unitTrainerDataRO;
        [ReadOnly] private ComponentDataFromEntity<OilTrapBase> _oilTrapBaseDataRO;
        [ReadOnly] private ComponentDataFromEntity<Selectable> _selectableDataRO;
        [ReadOnly] private ComponentDataFromEntity<TowerPlace> _towerPlaceDataRO;
        [ReadOnly] private ComponentDataFromEntity<HealthBase> _healthBaseDataRO;
        [ReadOnly] private ComponentDataFromEntity<PriceBase> _priceBaseDataRO;
        [ReadOnly] private ComponentDataFromEntity<Particles> _particlesDataRO;
        [ReadOnly] private ComponentDataFromEntity<Rotation> _rotationDataRO;
        [ReadOnly] private ComponentDataFromEntity<Fillable> _fillableDataRO;
        [ReadOnly] private ComponentDataFromEntity<ObjectId> _objectIdDataRO;
        [ReadOnly] private ComponentDataFromEntity<Citizen> _citizenDataRO;
        [ReadOnly] private ComponentDataFromEntity<Stone> _stoneDataRO;
        [ReadOnly] private ComponentDataFromEntity<Wood> _woodDataRO;
        [ReadOnly] private ComponentDataFromEntity<Food> _foodDataRO;
        [ReadOnly] private ComponentDataFromEntity<Iron> _ironDataRO;
        [ReadOnly] private ComponentDataFromEntity<Farm> _farmDataRO;
        /// <summary>
        /// Component and structural changes for existing entities, and every command on a newly
        /// instantiated level, are recorded here. An entity returned by this buffer's Instantiate
        /// is a deferred handle that is valid only in later commands of the same buffer, so all
        /// work on the new level building must stay in this buffer.
        /// </summary>
        private EntityCommandBuffer _changeBuffer;
        /// <summary>
        /// Destructions are recorded in this separate buffer: old level buildings, resource
        /// children, old farm fields, section skinning and link flags. The caller decides when it
        /// plays back relative to _changeBuffer.
        /// </summary>
        private EntityCommandBuffer _destroyBuffer;
        /// <summary>
        /// Receives the object id of each building finished by construction or upgrade, plus every
        /// earlier level reachable through PreviousLevel. Adding an id that is already present
        /// leaves the set unchanged.
        /// </summary>
        private NativeParallelHashSet<int> _completedBuildings;
        /// <summary>
        /// Filled with old-tower to new-tower pairs when an upgraded tower already had places, so
        /// the caller can map references to the destroyed entity onto its replacement.
        /// </summary>
        private NativeParallelHashMap<Entity, Entity> _towerUpgradeResolveMap;
        /// <summary>
        /// Filled with old-to-new pairs for upgraded buildings that carry a WallMergeGroup buffer.
        /// No other wall merge work is done for upgrades in this job.
        /// </summary>
        private NativeParallelHashMap<Entity, Entity> _wallMergeUpgradeResolveMap;
        private HighlightUtility _highlightUtility;
        /// <summary>
        /// Gives access to tower place references, metadata and writable place buffers, all keyed
        /// by the building entity.
        /// </summary>
        private TowerPlacesUtility.PlacesRWMetadataRO _towerPlacesUtility;
        [ReadOnly] private BuildingProcessVisualsUtility _buildingProcessVisualsUtility;
        [ReadOnly] private CitizensViewUtility _citizensViewUtility;
        [ReadOnly] private EntityArchetype _dustConstructionRequestArchetype;
        /// <summary>
        /// Maps an object id to its prefab entity. It resolves next levels, farm field prefabs and
        /// PreviousLevel chains, so every id looked up through it is expected to be registered.
        /// </summary>
        [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
        [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
        /// <summary>
        /// The scheduling system's version from its previous update. A chunk is skipped when its
        /// collector has not been written since this version.
        /// </summary>
        [ReadOnly] private uint _lastSystemVersion;
        /// <summary>
        /// Sandbox-only cheat, evaluated once in Schedule. When set, a non-repair job is marked
        /// Done over two runs regardless of how much work has been collected.
        /// </summary>
        [ReadOnly] private bool _immediateConstruction;
        /// <summary>
        /// Achievement gate, evaluated on the calling thread in Schedule so the job sees only a
        /// bool. It is combined with a tower object id check in ProcessConstructionDone.
        /// </summary>
        [ReadOnly] private bool _doShipBuildAchievement;

        /// <summary>
        /// Builds the job and schedules it with IJobEntityBatch.Schedule, which runs the batches
        /// one after another on a single worker rather than in parallel. That is why plain command
        /// buffers and hash maps can be written here without parallel writers. Both buffers, the
        /// set and both maps belong to the caller and must stay alive until the returned handle
        /// completes.
        /// </summary>
        public static JobHandle Schedule(SystemBase system, EntityQuery query,
            NativeParallelHashSet<int> completedBuildings,
            EntityArchetype dustConstructionRequestArchetype,
            CitizensViewUtility citizensViewUtility,
            NativeParallelHashMap<Entity, Entity> towerUpgradeResolveMap,
            NativeParallelHashMap<Entity, Entity> wallMergeUpgradeResolveMap,
            JobHandle dependency, EntityCommandBuffer changeBuffer, EntityCommandBuffer destroyBuffer)
        {
            // GetSingleton throws unless exactly one CurrentSettingsSingleton exists, so
            // scheduling requires the settings entity.
            var commonSettings = system.GetSingleton<CurrentSettingsSingleton>();
            // Immediate construction needs a sandbox mission plus a sandbox override whose cheat
            // is on; when the override is null, the null-conditional comparison yields false. The
            // achievement flag needs achievements to be allowed, the mission id to be one of two
            // fixed values, the store integration to be ready, and the achievement not yet
            // unlocked.
            return new ProcessConstructionChangesJob
            {
                _constructionWorkCollectorHandleRW = system.GetComponentTypeHandle<ConstructionWorkCollector>(false),
                _entityHandleRO = system.GetEntityTypeHandle(),
                _unitTrainingProcessBufferHandleRO = system.GetBufferTypeHandle<UnitTrainingProcess>(true),
                _linkedEntityGroupBufferHandleRO = system.GetBufferTypeHandle<LinkedEntityGroup>(true),
                _farmFieldElementBufferHandleRO = system.GetBufferTypeHandle<FarmFieldElement>(true),
                _workerPlaceBufferHandleRO = system.GetBufferTypeHandle<WorkerPlace>(true),
                _housemateBufferHandleRO = system.GetBufferTypeHandle<Housemate>(true),
                _childBufferHandleRO = system.GetBufferTypeHandle<Child>(true),
                _buildingProcessVisualStateHandleRO =
                    system.GetComponentTypeHandle<BuildingProcessVisualState>(true),
                _resourceSourceReferenceHandleRO = system.GetComponentTypeHandle<ResourceSourceReference>(true),
                _foodConsumingAffectorHandleRO = system.GetComponentTypeHandle<FoodConsumingAffector>(true),
                _maxHousematesAffectorHandleRO = system.GetComponentTypeHandle<MaxHousematesAffector>(true),
                _resourceGatheringTimeHandleRO = system.GetComponentTypeHandle<ResourceGatheringTime>(true),
                _produceSpeedAffectorHandleRO = system.GetComponentTypeHandle<ProduceSpeedAffector>(true),
                _progressBarReferenceHandleRO = system.GetComponentTypeHandle<ProgressBarReference>(true),
                _researchAffectedDataHandleRO = system.GetComponentTypeHandle<ResearchAffectedData>(true),
                _constructionOnPauseHandleRO = system.GetComponentTypeHandle<ConstructionOnPause>(true),
                _sourceResourceEmptyHandleRO = system.GetComponentTypeHandle<SourceResourceEmpty>(true),
                _indicatorReferenceHandleRO = system.GetComponentTypeHandle<IndicatorReference>(true),
                _highlighterEnabledHandleRO = system.GetComponentTypeHandle<HighlighterEnabled>(true),
                _healthBarReferenceHandleRO = system.GetComponentTypeHandle<HealthBarReference>(true),
                _playingAudioSourceHandleRO = system.GetComponentTypeHandle<PlayingAudioSource>(true),
                _workersEmploymentHandleRO = system.GetComponentTypeHandle<WorkersEmployment>(true),
                _linkFlagReferenceHandleRO = system.GetComponentTypeHandle<LinkFlagReference>(true),
                _overrideNextLevelHandleRO = system.GetComponentTypeHandle<OverrideNextLevel>(true),
                _gateLeafReferenceHandleRO = system.GetComponentTypeHandle<GateLeafReference>(true),
                _berryPickerHouseHandleRO = system.GetComponentTypeHandle<BerryPickerHouse>(true),
                _gravediggerHouseHandleRO = system.GetComponentTypeHandle<GravediggerHouse>(true),
                _stoneRestrictionHandleRO = system.GetComponentTypeHandle<StoneRestriction>(true),
                _burialGroundBaseHandleRO = system.GetComponentTypeHandle<BurialGroundBase>(true),
                _woodRestrictionHandleRO = system.GetComponentTypeHandle<WoodRestriction>(true),
                _sectionBuildingHandleRO = system.GetComponentTypeHandle<SectionBuilding>(true),
                _sectionSkinningHandleRO = system.GetComponentTypeHandle<SectionSkinning>(true),
                _ironRestrictionHandleRO = system.GetComponentTypeHandle<IronRestriction>(true),
                _inConstructionHandleRO = system.GetComponentTypeHandle<InConstruction>(true),
                _workTargetLinkHandleRO = system.GetComponentTypeHandle<WorkTargetLink>(true),
                _foresterHouseHandleRO = system.GetComponentTypeHandle<ForesterHouse>(true),
                _nextLevelBaseHandleRO = system.GetComponentTypeHandle<NextLevelBase>(true),
                _isFullStorageHandleRO = system.GetComponentTypeHandle<IsFullStorage>(true),
                _stoneStorageHandleRO = system.GetComponentTypeHandle<StoneStorage>(true),
                _localToWorldHandleRO = system.GetComponentTypeHandle<LocalToWorld>(true),
                _builderHouseHandleRO = system.GetComponentTypeHandle<BuilderHouse>(true),
                _buildingBaseHandleRO = system.GetComponentTypeHandle<BuildingBase>(true),
                _sawmillHouseHandleRO = system.GetComponentTypeHandle<SawmillHouse>(true),
                _producerBaseHandleRO = system.GetComponentTypeHandle<ProducerBase>(true),
                _hospitalBaseHandleRO = system.GetComponentTypeHandle<HospitalBase>(true),
                _armyLimiterHandleRO = system.GetComponentTypeHandle<UndeadArmyLimiter>(true),
                _fisherHouseHandleRO = system.GetComponentTypeHandle<FisherHouse>(true),
                _orientationHandleRO = system.GetComponentTypeHandle<Orientation>(true),
                _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                _woodStorageHandleRO = system.GetComponentTypeHandle<WoodStorage>(true),
                _bonesStorageHandleRO = system.GetComponentTypeHandle<BonesStorage>(true),
                _ironStorageHandleRO = system.GetComponentTypeHandle<IronStorage>(true),
                _foodStorageHandleRO = system.GetComponentTypeHandle<FoodStorage>(true),
                _unitTrainerHandleRO = system.GetComponentTypeHandle<UnitTrainer>(true),
                _squadMarkerHandleRO = system.GetComponentTypeHandle<SquadMarker>(true),
                _oilTrapBaseHandleRO = system.GetComponentTypeHandle<OilTrapBase>(true),
                _universityHandleRO = system.GetComponentTypeHandle<University>(true),
                _workRadiusHandleRO = system.GetComponentTypeHandle<WorkRadius>(true),
                _healthBaseHandleRO = system.GetComponentTypeHandle<HealthBase>(true),
                _towerPlaceHandleRO = system.GetComponentTypeHandle<TowerPlace>(true),
                _gateStateHandleRO = system.GetComponentTypeHandle<GateState>(true),
                _inUpgradeHandleRO = system.GetComponentTypeHandle<InUpgrade>(true),
                _stoneMineHandleRO = system.GetComponentTypeHandle<StoneMine>(true),
                _rotationHandleRO = system.GetComponentTypeHandle<Rotation>(true),
                _workshopHandleRO = system.GetComponentTypeHandle<Workshop>(true),
                _ironMineHandleRO = system.GetComponentTypeHandle<IronMine>(true),
                _soulMineHandleRO = system.GetComponentTypeHandle<SoulMine>(true),
                _progressHandleRO = system.GetComponentTypeHandle<Progress>(true),
                _inRepairHandleRO = system.GetComponentTypeHandle<InRepair>(true),
                _gateBaseHandleRO = system.GetComponentTypeHandle<GateBase>(true),
                _selectedHandleRO = system.GetComponentTypeHandle<Selected>(true),
                _townhallHandleRO = system.GetComponentTypeHandle<TownHall>(true),
                _damagedHandleRO = system.GetComponentTypeHandle<Damaged>(true),
                _tavernHandleRO = system.GetComponentTypeHandle<Tavern>(true),
                _healthHandleRO = system.GetComponentTypeHandle<Health>(true),
                _houseHandleRO = system.GetComponentTypeHandle<House>(true),
                _farmHandleRO = system.GetComponentTypeHandle<Farm>(true),
                _wallMergeGroupDataRW = system.GetBufferFromEntity<WallMergeGroup>(false),
                _resourceSourceBaseDataRW = system.GetComponentDataFromEntity<ResourceSourceBase>(false),
                _barFillPercentDataRW = system.GetComponentDataFromEntity<BarFillPercent>(false),
                _resourceSourceDataRW = system.GetComponentDataFromEntity<ResourceSource>(false),
                _linkedEntityGroupDataRO = system.GetBufferFromEntity<LinkedEntityGroup>(true),
                _childBufferRO = system.GetBufferFromEntity<Child>(true),
                _buildingProcessVisualStateDataRO = system.GetComponentDataFromEntity<BuildingProcessVisualState>(true),
                _researchHealthAffectDataDataRO =
                    system.GetComponentDataFromEntity<ResearchHealthAffectData>(true),
                _navigationObstacleBaseDataRO = system.GetComponentDataFromEntity<NavigationObstacleBase>(true),
                _projectileObstacleBaseDataRO = system.GetComponentDataFromEntity<ProjectileObstacleBase>(true),
                _researchAffectedDataDataRO = system.GetComponentDataFromEntity<ResearchAffectedData>(true),
                _workersEmploymentDataRO = system.GetComponentDataFromEntity<WorkersEmployment>(true),
                _indicatorViewTypeDataRO = system.GetComponentDataFromEntity<IndicatorViewType>(true),
                _burialGroundBaseDataRO = system.GetComponentDataFromEntity<BurialGroundBase>(true),
                _hideAfterBuildDataRO = system.GetComponentDataFromEntity<HideAfterBuild>(true),
                _hideWhileBuildDataRO = system.GetComponentDataFromEntity<HideWhileBuild>(true),
                _previousLevelDataRO = system.GetComponentDataFromEntity<PreviousLevel>(true),
                _localToWorldDataRO = system.GetComponentDataFromEntity<LocalToWorld>(true),
                _producerBaseDataRO = system.GetComponentDataFromEntity<ProducerBase>(true),
                _buildingBaseDataRO = system.GetComponentDataFromEntity<BuildingBase>(true),
                _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                _orientationDataRO = system.GetComponentDataFromEntity<Orientation>(true),
                _unitTrainerDataRO = system.GetComponentDataFromEntity<UnitTrainer>(true),
                _oilTrapBaseDataRO = system.GetComponentDataFromEntity<OilTrapBase>(true),
                _selectableDataRO = system.GetComponentDataFromEntity<Selectable>(true),
                _towerPlaceDataRO = system.GetComponentDataFromEntity<TowerPlace>(true),
                _healthBaseDataRO = system.GetComponentDataFromEntity<HealthBase>(true),
                _priceBaseDataRO = system.GetComponentDataFromEntity<PriceBase>(true),
                _particlesDataRO = system.GetComponentDataFromEntity<Particles>(true),
                _rotationDataRO = system.GetComponentDataFromEntity<Rotation>(true),
                _fillableDataRO = system.GetComponentDataFromEntity<Fillable>(true),
                _objectIdDataRO = system.GetComponentDataFromEntity<ObjectId>(true),
                _citizenDataRO = system.GetComponentDataFromEntity<Citizen>(true),
                _stoneDataRO = system.GetComponentDataFromEntity<Stone>(true),
                _woodDataRO = system.GetComponentDataFromEntity<Wood>(true),
                _foodDataRO = system.GetComponentDataFromEntity<Food>(true),
                _ironDataRO = system.GetComponentDataFromEntity<Iron>(true),
                _farmDataRO = system.GetComponentDataFromEntity<Farm>(true),
                _changeBuffer = changeBuffer,
                _destroyBuffer = destroyBuffer,
                _completedBuildings = completedBuildings,
                _towerUpgradeResolveMap = towerUpgradeResolveMap,
                _wallMergeUpgradeResolveMap = wallMergeUpgradeResolveMap,
                _highlightUtility = HighlightUtility.Initialize(system),
                _towerPlacesUtility = TowerPlacesUtility.PlacesRWMetadataRO.Initialize(system),
                _buildingProcessVisualsUtility = BuildingProcessVisualsUtility.Initialize(system),
                _citizensViewUtility = citizensViewUtility,
                _dustConstructionRequestArchetype = dustConstructionRequestArchetype,
                _prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap,
                _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                _lastSystemVersion = system.LastSystemVersion,
                _immediateConstruction = commonSettings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox
                                         && commonSettings.sandboxOverride?.cheats.immediateConstruction == true,
                _doShipBuildAchievement = commonSettings.missionConfiguration.AchievementsAllowed 
                                          && commonSettings.missionConfiguration.missionId is -597802395 or -900579389 
                                          && StoreAPI.IntegrationEnabledAndReady 
                                          && !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_SHIP_BUILT")
            }.Schedule(query, dependency);
        }

        /// <summary>
        /// Runs once per batch. A chunk passes the early return if its collector changed since the
        /// last run, or if immediate construction is on and the chunk is not a repair chunk. The
        /// second condition lets the two-step cheat advance on runs where nothing else wrote the
        /// collector. For example, with the cheat on and no builders, a construction chunk is still
        /// processed each run until its collector is removed.
        /// </summary>
        public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
        {
            if (!batchInChunk.DidChange(_constructionWorkCollectorHandleRW, _lastSystemVersion) &&
                !(_immediateConstruction &&
                  !batchInChunk.Has(_inRepairHandleRO))) return;
            // Chunk-wide flags are computed once here. Only the per-entity values change inside
            // the loop, so helpers can rely on those flags being identical for every entity in the
            // batch.
            var currentInfo = new CurrentInfo(ref this, batchInChunk);

            // GetNativeArray returns an empty array for a component the chunk does not have. The
            // loop therefore checks Length > 0 before indexing each optional array.
            var entityHandle = batchInChunk.GetNativeArray(_entityHandleRO);
            var constructionWorkCollectors =
                batchInChunk.GetNativeArray(_constructionWorkCollectorHandleRW);
            var overrideNextLevel = batchInChunk.GetNativeArray(_overrideNextLevelHandleRO);
            var nextLevelBases = batchInChunk.GetNativeArray(_nextLevelBaseHandleRO);
            var progressBarReferences = batchInChunk.GetNativeArray(_progressBarReferenceHandleRO);
            var healthBarReferences = batchInChunk.GetNativeArray(_healthBarReferenceHandleRO);
            // Health, HealthBase, Translation, Rotation, Orientation, LocalToWorld and
            // BuildingBase are indexed without a length check. Every entity matched by the query
            // must carry them.
            var healths = batchInChunk.GetNativeArray(_healthHandleRO);
            var healthBases = batchInChunk.GetNativeArray(_healthBaseHandleRO);
            var translations = batchInChunk.GetNativeArray(_translationHandleRO);
            var rotations = batchInChunk.GetNativeArray(_rotationHandleRO);
            var orientations = batchInChunk.GetNativeArray(_orientationHandleRO);
            var localToWorldData =
                batchInChunk.GetNativeArray(_localToWorldHandleRO);
            var buildingBases = batchInChunk.GetNativeArray(_buildingBaseHandleRO);
            var researchAffectedDatas =
                batchInChunk.GetNativeArray(_researchAffectedDataHandleRO);
            var gateLeafReferences = batchInChunk.GetNativeArray(_gateLeafReferenceHandleRO);
            var gateStates = batchInChunk.GetNativeArray(_gateStateHandleRO);
            var resourceSourceReferences = batchInChunk.GetNativeArray(_resourceSourceReferenceHandleRO);
            var workTargetLinks = batchInChunk.GetNativeArray(_workTargetLinkHandleRO);
            var workRadiuses = batchInChunk.GetNativeArray(_workRadiusHandleRO);
            var woodStorages = batchInChunk.GetNativeArray(_woodStorageHandleRO);
            var bonesStorages = batchInChunk.GetNativeArray(_bonesStorageHandleRO);
            var ironStorages = batchInChunk.GetNativeArray(_ironStorageHandleRO);
            var stoneStorages = batchInChunk.GetNativeArray(_stoneStorageHandleRO);
            var foodStorages = batchInChunk.GetNativeArray(_foodStorageHandleRO);
            var workersEmployments = batchInChunk.GetNativeArray(_workersEmploymentHandleRO);
            var burialGroundBases = batchInChunk.GetNativeArray(_burialGroundBaseHandleRO);
            var unitTrainers = batchInChunk.GetNativeArray(_unitTrainerHandleRO);
            var squadMarkers = batchInChunk.GetNativeArray(_squadMarkerHandleRO);
            var sectionSkinnings = batchInChunk.GetNativeArray(_sectionSkinningHandleRO);
            var oilTrapBases = batchInChunk.GetNativeArray(_oilTrapBaseHandleRO);
            var indicatorReferences = batchInChunk.GetNativeArray(_indicatorReferenceHandleRO);
            var linkFlagReferences = batchInChunk.GetNativeArray(_linkFlagReferenceHandleRO);

            // Buffer accessors follow the same rule as the arrays: a Length of zero means the
            // chunk has no such buffer, and default is passed in its place.
            var unitTrainingProcessAccessor =
                batchInChunk.GetBufferAccessor(_unitTrainingProcessBufferHandleRO);
            var linkedEntityGroupAccessor =
                batchInChunk.GetBufferAccessor(_linkedEntityGroupBufferHandleRO);
            var farmFieldElementAccessor = batchInChunk.GetBufferAccessor(_farmFieldElementBufferHandleRO);
            var workerPlaceAccessor = batchInChunk.GetBufferAccessor(_workerPlaceBufferHandleRO);
            var housemateAccessor = batchInChunk.GetBufferAccessor(_housemateBufferHandleRO);
            var childAccessor = batchInChunk.GetBufferAccessor(_childBufferHandleRO);

            // Entities are handled one at a time in chunk order. Direct lookup writes made for one
            // entity, such as bar fills and resource sources, are visible to the entities after
            // it.
            for (var i = 0; i < entityHandle.Length; i++)
            {
                var buildingEntity = entityHandle[i];
                // This is a local copy. ProcessBuilding may set Started, InProgress or Done on it,
                // and the copy is stored back into the chunk right after that call.
                var constructionWorkCollector = constructionWorkCollectors[i];
                // Absent components and buffers arrive as default. CurrentInfo copies a value only
                // when its chunk flag says the component exists, so those defaults are never
                // stored.
                currentInfo.InitPerEntityData(ref this, buildingEntity, constructionWorkCollector,
                    healths[i], healthBases[i],
                    translations[i], rotations[i],
                    orientations[i], localToWorldData[i],
                    buildingBases[i],
                    unitTrainingProcessAccessor.Length > 0
                        ? unitTrainingProcessAccessor[i]
                        : default,
                    linkedEntityGroupAccessor.Length > 0
                        ? linkedEntityGroupAccessor[i]
                        : default,
                    farmFieldElementAccessor.Length > 0
                        ? farmFieldElementAccessor[i]
                        : default,
                    workerPlaceAccessor.Length > 0 ? workerPlaceAccessor[i] : default,
                    housemateAccessor.Length > 0 ? housemateAccessor[i] : default,
                    childAccessor.Length > 0 ? childAccessor[i] : default,
                    overrideNextLevel.Length > 0 ? overrideNextLevel[i] : default,
                    nextLevelBases.Length > 0 ? nextLevelBases[i] : default,
                    progressBarReferences.Length > 0 ? progressBarReferences[i] : default,
                    healthBarReferences.Length > 0 ? healthBarReferences[i] : default,
                    researchAffectedDatas.Length > 0 ? researchAffectedDatas[i] : default,
                    gateLeafReferences.Length > 0 ? gateLeafReferences[i] : default,
                    gateStates.Length > 0 ? gateStates[i] : default,
                    resourceSourceReferences.Length > 0 ? resourceSourceReferences[i] : default,
                    workTargetLinks.Length > 0 ? workTargetLinks[i] : default,
                    workRadiuses.Length > 0 ? workRadiuses[i] : default,
                    woodStorages.Length > 0 ? woodStorages[i] : default,
                    bonesStorages.Length > 0 ? bonesStorages[i] : default,
                    ironStorages.Length > 0 ? ironStorages[i] : default,
                    stoneStorages.Length > 0 ? stoneStorages[i] : default,
                    foodStorages.Length > 0 ? foodStorages[i] : default,
                    workersEmployments.Length > 0 ? workersEmployments[i] : default,
                    burialGroundBases.Length > 0 ? burialGroundBases[i] : default,
                    unitTrainers.Length > 0 ? unitTrainers[i] : default,
                    squadMarkers.Length > 0 ? squadMarkers[i] : default,
                    sectionSkinnings.Length > 0 ? sectionSkinnings[i] : default,
                    oilTrapBases.Length > 0 ? oilTrapBases[i] : default,
                    indicatorReferences.Length > 0 ? indicatorReferences[i] : default,
                    linkFlagReferences.Length > 0 ? linkFlagReferences[i] : default
                );
                // Decides between the finishing path and the in-progress path for this entity,
                // using the state bits and the cheat flag.
                ProcessBuilding(ref currentInfo, ref constructionWorkCollector);
                // Writing back through the read-write array keeps the state bits for the next run.
                // For a finished building the change buffer also queues removal of the whole
                // component.
                constructionWorkCollectors[i] = constructionWorkCollector;
            }

            // HasSquadMarker is a chunk flag, so the Squads update is queued at most once per
            // batch. It is queued whenever the chunk has SquadMarker, whether or not any building
            // in it finished.
            if (currentInfo.HasSquadMarker)
            {
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer,
                    GameStateUpdateTaskType.Squads);
            }
        }

        /// <summary>
        /// Applies the cheat's state stepping, then routes the entity by its Done bit.
        /// ProcessConstructionDone finishes the entity; ProcessConstructionProgress keeps it
        /// running.
        /// </summary>
        private void ProcessBuilding(ref CurrentInfo data,
            ref ConstructionWorkCollector constructionWorkCollector)
        {
            // Cheat trace: the first run sets Started, falls through to the progress path and
            // BeginConstruction sets InProgress. The second run sees InProgress, sets Done and
            // finishes in the same call. Repairs never take this shortcut and finish only when
            // their collected work sets Done.
            if (_immediateConstruction && !data.IsRepair)
            {
                if (!constructionWorkCollector.IsBitSet(EnumsStorage.ConstructionState.Started))
                {
                    constructionWorkCollector.SetBit(EnumsStorage.ConstructionState.Started);
                }
                else if (constructionWorkCollector.IsBitSet(EnumsStorage.ConstructionState.InProgress))
                {
                    constructionWorkCollector.SetBit(EnumsStorage.ConstructionState.Done);
                }
            }

            // Done is the only test here. A collector that is Done but was never Started or
            // InProgress still takes the finishing path.
            if (constructionWorkCollector.IsBitSet(EnumsStorage.ConstructionState.Done))
            {
                ProcessConstructionDone(ref data);
            }
            else
            {
                ProcessConstructionProgress(ref data, ref constructionWorkCollector);
            }
        }

        /// <summary>
        /// Finishes an entity whose collector reports Done. Construction and upgrade each have
        /// their own branch. A repair takes neither branch and only reaches the shared tail: health
        /// bar, component removal and game-state refreshes.
        /// </summary>
        private void ProcessConstructionDone(ref CurrentInfo data)
        {
            // A fresh construction finishes in place on the same entity. Its workers get their
            // work views, fill visuals and hidden parts are switched to the built state, resource
            // sources are scaled, and affector, modifier, research and tower place data are
            // refreshed. The no-builders world indicator and UI indicator are then dropped.
            if (data.IsConstruction)
            {
                RefreshWorkersViewAfterConstruction(ref data);
                UpdateFillable(ref data);
                ProcessHideComponentsAfterConstruction(ref data);
                UpdateBuildingProcessState(ref data);
                UpdateResourceSourcesOnConstruction(ref data);
                RefreshBuildingAffector(ref data, data.BuildingEntity);
                RefreshBuildingModifiers(ref data, data.BuildingEntity);
                RefreshCompleteBuildingsResearchMap(ref data, data.BuildingEntity);
                InitializeTowerPlacesAfterConstruction(ref data);

                IndicatorsUtility.RemoveIndicator(data.ChangeBufferCommands,
                    EnumsStorage.IndicatorType.NoBuilders, data.BuildingEntity);
                IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands,
                    UIIndicatorType.NoBuilders, data.BuildingEntity, 0);
            }
            else if (data.IsUpgrade)
            {
                // An upgrade replaces the entity, so the refresh tasks target the new instance.
                // The research map walks the next-level prefab instead, because the new instance
                // is only a deferred handle with no ObjectId that can be read here.
                ProcessNextLevelInstantiation(ref data, out var newBuildingEntity);
                RefreshTowerFogAffect(ref data, newBuildingEntity);
                RefreshBuildingAffector(ref data, newBuildingEntity);
                RefreshBuildingModifiers(ref data, newBuildingEntity);
                RefreshCompleteBuildingsResearchMap(ref data, data.NextLevelEntityPrefab);

                // Only a town hall upgrade queues the predefined upgrade message; a fresh town
                // hall construction does not.
                if (data.IsTownHall)
                {
                    TownHallUpgradeCompleteShowMessage();
                }

                // The ObjectId is read from the current, old level entity and compared with a
                // fixed id. The trigger is raised only when the Schedule-time achievement flag is
                // also set.
                if (data.IsTower && _doShipBuildAchievement && _objectIdDataRO[data.BuildingEntity].value == 1023)
                {
                    // The achievement is signalled by a new standalone entity tagged
                    // ShipBuiltAchievementTrigger. The unlock itself is left to whatever handles
                    // that tag.
                    var entity = _changeBuffer.CreateEntity();
                    _changeBuffer.AddComponent<ShipBuiltAchievementTrigger>(entity);
                }
            }

            // UpdateHealthBar returns at once for upgrades; their bar refresh is requested through
            // the new instance in UpdateUpgradedBuildingHealth.
            UpdateHealthBar(ref data);
            // Removing ConstructionWorkCollector ends this job's handling of the entity. For an
            // upgrade these removals target the old entity, which is also queued for destruction.
            RemoveConstructionProcessComponents(ref data);
            RemoveConstructionAudioProcess(ref data);
            // Each finished building queues these game-state update tasks through the change
            // buffer. A batch that finishes several buildings therefore queues them once per
            // building.
            _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Resources);

            // The army limiter refresh is queued only for chunks carrying UndeadArmyLimiter.
            if (data.HasArmyLimiter)
            {
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer,
                    GameStateUpdateTaskType.ArmyLimiterUpdate);
            }

            _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Population);
            _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Buildings);
            _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Minimap);
            _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.UI);
        }

        /// <summary>
        /// The steps run in an order that matters. The prefab is instantiated first so every later
        /// step can target newBuildingEntity. Steps that read old-level data queue their commands
        /// before DestroyCurrentLevelBuilding, and the particle refresh is queued after it. Lookups
        /// in these steps read the world as it was at scheduling time, not pending buffer commands.
        /// </summary>
        private void ProcessNextLevelInstantiation(ref CurrentInfo data, out Entity newBuildingEntity)
        {
            // newBuildingEntity stays Entity.Null only for non-upgrades, and this method is
            // reached only from the upgrade branch.
            InstantiateNewBuildingAndPreprocessComponents(ref data, out newBuildingEntity);
            CopySimpleComponentsToNewBuilding(ref data, newBuildingEntity);
            //should be till destroy current building to copy cooldown from prefab
            UpgradeOilTrapCooldownToNewBuilding(ref data, newBuildingEntity);
            // This step changes only the shared resource source entity, not the new building. It
            // reads ProducerBase from both levels, so both must carry it whenever the old building
            // has a resource source reference.
            UpdateResourceSourcesOnUpgrade(ref data);
            // This step runs for every upgrade without a flag check, so the next-level prefab must
            // always carry BuildingBase.
            UpgradeBuildingBoundsToNewBuilding(ref data, newBuildingEntity);
            RemapWorkerEmploymentsToNewBuilding(ref data, newBuildingEntity);
            RemapHousematesToNewBuilding(ref data, newBuildingEntity);
            UpgradeUnityTrainerToNewBuilding(ref data, newBuildingEntity);
            RemapResourcesToNewBuilding(ref data, newBuildingEntity);
            // The old level's health fraction is carried over and scaled to the new level's
            // maximum health.
            UpdateUpgradedBuildingHealth(ref data, newBuildingEntity);
            DestroySectionSkinning(ref data);
            DestroySimpleComponents(ref data);
            RemapIndicatorsToNewBuilding(ref data, newBuildingEntity);
            UpgradeFarmFieldsToNewBuilding(ref data, newBuildingEntity);
            UpgradeWallMergeToNewBuilding(ref data, newBuildingEntity);
            UpgradeTowerPlacementToNewBuilding(ref data, newBuildingEntity);
            // The old entity is destroyed through the destroy buffer, while everything else above
            // is queued on the change buffer.
            DestroyCurrentLevelBuilding(ref data);
            TriggerParticlesRefresh(ref data,
                newBuildingEntity); // should be called always after building destroying
            // The burial ground counter is copied last. It overwrites the whole BurialGroundBase
            // that the instance took from the prefab.
            CopyBurialGroundData(ref data, newBuildingEntity);
            // ProcessConstructionDone queues a Buildings update again after this, so an upgrade
            // queues it twice.
            _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Buildings);
        }

        /// <summary>
        /// Starts from the next-level prefab's BurialGroundBase and carries over only sentToConvert
        /// from the old level; every other field keeps the prefab's value. Relies on the prefab
        /// having BurialGroundBase whenever the old chunk has it.
        /// </summary>
        private void CopyBurialGroundData(ref CurrentInfo data, Entity newBuildingEntity)
        {
            if (!data.IsBurialGround) return;

            var burialGroundData = _burialGroundBaseDataRO[data.NextLevelEntityPrefab];
            burialGroundData.sentToConvert = data.BurialGroundBaseData.sentToConvert;
            
            _changeBuffer.SetComponent(newBuildingEntity, burialGroundData);
        }

        /// <summary>
        /// Takes the prefab's OilTrapBase and keeps only the old cooldownEndTime. A cooldown that
        /// is running therefore continues on the new level instead of being reset.
        /// </summary>
        private void UpgradeOilTrapCooldownToNewBuilding(ref CurrentInfo data, Entity newBuildingEntity)
        {
            if(!data.HasOilTrapBase) return; 

            var oilTrapBase = _oilTrapBaseDataRO[data.NextLevelEntityPrefab];
            oilTrapBase.cooldownEndTime = data.OilTrapBaseData.cooldownEndTime;
            
            _changeBuffer.SetComponent(newBuildingEntity, oilTrapBase);
        }
        
        /// <summary>
        /// For every entity in the building's LinkedEntityGroup, parts marked HideWhileBuild are
        /// shown and parts marked HideAfterBuild are hidden by toggling Disabled. The same helpers
        /// are used on the prefab during an upgrade.
        /// </summary>
        private void ProcessHideComponentsAfterConstruction(ref CurrentInfo data)
        {
            if (!data.IsConstruction) return;
            if (!data.HasLinkedEntityGroup) return;

            for (var childIndex = 0; childIndex < data.LinkedEntityGroup.Length; childIndex++)
            {
                var children = data.LinkedEntityGroup[childIndex].Value;

                RemoveHideWhileBuild(ref data, children);
                SetHideAfterBuild(ref data, children);
                
                // Particle children get a freshly computed LocalToWorld. Position is the child's
                // Translation, treated as a point with w = 1, pushed through the building's full
                // world matrix. Rotation is the building's Rotation times the child's, and scale
                // is forced to 1. Example: a building at x = 10 with identity rotation and a child
                // at (2, 0, 0) gives a particle matrix at x = 12.
                if (_particlesDataRO.HasComponent(children))
                {
                    _changeBuffer.SetComponent(children, new LocalToWorld
                    {
                        Value = float4x4.TRS(
                            math.mul(data.LocalToWorldData.Value, new float4(_translationDataRO[children].Value, 1)).xyz,
                            math.mul(_rotationDataRO[data.BuildingEntity].Value, _rotationDataRO[children].Value),
                            1
                        )
                    });
                }
            }
        }

        /// <summary>
        /// Turns on the building-process visual state for finished constructions that have one.
        /// Unit trainers are left as they are.
        /// </summary>
        private void UpdateBuildingProcessState(ref CurrentInfo data)
        {
            if (!data.HasVisualState) return;
            if (data.HasUnitTrainer) return;

            _buildingProcessVisualsUtility.Enable(data.BuildingEntity, _changeBuffer);
        }

        /// <summary>
        /// Scales the linked resource source once, when a producer is first built. It is skipped if
        /// the source is already marked empty or the multiplier is 1 or less, so a multiplier below
        /// 1 never shrinks a source here. Example: 301 units at multiplier 1.5 give 451.5, floored
        /// to 451; the clamp keeps the value inside the int range before the cast.
        /// </summary>
        private void UpdateResourceSourcesOnConstruction(ref CurrentInfo data)
        {
            if (!data.HasResourceSourceReference) return;
            if (data.HasSourceResourceEmpty) return;

            // ProducerBase is read from the building itself, so a building with a resource source
            // reference must also carry ProducerBase.
            var producerBase = _producerBaseDataRO[data.BuildingEntity];
            var extraResourcesMultiplier = producerBase.value.Value.resourceSourceMultiplier;

            if (extraResourcesMultiplier <= 1f) return;

            var resourceSourceReference = data.ResourceSourceReferenceData;
            var resourceSource = _resourceSourceDataRW[resourceSourceReference.sourceReference];
            float currentAmount = resourceSource.currentAmount;
            currentAmount *= extraResourcesMultiplier;
            resourceSource.currentAmount = (int)math.clamp(math.floor(currentAmount), 0, int.MaxValue);
            _resourceSourceDataRW[resourceSourceReference.sourceReference] = resourceSource;
            
            // The source's maximum is raised by the same multiplier. Both structs are written back
            // through the lookups at once rather than queued.
            var resourceSourceBase = _resourceSourceBaseDataRW[resourceSourceReference.sourceReference];
            resourceSourceBase.IncreaseMax(extraResourcesMultiplier);
            _resourceSourceBaseDataRW[resourceSourceReference.sourceReference] = resourceSourceBase;
            
            // A generic Other game-state update is queued only when a source was actually
            // rescaled.
            _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Other);
        }

        /// <summary>
        /// Temporarily edits the next-level prefab, records Instantiate, then records the reverse
        /// edits. Buffer commands play back in recording order, so the copy is made while the
        /// prefab is selected, has its built look and has active projectile obstacles. Afterwards
        /// the prefab ends with HideWhileBuild children disabled, HideAfterBuild children enabled
        /// and obstacles off.
        /// </summary>
        private void InstantiateNewBuildingAndPreprocessComponents(ref CurrentInfo data,
            out Entity newBuildingEntity)
        {
            newBuildingEntity = Entity.Null;
            if (!data.IsUpgrade) return;
            
            // AddSelected and ChangeAnimationState act only when the old building is selected or
            // has a visual state. Each is undone right after the copy.
            AddSelected(ref data, data.NextLevelEntityPrefab);
            ChangeAnimationState(ref data);
            
            //Need to prepare children to prevent copy error
            if (_linkedEntityGroupDataRO.HasComponent(data.NextLevelEntityPrefab))
            {
                var linkedEntityGroup = _linkedEntityGroupDataRO[data.NextLevelEntityPrefab];
                for (var childIndex = 0; childIndex < linkedEntityGroup.Length; childIndex++)
                {
                    // Each entity in the prefab's group is prepared the same way a finished
                    // construction is: shown or hidden by marker, and given a live projectile
                    // obstacle.
                    var children = linkedEntityGroup[childIndex].Value;
                    RemoveHideWhileBuild(ref data, children);
                    SetHideAfterBuild(ref data, children);
                    SetProjectileObstacle(ref data, children);
                }
            }
            
            // This entity is deferred and can only be used in later commands on _changeBuffer.
            newBuildingEntity = _changeBuffer.Instantiate(data.NextLevelEntityPrefab);

            // Undoing the selection and animation state leaves the prefab itself unselected and
            // with its process visuals disabled.
            RemoveSelected(ref data, data.NextLevelEntityPrefab);
            ResetAnimationState(ref data);
            
            // A prefab without LinkedEntityGroup had no child edits, so there is nothing to undo.
            if (!_linkedEntityGroupDataRO.HasComponent(data.NextLevelEntityPrefab)) return;
            {
                var linkedEntityGroup = _linkedEntityGroupDataRO[data.NextLevelEntityPrefab];
                for (var childIndex = 0; childIndex < linkedEntityGroup.Length; childIndex++)
                {
                    var children = linkedEntityGroup[childIndex].Value;
                    SetHideWhileBuild(ref data, children);
                    RemoveHideAfterBuild(ref data, children);
                    RestoreProjectileObstacle(ref data, children);
                }
            }
        }

        /// <summary>
        /// Places the new instance exactly where the old one stood by copying Translation,
        /// Rotation, Orientation and LocalToWorld, then carries over per-instance state.
        /// SetComponent is used where the prefab must already have the component, such as storages
        /// and gate state. AddComponent is used for tags and links.
        /// </summary>
        private void CopySimpleComponentsToNewBuilding(ref CurrentInfo data, Entity newBuildingEntity)
        {
            if (!data.IsUpgrade) return;

            _changeBuffer.SetComponent(newBuildingEntity, data.TranslationData);
            _changeBuffer.SetComponent(newBuildingEntity, data.RotationData);
            _changeBuffer.SetComponent(newBuildingEntity, data.OrientationData);
            _changeBuffer.SetComponent(newBuildingEntity, data.LocalToWorldData);

            // Keeps the gate's open or closed state and tags the copy with GateStateImmediate.
            if (data.IsGate)
            {
                _changeBuffer.SetComponent(newBuildingEntity, data.GateStateData);
                _changeBuffer.AddComponent<GateStateImmediate>(newBuildingEntity, default);
            }

            // The highlight tag is carried only if the old building had it.
            if (data.HasHighlighterEnabled)
            {
                _changeBuffer.AddComponent<HighlighterEnabled>(newBuildingEntity);
            }

            if (data.HasResourceSourceReference)
            {
                _changeBuffer.AddComponent(newBuildingEntity, data.ResourceSourceReferenceData);
            }

            if (data.HasWorkTargetLink)
            {
                _changeBuffer.AddComponent(newBuildingEntity, data.WorkTargetLinkData);
            }

            if (data.HasWorkRadius)
            {
                _changeBuffer.AddComponent(newBuildingEntity, data.WorkRadiusData);
            }

            // Stored amounts move over as whole components and overwrite the prefab's values. The
            // prefab must carry each storage type the old building had.
            if (data.HasWoodStorage)
            {
                _changeBuffer.SetComponent(newBuildingEntity, data.WoodStorageData);
            }

            if (data.HasBonesStorage)
            {
                _changeBuffer.SetComponent(newBuildingEntity, data.BonesStorageData);
            }

            if (data.HasIronStorage)
            {
                _changeBuffer.SetComponent(newBuildingEntity, data.IronStorageData);
            }
            
            if (data.HasStoneStorage)
            {
                _changeBuffer.SetComponent(newBuildingEntity, data.StoneStorageData);
            }

            if (data.HasFoodStorage)
            {
                _changeBuffer.SetComponent(newBuildingEntity, data.FoodStorageData);
            }

            // Status and restriction tags are re-added so the new level starts with the same
            // empty, full and restriction flags as the old one.
            if (data.HasSourceResourceEmpty)
            {
                _changeBuffer.AddComponent<SourceResourceEmpty>(newBuildingEntity);
            }

            if (data.HasIsFullStorage)
            {
                _changeBuffer.AddComponent<IsFullStorage>(newBuildingEntity);
            }

            if (data.HasWoodRestriction)
            {
                _changeBuffer.AddComponent<WoodRestriction>(newBuildingEntity);
            }

            if (data.HasStoneRestriction)
            {
                _changeBuffer.AddComponent<StoneRestriction>(newBuildingEntity);
            }

            if (data.HasIronRestriction)
            {
                _changeBuffer.AddComponent<IronRestriction>(newBuildingEntity);
            }

            // The squad marker value is copied as is. Execute also queues a Squads game-state
            // update for any chunk with this marker.
            if (data.HasSquadMarker)
            {
                _changeBuffer.AddComponent(newBuildingEntity, data.SquadMarkerData);
            }
        }

        /// <summary>
        /// Rescales the source from the old level's multiplier to the new one. Multipliers that
        /// differ by less than 0.0001 count as equal and nothing changes. Example: 450 units with
        /// multipliers 1.5 and 2.0 give 450 / 1.5 = 300, then 300 * 2 = 600. Fractions are floored,
        /// so 451 gives 601.33, stored as 601.
        /// </summary>
        private void UpdateResourceSourcesOnUpgrade(ref CurrentInfo data)
        {
            if (!data.HasResourceSourceReference) return;
            if (data.HasSourceResourceEmpty) return;

            var producerBase = _producerBaseDataRO[data.BuildingEntity];
            var previousLevelResourcesMultiplier = producerBase.value.Value.resourceSourceMultiplier;
            producerBase = _producerBaseDataRO[data.NextLevelEntityPrefab];
            var newLevelResourcesMultiplier = producerBase.value.Value.resourceSourceMultiplier;

            // Skipping equal multipliers also avoids the float rounding that divide-then-multiply
            // could introduce on an unchanged level.
            if (math.abs(previousLevelResourcesMultiplier - newLevelResourcesMultiplier) < 0.0001f) return;
            
            var resourceSourceReference = data.ResourceSourceReferenceData;
            var resourceSource = _resourceSourceDataRW[resourceSourceReference.sourceReference];
            float currentAmount = resourceSource.currentAmount;
            currentAmount /= previousLevelResourcesMultiplier; 
            currentAmount *= newLevelResourcesMultiplier; 
            resourceSource.currentAmount = (int)math.clamp(math.floor(currentAmount), 0, int.MaxValue);
            _resourceSourceDataRW[resourceSourceReference.sourceReference] = resourceSource;

            // DecreaseMax receives the old multiplier and IncreaseMax the new one, in that order.
            // This mirrors the divide-then-multiply applied to the current amount.
            var resourceSourceBase = _resourceSourceBaseDataRW[resourceSourceReference.sourceReference];
            resourceSourceBase.DecreaseMax(previousLevelResourcesMultiplier);
            resourceSourceBase.IncreaseMax(newLevelResourcesMultiplier);
            _resourceSourceBaseDataRW[resourceSourceReference.sourceReference] = resourceSourceBase;
            
            _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Other);
        }

        /// <summary>
        /// Every upgrade takes the prefab's BuildingBase but keeps currentMapWorldBounds from the
        /// old level, matching the copied transforms that keep the building in the same spot.
        /// </summary>
        private void UpgradeBuildingBoundsToNewBuilding(ref CurrentInfo data, Entity newBuildingEntity)
        {
            var buildingBase = _buildingBaseDataRO[data.NextLevelEntityPrefab];
            buildingBase.currentMapWorldBounds = data.BuildingBaseData.currentMapWorldBounds;
            _changeBuffer.SetComponent(newBuildingEntity, buildingBase);
        }

        /// <summary>
        /// Copies each worker place into a fresh buffer on the new instance and points each worker
        /// at it. The Worker component is replaced whole, holding only workerBuilding. Relies on
        /// the WorkerPlace buffer being present whenever WorkersEmployment is.
        /// </summary>
        private void RemapWorkerEmploymentsToNewBuilding(ref CurrentInfo data, Entity newBuildingEntity)
        {
            if (!data.HasWorkersEmployment) return;

            var workerPlaces = _changeBuffer.AddBuffer<WorkerPlace>(newBuildingEntity);
            for (var placeIndex = 0; placeIndex < data.WorkerPlace.Length; placeIndex++)
            {
                var currentWorkerPlace = data.WorkerPlace[placeIndex];
                _changeBuffer.SetComponent(currentWorkerPlace.Worker,
                    new Worker {workerBuilding = newBuildingEntity});
                workerPlaces.Add(currentWorkerPlace);
            }

            var priceBased = _priceBaseDataRO[data.BuildingEntity].Value(false);
            var priceBase = _priceBaseDataRO[data.NextLevelEntityPrefab].Value(false);
            var limit = _workersEmploymentDataRO[data.NextLevelEntityPrefab];
            // The new currentLimit keeps the old gap between people price and limit. Example: an
            // old price of 4 with currentLimit 1 leaves a gap of 3, so a next level priced 6 gets
            // 6 - 3 = 3.
            limit.currentLimit = priceBase.peoplePrice - (priceBased.peoplePrice - data.WorkersEmploymentData.currentLimit);
            _changeBuffer.SetComponent(newBuildingEntity, limit);
        }

        /// <summary>
        /// Moves the housemate list to the new instance and rewrites each citizen's
        /// ParentBuildingState to point at it. The citizens keep their own entities; only their
        /// references change.
        /// </summary>
        private void RemapHousematesToNewBuilding(ref CurrentInfo data, Entity newBuildingEntity)
        {
            if (!data.IsHouse) return;

            var housmates = _changeBuffer.AddBuffer<Housemate>(newBuildingEntity);
            for (var mateIndex = 0; mateIndex < data.HousemateData.Length; mateIndex++)
            {
                var mate = data.HousemateData[mateIndex];
                _changeBuffer.SetComponent(mate.citizen,
                    new Components.SystemStateComponents.ParentBuildingState
                        {value = newBuildingEntity});
                housmates.Add(mate);
            }
        }

        /// <summary>
        /// Takes the next level's trainer settings but keeps FlagPoint. A pending training queue is
        /// copied in full and Progress is added next to it, matching
        /// RemoveConstructionProcessComponents, which keeps Progress while a training queue exists.
        /// </summary>
        private void UpgradeUnityTrainerToNewBuilding(ref CurrentInfo data, Entity newBuildingEntity)
        {
            if (!data.HasUnitTrainer) return;

            var unitTrainer = _unitTrainerDataRO[data.NextLevelEntityPrefab];
            unitTrainer.FlagPoint = data.UnitTrainerData.FlagPoint;
            
            _changeBuffer.SetComponent(newBuildingEntity, unitTrainer);

            if (data.HasUnitTrainingProcess)
            {
                var processes = _changeBuffer.AddBuffer<UnitTrainingProcess>(newBuildingEntity);
                processes.AddRange(data.UnitTrainingProcess.AsNativeArray());
                _changeBuffer.AddComponent<Progress>(newBuildingEntity);
            }
        }

        /// <summary>
        /// Removes the Child buffer from the old entity, gives the new instance an empty Child
        /// buffer, and destroys each child that carries Wood, Stone, Food or Iron. Other children
        /// are neither moved nor destroyed here.
        /// </summary>
        private void RemapResourcesToNewBuilding(ref CurrentInfo data, Entity newBuildingEntity)
        {
            if (!data.HasChild) return;

            _changeBuffer.RemoveComponent<Child>(data.BuildingEntity);
            _changeBuffer.AddBuffer<Child>(newBuildingEntity);

            for (var childIndex = 0; childIndex < data.Child.Length; childIndex++)
            {
                var child = data.Child[childIndex].Value;
                if (_woodDataRO.HasComponent(child) ||
                    _stoneDataRO.HasComponent(child) ||
                    _foodDataRO.HasComponent(child) ||
                    _ironDataRO.HasComponent(child))
                {
                    _destroyBuffer.DestroyEntity(child);
                }
            }
        }

        /// <summary>
        /// Sets the new instance's health from the old health fraction. Example: 150 of 200 gives
        /// 0.75; a new maximum of 400 then gives 300. The Health value is replaced whole, holding
        /// only currentHealth.
        /// </summary>
        private void UpdateUpgradedBuildingHealth(ref CurrentInfo data, Entity newBuildingEntity)
        {
            var healthBase = _healthBaseDataRO[data.NextLevelEntityPrefab];
            var targetHealth = healthBase.value.Value;
            
            // Research can replace the prefab's base health. If the prefab's ResearchAffectedData
            // points at an entity with ResearchHealthAffectData, that value is used.
            // InitPerEntityData makes the same choice for the old level, so the fraction and the
            // target follow the same rule.
            if (_researchAffectedDataDataRO.HasComponent(data.NextLevelEntityPrefab))
            {
                var researchAffect = _researchAffectedDataDataRO[data.NextLevelEntityPrefab].affect;
                if (_researchHealthAffectDataDataRO.HasComponent(researchAffect))
                {
                    targetHealth = _researchHealthAffectDataDataRO[researchAffect].value;
                }
            }
            
            _changeBuffer.SetComponent(newBuildingEntity, new Health
                {currentHealth = targetHealth.maxHealth * data.CurrentHealthPercent});
            // Only a building that already had a health bar asks the new instance for a bar
            // refresh. UpdateHealthBar skips upgrades, so this tag is their only bar update.
            if (!data.HasHealthBar) return;
            _changeBuffer.AddComponent<TriggerBarRefresh>(newBuildingEntity);
        }

        /// <summary>
        /// Destroys the separate skinning entity of a section building, if one is set. A null
        /// reference is skipped rather than destroyed.
        /// </summary>
        private void DestroySectionSkinning(ref CurrentInfo data)
        {
            if (!data.HasSectionBuilding) return;
            if (!data.HasSectionSkinning) return;
            if (data.SectionSkinningData.entity == Entity.Null) return;
            _destroyBuffer.DestroyEntity(data.SectionSkinningData.entity);
        }

        /// <summary>
        /// The link flag entity is destroyed outright; nothing is moved to the new level for it.
        /// </summary>
        private void DestroySimpleComponents(ref CurrentInfo data)
        {
            if (!data.HasLinkFlagReference) return;
            _destroyBuffer.DestroyEntity(data.LinkFlagReferenceData.Value);
        }

        /// <summary>
        /// Reuses the old building's indicator entity. Its view children are scanned, and each
        /// listed UI indicator type is moved from the old building to the new one. CemeteryFull and
        /// NoBuilders are skipped, and the three storage-full types leave their UI indicators where
        /// they are.
        /// </summary>
        private void RemapIndicatorsToNewBuilding(ref CurrentInfo data, Entity newBuildingEntity)
        {
            if (!data.HasIndicatorReference) return;

            if (_linkedEntityGroupDataRO.HasComponent(data.IndicatorReferenceData.IndicatorEntity))
            {
                var linkedEntityGroup = _linkedEntityGroupDataRO[data.IndicatorReferenceData.IndicatorEntity];
                for (var linkedEntityGroupIndex = 0;
                     linkedEntityGroupIndex < linkedEntityGroup.Length;
                     linkedEntityGroupIndex++)
                {
                    if (!_indicatorViewTypeDataRO.HasComponent(linkedEntityGroup[linkedEntityGroupIndex].Value))
                        continue;
                    if (_indicatorViewTypeDataRO[linkedEntityGroup[linkedEntityGroupIndex].Value].Value ==
                        EnumsStorage.IndicatorType.CemeteryFull ||
                        _indicatorViewTypeDataRO[linkedEntityGroup[linkedEntityGroupIndex].Value].Value ==
                        EnumsStorage.IndicatorType.NoBuilders)
                    {
                        continue;
                    }

                    // Every handled case removes the UI indicator from the old building and adds
                    // the same type to the new one, with index 0 for both. A type not listed moves
                    // nothing.
                    switch (_indicatorViewTypeDataRO[linkedEntityGroup[linkedEntityGroupIndex].Value].Value)
                    {
                        case EnumsStorage.IndicatorType.StorageFull:
                        case EnumsStorage.IndicatorType.FoodStorageFull:
                        case EnumsStorage.IndicatorType.BonesStorageFull:
                            break;
                        case EnumsStorage.IndicatorType.NoFood:
                            IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.NoFood, data.BuildingEntity, 0);
                            IndicatorsUtility.AddUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.NoFood, newBuildingEntity, 0);
                            break;
                        case EnumsStorage.IndicatorType.NoStone:
                            IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.NoStone, data.BuildingEntity, 0);
                            IndicatorsUtility.AddUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.NoStone, newBuildingEntity, 0);
                            break;
                        case EnumsStorage.IndicatorType.NoIron:
                            IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.NoIron, data.BuildingEntity, 0);
                            IndicatorsUtility.AddUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.NoIron, newBuildingEntity, 0);
                            break;
                        case EnumsStorage.IndicatorType.Paused:
                            IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.Paused, data.BuildingEntity, 0);
                            IndicatorsUtility.AddUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.Paused, newBuildingEntity, 0);
                            break;
                        case EnumsStorage.IndicatorType.NoTreesInRange:
                            IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.NoTreesInRange, data.BuildingEntity, 0);
                            IndicatorsUtility.AddUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.NoTreesInRange, newBuildingEntity, 0);
                            break;
                        case EnumsStorage.IndicatorType.NoBerriesInRange:
                            IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.NoBerriesInRange, data.BuildingEntity, 0);
                            IndicatorsUtility.AddUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.NoBerriesInRange, newBuildingEntity, 0);
                            break;
                        case EnumsStorage.IndicatorType.NoPath:
                            IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.NoPath, data.BuildingEntity, 0);
                            IndicatorsUtility.AddUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.NoPath, newBuildingEntity, 0);
                            break;
                        case EnumsStorage.IndicatorType.NoWoodForConsume:
                            IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.NoWoodForConsume, data.BuildingEntity, 0);
                            IndicatorsUtility.AddUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.NoWoodForConsume, newBuildingEntity, 0);
                            break;
                        case EnumsStorage.IndicatorType.NoSpiritForConsume:
                            IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.NoSpiritForConsume, data.BuildingEntity, 0);
                            IndicatorsUtility.AddUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.NoSpiritForConsume, newBuildingEntity, 0);
                            break;
                        case EnumsStorage.IndicatorType.NoIronForConsume:
                            IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.NoIronForConsume, data.BuildingEntity, 0);
                            IndicatorsUtility.AddUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.NoIronForConsume, newBuildingEntity, 0);
                            break;
                        case EnumsStorage.IndicatorType.UndeadDisabled:
                            IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.UndeadDisabled, data.BuildingEntity, 0);
                            IndicatorsUtility.AddUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.UndeadDisabled, newBuildingEntity, 0);
                            break;
                        case EnumsStorage.IndicatorType.DroughtAndPestilence:
                            IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.DroughtAndPestilence, data.BuildingEntity, 0);
                            IndicatorsUtility.AddUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.DroughtAndPestilence, newBuildingEntity, 0);
                            break;
                        case EnumsStorage.IndicatorType.SarangaRitualPause:
                            IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.SarangaRitualPause, data.BuildingEntity, 0);
                            IndicatorsUtility.AddUiIndicator(data.ChangeBufferCommands,
                                UIIndicatorType.SarangaRitualPause, newBuildingEntity, 0);
                            break;
                    }
                }
            }

            // The reference is copied onto the new instance. The indicator's Indicator value is
            // then replaced whole, holding only the new TrackableReference.
            _changeBuffer.AddComponent(newBuildingEntity, data.IndicatorReferenceData);
            _changeBuffer.SetComponent(data.IndicatorReferenceData.IndicatorEntity, new Indicator
            {
                TrackableReference = newBuildingEntity
            });
        }

        /// <summary>
        /// Replaces every field of the old farm with a copy of the next level's field prefab, found
        /// by looking up the next-level Farm's field object id in the prefab map. Each copy takes
        /// the old field's Orientation, Translation and Rotation, a FarmField pointing at the new
        /// farm, and a slot in the new buffer; the old field is destroyed. Example: three fields
        /// become three new ones at the same spots.
        /// </summary>
        private void UpgradeFarmFieldsToNewBuilding(ref CurrentInfo data, Entity newBuildingEntity)
        {
            if (!data.IsFarm) return;
            var fieldReferences = _changeBuffer.AddBuffer<FarmFieldElement>(newBuildingEntity);
            
            ref var buffer = ref _prefabsMap;
            var farmPrice = _farmDataRO[data.NextLevelEntityPrefab];
            var farmFieldEntity = buffer[farmPrice.farmFieldObjectIdValue.Value];

            for (var index = 0; index < data.FarmFieldElement.Length; index++)
            {
                var farmFieldElement = data.FarmFieldElement[index].farmField;
            
                var farmFieldTranslation = _translationDataRO[farmFieldElement];
                var farmFieldOrientation = _orientationDataRO[farmFieldElement];
                var farmFieldRotation = _rotationDataRO[farmFieldElement];

                var instantiated = _changeBuffer.Instantiate(farmFieldEntity);
            
                _changeBuffer.SetComponent(instantiated, farmFieldOrientation);
                _changeBuffer.SetComponent(instantiated, farmFieldTranslation);
                _changeBuffer.SetComponent(instantiated, farmFieldRotation);
                _changeBuffer.SetComponent(instantiated, new FarmField {farm = newBuildingEntity});
                
                fieldReferences.Add(new FarmFieldElement {farmField = instantiated});
                _destroyBuffer.DestroyEntity(farmFieldElement);
            }
        }

        /// <summary>
        /// No entity work happens here. The old-to-new pair is simply added to the caller's map.
        /// </summary>
        private void UpgradeWallMergeToNewBuilding(ref CurrentInfo data, Entity newBuildingEntity)
        {
            if (!data.HasWallMergeGroup) return;
            _wallMergeUpgradeResolveMap.Add(data.BuildingEntity, newBuildingEntity);
        }

        /// <summary>
        /// Moves tower places to the new level. A tower that already has places keeps its place
        /// entity and its units, re-positioned for the next level's layout.
        /// </summary>
        private void UpgradeTowerPlacementToNewBuilding(ref CurrentInfo data, Entity newBuildingEntity)
        {
            // A building without places needs only a fresh place reference, and only when the next
            // level is a tower. The second argument is false here, whereas construction passes
            // HasSectionBuilding.
            if (!data.HasPlaceElementData)
            {
                if (_towerPlaceDataRO.HasComponent(data.NextLevelEntityPrefab))
                {
                    TowerPlacesUtility.InitializePlaceReference(_changeBuffer, newBuildingEntity, false);
                }
                return;
            }
            
            // The old-to-new pair is recorded only for towers that actually have places.
            _towerUpgradeResolveMap.Add(data.BuildingEntity, newBuildingEntity);
            
            var nextTowerPlace = _towerPlaceDataRO[data.NextLevelEntityPrefab];
            ref var placeBase = ref nextTowerPlace.Blob.Value;
            
            // The existing place entity is kept and re-linked both ways: the new tower gets the
            // old reference, and the place entity's PlaceTowerReference now points at the new
            // tower.
            var reference = _towerPlacesUtility.GetPlaceReference(data.BuildingEntity);
            _changeBuffer.AddComponent(newBuildingEntity, reference);
            _changeBuffer.SetComponent(reference.Value, new PlaceTowerReference{Value = newBuildingEntity});

            var metadata = _towerPlacesUtility.GetPlacesMetadata(data.BuildingEntity);
            // Without metadata there is nothing to lay out, so the re-link above is the whole
            // change.
            if (metadata.IsEmpty) return;

            // Positions are rewritten in the place buffer reached through the old building, so
            // each unit keeps its slot by index.
            var places = _towerPlacesUtility.GetWritablePlacesBuffer(data.BuildingEntity);

            // The count and positions come from the next level's place blob, evaluated against the
            // old LocalToWorld (the new tower gets an identical copy) and the stored unit tower
            // size. Indices past the buffer's end get new places. If the new count is smaller,
            // places beyond it are left as they were.
            var nextPositionsSize =
                UnitTowerUtility.GetPositionsSize(ref placeBase, data.LocalToWorldData.Value, metadata.UnitTowerSize);

            for (var placeIndex = 0; placeIndex < nextPositionsSize; placeIndex++)
            {
                var newPosition = UnitTowerUtility.GetPosition(ref placeBase, data.LocalToWorldData.Value, 
                    metadata.UnitTowerSize, placeIndex);
                // A new index has no unit yet, so only an empty place holding the position is
                // appended.
                if (placeIndex >= places.Length)
                {
                    places.Add(new PlaceElement(newPosition));
                }
                else
                {
                    var currentPlace = places[placeIndex];
                    currentPlace.Place = newPosition;
                    places[placeIndex] = currentPlace;
                    
                    var unit = places[placeIndex].Unit;
                    // A unit standing on a moved place is teleported with it and re-bound to the
                    // place entity at the same index.
                    if (unit != Entity.Null)
                    {
                        _changeBuffer.SetComponent(unit, new Translation { Value = newPosition });
                        _changeBuffer.SetComponent(unit, UnitOnTower.Create(reference.Value, placeIndex));
                    }
                }
            }
        }

        private void TriggerParticlesRefresh(ref CurrentInfo data, Entity target)
        {
            _changeBuffer.AddComponent(target, new RefreshParticles());
        }

        /// <summary>
        /// The old level entity is destroyed as a whole through the destroy buffer.
        /// </summary>
        private void DestroyCurrentLevelBuilding(ref CurrentInfo data)
        {
            _destroyBuffer.DestroyEntity(data.BuildingEntity);
        }

        /// <summary>
        /// The flags come from the old level, so a new instance is refreshed whenever the old one
        /// was a food-consuming, max-housemates or produce-speed affector.
        /// </summary>
        private void RefreshBuildingAffector(ref CurrentInfo data, Entity target)
        {
            if (data.IsFoodConsumingAffector || data.IsMaxHousematesAffector || data.IsProduceSpeedAffector)
            {
                _changeBuffer.AddComponent(target, new BuildingAffectorCalculateTask());
            }
        }

        /// <summary>
        /// Houses and burial grounds get clear and calculate tasks for both food-consuming and
        /// max-housemates modifiers. Producers get the produce-speed pair. All four or two tags are
        /// added together in the same buffer.
        /// </summary>
        private void RefreshBuildingModifiers(ref CurrentInfo data, Entity target)
        {
            if (data.ShouldCheckModifiers)
            {
                _changeBuffer.AddComponent(target, new BuildingFoodConsumingModifiersClearTask());
                _changeBuffer.AddComponent(target, new BuildingMaxHousematesModifiersClearTask());
                _changeBuffer.AddComponent(target, new BuildingFoodConsumingModifiersCalculateTask());
                _changeBuffer.AddComponent(target, new BuildingMaxHousematesModifiersCalculateTask());
            }

            if (data.IsProducer)
            {
                _changeBuffer.AddComponent(target, new BuildingProduceSpeedModifiersClearTask());
                _changeBuffer.AddComponent(target, new BuildingProduceSpeedModifiersCalculateTask());
            }
        }

        /// <summary>
        /// Only entities with TowerPlace request a fog recalculation, and only on upgrade.
        /// </summary>
        private void RefreshTowerFogAffect(ref CurrentInfo data, Entity target)
        {
            if (!data.IsTower) return;
            _changeBuffer.AddComponent(target, new UpdateFogAffectTask());
        }

        /// <summary>
        /// After a construction finishes, each worker with a LocalToWorld gets a view switch
        /// request for its trade. Workers without LocalToWorld are skipped.
        /// </summary>
        private void RefreshWorkersViewAfterConstruction(ref CurrentInfo data)
        {
            if (!data.IsConstruction) return;
            if (!data.HasWorkerPlace) return;

            for (var placeIndex = 0; placeIndex < data.WorkerPlace.Length; placeIndex++)
            {
                var workerEntity = data.WorkerPlace[placeIndex].Worker;

                if (_localToWorldDataRO.HasComponent(workerEntity))
                {
                    // Workers are highlighted at their current position only when the finished
                    // building is selected.
                    if (data.IsSelected)
                    {
                        _highlightUtility.Highlight(workerEntity,
                            _localToWorldDataRO[workerEntity].Position,
                            _changeBuffer);
                    }

                    // Citizen is read for every worker that passed the check above, so such
                    // workers must carry it.
                    var isMan = _citizenDataRO[workerEntity].isMan;
                    var viewSwitchRequest =
                        _citizensViewUtility.GetViewSwitchReference(EnumsStorage.CitizenType.Unemployed, isMan);
                    // The default is the Unemployed view. The else-if chain picks the first
                    // matching building flag, so a building with several flags uses the earliest
                    // one in the chain.
                    if (data.IsForesterHouse)
                    {
                        viewSwitchRequest =
                            _citizensViewUtility.GetViewSwitchReference(EnumsStorage.CitizenType.Forester,
                                isMan);
                    }
                    else if (data.IsGravediggerHouse)
                    {
                        viewSwitchRequest =
                            _citizensViewUtility.GetViewSwitchReference(EnumsStorage.CitizenType.Gravedigger,
                                isMan);
                    }
                    else if (data.IsBuilderHouse)
                    {
                        viewSwitchRequest =
                            _citizensViewUtility.GetViewSwitchReference(EnumsStorage.CitizenType.Builder, isMan);
                        // This runs once per worker, so a builder house with three workers queues
                        // three radius-indicator trigger entities.
                        _changeBuffer.AddComponent<TriggerRadiusIndicatorBuilders>(
                            _changeBuffer.CreateEntity());
                    }
                    else if (data.IsSawmillHouse)
                    {
                        viewSwitchRequest =
                            _citizensViewUtility.GetViewSwitchReference(EnumsStorage.CitizenType.Woodcutter,
                                isMan);
                    }
                    else if (data.IsBerryPickerHouse)
                    {
                        viewSwitchRequest =
                            _citizensViewUtility.GetViewSwitchReference(EnumsStorage.CitizenType.BerryPicker,
                                isMan);
                    }
                    else if (data.IsFarm)
                    {
                        viewSwitchRequest =
                            _citizensViewUtility.GetViewSwitchReference(EnumsStorage.CitizenType.Farmer, isMan);
                    }
                    else if (data.IsIronMine)
                    {
                        viewSwitchRequest =
                            _citizensViewUtility.GetViewSwitchReference(EnumsStorage.CitizenType.Steelmaker,
                                isMan);
                    }
                    else if (data.IsSoulMine)
                    {
                        viewSwitchRequest =
                            _citizensViewUtility.GetViewSwitchReference(
                                EnumsStorage.CitizenType.SoulBlacksmith, isMan);
                    }
                    else if (data.IsStoneMine)
                    {
                        viewSwitchRequest =
                            _citizensViewUtility.GetViewSwitchReference(EnumsStorage.CitizenType.StoneCutter,
                                isMan);
                    }
                    else if (data.IsFisherHouse)
                    {
                        viewSwitchRequest =
                            _citizensViewUtility.GetViewSwitchReference(EnumsStorage.CitizenType.Fisher, isMan);
                    }
                    else if (data.IsHospital)
                    {
                        viewSwitchRequest =
                            _citizensViewUtility.GetViewSwitchReference(EnumsStorage.CitizenType.Doctor, isMan);
                    }
                    else if (data.IsWorkShop)
                    {
                        viewSwitchRequest =
                            _citizensViewUtility.GetViewSwitchReference(EnumsStorage.CitizenType.WorkShopWorker,
                                isMan);
                    }
                    else if (data.IsUniversity)
                    {
                        viewSwitchRequest =
                            _citizensViewUtility.GetViewSwitchReference(EnumsStorage.CitizenType.Researcher,
                                isMan);
                    }
                    else if (data.IsTavern)
                    {
                        viewSwitchRequest =
                            _citizensViewUtility.GetViewSwitchReference(EnumsStorage.CitizenType.InnKeeper,
                                isMan);
                    }
                    
                    _changeBuffer.AddComponent(workerEntity, viewSwitchRequest);
                }
            }
        }

        /// <summary>
        /// Adds the finished object id and walks PreviousLevel back through the prefab map, adding
        /// each earlier id. Example: a level 3 prefab that lists level 2, which lists level 1, adds
        /// all three ids. Repairs add nothing.
        /// </summary>
        private void RefreshCompleteBuildingsResearchMap(ref CurrentInfo data, Entity completedBuilding)
        {
            if (data.IsRepair) return;

            var objectId = _objectIdDataRO[completedBuilding].value;
            _completedBuildings.Add(objectId);

            while (_previousLevelDataRO.HasComponent(completedBuilding))
            {
                objectId = _previousLevelDataRO[completedBuilding].objectId;
                _completedBuildings.Add(objectId);
                // The walk ends only at a prefab without PreviousLevel. Each listed object id must
                // resolve in the prefab map.
                completedBuilding = _prefabsMap[objectId];
            }
        }

        /// <summary>
        /// The message is sent by creating a standalone entity that carries a
        /// UIBridgeCommandPredefinedWarning.
        /// </summary>
        private void TownHallUpgradeCompleteShowMessage()
        {
            _changeBuffer.AddComponent(_changeBuffer.CreateEntity(),
                new UIBridgeCommandPredefinedWarning {messageType = EnumsStorage.PredefinedWarningMessageType.TownHallUpgraded});
        }

        /// <summary>
        /// Gives a freshly built tower its place reference, passing whether the tower is a section
        /// building.
        /// </summary>
        private void InitializeTowerPlacesAfterConstruction(ref CurrentInfo data)
        {
            if (!data.IsTower) return;
            TowerPlacesUtility.InitializePlaceReference(_changeBuffer, data.BuildingEntity, data.HasSectionBuilding);
        }

        /// <summary>
        /// Strips the work-state components from the entity. ConstructionWorkCollector is always
        /// removed, so the entity leaves this job's query unless another system adds it back.
        /// </summary>
        private void RemoveConstructionProcessComponents(ref CurrentInfo data)
        {
            ResetProgressBar(ref data);

            if (data.IsUpgrade)
            {
                _changeBuffer.RemoveComponent<InUpgrade>(data.BuildingEntity);
            }

            if (data.IsConstruction)
            {
                _changeBuffer.RemoveComponent<InConstruction>(data.BuildingEntity);
            }

            if (data.IsRepair)
            {
                _changeBuffer.RemoveComponent<InRepair>(data.BuildingEntity);
            }

            if (data.IsConstructionOnPause)
            {
                _changeBuffer.RemoveComponent<ConstructionOnPause>(data.BuildingEntity);
            }

            // Progress stays while a training queue exists, the same exception ResetProgressBar
            // makes.
            if (data.HasProgress && !data.HasUnitTrainingProcess)
            {
                _changeBuffer.RemoveComponent<Progress>(data.BuildingEntity);
            }

            _changeBuffer.RemoveComponent<ConstructionWorkCollector>(data.BuildingEntity);
        }

        /// <summary>
        /// Zeroes the progress bar directly through the lookup. A bar that shows unit training is
        /// left alone.
        /// </summary>
        private void ResetProgressBar(ref CurrentInfo data)
        {
            if (!data.HasProgressBar || data.HasUnitTrainingProcess) return;
            var bar = _barFillPercentDataRW[data.ProgressBarEntity];
            bar.Value = 0;
            _barFillPercentDataRW[data.ProgressBarEntity] = bar;
        }

        /// <summary>
        /// Only construction and upgrade clear playing audio; repairs leave it running.
        /// </summary>
        private void RemoveConstructionAudioProcess(ref CurrentInfo data)
        {
            if (data.IsRepair)
            {
                return;
            }

            if (data.HasPlayingAudio)
            {
                _changeBuffer.AddComponent<ClearPlayingAudioSourceTask>(data.BuildingEntity);
            }
        }

        /// <summary>
        /// Handles a collector that is not Done. Construction starts once; after that, health,
        /// progress and fill visuals are updated on every run that reaches here.
        /// </summary>
        private void ProcessConstructionProgress(ref CurrentInfo data,
            ref ConstructionWorkCollector constructionWorkCollector)
        {
            // BeginConstruction is entered when Started is set and InProgress is not. Because it
            // sets InProgress, it runs only once per collector.
            if (constructionWorkCollector.IsBitSet(EnumsStorage.ConstructionState.Started) &&
                !constructionWorkCollector.IsBitSet(EnumsStorage.ConstructionState.InProgress))
            {
                BeginConstruction(ref data, ref constructionWorkCollector);
            }

            UpdateHealthBar(ref data);
            UpdateProgress(ref data);
            UpdateFillable(ref data);
        }

        /// <summary>
        /// Marks work as begun, requests the construction dust helper, and for a fresh construction
        /// activates the building's obstacles and its wall-merge parts.
        /// </summary>
        private void BeginConstruction(ref CurrentInfo data,
            ref ConstructionWorkCollector constructionWorkCollector)
        {
            constructionWorkCollector.SetBit(EnumsStorage.ConstructionState.InProgress);

            // The dust request is skipped only in immediate construction for non-repairs; repairs
            // always get it.
            if (!_immediateConstruction || data.IsRepair)
            {
                var infoEntity = _changeBuffer.CreateEntity(_dustConstructionRequestArchetype);
                _changeBuffer.SetComponent(infoEntity,
                    new ConstructionHelperRequest {reference = data.BuildingEntity});
            }

            // Upgrades and repairs stop here. Their obstacles were not switched off by
            // construction, so there is nothing to re-enable.
            if (!data.IsConstruction) return;
            if (!data.HasLinkedEntityGroup) return;

            for (var childIndex = 0; childIndex < data.LinkedEntityGroup.Length; childIndex++)
            {
                var children = data.LinkedEntityGroup[childIndex].Value;
                if (_navigationObstacleBaseDataRO.HasComponent(children))
                {
                    // Navigation obstacles are enabled by removing InternalDisable. The only
                    // exception is a gate's wing navigation child while the gate is open, so an
                    // open gate does not block its own passage.
                    if (!data.IsGate || data.GateWingNavEntity != children || !data.GateStateData.opened)
                    {
                        _changeBuffer.RemoveComponent<InternalDisable>(children);
                    }
                }

                // Projectile obstacles are switched on, and their ground AABB is computed from the
                // child's current world matrix.
                if (_projectileObstacleBaseDataRO.HasComponent(children))
                {
                    var obstacle = _projectileObstacleBaseDataRO[children];
                    obstacle.enabled = true;
                    obstacle.CalculateWorldSpaceGroundAABB(_localToWorldDataRO[children].Value);
                    _changeBuffer.SetComponent(children, obstacle);
                }
            }

            // Children of each wall merge entity get the same obstacle activation, without the
            // gate exception.
            if (!data.HasWallMergeGroup) return;
            for (var mergeIndex = 0; mergeIndex < data.WallMergeGroup.Length; mergeIndex++)
            {
                var mergeEntity = data.WallMergeGroup[mergeIndex].MergeEntity;
                if (_childBufferRO.HasComponent(mergeEntity))
                {
                    var mergeChildren = _childBufferRO[mergeEntity];
                    for (var index = 0; index < mergeChildren.Length; index++)
                    {
                        var childEntity = mergeChildren[index].Value;
                        if (_navigationObstacleBaseDataRO.HasComponent(childEntity))
                        {
                            _changeBuffer.RemoveComponent<InternalDisable>(childEntity);
                        }

                        if (_projectileObstacleBaseDataRO.HasComponent(childEntity))
                        {
                            var obstacle = _projectileObstacleBaseDataRO[childEntity];
                            obstacle.enabled = true;
                            obstacle.CalculateWorldSpaceGroundAABB(_localToWorldDataRO[childEntity].Value);
                            _changeBuffer.SetComponent(childEntity, obstacle);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the clamped health fraction into the bar. Example: 150 of 200 gives 0.75. When
        /// the fraction reaches 1, Damaged is removed; because of the clamp this also covers health
        /// above the maximum.
        /// </summary>
        private void UpdateHealthBar(ref CurrentInfo data)
        {
            if (data.IsUpgrade) return;
            if (!data.HasHealthBar) return;
            var bar = _barFillPercentDataRW[data.HealthBarEntity];
            bar.Value = data.CurrentHealthPercent;
            _barFillPercentDataRW[data.HealthBarEntity] = bar;

            _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Health);
            if (data.CurrentHealthPercent >= 1 && data.HasDamaged)
            {
                _changeBuffer.RemoveComponent<Damaged>(data.BuildingEntity);
            }
        }

        /// <summary>
        /// Writes the clamped work fraction as both Progress and progress bar fill, so both show 0
        /// to 1 rather than raw work. Example: 30 of 120 gives 0.25. Repairs skip this and report
        /// only through health.
        /// </summary>
        private void UpdateProgress(ref CurrentInfo data)
        {
            if (data.IsRepair) return;
            if (!data.HasProgress) return;
            _changeBuffer.SetComponent(data.BuildingEntity,
                new Progress {Value = data.CurrentWorkAmountDone});

            _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Progress);

            if (!data.HasProgressBar) return;
            var bar = _barFillPercentDataRW[data.ProgressBarEntity];
            bar.Value = data.CurrentWorkAmountDone;
            _barFillPercentDataRW[data.ProgressBarEntity] = bar;
        }

        /// <summary>
        /// For a fresh construction, the work fraction is pushed into Fillable on linked children
        /// and on wall merge entities, so their fill follows the work. On finish it is called once
        /// more with the final fraction.
        /// </summary>
        private void UpdateFillable(ref CurrentInfo data)
        {
            if (!data.IsConstruction) return;
            if (!data.HasLinkedEntityGroup) return;
            for (var childIndex = 0; childIndex < data.LinkedEntityGroup.Length; childIndex++)
            {
                var children = data.LinkedEntityGroup[childIndex].Value;
                if (_fillableDataRO.HasComponent(children))
                {
                    _changeBuffer.SetComponent(children, new Fillable()
                    {
                        Value = data.CurrentWorkAmountDone
                    });
                }
            }
            
            if (!data.HasWallMergeGroup) return;
            for (var mergeIndex = 0; mergeIndex < data.WallMergeGroup.Length; mergeIndex++)
            {
                var mergeEntity = data.WallMergeGroup[mergeIndex].MergeEntity;
                if (_fillableDataRO.HasComponent(mergeEntity))
                {
                    _changeBuffer.SetComponent(mergeEntity, new Fillable()
                    {
                        Value = data.CurrentWorkAmountDone
                    });
                }
            }
        }

        /// <summary>
        /// Mirrors the old building's process visual state onto the next-level prefab just before
        /// it is copied. Nothing is done if the prefab has no visual state.
        /// </summary>
        private void ChangeAnimationState(ref CurrentInfo data)
        {
            if (!data.HasVisualState) return;
            if (!_buildingProcessVisualStateDataRO.HasComponent(data.NextLevelEntityPrefab)) return;
            if (_buildingProcessVisualStateDataRO[data.BuildingEntity].enabled)
            {
                _buildingProcessVisualsUtility.Enable(data.NextLevelEntityPrefab, _changeBuffer);
            }
            else
            {
                _buildingProcessVisualsUtility.Disable(data.NextLevelEntityPrefab, _changeBuffer);
            }
        }

        /// <summary>
        /// Puts the prefab's visual state back to disabled after the copy, whatever it was mirrored
        /// to.
        /// </summary>
        private void ResetAnimationState(ref CurrentInfo data)
        {
            if (!data.HasVisualState) return;
            if (!_buildingProcessVisualStateDataRO.HasComponent(data.NextLevelEntityPrefab)) return;
            _buildingProcessVisualsUtility.Disable(data.NextLevelEntityPrefab, _changeBuffer);
        }

        /// <summary>
        /// Copies the old building's selection onto the prefab, so the new instance is created
        /// selected and its selection entity is shown as Selected. RemoveSelected undoes both after
        /// the copy.
        /// </summary>
        private void AddSelected(ref CurrentInfo data, Entity prefab)
        {
            if (!data.IsSelected) return;
            if (!_selectableDataRO.HasComponent(prefab)) return;
            var selectionEntity = _selectableDataRO[prefab].selectionEntity;
            _changeBuffer.AddComponent<Selected>(prefab);
            _changeBuffer.SetComponent(selectionEntity, SelectableState.Selected);
        }

        private void RemoveSelected(ref CurrentInfo data, Entity prefab)
        {
            if (!data.IsSelected) return;
            if (!_selectableDataRO.HasComponent(prefab)) return;
            var selectionEntity = _selectableDataRO[prefab].selectionEntity;
            _changeBuffer.RemoveComponent<Selected>(prefab);
            _changeBuffer.SetComponent(selectionEntity, SelectableState.Deselected);
        }

        /// <summary>
        /// Shows a HideWhileBuild part by removing Disabled.
        /// </summary>
        private void RemoveHideWhileBuild(ref CurrentInfo data, Entity children)
        {
            if (!_hideWhileBuildDataRO.HasComponent(children)) return;
            _changeBuffer.RemoveComponent<Disabled>(children);
        }
        
        /// <summary>
        /// Hides a HideWhileBuild part again by adding Disabled.
        /// </summary>
        private void SetHideWhileBuild(ref CurrentInfo data, Entity children)
        {
            if (!_hideWhileBuildDataRO.HasComponent(children)) return;
            _changeBuffer.AddComponent<Disabled>(children);
        }
        
        /// <summary>
        /// Activates a prefab child's projectile obstacle for the copy. The AABB is computed from
        /// the child's local Translation and Rotation at scale 1, pushed through the old building's
        /// world matrix. That is the pose the copy gets once its transforms are copied from the old
        /// building.
        /// </summary>
        private void SetProjectileObstacle(ref CurrentInfo data, Entity children)
        {
            if (!_projectileObstacleBaseDataRO.HasComponent(children)) return;
            var obstacle = _projectileObstacleBaseDataRO[children];
            obstacle.enabled = true;
            var childTransform = float4x4.TRS(_translationDataRO[children].Value, _rotationDataRO[children].Value, 1);
            childTransform = math.mul(data.LocalToWorldData.Value, childTransform);
            obstacle.CalculateWorldSpaceGroundAABB(childTransform);
            _changeBuffer.SetComponent(children, obstacle);
        }
        
        /// <summary>
        /// Turns the prefab child's obstacle back off and zeroes its AABB. The prefab always ends
        /// with inactive obstacles, whatever their values were before.
        /// </summary>
        private void RestoreProjectileObstacle(ref CurrentInfo data, Entity children)
        {
            if (!_projectileObstacleBaseDataRO.HasComponent(children)) return;
            var obstacle = _projectileObstacleBaseDataRO[children];
            obstacle.enabled = false;
            obstacle.worldSpaceGroundAABB = 0;
            _changeBuffer.SetComponent(children, obstacle);
        }

        /// <summary>
        /// Shows a HideAfterBuild part by removing Disabled; used when restoring the prefab.
        /// </summary>
        private void RemoveHideAfterBuild(ref CurrentInfo data, Entity children)
        {
            if (!_hideAfterBuildDataRO.HasComponent(children)) return;
            _changeBuffer.RemoveComponent<Disabled>(children); 
        }
        
        /// <summary>
        /// Hides a HideAfterBuild part by adding Disabled; used both on finished constructions and
        /// on the prefab before copying.
        /// </summary>
        private void SetHideAfterBuild(ref CurrentInfo data, Entity children)
        {
            if (!_hideAfterBuildDataRO.HasComponent(children)) return;
            _changeBuffer.AddComponent<Disabled>(children); 
        }

        /// <summary>
        /// A snapshot shared by all the helper methods for one batch. Flags from batchInChunk.Has
        /// are fixed for the batch, while entity data, buffers and derived fractions are refreshed
        /// by InitPerEntityData for each entity. It is passed by ref, so helpers read it without
        /// copying this large struct.
        /// </summary>
        private struct CurrentInfo
        {
            /// <summary>
            /// Wraps _changeBuffer for IndicatorsUtility calls that take this command wrapper
            /// instead of a raw buffer.
            /// </summary>
            public CommandBufferCommands ChangeBufferCommands;
            private ResourceSourceReference _resourceSourceReferenceData;
            private IndicatorReference _indicatorReferenceData;
            private LinkFlagReference _linkFlagReferenceData;
            private WorkersEmployment _workersEmploymentData;
            private BurialGroundBase _burialGroundBaseData;
            private SectionSkinning _sectionSkinningData;
            private OilTrapBase _oilTrapBaseData;
            private WorkTargetLink _workTargetLinkData;
            private BuildingBase _buildingBaseData;
            private LocalToWorld _localToWorldData;
            private StoneStorage _stoneStorageData;
            private Translation _translationData;
            private Orientation _orientationData;
            private WoodStorage _woodStorageData;
            private BonesStorage _bonesStorageData;
            private IronStorage _ironStorageData;
            private FoodStorage _foodStorageData;
            private UnitTrainer _unitTrainerData;
            private SquadMarker _squadMarkerData;
            private WorkRadius _workRadiusData;
            private GateState _gateStateData;
            private Rotation _rotationData;
            private float _currentHealthPercent;
            private float _currentWorkAmountDone;
            private Entity _buildingEntity;
            private Entity _nextLevelEntityPrefab;
            private Entity _progressBarEntity;
            private Entity _healthBarEntity;
            private Entity _gateWingNavEntity;
            private DynamicBuffer<UnitTrainingProcess> _unitTrainingProcess;
            private DynamicBuffer<LinkedEntityGroup> _linkedEntityGroup;
            private DynamicBuffer<FarmFieldElement> _farmFieldElement;
            private DynamicBuffer<WallMergeGroup> _wallMergeGroup;
            private DynamicBuffer<WorkerPlace> _workerPlace;
            private DynamicBuffer<Housemate> _housemateData;
            private DynamicBuffer<Child> _child;
            /// <summary>
            /// Unlike the readonly flags, these two are set for each entity in InitPerEntityData:
            /// place data through the tower places utility, wall merge through the buffer lookup.
            /// </summary>
            private bool _hasPlaceElementData, _hasWallMergeGroup;
            private readonly bool _hasResourceSourceReference;
            private readonly bool _isFoodConsumingAffector;
            private readonly bool _isMaxHousematesAffector;
            private readonly bool _isProduceSpeedAffector;
            private readonly bool _hasSourceResourceEmpty;
            private readonly bool _hasUnitTrainingProcess;
            private readonly bool _hasHighlighterEnabled;
            private readonly bool _hasIndicatorReference;
            private readonly bool _isConstructionOnPause;
            private readonly bool _hasWorkersEmployment;
            private readonly bool _hasLinkedEntityGroup;
            private readonly bool _hasLinkFlagReference;
            private readonly bool _shouldCheckModifiers;
            private readonly bool _hasStoneRestriction;
            private readonly bool _hasWoodRestriction;
            private readonly bool _isBerryPickerHouse;
            private readonly bool _isGravediggerHouse;
            private readonly bool _hasIronRestriction;
            private readonly bool _hasSectionBuilding;
            private readonly bool _hasSectionSkinning;
            private readonly bool _hasOilTrapBase;
            private readonly bool _hasWorkTargetLink;
            private readonly bool _hasIsFullStorage;
            private readonly bool _hasPlayingAudio;
            private readonly bool _isForesterHouse;
            private readonly bool _hasStoneStorage;
            private readonly bool _hasVisualState;
            private readonly bool _isBuilderHouse;
            private readonly bool _isSawmillHouse;
            private readonly bool _hasWorkerPlace;
            private readonly bool _hasProgressBar;
            private readonly bool _isConstruction;
            private readonly bool _isBurialGround;
            private readonly bool _hasWoodStorage;
            private readonly bool _hasBonesStorage;
            private readonly bool _hasIronStorage;
            private readonly bool _hasFoodStorage;
            private readonly bool _hasUnitTrainer;
            private readonly bool _hasSquadMarker;
            private readonly bool _hasArmyLimiter;
            private readonly bool _hasWorkRadius;
            private readonly bool _isFisherHouse;
            private readonly bool _hasHealthBar;
            private readonly bool _isUniversity;
            private readonly bool _hasProgress;
            private readonly bool _isStoneMine;
            private readonly bool _isSelected;
            private readonly bool _isHospital;
            private readonly bool _isWorkShop;
            private readonly bool _isIronMine;
            private readonly bool _isSoulMine;
            private readonly bool _hasDamaged;
            private readonly bool _isProducer;
            private readonly bool _isTownHall;
            private readonly bool _isUpgrade;
            private readonly bool _hasChild;
            private readonly bool _isTavern;
            private readonly bool _isRepair;
            private readonly bool _hasResearchAffectedData;
            private readonly bool _hasOverrideNextLevel;
            private readonly bool _isHouse;
            private readonly bool _isTower;
            private readonly bool _isGate;
            private readonly bool _isFarm;

            /// <summary>
            /// These accessors hold meaningful values only when the matching Has or Is flag is
            /// true; otherwise they keep the default assigned in the constructor.
            /// </summary>
            public ResourceSourceReference ResourceSourceReferenceData => _resourceSourceReferenceData;

            public IndicatorReference IndicatorReferenceData => _indicatorReferenceData;

            public LinkFlagReference LinkFlagReferenceData => _linkFlagReferenceData;

            public WorkersEmployment WorkersEmploymentData => _workersEmploymentData;

            public BurialGroundBase BurialGroundBaseData => _burialGroundBaseData;

            public SectionSkinning SectionSkinningData => _sectionSkinningData;

            public OilTrapBase OilTrapBaseData => _oilTrapBaseData;

            public WorkTargetLink WorkTargetLinkData => _workTargetLinkData;

            public BuildingBase BuildingBaseData => _buildingBaseData;

            public LocalToWorld LocalToWorldData => _localToWorldData;

            public StoneStorage StoneStorageData => _stoneStorageData;

            public Translation TranslationData => _translationData;

            public Orientation OrientationData => _orientationData;

            public WoodStorage WoodStorageData => _woodStorageData;

            public BonesStorage BonesStorageData => _bonesStorageData;

            public IronStorage IronStorageData => _ironStorageData;

            public FoodStorage FoodStorageData => _foodStorageData;

            public UnitTrainer UnitTrainerData => _unitTrainerData;

            public SquadMarker SquadMarkerData => _squadMarkerData;

            public WorkRadius WorkRadiusData => _workRadiusData;

            public GateState GateStateData => _gateStateData;

            public Rotation RotationData => _rotationData;

            /// <summary>
            /// Both fractions are clamped to the range 0 to 1 in InitPerEntityData.
            /// </summary>
            public float CurrentHealthPercent => _currentHealthPercent;

            public float CurrentWorkAmountDone => _currentWorkAmountDone;

            public Entity BuildingEntity => _buildingEntity;

            /// <summary>
            /// Entity.Null unless the chunk is an upgrade; InitPerEntityData resolves it only for
            /// upgrades.
            /// </summary>
            public Entity NextLevelEntityPrefab => _nextLevelEntityPrefab;

            public Entity ProgressBarEntity => _progressBarEntity;

            public Entity HealthBarEntity => _healthBarEntity;

            public Entity GateWingNavEntity => _gateWingNavEntity;

            public DynamicBuffer<UnitTrainingProcess> UnitTrainingProcess => _unitTrainingProcess;

            public DynamicBuffer<LinkedEntityGroup> LinkedEntityGroup => _linkedEntityGroup;

            public DynamicBuffer<FarmFieldElement> FarmFieldElement => _farmFieldElement;

            public DynamicBuffer<WallMergeGroup> WallMergeGroup => _wallMergeGroup;

            public DynamicBuffer<WorkerPlace> WorkerPlace => _workerPlace;

            public DynamicBuffer<Housemate> HousemateData => _housemateData;

            public DynamicBuffer<Child> Child => _child;

            public readonly bool HasResourceSourceReference => _hasResourceSourceReference;

            public readonly bool IsFoodConsumingAffector => _isFoodConsumingAffector;

            public readonly bool IsMaxHousematesAffector => _isMaxHousematesAffector;

            public readonly bool IsProduceSpeedAffector => _isProduceSpeedAffector;

            public readonly bool HasSourceResourceEmpty => _hasSourceResourceEmpty;

            public readonly bool HasUnitTrainingProcess => _hasUnitTrainingProcess;

            public readonly bool HasHighlighterEnabled => _hasHighlighterEnabled;

            public readonly bool HasIndicatorReference => _hasIndicatorReference;

            public readonly bool IsConstructionOnPause => _isConstructionOnPause;

            public readonly bool HasWorkersEmployment => _hasWorkersEmployment;

            public readonly bool HasLinkedEntityGroup => _hasLinkedEntityGroup;

            public readonly bool HasLinkFlagReference => _hasLinkFlagReference;

            public readonly bool HasPlaceElementData => _hasPlaceElementData;

            public readonly bool ShouldCheckModifiers => _shouldCheckModifiers;

            public readonly bool HasStoneRestriction => _hasStoneRestriction;

            public readonly bool HasWoodRestriction => _hasWoodRestriction;

            public readonly bool IsBerryPickerHouse => _isBerryPickerHouse;

            public readonly bool IsGravediggerHouse => _isGravediggerHouse;

            public readonly bool HasIronRestriction => _hasIronRestriction;

            public readonly bool HasSectionBuilding => _hasSectionBuilding;

            public readonly bool HasSectionSkinning => _hasSectionSkinning;

            public readonly bool HasOilTrapBase => _hasOilTrapBase;

            public readonly bool HasWallMergeGroup => _hasWallMergeGroup;

            public readonly bool HasWorkTargetLink => _hasWorkTargetLink;

            public readonly bool HasIsFullStorage => _hasIsFullStorage;

            public readonly bool HasPlayingAudio => _hasPlayingAudio;

            public readonly bool IsForesterHouse => _isForesterHouse;

            public readonly bool HasStoneStorage => _hasStoneStorage;

            public readonly bool HasVisualState => _hasVisualState;

            public readonly bool IsBuilderHouse => _isBuilderHouse;

            public readonly bool IsSawmillHouse => _isSawmillHouse;

            public readonly bool HasWorkerPlace => _hasWorkerPlace;

            public readonly bool HasProgressBar => _hasProgressBar;

            public readonly bool IsConstruction => _isConstruction;

            public readonly bool IsBurialGround => _isBurialGround;

            public readonly bool HasWoodStorage => _hasWoodStorage;

            public readonly bool HasBonesStorage => _hasBonesStorage;

            public readonly bool HasIronStorage => _hasIronStorage;

            public readonly bool HasFoodStorage => _hasFoodStorage;

            public readonly bool HasUnitTrainer => _hasUnitTrainer;

            public readonly bool HasSquadMarker => _hasSquadMarker;

            public readonly bool HasArmyLimiter => _hasArmyLimiter;

            public readonly bool HasWorkRadius => _hasWorkRadius;

            public readonly bool IsFisherHouse => _isFisherHouse;

            public readonly bool HasHealthBar => _hasHealthBar;

            public readonly bool IsUniversity => _isUniversity;

            public readonly bool HasProgress => _hasProgress;

            public readonly bool IsStoneMine => _isStoneMine;

            public readonly bool IsSelected => _isSelected;

            public readonly bool IsHospital => _isHospital;

            public readonly bool IsWorkShop => _isWorkShop;

            public readonly bool IsIronMine => _isIronMine;

            public readonly bool IsSoulMine => _isSoulMine;

            public readonly bool HasDamaged => _hasDamaged;

            public readonly bool IsProducer => _isProducer;

            public readonly bool IsTownHall => _isTownHall;

            public readonly bool IsUpgrade => _isUpgrade;

            public readonly bool HasChild => _hasChild;

            public readonly bool IsTavern => _isTavern;

            public readonly bool IsRepair => _isRepair;

            public readonly bool IsHouse => _isHouse;

            public readonly bool IsTower => _isTower;

            public readonly bool IsGate => _isGate;
            
            public readonly bool IsFarm => _isFarm;

            /// <summary>
            /// Computes every chunk flag once per batch. A C# struct constructor must assign every
            /// field, hence the explicit defaults below for the values InitPerEntityData fills
            /// later.
            /// </summary>
            public CurrentInfo(ref ProcessConstructionChangesJob jobData, ArchetypeChunk batchInChunk)
            {
                ChangeBufferCommands = new CommandBufferCommands(jobData._changeBuffer);
                _hasResearchAffectedData =
                    batchInChunk.Has(jobData._researchAffectedDataHandleRO);
                _hasOverrideNextLevel = batchInChunk.Has(jobData._overrideNextLevelHandleRO);
                // A building counts as a producer if it has either ProducerBase or
                // ResourceGatheringTime. This controls the produce-speed modifier refresh.
                _isProducer = batchInChunk.Has(jobData._producerBaseHandleRO) ||
                              batchInChunk.Has(jobData._resourceGatheringTimeHandleRO);
                _hasResourceSourceReference = batchInChunk.Has(jobData._resourceSourceReferenceHandleRO);
                _isFoodConsumingAffector = batchInChunk.Has(jobData._foodConsumingAffectorHandleRO);
                _isMaxHousematesAffector = batchInChunk.Has(jobData._maxHousematesAffectorHandleRO);
                _isProduceSpeedAffector = batchInChunk.Has(jobData._produceSpeedAffectorHandleRO);
                _hasSourceResourceEmpty = batchInChunk.Has(jobData._sourceResourceEmptyHandleRO);
                _hasUnitTrainingProcess = batchInChunk.Has(jobData._unitTrainingProcessBufferHandleRO);
                _hasIndicatorReference = batchInChunk.Has(jobData._indicatorReferenceHandleRO);
                _hasHighlighterEnabled = batchInChunk.Has(jobData._highlighterEnabledHandleRO);
                _isConstructionOnPause = batchInChunk.Has(jobData._constructionOnPauseHandleRO);
                _hasWorkersEmployment = batchInChunk.Has(jobData._workersEmploymentHandleRO);
                _hasLinkedEntityGroup = batchInChunk.Has(jobData._linkedEntityGroupBufferHandleRO);
                _hasLinkFlagReference = batchInChunk.Has(jobData._linkFlagReferenceHandleRO);
                _hasStoneRestriction = batchInChunk.Has(jobData._stoneRestrictionHandleRO);
                // Houses and burial grounds both trigger the food-consuming and max-housemates
                // modifier refresh.
                _shouldCheckModifiers = batchInChunk.Has(jobData._houseHandleRO) ||
                                        batchInChunk.Has(jobData._burialGroundBaseHandleRO);
                _hasWoodRestriction = batchInChunk.Has(jobData._woodRestrictionHandleRO);
                _isBerryPickerHouse = batchInChunk.Has(jobData._berryPickerHouseHandleRO);
                _isGravediggerHouse = batchInChunk.Has(jobData._gravediggerHouseHandleRO);
                _hasIronRestriction = batchInChunk.Has(jobData._ironRestrictionHandleRO);
                _hasSectionBuilding = batchInChunk.Has(jobData._sectionBuildingHandleRO);
                _hasSectionSkinning = batchInChunk.Has(jobData._sectionSkinningHandleRO);
                _hasOilTrapBase = batchInChunk.Has(jobData._oilTrapBaseHandleRO);
                _hasWorkTargetLink = batchInChunk.Has(jobData._workTargetLinkHandleRO);
                _hasIsFullStorage = batchInChunk.Has(jobData._isFullStorageHandleRO);
                _hasPlayingAudio = batchInChunk.Has(jobData._playingAudioSourceHandleRO);
                _isForesterHouse = batchInChunk.Has(jobData._foresterHouseHandleRO);
                _hasStoneStorage = batchInChunk.Has(jobData._stoneStorageHandleRO);
                _hasVisualState = batchInChunk.Has(jobData._buildingProcessVisualStateHandleRO);
                _isBuilderHouse = batchInChunk.Has(jobData._builderHouseHandleRO);
                _isSawmillHouse = batchInChunk.Has(jobData._sawmillHouseHandleRO);
                _hasWorkerPlace = batchInChunk.Has(jobData._workerPlaceBufferHandleRO);
                _hasProgressBar = batchInChunk.Has(jobData._progressBarReferenceHandleRO);
                _isConstruction = batchInChunk.Has(jobData._inConstructionHandleRO);
                _isBurialGround = batchInChunk.Has(jobData._burialGroundBaseHandleRO);
                _hasArmyLimiter = batchInChunk.Has(jobData._armyLimiterHandleRO);
                _hasWoodStorage = batchInChunk.Has(jobData._woodStorageHandleRO);
                _hasBonesStorage = batchInChunk.Has(jobData._bonesStorageHandleRO);
                _hasIronStorage = batchInChunk.Has(jobData._ironStorageHandleRO);
                _hasFoodStorage = batchInChunk.Has(jobData._foodStorageHandleRO);
                _hasUnitTrainer = batchInChunk.Has(jobData._unitTrainerHandleRO);
                _hasSquadMarker = batchInChunk.Has(jobData._squadMarkerHandleRO);
                _hasWorkRadius = batchInChunk.Has(jobData._workRadiusHandleRO);
                _isFisherHouse = batchInChunk.Has(jobData._fisherHouseHandleRO);
                _hasHealthBar = batchInChunk.Has(jobData._healthBarReferenceHandleRO);
                _isUniversity = batchInChunk.Has(jobData._universityHandleRO);
                _hasProgress = batchInChunk.Has(jobData._progressHandleRO);
                _isStoneMine = batchInChunk.Has(jobData._stoneMineHandleRO);
                _isSelected = batchInChunk.Has(jobData._selectedHandleRO);
                _isHospital = batchInChunk.Has(jobData._hospitalBaseHandleRO);
                _isWorkShop = batchInChunk.Has(jobData._workshopHandleRO);
                _isIronMine = batchInChunk.Has(jobData._ironMineHandleRO);
                _isSoulMine = batchInChunk.Has(jobData._soulMineHandleRO);
                _hasDamaged = batchInChunk.Has(jobData._damagedHandleRO);
                _isTownHall = batchInChunk.Has(jobData._townhallHandleRO);
                _isUpgrade = batchInChunk.Has(jobData._inUpgradeHandleRO);
                _hasChild = batchInChunk.Has(jobData._childBufferHandleRO);
                _isTavern = batchInChunk.Has(jobData._tavernHandleRO);
                _isRepair = batchInChunk.Has(jobData._inRepairHandleRO);
                _isHouse = batchInChunk.Has(jobData._houseHandleRO);
                // Having TowerPlace is what makes a building a tower in this job.
                _isTower = batchInChunk.Has(jobData._towerPlaceHandleRO);
                _isGate = batchInChunk.Has(jobData._gateBaseHandleRO);
                _isFarm = batchInChunk.Has(jobData._farmHandleRO);

                _resourceSourceReferenceData = default;
                _indicatorReferenceData = default;
                _linkFlagReferenceData = default;
                _workersEmploymentData = default;
                _burialGroundBaseData = default;
                _sectionSkinningData = default;
                _oilTrapBaseData = default;
                _workTargetLinkData = default;
                _buildingBaseData = default;
                _localToWorldData = default;
                _stoneStorageData = default;
                _translationData = default;
                _orientationData = default;
                _woodStorageData = default;
                _bonesStorageData = default;
                _ironStorageData = default;
                _foodStorageData = default;
                _unitTrainerData = default;
                _squadMarkerData = default;
                _workRadiusData = default;
                _gateStateData = default;
                _rotationData = default;
                _unitTrainingProcess = default;
                _linkedEntityGroup = default;
                _farmFieldElement = default;
                _wallMergeGroup = default;
                _workerPlace = default;
                _housemateData = default;
                _child = default;

                _buildingEntity = Entity.Null;
                _nextLevelEntityPrefab = Entity.Null;
                _progressBarEntity = Entity.Null;
                _healthBarEntity = Entity.Null;
                _gateWingNavEntity = Entity.Null;

                _currentWorkAmountDone = 0;
                _currentHealthPercent = 0;

                _hasPlaceElementData = false;
                _hasWallMergeGroup = false;
            }

            /// <summary>
            /// Overwrites the per-entity fields for the next entity of the batch. Optional values
            /// are copied only when their chunk flag is set, so the default passed in for an absent
            /// component is never stored.
            /// </summary>
            public void InitPerEntityData(ref ProcessConstructionChangesJob jobData, Entity buildingEntity,
                ConstructionWorkCollector constructionWorkCollector,
                Health health, HealthBase healthBase,
                Translation translation, Rotation rotation,
                Orientation orientation, LocalToWorld localToWorld, BuildingBase buildingBase,
                DynamicBuffer<UnitTrainingProcess> unitTrainingProcess,
                DynamicBuffer<LinkedEntityGroup> linkedEntityGroup,
                DynamicBuffer<FarmFieldElement> farmFieldElement,
                DynamicBuffer<WorkerPlace> workerPlace, DynamicBuffer<Housemate> housemateData,
                DynamicBuffer<Child> child,
                OverrideNextLevel overrideNextLevel,
                NextLevelBase nextLevelBase,
                ProgressBarReference progressBarReference,
                HealthBarReference healthBarReference,
                ResearchAffectedData researchAffectedData,
                GateLeafReference gateLeafReference,
                GateState gateState,
                ResourceSourceReference resourceSourceReference,
                WorkTargetLink workTargetLink,
                WorkRadius workRadius,
                WoodStorage woodStorage,
                BonesStorage bonesStorage,
                IronStorage ironStorage,
                StoneStorage stoneStorage,
                FoodStorage foodStorage,
                WorkersEmployment workersEmployment,
                BurialGroundBase burialGroundBase,
                UnitTrainer unitTrainer,
                SquadMarker squadMarker,
                SectionSkinning sectionSkinning,
                OilTrapBase oilTrapBase,
                IndicatorReference indicatorReference,
                LinkFlagReference linkFlagReference)
            {
                _translationData = translation;
                _rotationData = rotation;
                _orientationData = orientation;
                _localToWorldData = localToWorld;
                _buildingEntity = buildingEntity;
                _buildingBaseData = buildingBase;
                if (_hasWorkersEmployment)
                {
                    _workersEmploymentData = workersEmployment;
                }

                if (_isBurialGround)
                {
                    _burialGroundBaseData = burialGroundBase;
                }

                if (_hasLinkFlagReference)
                {
                    _linkFlagReferenceData = linkFlagReference;
                }

                if (_hasResourceSourceReference)
                {
                    _resourceSourceReferenceData = resourceSourceReference;
                }

                if (_hasWorkTargetLink)
                {
                    _workTargetLinkData = workTargetLink;
                }

                if (_hasWorkRadius)
                {
                    _workRadiusData = workRadius;
                }

                if (_hasWoodStorage)
                {
                    _woodStorageData = woodStorage;
                }

                if (_hasBonesStorage)
                {
                    _bonesStorageData = bonesStorage;
                }

                if (_hasIronStorage)
                {
                    _ironStorageData = ironStorage;
                }
                
                if (_hasStoneStorage)
                {
                    _stoneStorageData = stoneStorage;
                }

                if (_hasFoodStorage)
                {
                    _foodStorageData = foodStorage;
                }

                if (_hasUnitTrainer)
                {
                    _unitTrainerData = unitTrainer;
                }

                if (_hasSquadMarker)
                {
                    _squadMarkerData = squadMarker;
                }

                if (_hasSectionSkinning)
                {
                    _sectionSkinningData = sectionSkinning;
                }

                if (_hasOilTrapBase)
                {
                    _oilTrapBaseData = oilTrapBase;
                }

                if (_hasIndicatorReference)
                {
                    _indicatorReferenceData = indicatorReference;
                }

                if (_isFarm)
                {
                    _farmFieldElement = farmFieldElement;
                }

                if (_hasUnitTrainingProcess)
                {
                    _unitTrainingProcess = unitTrainingProcess;
                }

                if (_hasLinkedEntityGroup)
                {
                    _linkedEntityGroup = linkedEntityGroup;
                }

                if (_hasChild)
                {
                    _child = child;
                }

                // Wall merge presence is checked for each entity through the lookup rather than by
                // a chunk flag, and the buffer is read from that lookup.
                if (jobData._wallMergeGroupDataRW.HasComponent(buildingEntity))
                {
                    _hasWallMergeGroup = true;
                    _wallMergeGroup = jobData._wallMergeGroupDataRW[buildingEntity];
                }

                if (_hasWorkerPlace)
                {
                    _workerPlace = workerPlace;
                }

                if (_hasProgressBar)
                {
                    _progressBarEntity = progressBarReference.Bar;
                }

                if (_hasHealthBar)
                {
                    _healthBarEntity = healthBarReference.Bar;
                }

                if (_isGate)
                {
                    _gateWingNavEntity = gateLeafReference.gateWingNavEntity;
                    _gateStateData = gateState;
                }

                if (_isHouse)
                {
                    _housemateData = housemateData;
                }

                // Place presence is asked of the tower places utility for each entity.
                _hasPlaceElementData = jobData._towerPlacesUtility.HasPlaces(buildingEntity);

                // Example: 30 done of 120 required gives 0.25; 130 of 120 is clamped to 1.
                _currentWorkAmountDone = math.clamp(constructionWorkCollector.WorkAmountDone /
                                                    constructionWorkCollector.WorkAmountRequired, 0, 1);

                // The maximum comes from HealthBase unless research supplies
                // ResearchHealthAffectData. Example: 150 current of 200 maximum gives 0.75.
                var targetHealth = healthBase.value.Value;
                if (_hasResearchAffectedData)
                {
                    var affect = researchAffectedData.affect;
                    if (jobData._researchHealthAffectDataDataRO.HasComponent(affect))
                    {
                        targetHealth = jobData._researchHealthAffectDataDataRO[affect].value;
                    }
                }

                _currentHealthPercent = math.clamp(health.currentHealth / targetHealth.maxHealth, 0, 1);

                // Only upgrades resolve a next level. An OverrideNextLevel object id takes
                // priority over the NextLevelBase blob's id, and the prefab map turns the chosen
                // id into the prefab used by every upgrade step.
                if (!_isUpgrade) return;
                var nextLevelObjectId = _hasOverrideNextLevel
                    ? overrideNextLevel.objectId
                    : nextLevelBase.value.Value.objectId;
                _nextLevelEntityPrefab = jobData._prefabsMap[nextLevelObjectId];
            }
        }
    }
}
