/*
 * Advances each employed citizen one step per frame through its work cycle: approaching a target,
 * gathering, planting, building or repairing, and carrying the result back to a building. Schedule
 * copies type handles, random-access lookups, singleton entities and sandbox settings into the
 * job. Execute builds one CurrentInfo per chunk, fills its per-entity fields for each worker,
 * skips workers whose own building is unusable and passes the rest to ProcessWorker. ProcessWorker
 * first validates the target and clears everything when it fails, then branches on whether the
 * worker carries a resource, is mid-process or is still approaching. Structural changes go through
 * two command buffers, while storages, health, construction progress, map cells and the shared
 * resource tracker are written directly during the job.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
 using Unity.Mathematics;
  using Unity.Transforms;
using Utility;
using Utility.EntityCommands;
using Utility.NativeContainers;
using EnumsStorage = Utility.EnumsStorage;
using InterfacesStorage = Utility.InterfacesStorage;

namespace Systems.WorkersDeliverySystems
{
    /// <summary>
    /// Burst-compiled batch job. Execute cannot reach the system, so every handle, lookup,
    /// singleton entity and setting it needs is copied into a field by Schedule before the job
    /// runs.
    /// </summary>
    [BurstCompile]
    public struct WorkerDeliveryProcessJob : IJobEntityBatch
    {
        /// <summary>
        /// Entity handle used in Execute to get the worker entity for each index of the batch.
        /// </summary>
        [ReadOnly] private EntityTypeHandle _entityHandleRO;

        /// <summary>
        /// Current animation of each worker. ApplyWorkAnimation compares against it so that the
        /// animation time is reset only when the animation type actually changes.
        /// </summary>
        [ReadOnly] private ComponentTypeHandle<Components.MmAnimationPropertyType> _mmAnimationPropertyTypeHandleRO;

        /// <summary>
        /// Optional per-chunk data. Execute reads AgentStatus, WorkerCatchResource and
        /// WorkerProcess arrays only when the chunk has them and falls back to defaults otherwise;
        /// PlayingAudioSource and FearTrigger are only tested for presence through CurrentInfo.
        /// </summary>
        [ReadOnly] private ComponentTypeHandle<Components.Navigation.AgentStatus> _navigationAgentStatusHandleRO;
        [ReadOnly] private ComponentTypeHandle<Components.WorkerCatchResource> _workerCatchResourceHandleRO;
        [ReadOnly] private ComponentTypeHandle<Components.RawComponents.PlayingAudioSource> _playingAudioSourceHandleRO;
        [ReadOnly] private ComponentTypeHandle<Components.WorkerProcess> _workerProcessHandleRO;
        [ReadOnly] private ComponentTypeHandle<Components.WorkerTarget> _workerTargetHandleRO;
        /// <summary>
        /// Read in Execute so that OnTargetBuildingPlace can widen a building's bounds by the
        /// worker's radius.
        /// </summary>
        [ReadOnly] private ComponentTypeHandle<Components.UnitSizeBase> _unitSizeBaseHandleRO;
        [ReadOnly] private ComponentTypeHandle<Components.RawComponents.FearTrigger> _fearTriggerHandleRO;
        [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;

        /// <summary>
        /// Tag handles used only with ArchetypeChunk.Has. CurrentInfo takes the citizen type from
        /// the first of the profession tags the chunk carries. ToInside, IsInside, Disease and Cold
        /// become per-chunk flags.
        /// </summary>
        [ReadOnly] private ComponentTypeHandle<Components.BerryPicker> _berryPickerHandleRO;
        [ReadOnly] private ComponentTypeHandle<Components.StoneCutter> _stoneCutterHandleRO;
        [ReadOnly] private ComponentTypeHandle<Components.Steelmaker> _steelmakerHandleRO;
        [ReadOnly] private ComponentTypeHandle<Components.SoulBlacksmith> _soulBlacksmithHandleRO;
        [ReadOnly] private ComponentTypeHandle<Components.Gravedigger> _graveDiggerHandleRO;
        [ReadOnly] private ComponentTypeHandle<Components.Woodcutter> _woodCutterHandleRO;
        [ReadOnly] private ComponentTypeHandle<Components.Forester> _foresterHandleRO;
        [ReadOnly] private ComponentTypeHandle<Components.ToInside> _toInsideHandleRO;
        [ReadOnly] private ComponentTypeHandle<Components.IsInside> _isInsideHandleRO;
        [ReadOnly] private ComponentTypeHandle<Components.Builder> _builderHandleRO;
        [ReadOnly] private ComponentTypeHandle<Components.RawComponents.Disease> _diseaseHandleRO;
        [ReadOnly] private ComponentTypeHandle<Components.Fisher> _fisherHandleRO;
        [ReadOnly] private ComponentTypeHandle<Components.Farmer> _farmerHandleRO;
        [ReadOnly] private ComponentTypeHandle<Components.Cold> _coldHandleRO;

        /// <summary>
        /// Writable lookups. The job is scheduled with Schedule, not ScheduleParallel, so it runs
        /// as a single job and these can be read and written in place. MarkConstructionDone removes
        /// finished targets from the construction queue buffer.
        /// </summary>
        private BufferFromEntity<Components.SingletonComponents.ConstructionQueueBuffer> _constructionQueueBufferBufferRW;

        /// <summary>
        /// Progress record of the construction target. A builder adds work here each frame and sets
        /// its Started and Done state bits.
        /// </summary>
        private ComponentDataFromEntity<Components.RawComponents.ConstructionWorkCollector>
            _constructionWorkCollectorDataRW;

        /// <summary>
        /// Fractional repair costs carried between frames. Only whole units are spent from the
        /// resource tracker.
        /// </summary>
        private ComponentDataFromEntity<Components.RawComponents.RepairPersistentCollector>
            _repairPersistentCollectorDataRW;

        /// <summary>
        /// Reserve and storage components of delivery targets. FreeSpaceInStorage subtracts both
        /// the stored and the reserved amounts from capacity, so a reservation holds space before
        /// the carrier arrives.
        /// </summary>
        private ComponentDataFromEntity<Components.RawComponents.CorpseReserve> _corpseReserveDataRW;
        private ComponentDataFromEntity<Components.CorpseStorage> _corpseStorageDataRW;
        private ComponentDataFromEntity<Components.StoneStorage> _stoneStorageDataRW;
        private ComponentDataFromEntity<Components.RawComponents.StoneReserve> _stoneReserveDataRW;
        private ComponentDataFromEntity<Components.RawComponents.FoodReserve> _foodReserveDataRW;
        private ComponentDataFromEntity<Components.RawComponents.WoodReserve> _woodReserveDataRW;
        private ComponentDataFromEntity<Components.RawComponents.IronReserve> _ironReserveDataRW;
        private ComponentDataFromEntity<Components.FoodStorage> _foodStorageDataRW;
        private ComponentDataFromEntity<Components.WoodStorage> _woodStorageDataRW;
        private ComponentDataFromEntity<Components.IronStorage> _ironStorageDataRW;
        /// <summary>
        /// Current-resource counters on singleton entities. ChangeCurrentResourceValue updates them
        /// in step with the resource tracker whenever a delivery reaches a non-null counter entity.
        /// </summary>
        private ComponentDataFromEntity<Components.RawComponents.CurrentFood> _currentFoodDataRW;
        private ComponentDataFromEntity<Components.RawComponents.CurrentWood> _currentWoodDataRW;
        private ComponentDataFromEntity<Components.RawComponents.CurrentStone> _currentStoneDataRW;
        private ComponentDataFromEntity<Components.RawComponents.CurrentIron> _currentIronDataRW;
        private ComponentDataFromEntity<Components.RawComponents.CurrentSouls> _currentSoulsDataRW;
        /// <summary>
        /// Gatherable amount of the target. ApplySourceReduce lowers it and derives the fill
        /// percent from it.
        /// </summary>
        private ComponentDataFromEntity<Components.BerryBush> _berryBushDataRW;
        /// <summary>
        /// Health of the construction target. DoHealthIncreaseOnConstruction raises it in
        /// proportion to the work done.
        /// </summary>
        private ComponentDataFromEntity<Components.Health> _healthDataRW;
        /// <summary>
        /// Read in Execute for the worker's building. ResetSearchTick writes it back with a zero
        /// search timer whenever a target is cleared.
        /// </summary>
        private ComponentDataFromEntity<Components.Worker> _workerDataRW;
        /// <summary>
        /// Buffers on the worker's building whose values are summed in InitPerEntityData into the
        /// factor that scales gathering time.
        /// </summary>
        [ReadOnly] private BufferFromEntity<Components.RawComponents.ProduceSpeedModifier> _produceSpeedModifierDataRO;
        /// <summary>
        /// Disaster data read only when the disaster singleton entity exists; see DisasterCheck.
        /// </summary>
        [ReadOnly] private ComponentDataFromEntity<CurrentDisasterSingleton> _currentDisasterSingletonDataRO;

        /// <summary>
        /// Research overrides of a building's health base, reached through
        /// ResearchAffectedData.affect, so that repaired and built health targets the researched
        /// maximum.
        /// </summary>
        [ReadOnly]
        private ComponentDataFromEntity<Components.RawComponents.ResearchComponents.ResearchHealthAffectData>
            _researchHealthAffectDataDataRO;

        [ReadOnly] private ComponentDataFromEntity<Components.RawComponents.GatheringAnimationData>
            _gatheringAnimationDataDataRO;

        /// <summary>
        /// Per-building gathering duration. Without it ProcessingDone treats the process time as
        /// zero.
        /// </summary>
        [ReadOnly] private ComponentDataFromEntity<Components.RawComponents.ResourceGatheringTime>
            _resourceGatheringTimeDataRO;

        [ReadOnly] private ComponentDataFromEntity<Components.RawComponents.ResearchComponents.ResearchAffectedData>
            _researchAffectedDataDataRO;

        [ReadOnly] private ComponentDataFromEntity<Components.ProgressBarReference> _progressBarReferenceDataRO;
        /// <summary>
        /// Prefab id lists used by PlantNewResource. A building without one plants nothing.
        /// </summary>
        [ReadOnly] private ComponentDataFromEntity<Components.RawComponents.ResourcePlantPrefabs> _resourcePlantPrefabsDataRO;
        [ReadOnly] private ComponentDataFromEntity<Components.RawComponents.ConstructionOnPause> _constructionOnPauseDataRO;
        /// <summary>
        /// Restrictions on a target building. InvalidState rejects a delivery of the matching
        /// resource type to that building.
        /// </summary>
        [ReadOnly] private ComponentDataFromEntity<Components.RawComponents.StoneRestriction> _stoneRestrictionDataRO;
        [ReadOnly] private ComponentDataFromEntity<Components.RawComponents.WoodRestriction> _woodRestrictionDataRO;
        [ReadOnly] private ComponentDataFromEntity<Components.RawComponents.IronRestriction> _ironRestrictionDataRO;
        /// <summary>
        /// Tags and data tested on the target in InvalidState and the construction methods to
        /// decide whether the target can still be worked.
        /// </summary>
        [ReadOnly] private ComponentDataFromEntity<Components.RawComponents.DelayedDestroy> _delayedDestroyDataRO;
        [ReadOnly] private ComponentDataFromEntity<Components.BuildingBase> _buildingBaseDataRO;
        [ReadOnly] private ComponentDataFromEntity<Components.StorageBase> _storageBaseDataRO;
        [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
        [ReadOnly] private ComponentDataFromEntity<Components.HealthBase> _healthBaseDataRO;
        [ReadOnly] private ComponentDataFromEntity<Components.PriceBase> _priceBaseDataRO;

        [ReadOnly] private ComponentDataFromEntity<Components.RawComponents.InUpgrade> _inUpgradeDataRO;
        [ReadOnly] private ComponentDataFromEntity<Components.RawComponents.InRepair> _inRepairDataRO;
        [ReadOnly] private ComponentDataFromEntity<Components.RawComponents.Exploded> _explodedDataRO;
        [ReadOnly] private ComponentDataFromEntity<Components.RawComponents.Reserved> _reservedDataRO;
        [ReadOnly] private ComponentDataFromEntity<Components.RawComponents.InConstruction> _inBuildDataRO;

        /// <summary>
        /// Shared statistics read, changed and written back as a whole value each time a counter
        /// changes.
        /// </summary>
        private NativeReference<UI.ResourcesStatisticContainer> _currentResourcesStatisticContainer;
        /// <summary>
        /// Shared resource totals. Deliveries add to them, repairs spend from them, and
        /// CanBeRepaired checks affordability against them.
        /// </summary>
        private NativeReference<ResourcesChangeTracker> _resourcesContainer;
        /// <summary>
        /// Random source whose state Execute takes by reference, so draws made for one worker
        /// advance it for the next.
        /// </summary>
        private ThreadRandom _random;
        /// <summary>
        /// A* open and closed sets, cleared before each path search in ApplyFear.
        /// </summary>
        private AStarSearchSetUtility _searchSetUtility;
        /// <summary>
        /// Receives every structural and component change except destruction of targets.
        /// </summary>
        private EntityCommandBuffer _commandBuffer;
        /// <summary>
        /// Separate buffer used only for destroying gathered trees and collected corpses.
        /// </summary>
        private EntityCommandBuffer _destroyBuffer;
        /// <summary>
        /// Map of cell flags and area ids. Cell flags are written directly by SetCellMapValue and
        /// UnsetCellMapValue.
        /// </summary>
        private GlobalMap _globalMap;

        /// <summary>
        /// Maps the integer ids stored in ResourcePlantPrefabs to prefab entities.
        /// </summary>
        [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
        [ReadOnly] private GameStateSystems.GameStateArchetypesStorage _gameStateArchetypesStorage;
        /// <summary>
        /// When true, every builder's state is invalid this frame, so all builders drop their
        /// targets and search again.
        /// </summary>
        [ReadOnly] private bool _constructionQueueChanged;
        [ReadOnly] private float _elapsedTime;
        [ReadOnly] private float _deltaTime;
        /// <summary>
        /// Work amount per second added by one builder before the disease halving.
        /// </summary>
        [ReadOnly] private float _workersPerformancePerSecond;
        [ReadOnly] private Entity _constructionQueueBufferEntity;
        [ReadOnly] private Entity _currentFoodEntity;
        [ReadOnly] private Entity _currentWoodEntity;
        [ReadOnly] private Entity _currentStoneEntity;
        [ReadOnly] private Entity _currentIronEntity;
        [ReadOnly] private Entity _currentSoulsEntity;
        /// <summary>
        /// Entity.Null when no disaster singleton exists, which DisasterCheck treats as "no
        /// disaster".
        /// </summary>
        [ReadOnly] private Entity _currentDisasterSingletonEntity;
        [ReadOnly] private Components.Navigation _navigationUtility;
        /// <summary>
        /// Provides the per-profession work speed modifier used by ProcessingDone.
        /// </summary>
        [ReadOnly] private ScriptableObjectDefinitions.PermanentModifiers _permanentModifiers;
        /// <summary>
        /// Divides gathering speed for workers with the Cold tag; ProcessingDone multiplies the
        /// time by its reciprocal.
        /// </summary>
        [ReadOnly] private float _workSpeedModifierForCold;
        /// <summary>
        /// Sandbox cheat. Construction fills its whole work amount in one frame, and repairs are
        /// priced as if done at once.
        /// </summary>
        [ReadOnly] private bool _immediateConstruction;
        [ReadOnly] private bool _freeConstructionAndTrain;
        /// <summary>
        /// Used by CanBeRepaired to turn repair prices into work amounts under immediate
        /// construction.
        /// </summary>
        [ReadOnly] private ScriptableObjectDefinitions.Structs.BuildResourcesCoefficients _buildResourcesCoefficients;

        /// <summary>
        /// Builds and schedules the job after the dependency on the permanent-modifier container,
        /// and registers the scheduled job as a reader of that container. It returns the new
        /// handle, which callers must chain for anything that touches the same buffers, references
        /// or lookups.
        /// </summary>
        public static JobHandle Schedule(SystemBase system, GlobalMap globalMap, float elapsedTime, EntityQuery query,
            ThreadRandom random, JobHandle dependency, AStarSearchSetUtility searchSetUtility,
            NativeReference<ResourcesChangeTracker> resourcesContainer, bool constructionQueueChanged,
            EntityCommandBuffer commandBuffer, EntityCommandBuffer destroyBuffer, Components.Navigation navigationUtility)
        {
            // Settings are read once here and reduced to plain values, so the job never touches
            // the singleton.
            Components.SingletonComponents.CurrentSettingsSingleton currentSettingsSingleton =
                system.GetSingleton<Components.SingletonComponents.CurrentSettingsSingleton>();
            // The modifier container is shared between systems. The read dependency taken below
            // must be combined before scheduling so that no writer is still running when the job
            // reads it.
            ScriptableObjectDefinitions.PermanentModifiers permanentModifiers =
                SharedNativeContainersUtility.GetContainer<ScriptableObjectDefinitions.PermanentModifiers,
                    Components.SingletonComponents.PermanentModifiersSingleton>(system);
            dependency =
                SharedNativeContainersUtility.GetReadDependency<Components.SingletonComponents.PermanentModifiersSingleton>(
                    system, dependency);
            WorkerDeliveryProcessJob workerDeliveryProcessJob = new WorkerDeliveryProcessJob();
            workerDeliveryProcessJob._entityHandleRO = system.GetEntityTypeHandle();
            workerDeliveryProcessJob._mmAnimationPropertyTypeHandleRO =
                system.GetComponentTypeHandle<Components.MmAnimationPropertyType>(true);
            workerDeliveryProcessJob._navigationAgentStatusHandleRO =
                system.GetComponentTypeHandle<Components.Navigation.AgentStatus>(true);
            workerDeliveryProcessJob._workerCatchResourceHandleRO =
                system.GetComponentTypeHandle<Components.WorkerCatchResource>(true);
            workerDeliveryProcessJob._playingAudioSourceHandleRO =
                system.GetComponentTypeHandle<Components.RawComponents.PlayingAudioSource>(true);
            workerDeliveryProcessJob._workerProcessHandleRO =
                system.GetComponentTypeHandle<Components.WorkerProcess>(true);
            workerDeliveryProcessJob._workerTargetHandleRO = system.GetComponentTypeHandle<Components.WorkerTarget>(true);
            workerDeliveryProcessJob._unitSizeBaseHandleRO = system.GetComponentTypeHandle<Components.UnitSizeBase>(true);
            workerDeliveryProcessJob._fearTriggerHandleRO = system.GetComponentTypeHandle<Components.RawComponents.FearTrigger>(true);
            workerDeliveryProcessJob._translationHandleRO = system.GetComponentTypeHandle<Translation>(true);
            workerDeliveryProcessJob._berryPickerHandleRO = system.GetComponentTypeHandle<Components.BerryPicker>(true);
            workerDeliveryProcessJob._graveDiggerHandleRO = system.GetComponentTypeHandle<Components.Gravedigger>(true);
            workerDeliveryProcessJob._stoneCutterHandleRO = system.GetComponentTypeHandle<Components.StoneCutter>(true);
            workerDeliveryProcessJob._steelmakerHandleRO = system.GetComponentTypeHandle<Components.Steelmaker>(true);
            workerDeliveryProcessJob._soulBlacksmithHandleRO =
                system.GetComponentTypeHandle<Components.SoulBlacksmith>(true);
            workerDeliveryProcessJob._woodCutterHandleRO = system.GetComponentTypeHandle<Components.Woodcutter>(true);
            workerDeliveryProcessJob._foresterHandleRO = system.GetComponentTypeHandle<Components.Forester>(true);
            workerDeliveryProcessJob._toInsideHandleRO = system.GetComponentTypeHandle<Components.ToInside>(true);
            workerDeliveryProcessJob._isInsideHandleRO = system.GetComponentTypeHandle<Components.IsInside>(true);
            workerDeliveryProcessJob._builderHandleRO = system.GetComponentTypeHandle<Components.Builder>(true);
            workerDeliveryProcessJob._diseaseHandleRO = system.GetComponentTypeHandle<Components.RawComponents.Disease>(true);
            workerDeliveryProcessJob._fisherHandleRO = system.GetComponentTypeHandle<Components.Fisher>(true);
            workerDeliveryProcessJob._farmerHandleRO = system.GetComponentTypeHandle<Components.Farmer>(true);
            workerDeliveryProcessJob._coldHandleRO = system.GetComponentTypeHandle<Components.Cold>(true);
            workerDeliveryProcessJob._constructionQueueBufferBufferRW =
                system.GetBufferFromEntity<Components.SingletonComponents.ConstructionQueueBuffer>();
            workerDeliveryProcessJob._constructionWorkCollectorDataRW =
                system.GetComponentDataFromEntity<Components.RawComponents.ConstructionWorkCollector>();
            workerDeliveryProcessJob._repairPersistentCollectorDataRW =
                system.GetComponentDataFromEntity<Components.RawComponents.RepairPersistentCollector>();
            workerDeliveryProcessJob._corpseReserveDataRW =
                system.GetComponentDataFromEntity<Components.RawComponents.CorpseReserve>();
            workerDeliveryProcessJob._corpseStorageDataRW = system.GetComponentDataFromEntity<Components.CorpseStorage>();
            workerDeliveryProcessJob._stoneStorageDataRW = system.GetComponentDataFromEntity<Components.StoneStorage>();
            workerDeliveryProcessJob._stoneReserveDataRW =
                system.GetComponentDataFromEntity<Components.RawComponents.StoneReserve>();
            workerDeliveryProcessJob._foodReserveDataRW =
                system.GetComponentDataFromEntity<Components.RawComponents.FoodReserve>();
            workerDeliveryProcessJob._woodReserveDataRW =
                system.GetComponentDataFromEntity<Components.RawComponents.WoodReserve>();
            workerDeliveryProcessJob._ironReserveDataRW =
                system.GetComponentDataFromEntity<Components.RawComponents.IronReserve>();
            workerDeliveryProcessJob._foodStorageDataRW = system.GetComponentDataFromEntity<Components.FoodStorage>();
            workerDeliveryProcessJob._woodStorageDataRW = system.GetComponentDataFromEntity<Components.WoodStorage>();
            workerDeliveryProcessJob._ironStorageDataRW = system.GetComponentDataFromEntity<Components.IronStorage>();
            workerDeliveryProcessJob._currentFoodDataRW =
                system.GetComponentDataFromEntity<Components.RawComponents.CurrentFood>();
            workerDeliveryProcessJob._currentWoodDataRW =
                system.GetComponentDataFromEntity<Components.RawComponents.CurrentWood>();
            workerDeliveryProcessJob._currentStoneDataRW =
                system.GetComponentDataFromEntity<Components.RawComponents.CurrentStone>();
            workerDeliveryProcessJob._currentIronDataRW =
                system.GetComponentDataFromEntity<Components.RawComponents.CurrentIron>();
            workerDeliveryProcessJob._currentSoulsDataRW =
                system.GetComponentDataFromEntity<Components.RawComponents.CurrentSouls>();
            workerDeliveryProcessJob._berryBushDataRW = system.GetComponentDataFromEntity<Components.BerryBush>();
            workerDeliveryProcessJob._healthDataRW = system.GetComponentDataFromEntity<Components.Health>();
            workerDeliveryProcessJob._workerDataRW = system.GetComponentDataFromEntity<Components.Worker>();
            workerDeliveryProcessJob._produceSpeedModifierDataRO =
                system.GetBufferFromEntity<Components.RawComponents.ProduceSpeedModifier>(true);
            workerDeliveryProcessJob._currentDisasterSingletonDataRO =
                system.GetComponentDataFromEntity<CurrentDisasterSingleton>(true);
            workerDeliveryProcessJob._researchHealthAffectDataDataRO =
                system.GetComponentDataFromEntity<Components.RawComponents.ResearchComponents.ResearchHealthAffectData>(
                    true);
            workerDeliveryProcessJob._gatheringAnimationDataDataRO =
                system.GetComponentDataFromEntity<Components.RawComponents.GatheringAnimationData>(true);
            workerDeliveryProcessJob._resourceGatheringTimeDataRO =
                system.GetComponentDataFromEntity<Components.RawComponents.ResourceGatheringTime>(true);
            workerDeliveryProcessJob._researchAffectedDataDataRO = system
                .GetComponentDataFromEntity<Components.RawComponents.ResearchComponents.ResearchAffectedData>(true);
            workerDeliveryProcessJob._progressBarReferenceDataRO =
                system.GetComponentDataFromEntity<Components.ProgressBarReference>(true);
            workerDeliveryProcessJob._resourcePlantPrefabsDataRO =
                system.GetComponentDataFromEntity<Components.RawComponents.ResourcePlantPrefabs>(true);
            workerDeliveryProcessJob._constructionOnPauseDataRO =
                system.GetComponentDataFromEntity<Components.RawComponents.ConstructionOnPause>(true);
            workerDeliveryProcessJob._stoneRestrictionDataRO =
                system.GetComponentDataFromEntity<Components.RawComponents.StoneRestriction>(true);
            workerDeliveryProcessJob._woodRestrictionDataRO =
                system.GetComponentDataFromEntity<Components.RawComponents.WoodRestriction>(true);
            workerDeliveryProcessJob._ironRestrictionDataRO =
                system.GetComponentDataFromEntity<Components.RawComponents.IronRestriction>(true);
            workerDeliveryProcessJob._delayedDestroyDataRO =
                system.GetComponentDataFromEntity<Components.RawComponents.DelayedDestroy>(true);
            workerDeliveryProcessJob._buildingBaseDataRO =
                system.GetComponentDataFromEntity<Components.BuildingBase>(true);
            workerDeliveryProcessJob._storageBaseDataRO = system.GetComponentDataFromEntity<Components.StorageBase>(true);
            workerDeliveryProcessJob._translationDataRO = system.GetComponentDataFromEntity<Translation>(true);
            workerDeliveryProcessJob._healthBaseDataRO = system.GetComponentDataFromEntity<Components.HealthBase>(true);
            workerDeliveryProcessJob._priceBaseDataRO = system.GetComponentDataFromEntity<Components.PriceBase>(true);
            workerDeliveryProcessJob._inUpgradeDataRO = system.GetComponentDataFromEntity<Components.RawComponents.InUpgrade>(true);
            workerDeliveryProcessJob._inRepairDataRO = system.GetComponentDataFromEntity<Components.RawComponents.InRepair>(true);
            workerDeliveryProcessJob._explodedDataRO = system.GetComponentDataFromEntity<Components.RawComponents.Exploded>(true);
            workerDeliveryProcessJob._reservedDataRO = system.GetComponentDataFromEntity<Components.RawComponents.Reserved>(true);
            workerDeliveryProcessJob._inBuildDataRO = system.GetComponentDataFromEntity<Components.RawComponents.InConstruction>(true);
            // Statistics live in a static NativeReference owned outside this job, which the job
            // reads and writes directly.
            workerDeliveryProcessJob._currentResourcesStatisticContainer =
                GameStateSystems.GameState.CurrentResourcesStatisticRef;
            workerDeliveryProcessJob._resourcesContainer = resourcesContainer;
            workerDeliveryProcessJob._random = random;
            workerDeliveryProcessJob._searchSetUtility = searchSetUtility;
            workerDeliveryProcessJob._commandBuffer = commandBuffer;
            workerDeliveryProcessJob._destroyBuffer = destroyBuffer;
            workerDeliveryProcessJob._globalMap = globalMap;
            workerDeliveryProcessJob._prefabsMap =
                system.GetSingleton<Components.SingletonComponents.PrefabsMapSingleton>().prefabsMap;
            workerDeliveryProcessJob._gameStateArchetypesStorage = GameStateSystems.GameStateUpdateTasksUtility.GetArchetypeStorage();
            workerDeliveryProcessJob._constructionQueueChanged = constructionQueueChanged;
            workerDeliveryProcessJob._elapsedTime = elapsedTime;
            // Delta time is taken from the system, unlike elapsed time, which the caller supplies.
            workerDeliveryProcessJob._deltaTime = system.Time.DeltaTime;
            workerDeliveryProcessJob._workersPerformancePerSecond = system
                .GetSingleton<Components.SingletonComponents.CitizensLifecycleSingleton>()
                .workersPerformancePerSecond;
            workerDeliveryProcessJob._constructionQueueBufferEntity =
                system.GetSingletonEntity<Components.SingletonComponents.ConstructionQueueBuffer>();
            workerDeliveryProcessJob._currentFoodEntity = system.GetSingletonEntity<Components.RawComponents.CurrentFood>();
            workerDeliveryProcessJob._currentWoodEntity = system.GetSingletonEntity<Components.RawComponents.CurrentWood>();
            workerDeliveryProcessJob._currentStoneEntity = system.GetSingletonEntity<Components.RawComponents.CurrentStone>();
            workerDeliveryProcessJob._currentIronEntity = system.GetSingletonEntity<Components.RawComponents.CurrentIron>();
            workerDeliveryProcessJob._currentSoulsEntity = system.GetSingletonEntity<Components.RawComponents.CurrentSouls>();
            // The disaster singleton is optional, so its entity falls back to Entity.Null instead
            // of failing.
            workerDeliveryProcessJob._currentDisasterSingletonEntity = system.HasSingleton<CurrentDisasterSingleton>()
                ? system.GetSingletonEntity<CurrentDisasterSingleton>()
                : Entity.Null;
            workerDeliveryProcessJob._navigationUtility = navigationUtility;
            workerDeliveryProcessJob._workSpeedModifierForCold = currentSettingsSingleton.globalSettings.data.workSpeedModifierForCold;
            workerDeliveryProcessJob._permanentModifiers = permanentModifiers;
            // True only when the mission is Sandbox and the override is non-null with
            // cheats.immediateConstruction set. Any other mission type, a null override or a false
            // cheat gives false.
            workerDeliveryProcessJob._immediateConstruction =
                currentSettingsSingleton.missionConfiguration.type ==
                ScriptableObjectDefinitions.MissionConfiguration.MissionType.Sandbox &&
                currentSettingsSingleton.sandboxOverride is
                {
                    cheats:
                    {
                        immediateConstruction: true
                    }
                };
            workerDeliveryProcessJob._freeConstructionAndTrain =
                currentSettingsSingleton.missionConfiguration.type ==
                ScriptableObjectDefinitions.MissionConfiguration.MissionType.Sandbox &&
                currentSettingsSingleton.sandboxOverride is
                {
                    cheats:
                    {
                        freeConstructionAndTrain: true
                    }
                };
            workerDeliveryProcessJob._buildResourcesCoefficients =
                currentSettingsSingleton.globalSettings.data.buildResourcesCoefficients;
            // Schedule runs the job as one task over all matching chunks, not in parallel, which
            // keeps the direct writes to lookups, cell maps and NativeReferences free of races
            // within the job.
            dependency = workerDeliveryProcessJob.Schedule(query, dependency);
            // Registers this job as a reader of the modifier container, so later writers wait for
            // it.
            SharedNativeContainersUtility.AddReadDependency<Components.SingletonComponents.PermanentModifiersSingleton>(
                system, dependency);
            return dependency;
        }

        /// <summary>
        /// Per batch: state that depends only on the chunk is computed once; then each entity's
        /// fields are filled, the entity is filtered, and it is processed.
        /// </summary>
        public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
        {
            // Chunk-level flags and the citizen type are set here once. InitPerEntityData
            // overwrites only the per-entity fields on each iteration.
            CurrentInfo state = new CurrentInfo(ref this, batchInChunk);
            // A reference, so every call to ProcessWorker advances the job's shared random state
            // rather than a copy.
            ref Random randomReference = ref _random.GetRandomRef();
            NativeArray<Entity> entitiesArray = batchInChunk.GetNativeArray(_entityHandleRO);
            NativeArray<Components.UnitSizeBase> unitSizeBaseArray =
                batchInChunk.GetNativeArray<Components.UnitSizeBase>(_unitSizeBaseHandleRO);
            NativeArray<Translation> translationsArray = batchInChunk.GetNativeArray(_translationHandleRO);
            NativeArray<Components.WorkerTarget> workerTargetArray = batchInChunk.GetNativeArray(_workerTargetHandleRO);
            NativeArray<Components.MmAnimationPropertyType> animationPropertyTypeArray =
                batchInChunk.GetNativeArray<Components.MmAnimationPropertyType>(_mmAnimationPropertyTypeHandleRO);
            NativeArray<Components.WorkerCatchResource> workerCatchResourcesArray =
                batchInChunk.GetNativeArray(_workerCatchResourceHandleRO);
            NativeArray<Components.WorkerProcess> workerProcessArray = batchInChunk.GetNativeArray(_workerProcessHandleRO);
            NativeArray<Components.Navigation.AgentStatus> navigationAgentStatusArray =
                batchInChunk.GetNativeArray(_navigationAgentStatusHandleRO);

            for (int i = 0; i < entitiesArray.Length; i++)
            {
                Entity entity = entitiesArray[i];
                Translation translation = translationsArray[i];
                float2 position = translation.Value.xz;
                // Worker data comes from the random-access lookup, not a chunk array, because the
                // same lookup is written by ResetSearchTick.
                Components.Worker worker = _workerDataRW[entitiesArray[i]];
                Components.MmAnimationPropertyType animatorType = animationPropertyTypeArray[i];
                Components.WorkerTarget target = workerTargetArray[i];
                // Whether the target is a building decides between the bounds test and the
                // distance test in CloseToTarget, and whether ToInside is added.
                bool workerTargetIsBuilding = _buildingBaseDataRO.HasComponent(workerTargetArray[i].target);
                Components.UnitSizeBase sizeBase = unitSizeBaseArray[i];
                // GetNativeArray returns an empty array when the chunk lacks the component, so
                // length zero means "absent" and a default value is used.
                Components.WorkerCatchResource catchResource = workerCatchResourcesArray.Length <= 0
                    ? default
                    : workerCatchResourcesArray[i];
                Components.Navigation.AgentStatus navigationAgentStatus = navigationAgentStatusArray.Length <= 0
                    ? default
                    : navigationAgentStatusArray[i];
                // Zero when the worker has no process, in which case the value is not used because
                // HasWorkProcess is false.
                float workProcessTime = workerProcessArray.Length > 0
                    ? workerProcessArray[i].workStartTime
                    : 0f;
                state.InitPerEntityData(entity, position, worker, animatorType, target, workerTargetIsBuilding,
                    sizeBase, catchResource, navigationAgentStatus, workProcessTime, in _globalMap,
                    _produceSpeedModifierDataRO);
                // Workers whose building is gone, under construction or being upgraded are left
                // untouched this frame, with no clearing.
                if (EntityNotNeedProcess(ref state))
                {
                    continue;
                }
                ProcessWorker(ref state, ref randomReference);
            }
        }

        /// <summary>
        /// True when the worker's building has no BuildingBase or is InConstruction. It is also
        /// true when the building is InUpgrade, except for builders, who can still work while their
        /// own building upgrades.
        /// </summary>
        private bool EntityNotNeedProcess(ref CurrentInfo data)
        {
            return !_buildingBaseDataRO.HasComponent(data.WorkerBuildingEntity) ||
                   _inBuildDataRO.HasComponent(data.WorkerBuildingEntity) ||
                   (data.WorkerTypeCalculated != EnumsStorage.CitizenType.Builder &&
                    _inUpgradeDataRO.HasComponent(data.WorkerBuildingEntity));
        }

        /// <summary>
        /// Dispatch for one worker. Invalid state clears everything; a carried resource leads to
        /// delivery; an active process advances; otherwise the worker tries to start processing and
        /// re-requests a path when standing or invalid.
        /// </summary>
        private void ProcessWorker(ref CurrentInfo data, ref Random randomReference)
        {
            // Any invalid condition drops the target, releases reservations and stops or scares
            // the worker before any other branch can act.
            if (InvalidState(ref data))
            {
                ClearAllOnInvalidTarget(ref data);
                return;
            }

            // Carrying branch. The resource is delivered once the worker is inside the target
            // building's widened bounds; until then only the path and the carrying animation are
            // maintained.
            if (data.CatchResource)
            {
                switch (data.CatchResourceType)
                {
                    // Food, wood, stone and iron each go to their own storage, reserve and
                    // current-resource counter with the same method.
                    case EnumsStorage.ResourceType.Food:
                        if (OnTargetBuildingPlace(ref data))
                        {
                            WorkerBuildingFinishDeliveryCheck<Components.FoodStorage,
                                    Components.RawComponents.FoodReserve, Components.RawComponents.CurrentFood>(
                                ref data, _foodStorageDataRW, _foodReserveDataRW, _currentFoodDataRW,
                                _currentFoodEntity);
                        }
                        else
                        {
                            CheckWorkersDeliveryPathState(ref data, true, false);
                        }

                        break;
                    case EnumsStorage.ResourceType.Wood:
                        if (OnTargetBuildingPlace(ref data))
                        {
                            WorkerBuildingFinishDeliveryCheck<Components.WoodStorage,
                                    Components.RawComponents.WoodReserve, Components.RawComponents.CurrentWood>(
                                ref data, _woodStorageDataRW, _woodReserveDataRW, _currentWoodDataRW,
                                _currentWoodEntity);
                        }
                        else
                        {
                            CheckWorkersDeliveryPathState(ref data, true, false);
                        }

                        break;
                    case EnumsStorage.ResourceType.Stone:
                        if (OnTargetBuildingPlace(ref data))
                        {
                            WorkerBuildingFinishDeliveryCheck<Components.StoneStorage,
                                    Components.RawComponents.StoneReserve, Components.RawComponents.CurrentStone>(
                                ref data, _stoneStorageDataRW, _stoneReserveDataRW, _currentStoneDataRW,
                                _currentStoneEntity);
                        }
                        else
                        {
                            CheckWorkersDeliveryPathState(ref data, true, false);
                        }

                        break;
                    case EnumsStorage.ResourceType.Iron:
                        if (OnTargetBuildingPlace(ref data))
                        {
                            WorkerBuildingFinishDeliveryCheck<Components.IronStorage,
                                Components.RawComponents.IronReserve, Components.RawComponents.CurrentIron>(
                                ref data, _ironStorageDataRW, _ironReserveDataRW, _currentIronDataRW,
                                _currentIronEntity);
                        }
                        else
                        {
                            CheckWorkersDeliveryPathState(ref data, true, false);
                        }

                        break;
                    // Corpses are stored in CorpseStorage, but the counter entity passed is
                    // Entity.Null, so ApplyResource changes neither the resource tracker nor a UI
                    // counter for them.
                    case EnumsStorage.ResourceType.Corpse:
                        if (OnTargetBuildingPlace(ref data))
                        {
                            WorkerBuildingFinishDeliveryCheck<Components.CorpseStorage,
                                    Components.RawComponents.CorpseReserve, Components.RawComponents.CurrentFood>(
                                ref data, _corpseStorageDataRW, _corpseReserveDataRW, _currentFoodDataRW,
                                Entity.Null);
                        }
                        else
                        {
                            CheckWorkersDeliveryPathState(ref data, true, false);
                        }

                        break;
                    // Dirty wood is not stored. On arrival the worker goes inside and starts a new
                    // WorkerProcess; while walking, the alternate carrying animation is used.
                    case EnumsStorage.ResourceType.DirtyWood:
                        if (OnTargetBuildingPlace(ref data))
                        {
                            WorkerInBuildingProcessCheck(ref data);
                        }
                        else
                        {
                            CheckWorkersDeliveryPathState(ref data, true, true);
                        }

                        break;
                    // Souls are credited to the counter without any position check, on the first
                    // frame the worker is processed while carrying them.
                    case EnumsStorage.ResourceType.Souls:
                        WorkerBuildingImmediateDeliveryCheck<Components.RawComponents.CurrentSouls>(
                            ref data, _currentSoulsDataRW, _currentSoulsEntity);
                        break;
                }

                // Delivery handling ends here; a carrying worker never runs the process or
                // approach branches in the same frame.
                return;
            }

            // Process branch. Statistics are copied once, changed by the gathering cases and
            // written back after the switch.
            if (data.HasWorkProcess)
            {
                var currentResourcesStatisticContainer = _currentResourcesStatisticContainer.Value;
                switch (data.WorkerTypeCalculated)
                {
                    // The cell at the target loses its forest flags and the tree is destroyed; on
                    // success one cut tree is counted.
                    case EnumsStorage.CitizenType.Woodcutter:
                        ApplyWorkAnimation(ref data, EnumsStorage.AnimationType.Action3);
                        if (WorkerOutsideResourceProcessingCheck<Empty, Components.BerryBush,
                                Components.RawComponents.Reserved>(ref data, EnumsStorage.ResourceType.DirtyWood, 1,
                                _berryBushDataRW, _reservedDataRO, true,
                                EnumsStorage.GlobalMapCellFlags.LightForest |
                                EnumsStorage.GlobalMapCellFlags.HardForest |
                                EnumsStorage.GlobalMapCellFlags.SingleTree))
                        {
                            currentResourcesStatisticContainer.treesCutted++;
                        }

                        break;
                    // A disaster that forbids berry picking cancels the process and releases the
                    // bush's reservation. Otherwise the bush is reduced by one and the worker
                    // starts carrying food.
                    case EnumsStorage.CitizenType.BerryPicker:
                        if (!DisasterCheck(ref data))
                        {
                            ClearAllOnInvalidTarget(ref data);
                        }
                        else
                        {
                            ApplyWorkAnimation(ref data, EnumsStorage.AnimationType.Action1);
                            WorkerOutsideResourceProcessingCheck<Components.BushFillData, Components.BerryBush, 
                                Components.RawComponents.FoodReserve>(ref data, EnumsStorage.ResourceType.Food, 1,
                                _berryBushDataRW, _foodReserveDataRW, false);
                        }

                        break;
                    // On completion a tree flag is set on the target cell and a new plant is
                    // spawned there; one planted tree is counted.
                    case EnumsStorage.CitizenType.Forester:
                        ApplyWorkAnimation(ref data, EnumsStorage.AnimationType.Action1);
                        if (WorkerOutsideProcessingCheck(ref data, ref randomReference))
                        {
                            currentResourcesStatisticContainer.treesPlanted++;
                        }

                        break;
                    // Builders add work every frame while the process lasts; completion is decided
                    // inside WorkerConstructProcessingCheck.
                    case EnumsStorage.CitizenType.Builder:
                        ApplyWorkAnimation(ref data, EnumsStorage.AnimationType.Action1);
                        WorkerConstructProcessingCheck(ref data);
                        break;
                }

                _currentResourcesStatisticContainer.Value = currentResourcesStatisticContainer;
            }
            else
            {
                // Approach branch. Each thresholds argument is compared with a squared distance
                // for non-building targets: 2 allows about 1.41 units, 9 allows 3 units. Other
                // professions do nothing here.
                switch (data.WorkerTypeCalculated)
                {
                    // Gravediggers skip the process stage; when close enough they take the corpse
                    // and destroy it at once.
                    case EnumsStorage.CitizenType.Gravedigger:
                        WorkerImmediateCatchCheck(ref data, EnumsStorage.ResourceType.Corpse, 1, 2f);
                        break;
                    case EnumsStorage.CitizenType.Woodcutter:
                        WorkerStartProcessingCheck(ref data, EnumsStorage.AnimationType.Action3, 2f, true, true);
                        break;
                    case EnumsStorage.CitizenType.BerryPicker:
                        WorkerStartProcessingCheck(ref data, EnumsStorage.AnimationType.Action1, 9f, true,
                            false);
                        break;
                    case EnumsStorage.CitizenType.Forester:
                        WorkerStartProcessingCheck(ref data, EnumsStorage.AnimationType.Action1, 2f, false,
                            false);
                        break;
                    case EnumsStorage.CitizenType.Builder:
                        WorkerStartProcessingCheck(ref data, EnumsStorage.AnimationType.Action1,  1f, false, true);
                        break;
                }

                // Uses the path status read at the start of the frame. A standing or failed agent
                // gets a new path request to the target, and ToInside is added when the target is
                // a building.
                if (data.PathStatusStanding || data.PathStatusInvalid)
                {
                    ToInsideFixup(ref data);
                    ApplyPathState(ref data, data.WorkerTargetPosition, true);
                }
            }
        }

        /// <summary>
        /// Checks are ordered: fear, area mismatch, builder target state,
        /// inside-with-outside-target, forester cell, target existence, then carrying restrictions.
        /// Restrictions are checked only for workers carrying a resource.
        /// </summary>
        private bool InvalidState(ref CurrentInfo data)
        {
            if (data.HasFearTrigger)
            {
                return true;
            }
            // Worker and target must lie in the same non-negative area of the global map. Only a
            // SoulBlacksmith carrying a resource is exempt, because souls are credited without
            // walking to the target.
            if ((data.WorkerTypeCalculated != EnumsStorage.CitizenType.SoulBlacksmith
                 || !data.CatchResource)
                && (data.WorkerTargetAreaId < 0
                    || data.WorkerAreaId < 0
                    || data.WorkerAreaId != data.WorkerTargetAreaId))
            {
                return true;
            }
            
            // A builder's target must still be in construction, upgrade or repair and not paused.
            // Any change to the construction queue this frame also invalidates it.
            if (data.WorkerTypeCalculated == EnumsStorage.CitizenType.Builder &&
                (!(_inBuildDataRO.HasComponent(data.WorkerTarget) ||
                   _inUpgradeDataRO.HasComponent(data.WorkerTarget) ||
                   _inRepairDataRO.HasComponent(data.WorkerTarget)) ||
                 _constructionOnPauseDataRO.HasComponent(data.WorkerTarget) ||
                 _constructionQueueChanged)
               )
            {
                return true;
            }

            // A worker sent out in the frame it arrived home (the arrival's IsInside and the search's new target
            // played back together) stands inside with a target outside: the target is dropped and searched anew.
            if (data.IsInside && !data.WorkerTargetIsBuilding)
            {
                return true;
            }

            // A forester's target is a map cell, not an entity, so it is checked for full Walkable
            // flags instead of entity tags.
            if (data.WorkerTypeCalculated == EnumsStorage.CitizenType.Forester &&
                !_globalMap.GetFullMapCellValueByPos(data.WorkerTargetPosition).IsAllBitSet(EnumsStorage.GlobalMapCellFlags.Walkable))
            {
                return true;
            }
            
            // Entity targets of other professions must not be exploded or pending destruction and
            // must still have a Translation. Only builders may target a building still under
            // construction.
            if (data.WorkerTypeCalculated != EnumsStorage.CitizenType.Forester &&
                (_explodedDataRO.HasComponent(data.WorkerTarget) ||
                _delayedDestroyDataRO.HasComponent(data.WorkerTarget)      ||
                !_translationDataRO.HasComponent(data.WorkerTarget)             ||
                (data.WorkerTypeCalculated != EnumsStorage.CitizenType.Builder &&
                 _inBuildDataRO.HasComponent(data.WorkerTarget))))
            {
                return true;
            }

            // Without a carried resource, the restriction checks below do not apply.
            if (!data.CatchResource)
            {
                return false;
            }

            // A restriction added to the delivery building after pickup invalidates the trip;
            // ClearAllOnInvalidTarget then releases the reserved space.
            if (data.CatchResourceType == EnumsStorage.ResourceType.Wood &&
                _woodRestrictionDataRO.HasComponent(data.WorkerTarget))
            {
                return true;
            }
            if (data.CatchResourceType == EnumsStorage.ResourceType.Stone &&
                _stoneRestrictionDataRO.HasComponent(data.WorkerTarget))
            {
                return true;
            }
            if (data.CatchResourceType == EnumsStorage.ResourceType.Iron &&
                _ironRestrictionDataRO.HasComponent(data.WorkerTarget))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns whether the worker may keep working under the current disaster. It is true
        /// without a disaster or while carrying. Under drought and pestilence, fishers, berry
        /// pickers and farmers get false. Any disaster type not listed throws.
        /// </summary>
        private bool DisasterCheck(ref CurrentInfo data)
        {
            if (_currentDisasterSingletonEntity == Entity.Null || data.CatchResource)
            {
                return true;
            }
            ScriptableObjectDefinitions.DisasterType disasterType = _currentDisasterSingletonDataRO[_currentDisasterSingletonEntity].type;
            switch (disasterType)
            {
                case ScriptableObjectDefinitions.DisasterType.DeadlyCold:
                case ScriptableObjectDefinitions.DisasterType.SarangaRituals:
                    return true;
                case ScriptableObjectDefinitions.DisasterType.DroughtAndPestilence:
                    EnumsStorage.CitizenType citizenType = data.WorkerTypeCalculated;
                    switch (citizenType)
                    {
                        case EnumsStorage.CitizenType.Fisher:
                        case EnumsStorage.CitizenType.BerryPicker:
                            return false;
                    }
                    // After the switch above, the remaining types are every profession except
                    // Farmer, so Farmer is the only further type that gets false.
                    return citizenType != EnumsStorage.CitizenType.Farmer;
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Undoes everything the worker holds. Fear or stop, drop ToInside and the target, stop
        /// audio, end the process, then release reservations for the carried resource or, if
        /// nothing is carried, for the profession's target.
        /// </summary>
        private void ClearAllOnInvalidTarget(ref CurrentInfo data)
        {
            if (data.HasFearTrigger)
            {
                ApplyFear(ref data);
            }
            else
            {
                StopWorker(ref data);
            }
            // After ApplyFear this removes ToInside only if the chunk already had it. A worker
            // already heading inside loses ToInside, while one that ApplyFear just sent inside
            // keeps the newly added tag.
            ClearToInside(ref data);
            ClearTarget(ref data);
            StopAudio(ref data);
            // Woodcutters and berry pickers animate their target while gathering, so its gathering
            // animation is reset when their process is cancelled.
            if (data.HasWorkProcess)
            {
                RemoveWorkerProcess(ref data);
                switch (data.WorkerTypeCalculated)
                {
                    case EnumsStorage.CitizenType.Woodcutter:
                    case EnumsStorage.CitizenType.BerryPicker:
                        RemoveTargetGatheringAnimation(ref data);
                        break;
                }
            }

            // A carrying worker's target is the delivery building, so the carried count is
            // released from that building's reserve of the same type. Money, souls and dirty wood
            // hold no reservation.
            if (data.CatchResource)
            {
                switch (data.CatchResourceType)
                {
                    case EnumsStorage.ResourceType.Food:
                        RemoveReserves(ref data, data.CatchResourceCount, _foodReserveDataRW);
                        break;
                    case EnumsStorage.ResourceType.Wood:
                        RemoveReserves(ref data, data.CatchResourceCount, _woodReserveDataRW);
                        break;
                    case EnumsStorage.ResourceType.Stone:
                        RemoveReserves(ref data, data.CatchResourceCount, _stoneReserveDataRW);
                        break;
                    case EnumsStorage.ResourceType.Iron:
                        RemoveReserves(ref data, data.CatchResourceCount, _ironReserveDataRW);
                        break;
                    case EnumsStorage.ResourceType.Corpse:
                        RemoveReserves(ref data, data.CatchResourceCount, _corpseReserveDataRW);
                        break;
                    case EnumsStorage.ResourceType.Money:
                    case EnumsStorage.ResourceType.Souls:
                    case EnumsStorage.ResourceType.DirtyWood:
                        break;
                }

                return;
            }

            // A worker without cargo had reserved its gathering or work target. One reservation is
            // released, or the map cell reservation for a forester.
            switch (data.WorkerTypeCalculated)
            {
                case EnumsStorage.CitizenType.Gravedigger:
                    RemoveReserves(ref data, 1, _reservedDataRO);
                    break;
                case EnumsStorage.CitizenType.Woodcutter:
                    RemoveReserves(ref data, 1, _reservedDataRO);
                    break;
                case EnumsStorage.CitizenType.BerryPicker:
                    RemoveReserves(ref data, 1, _foodReserveDataRW);
                    break;
                case EnumsStorage.CitizenType.Forester:
                    RemoveCellReserves(ref data);
                    break;
                case EnumsStorage.CitizenType.Builder:
                    RemoveReserves(ref data, 1, _constructionWorkCollectorDataRW);
                    break;
            }
        }

        /// <summary>
        /// Zeroing the search timer lets the worker look for a new target without waiting. Workers
        /// lacking a Worker component are skipped.
        /// </summary>
        private void ResetSearchTick(ref CurrentInfo state)
        {
            if (!_workerDataRW.HasComponent(state.WorkerEntity))
            {
                return;
            }
            Components.Worker worker = _workerDataRW[state.WorkerEntity];
            worker.searchTimer = 0f;
            _workerDataRW[state.WorkerEntity] = worker;
        }

        /// <summary>
        /// Foresters reserve map cells, not entities, so the Reserved flag is removed from the
        /// target cell.
        /// </summary>
        private void RemoveCellReserves(ref CurrentInfo data)
        {
            WorkersUtility.ProcessWorkerCellReserveRemove(data.WorkerTargetPosition, EnumsStorage.GlobalMapCellFlags.Reserved, ref _globalMap);
        }

        /// <summary>
        /// Turns the fear trigger into InFear stamped with the current time. Unless the worker is
        /// already heading inside, it also searches a path to its building and either sends it
        /// there with ToInside or stops it idle when no path exists.
        /// </summary>
        private void ApplyFear(ref CurrentInfo data)
        {
            _commandBuffer.RemoveComponent<Components.RawComponents.FearTrigger>(data.WorkerEntity);
            _commandBuffer.AddComponent(data.WorkerEntity, new Components.RawComponents.InFear()
            {
                fearCooldown = _elapsedTime
            });
            if (data.ToInside)
            {
                return;
            }
            // The A* sets are shared across workers and must be emptied before each search, or
            // nodes from an earlier search would be reused.
            _searchSetUtility.ClearOpenCloseSet();
            // Starts at the maximum so the search does not stop early on unreachable regions; the
            // search receives it by ref.
            int unreachableSearchCount = int.MaxValue;
            float2 pathEndPoint = float2.zero;
            Components.BuildingBase buildingInfo = _buildingBaseDataRO[data.WorkerBuildingEntity];
            _globalMap.GetClosestRegionPathToBuilding(data.Position, buildingInfo.currentMapWorldBounds, _searchSetUtility,
                ref unreachableSearchCount, ref pathEndPoint, out bool pathToBuildingExists,
                false);

            // With isRequest false, ApplyPathState issues a stop, so pathEndPoint is not used in
            // this case.
            if (!pathToBuildingExists)
            {
                ApplyPathState(ref data, pathEndPoint, false);
                WorkersUtility.SetWorkerIdleType(data.WorkerEntity, data.AnimationType, _commandBuffer,
                    data.CatchResource, data.CatchResourceType == EnumsStorage.ResourceType.DirtyWood, _elapsedTime); 
                return;
            }
            _commandBuffer.AddComponent<Components.ToInside>(data.WorkerEntity);
            ApplyPathState(ref data, pathEndPoint, true);
        }

        /// <summary>
        /// Keeps the walking state of a carrying worker. A standing agent gets a fresh request to
        /// the target and the idle animation; an invalid one only shows idle; a moving one keeps
        /// the walk animation, using the alternate variant for dirty wood.
        /// </summary>
        private void CheckWorkersDeliveryPathState(ref CurrentInfo data, bool withResource,
            bool alternate)
        {
            if (data.PathStatusStanding || data.PathStatusInvalid)
            {
                if (data.PathStatusStanding)
                {
                    ApplyPathState(ref data, data.WorkerTargetPosition, true);
                }
                WorkersUtility.SetWorkerIdleType(data.WorkerEntity, data.AnimationType, _commandBuffer,
                    withResource, alternate, _elapsedTime);
            }
            else
            {
                WorkersUtility.SetWorkerWalkType(data.WorkerEntity, data.AnimationType, _commandBuffer, 
                    withResource, alternate, _elapsedTime);
            }
        }

        /// <summary>
        /// Credits the carried amount to the counter without any storage or capacity check, then
        /// clears the target, stops and idles the worker.
        /// </summary>
        private void WorkerBuildingImmediateDeliveryCheck<TUIResource>(ref CurrentInfo data,
            ComponentDataFromEntity<TUIResource> uiResourceData, Entity uiResourceEntity)
            where TUIResource : struct, IComponentData, InterfacesStorage.IUserUIResource
        {
            ApplyResourceWithoutStorage(ref data, data.CatchResourceType, uiResourceData, uiResourceEntity);
            ClearTarget(ref data);
            StopWorker(ref data);
            WorkersUtility.SetWorkerIdleType(data.WorkerEntity, data.AnimationType, _commandBuffer, false,
                false, _elapsedTime);
        }

        /// <summary>
        /// Delivery into a storage building: releases the carried count from the building's
        /// reserve, stores what fits, then clears the target and idles the worker whether or not
        /// everything fitted.
        /// </summary>
        private void WorkerBuildingFinishDeliveryCheck<TStorage, TReserve, TUIResource>(ref CurrentInfo data,
            ComponentDataFromEntity<TStorage> storageData, ComponentDataFromEntity<TReserve> reserveData,
            ComponentDataFromEntity<TUIResource> uiResourceData, Entity uiResourceEntity)
            where TStorage : struct, IComponentData, InterfacesStorage.IResourceStorage
            where TReserve : struct, IComponentData, InterfacesStorage.IResourceReserve
            where TUIResource : struct, IComponentData, InterfacesStorage.IUserUIResource
        {
            // Reservations are released before ApplyResource computes free space from stored plus
            // reserved amounts.
            RemoveReserves(ref data, data.CatchResourceCount, reserveData);
            ApplyResource(ref data, data.CatchResourceType, storageData, uiResourceData, uiResourceEntity);
            ClearTarget(ref data);
            StopWorker(ref data);
            WorkersUtility.SetWorkerIdleType(data.WorkerEntity, data.AnimationType, _commandBuffer, false,
                false, _elapsedTime);
        }

        /// <summary>
        /// Dirty wood is taken inside for processing: the worker enters the building, loses its
        /// target and cargo, and starts a WorkerProcess at the current time.
        /// </summary>
        private void WorkerInBuildingProcessCheck(ref CurrentInfo data)
        {
            _commandBuffer.AddComponent<Components.ToInside>(data.WorkerEntity);
            ClearTarget(ref data);
            StopWorker(ref data);
            RemoveWorkerCatch(ref data);
            ApplyWorkerProcess(ref data);
        }

        /// <summary>
        /// One frame of building or repair work. It computes the share of the required work done
        /// this frame, stops when the work is finished or a repair cannot proceed, and otherwise
        /// advances progress, health and repair spending.
        /// </summary>
        private void WorkerConstructProcessingCheck(ref CurrentInfo data)
        {
            Components.RawComponents.ConstructionWorkCollector constructionWorkCollector =
                _constructionWorkCollectorDataRW[data.WorkerTarget];

            // Example: 2 work per second over a 0.02 s frame gives 0.04, halved to 0.02 for a
            // diseased builder.
            float workAmountToAdd = _workersPerformancePerSecond * _deltaTime *
                                    (data.HasDisease ? 0.5f : 1f);
            // Share of the total work done this frame: 0.04 of 10 required gives 0.004. It is
            // clamped so one frame never counts more than the whole.
            float workAmountToAddPercent = math.clamp(
                workAmountToAdd / constructionWorkCollector.WorkAmountRequired, 0f, 1f);

            // A finished construction or an unaffordable or under-attack repair ends the process
            // and releases this builder's reservation on the collector.
            if (BuildingConstructionDone(ref data) ||
                !CanBeRepaired(ref data, ref workAmountToAddPercent, out bool isRepair, out float repairWoodPrice,
                    out float repairStonePrice, out float repairIronPrice, out float repairMoneyPrice))
            {
                ClearTarget(ref data);
                StopWorker(ref data);
                RemoveWorkerProcess(ref data);
                StopAudio(ref data);
                RemoveReserves(ref data, 1, _constructionWorkCollectorDataRW);
                WorkersUtility.SetWorkerIdleType(data.WorkerEntity, data.AnimationType, _commandBuffer,
                    false, false, _elapsedTime);
                return;
            }

            // Under the immediate-construction cheat, the whole required amount is added in one
            // step. The percent used for health was computed before this override.
            if (_immediateConstruction)
            {
                workAmountToAdd = constructionWorkCollector.WorkAmountRequired;
            }

            SetStartConstructionState(ref data, ref constructionWorkCollector);

            // Health rises by the same share of maximum health; fullHealth reports whether the
            // maximum was reached, which ends a repair.
            DoHealthIncreaseOnConstruction(ref data, workAmountToAddPercent, out bool fullHealth);

            if (isRepair)
            {
                DoRepairWorkerProcess(ref data, repairWoodPrice, repairStonePrice, repairIronPrice,
                    repairMoneyPrice);
            }

            // A repair finishes at full health. Construction finishes only when the work amount is
            // filled and the InProgress bit is set; this job sets only Started and Done itself.
            constructionWorkCollector.WorkAmountDone += workAmountToAdd;
            if (isRepair && fullHealth ||
                constructionWorkCollector.WorkAmountFullyFilled &&
                constructionWorkCollector.IsBitSet(EnumsStorage.ConstructionState.InProgress))
            {
                MarkConstructionDone(ref data, ref constructionWorkCollector);
                if (isRepair && fullHealth)
                {
                    FinalizeRepairResourcesSpent(ref data);
                }
            }

            // The collector is a copy until this write, so every state bit and work change above
            // takes effect only here.
            _constructionWorkCollectorDataRW[data.WorkerTarget] = constructionWorkCollector;
        }

        /// <summary>
        /// Sets Done, then removes the first queue entry equal to the target. Absent targets leave
        /// the queue unchanged, and duplicates lose one entry per call.
        /// </summary>
        private void MarkConstructionDone(ref CurrentInfo data,
            ref Components.RawComponents.ConstructionWorkCollector constructionWorkCollector)
        {
            constructionWorkCollector.SetBit(EnumsStorage.ConstructionState.Done);
            DynamicBuffer<Components.SingletonComponents.ConstructionQueueBuffer> queueBuffer =
                _constructionQueueBufferBufferRW[_constructionQueueBufferEntity];
            for (int i = 0; i < queueBuffer.Length; i++)
            {
                if (!queueBuffer[i].Equals(data.WorkerTarget))
                {
                    continue;
                }
                queueBuffer.RemoveAt(i);
                break;
            }
        }

        /// <summary>
        /// Sets Started on first work unless IsBitSet already reports the Started/InProgress mask
        /// for the collector.
        /// </summary>
        private void SetStartConstructionState(ref CurrentInfo data,
            ref Components.RawComponents.ConstructionWorkCollector constructionWorkCollector)
        {
            if (constructionWorkCollector.IsBitSet(EnumsStorage.ConstructionState.Started |
                                                   EnumsStorage.ConstructionState.InProgress))
            {
                return;
            }
            constructionWorkCollector.SetBit(EnumsStorage.ConstructionState.Started);
        }

        /// <summary>
        /// Adds maximum health times the work share to the target, clamped to maximum. Targets in
        /// upgrade are skipped, leaving fullHealth false. Example: 500 max health and a 0.004 share
        /// add 2 health.
        /// </summary>
        private void DoHealthIncreaseOnConstruction(ref CurrentInfo data, float workAmountToAddPercent,
            out bool fullHealth)
        {
            fullHealth = false;
            if (_inUpgradeDataRO.HasComponent(data.WorkerTarget))
            {
                return;
            }
            Components.Health health = _healthDataRW[data.WorkerTarget];
            Components.Structs.HealthBaseData healthBaseData;
            healthBaseData = _healthBaseDataRO[data.WorkerTarget].value.Value;
            // If research affects this building and its affect entity has health data, that data
            // replaces the base maximum.
            if (_researchAffectedDataDataRO.HasComponent(data.WorkerTarget))
            {
                Entity researchHealthAffectBufferEntity =
                    _researchAffectedDataDataRO[data.WorkerTarget].affect;
                if (_researchHealthAffectDataDataRO.HasComponent(researchHealthAffectBufferEntity))
                {
                    healthBaseData = _researchHealthAffectDataDataRO[researchHealthAffectBufferEntity].value;
                }
            }
            float workerHealthAmount = healthBaseData.maxHealth * workAmountToAddPercent;
            health.currentHealth = math.clamp(health.currentHealth + workerHealthAmount, 0f, healthBaseData.maxHealth);
            fullHealth = health.currentHealth >= healthBaseData.maxHealth;
            _healthDataRW[data.WorkerTarget] = health;
        }

        /// <summary>
        /// At repair completion, each fractional remainder above 0.1 is rounded up and spent, e.g.
        /// 0.35 wood spends 1 and 0.05 spends nothing. If nothing rounds to at least 1, the
        /// remainders stay in the collector unchanged.
        /// </summary>
        private void FinalizeRepairResourcesSpent(ref CurrentInfo data)
        {
            Components.RawComponents.RepairPersistentCollector repairPersistentCollector =
                _repairPersistentCollectorDataRW[data.WorkerTarget];

            int fullWoodForSpent = (repairPersistentCollector.WoodPriceCollected > 0.1f
                ? (int)math.ceil(repairPersistentCollector.WoodPriceCollected)
                : 0);
            int fullStoneForSpent = (repairPersistentCollector.StonePriceCollected > 0.1f
                ? (int)math.ceil(repairPersistentCollector.StonePriceCollected)
                : 0);
            int fullIronForSpent = (repairPersistentCollector.IronPriceCollected > 0.1f
                ? (int)math.ceil(repairPersistentCollector.IronPriceCollected)
                : 0);
            int fullMoneyForSpent = (repairPersistentCollector.MoneyPriceCollected > 0.1f
                ? (int)math.ceil(repairPersistentCollector.MoneyPriceCollected)
                : 0);
            if (fullWoodForSpent <= 0 && fullStoneForSpent <= 0 && fullIronForSpent <= 0 && fullMoneyForSpent <= 0)
            {
                return;
            }

            repairPersistentCollector.WoodPriceCollected = 0f;
            repairPersistentCollector.StonePriceCollected = 0f;
            repairPersistentCollector.IronPriceCollected = 0f;
            repairPersistentCollector.MoneyPriceCollected = 0f;
            ApplyRepairResourceSpent(ref data, ref repairPersistentCollector, fullWoodForSpent,
                fullStoneForSpent, fullIronForSpent, fullMoneyForSpent);
        }

        /// <summary>
        /// Adds this frame's fractional repair prices to the collector and spends only whole units.
        /// Example: 0.2 wood per frame spends 1 wood after about five frames and keeps the
        /// remainder for later frames.
        /// </summary>
        private void DoRepairWorkerProcess(ref CurrentInfo data, float repairWoodPrice,
            float repairStonePrice, float repairIronPrice, float repairMoneyPrice)
        {
            Components.RawComponents.RepairPersistentCollector repairPersistentCollector =
                _repairPersistentCollectorDataRW[data.WorkerTarget];

            repairPersistentCollector.WoodPriceCollected += repairWoodPrice;
            repairPersistentCollector.StonePriceCollected += repairStonePrice;
            repairPersistentCollector.IronPriceCollected += repairIronPrice;
            repairPersistentCollector.MoneyPriceCollected += repairMoneyPrice;
            int fullWoodForSpent = (int)math.floor(repairPersistentCollector.WoodPriceCollected);
            int fullStoneForSpent = (int)math.floor(repairPersistentCollector.StonePriceCollected);
            int fullIronForSpent = (int)math.floor(repairPersistentCollector.IronPriceCollected);
            int fullMoneyForSpent = (int)math.floor(repairPersistentCollector.MoneyPriceCollected);
            // With no whole unit due, only the increased remainders are saved.
            if (fullWoodForSpent <= 0 && fullStoneForSpent <= 0 && fullIronForSpent <= 0 && fullMoneyForSpent <= 0)
            {
                _repairPersistentCollectorDataRW[data.WorkerTarget] = repairPersistentCollector;
                return;
            }

            // The floor values are subtracted so each remainder stays below 1 for the next frame.
            repairPersistentCollector.WoodPriceCollected -= fullWoodForSpent;
            repairPersistentCollector.StonePriceCollected -= fullStoneForSpent;
            repairPersistentCollector.IronPriceCollected -= fullIronForSpent;
            repairPersistentCollector.MoneyPriceCollected -= fullMoneyForSpent;
            ApplyRepairResourceSpent(ref data, ref repairPersistentCollector, fullWoodForSpent,
                fullStoneForSpent, fullIronForSpent, fullMoneyForSpent);
        }

        /// <summary>
        /// Spends the given whole amounts from the shared tracker, skipping zeros, and writes both
        /// the tracker and the collector back.
        /// </summary>
        private void ApplyRepairResourceSpent(ref CurrentInfo data,
            ref Components.RawComponents.RepairPersistentCollector repairPersistentCollector, int fullWoodForSpent,
            int fullStoneForSpent, int fullIronForSpent, int fullMoneyForSpent)
        {
            ResourcesChangeTracker resourcesContainer = _resourcesContainer.Value;
            if (fullWoodForSpent > 0)
            {
                resourcesContainer.SpentCurrentByType(EnumsStorage.ResourceType.Wood, fullWoodForSpent);
            }

            if (fullStoneForSpent > 0)
            {
                resourcesContainer.SpentCurrentByType(EnumsStorage.ResourceType.Stone, fullStoneForSpent);
            }

            if (fullIronForSpent > 0)
            {
                resourcesContainer.SpentCurrentByType(EnumsStorage.ResourceType.Iron, fullIronForSpent);
            }

            if (fullMoneyForSpent > 0)
            {
                resourcesContainer.SpentCurrentByType(EnumsStorage.ResourceType.Money, fullMoneyForSpent);
            }

            _resourcesContainer.Value = resourcesContainer;
            _repairPersistentCollectorDataRW[data.WorkerTarget] = repairPersistentCollector;
        }

        /// <summary>
        /// Forester completion: once the process time passes, the worker stops, the target cell
        /// gets the SingleTree flag and loses its reservation, a plant prefab is spawned there, and
        /// the worker goes idle. Returns whether this happened.
        /// </summary>
        private bool WorkerOutsideProcessingCheck(ref CurrentInfo data, ref Random randomReference)
        {
            if (!ProcessingDone(ref data))
            {
                return false;
            }

            ClearTarget(ref data);
            StopWorker(ref data);
            RemoveWorkerProcess(ref data);
            StopAudio(ref data);
            SetCellMapValue(ref data, EnumsStorage.GlobalMapCellFlags.SingleTree);
            RemoveCellReserves(ref data);
            PlantNewResource(ref data, ref randomReference);
            WorkersUtility.SetWorkerIdleType(data.WorkerEntity, data.AnimationType, _commandBuffer,
                false, false, _elapsedTime);
            return true;
        }

        /// <summary>
        /// Gathering completion: after the process time it stops the worker, optionally clears map
        /// flags at the target, consumes the target, and makes the worker carry the given count of
        /// the resource. Returns true only when the process finished this frame.
        /// </summary>
        private bool WorkerOutsideResourceProcessingCheck<TFill, TResource, TReserve>(ref CurrentInfo data,
            EnumsStorage.ResourceType resourceType, int resourceCount, ComponentDataFromEntity<TResource> resourceData,
            ComponentDataFromEntity<TReserve> reserveData,
            bool alternate, EnumsStorage.GlobalMapCellFlags clearMask = EnumsStorage.GlobalMapCellFlags.None)
            where TFill : struct, IComponentData, InterfacesStorage.IFillable
            where TResource : struct, IComponentData, InterfacesStorage.IGatherableResource
            where TReserve : struct, IComponentData, InterfacesStorage.IResourceReserve
        {
            if (!ProcessingDone(ref data))
            {
                return false;
            }

            ClearTarget(ref data);
            StopWorker(ref data);
            RemoveWorkerProcess(ref data);
            StopAudio(ref data);
            // The woodcutter case passes the forest flags here, so the cell is no longer forest
            // once the tree is gone.
            if (clearMask != EnumsStorage.GlobalMapCellFlags.None)
            {
                UnsetCellMapValue(ref data, clearMask);
            }
            // A reserve type of at most one byte, as a struct with no fields is, means the target
            // is consumed whole and destroyed. Larger reserve types hold counts, so the
            // reservation is released and the source amount reduced instead.
            if (UnsafeUtility.SizeOf<TReserve>() <= 1)
            {
                DestroyTarget(ref data);
            }
            else
            {
                RemoveReserves(ref data, resourceCount, reserveData);
                RemoveTargetGatheringAnimation(ref data);
                ApplySourceReduce<TFill, TResource>(ref data, resourceCount, resourceData);
            }
            // The worker carries the gathered resource from now on, which sends it to the carrying
            // branch of ProcessWorker on a later frame.
            ApplyWorkerCatchResource(ref data, resourceType, resourceCount);
            WorkersUtility.SetWorkerWalkType(data.WorkerEntity, data.AnimationType, _commandBuffer, true,
                alternate, _elapsedTime);
            return true;
        }

        /// <summary>
        /// Spawns a random prefab from the worker building's list at the target point with a random
        /// rotation and offset. The gathering animation's w component is set to the current time.
        /// </summary>
        private void PlantNewResource(ref CurrentInfo data, ref Random randomReference)
        {
            if (!_resourcePlantPrefabsDataRO.HasComponent(data.WorkerBuildingEntity))
            {
                return;
            }

            Components.RawComponents.ResourcePlantPrefabs resourcePlantPrefabs =
                _resourcePlantPrefabsDataRO[data.WorkerBuildingEntity];
            ref BlobArray<int> prefabs = ref resourcePlantPrefabs.prefabs.Value;
            // NextInt excludes its upper bound, so every index from 0 to Length - 1 can be chosen.
            // An id missing from the prefab map would fail the lookup.
            Entity prefab = _prefabsMap[prefabs[randomReference.NextInt(0, prefabs.Length)]];
            Entity instance = _commandBuffer.Instantiate(prefab);
            _commandBuffer.SetComponent(instance, new Components.RawComponents.GatheringAnimationData()
            {
                Value = new float4(0f, 0f, 0f, _elapsedTime)
            });
            _commandBuffer.SetComponent(instance, new Rotation
            {
                Value = quaternion.Euler(0f, randomReference.NextFloat(0f, 360f), 0f)
            });
            // Offset range is ±(CellSizeHalf - 1) on each axis, e.g. ±1 for a half size of 2.
            _commandBuffer.SetComponent(
                instance, new Translation
                {
                    Value = (data.WorkerTargetPosition +
                             randomReference.NextFloat2(-_globalMap.CellSizeHalf + 1f,
                                 _globalMap.CellSizeHalf - 1f)
                            ).ToF3()
                });
        }

        /// <summary>
        /// Sets the mask bits in the target cell. Negative indices and cells that already have
        /// every bit set are skipped. The cell array is written directly, not through a command
        /// buffer.
        /// </summary>
        private void SetCellMapValue(ref CurrentInfo data, EnumsStorage.GlobalMapCellFlags setMask)
        {
            int cellIndex = _globalMap.GetFullMapCellIndexByPos(data.WorkerTargetPosition);
            if (cellIndex < 0 || _globalMap.FullCellMap[cellIndex].IsAllBitSet(setMask))
            {
                return;
            }
            NativeArray<EnumsStorage.GlobalMapCellFlags> cells = _globalMap.FullCellMap;
            EnumsStorage.GlobalMapCellFlags value = cells[cellIndex];
            value.SetBit(setMask);
            cells[cellIndex] = value;
        }

        /// <summary>
        /// Clears the mask bits from the target cell. It is skipped when the index is negative or
        /// when none of the mask bits are set.
        /// </summary>
        private void UnsetCellMapValue(ref CurrentInfo data, EnumsStorage.GlobalMapCellFlags clearMask)
        {
            int cellIndex = _globalMap.GetFullMapCellIndexByPos(data.WorkerTargetPosition);
            if (cellIndex < 0 || !_globalMap.FullCellMap[cellIndex].IsAnyBitSet(clearMask))
            {
                return;
            }
            NativeArray<EnumsStorage.GlobalMapCellFlags> cells = _globalMap.FullCellMap;
            EnumsStorage.GlobalMapCellFlags value = cells[cellIndex];
            value.UnsetBit(clearMask);
            cells[cellIndex] = value;
        }

        /// <summary>
        /// When close enough, the worker takes the target at once: its Corpses UI indicator is
        /// removed, the target is destroyed, and the worker starts walking with the resource.
        /// </summary>
        private void WorkerImmediateCatchCheck(ref CurrentInfo data, EnumsStorage.ResourceType resourceType,
            int resourceCount, float minimumDistanceToTargetSquared)
        {
            if (!CloseToTarget(ref data, minimumDistanceToTargetSquared))
            {
                return;
            }

            UI.HelpersStorage.UIIndicatorType uiIndicatorType = UI.HelpersStorage.UIIndicatorType.Corpses;
            IndicatorsSystems.IndicatorsUtility.RemoveUiIndicator<CommandBufferCommands>(
                data.ChangeBufferCommands,
                uiIndicatorType, data.WorkerTarget);
            
            ClearTarget(ref data);
            DestroyTarget(ref data);
            StopWorker(ref data);
            ApplyWorkerCatchResource(ref data, resourceType, resourceCount);
            WorkersUtility.SetWorkerWalkType(data.WorkerEntity, data.AnimationType, _commandBuffer, true,
                false, _elapsedTime);
        }

        /// <summary>
        /// When the worker is close enough, it starts the process. It optionally starts the
        /// target's gathering animation and a work sound, switches the animation, stamps
        /// WorkerProcess with the current time, and stops the agent.
        /// </summary>
        private void WorkerStartProcessingCheck(ref CurrentInfo data, EnumsStorage.AnimationType animationType,
            float minimumDistanceToTargetSquared, bool withGathering, bool withProcessSound)
        {
            if (!CloseToTarget(ref data, minimumDistanceToTargetSquared))
            {
                return;
            }

            if (withGathering)
            {
                ApplyTargetGatheringAnimation(ref data);
            }

            if (withProcessSound)
            {
                PlayOutsideProcessingSound(ref data);
            }

            ApplyWorkAnimation(ref data, animationType);
            ApplyWorkerProcess(ref data);
            StopWorker(ref data);
        }

        /// <summary>
        /// Returns false only for a repair that cannot continue, either because the target is under
        /// attack or because this frame's costs exceed the resources. Non-repair work always
        /// returns true with zero prices. Immediate construction may also rewrite the work share.
        /// </summary>
        private bool CanBeRepaired(ref CurrentInfo data, ref float workAmountToAddPercent, out bool isRepair,
            out float repairWoodPrice, out float repairStonePrice, out float repairIronPrice,
            out float repairMoneyPrice)
        {
            repairWoodPrice = 0f;
            repairStonePrice = 0f;
            repairIronPrice = 0f;
            repairMoneyPrice = 0f;
            isRepair = false;
            if (!_inRepairDataRO.HasComponent(data.WorkerTarget))
            {
                return true;
            }

            // While the attack timer end lies in the future, repair is refused and the builder is
            // released by the caller.
            if (_healthDataRW[data.WorkerTarget].underAttackTimerEnd > _elapsedTime)
            {
                return false;
            }

            isRepair = true;
            Components.Structs.PriceBaseData value =
                _priceBaseDataRO[data.WorkerTarget].Value(_freeConstructionAndTrain);
            // Each price is charged in proportion to the work share, e.g. 50 wood times 0.004 is
            // 0.2 wood this frame. Immediate construction charges the full price.
            float checkCoefficient = workAmountToAddPercent;
            if (_immediateConstruction)
            {
                checkCoefficient = 1f;
            }

            repairWoodPrice = value.woodPrice * checkCoefficient;
            repairStonePrice = value.stonePrice * checkCoefficient;
            repairIronPrice = value.ironPrice * checkCoefficient;
            repairMoneyPrice = value.moneyPrice * checkCoefficient;
            // Under immediate construction, each price is capped at what is available. The work
            // share becomes the work amount those capped prices buy divided by the work amount of
            // the full price, clamped to 0..1.
            if (_immediateConstruction)
            {
                repairWoodPrice = math.min(repairWoodPrice, _resourcesContainer.Value.Wood);
                repairStonePrice = math.min(repairStonePrice, _resourcesContainer.Value.Stone);
                repairIronPrice = math.min(repairIronPrice, _resourcesContainer.Value.Iron);
                repairMoneyPrice = math.min(repairMoneyPrice, _resourcesContainer.Value.Money);
                float max = _buildResourcesCoefficients.GetTotalWorkAmountForPrice(value, true);
                float totalWorkAmount = _buildResourcesCoefficients.GetTotalWorkAmountForPrice(
                    repairWoodPrice, repairStonePrice, repairIronPrice, repairMoneyPrice,
                    0f, 0f, value.workAmountPrice, value.workAmountPriceRepair, 
                    value.totalWorkAmountMultiplier, value.totalRepairWorkAmountMultiplier, true);
                workAmountToAddPercent = math.clamp(totalWorkAmount / max, 0f, 1f);
            }

            // Each price is rounded up before comparing, so 0.2 wood needs at least 1 wood in
            // stock even though only whole units are spent later.
            return _resourcesContainer.Value.Wood - math.ceil(repairWoodPrice) >= 0f &&
                   _resourcesContainer.Value.Stone - math.ceil(repairStonePrice) >= 0f &&
                   _resourcesContainer.Value.Iron - math.ceil(repairIronPrice) >= 0f &&
                   _resourcesContainer.Value.Money - math.ceil(repairMoneyPrice) >= 0f;
        }

        private bool BuildingConstructionDone(ref CurrentInfo data)
        {
            return _constructionWorkCollectorDataRW[data.WorkerTarget]
                .IsBitSet(EnumsStorage.ConstructionState.Done);
        }

        /// <summary>
        /// Process time = gathering time × produce factor × (1 / work speed modifier) × (1 / cold
        /// modifier when cold). Example: 10 s, factor 0.667 and modifier 2 give about 3.33 s.
        /// Without gathering time on the building, any started process is done.
        /// </summary>
        private bool ProcessingDone(ref CurrentInfo data)
        {
            float processTime = 0f;
            if (_resourceGatheringTimeDataRO.HasComponent(data.WorkerBuildingEntity))
            {
                float workSpeedSingular = 1f / _permanentModifiers.GetWorkSpeedModifier(data.WorkerTypeCalculated);
                float coldWorkSpeedModifier = data.HasCold ? 1f / _workSpeedModifierForCold : 1f;
                Components.RawComponents.ResourceGatheringTime gatheringTime =
                    _resourceGatheringTimeDataRO[data.WorkerBuildingEntity];
                processTime = gatheringTime.gatheringTime.Value * data.ProduceModifierFactor * workSpeedSingular * coldWorkSpeedModifier;
            }

            return _elapsedTime - data.WorkProcessTime >= processTime;
        }

        /// <summary>
        /// Building targets use the widened-bounds test, and other targets use squared distance
        /// between the worker and the target point.
        /// </summary>
        private bool CloseToTarget(ref CurrentInfo data, float minimumDistanceToTargetSquared)
        {
            return data.WorkerTargetIsBuilding
                ? OnTargetBuildingPlace(ref data, minimumDistanceToTargetSquared)
                : math.distancesq(data.Position, data.WorkerTargetPosition) <= minimumDistanceToTargetSquared;
        }

        /// <summary>
        /// True when the worker's position lies within the building bounds widened by the larger of
        /// the unit radius and the threshold. Example: bounds 10..14, radius 0.5, threshold 1 gives
        /// 9 ≤ x &lt; 15.
        /// </summary>
        private bool OnTargetBuildingPlace(ref CurrentInfo data, float minimumDistanceToTargetSquared = 1f)
        {
            Components.BuildingBase buildingBase = _buildingBaseDataRO[data.WorkerTarget];
            float2 requestMin = (float2)buildingBase.currentMapWorldBounds.xy -
                               math.max(data.UnitRadius, minimumDistanceToTargetSquared);
            float2 requestMax = (float2)buildingBase.currentMapWorldBounds.zw +
                               math.max(data.UnitRadius, minimumDistanceToTargetSquared);

            return data.Position.x >= requestMin.x &&
                   data.Position.y >= requestMin.y &&
                   data.Position.x < requestMax.x &&
                   data.Position.y < requestMax.y;
        }

        /// <summary>
        /// Only issues the removal when the chunk has ToInside.
        /// </summary>
        private void ClearToInside(ref CurrentInfo data)
        {
            if (!data.ToInside)
            {
                return;
            }

            _commandBuffer.RemoveComponent<Components.ToInside>(data.WorkerEntity);
        }

        /// <summary>
        /// Dropping the target also zeroes the search timer so a new target can be sought
        /// immediately.
        /// </summary>
        private void ClearTarget(ref CurrentInfo data)
        {
            _commandBuffer.RemoveComponent<Components.WorkerTarget>(data.WorkerEntity);
            ResetSearchTick(ref data);
        }

        /// <summary>
        /// Destruction goes to the separate destroy buffer, not the main command buffer.
        /// </summary>
        private void DestroyTarget(ref CurrentInfo data)
        {
            _destroyBuffer.DestroyEntity(data.WorkerTarget);
        }

        private void RemoveReserves<TReserve>(ref CurrentInfo data, int reserveCount,
            ComponentDataFromEntity<TReserve> reserveData) where TReserve : struct, IComponentData,
            InterfacesStorage.IResourceReserve
        {
            WorkersUtility.ProcessWorkerReserveRemove(data.WorkerTarget, _commandBuffer,
                reserveCount, reserveData);
        }

        /// <summary>
        /// Lowers the target's amount, publishes the fill percent to the fill component and any
        /// progress bar, and marks the source empty with a timestamp when nothing is left. Example:
        /// 3 of 10 remaining gives 0.3.
        /// </summary>
        private void ApplySourceReduce<TFill, TResource>(ref CurrentInfo data, int resourceCount, 
            ComponentDataFromEntity<TResource> resourceData) where TFill : struct, IComponentData,
            InterfacesStorage.IFillable
            where TResource : struct, IComponentData, InterfacesStorage.IGatherableResource
        {
            TResource resource = resourceData[data.WorkerTarget];
            resource.DecreaseAmount(resourceCount);
            resourceData[data.WorkerTarget] = resource;
            float fillPercent = math.clamp(resource.CurrentAmount() / (float)resource.MaxAmount(), 0f, 1f);
            TFill fillable = new TFill();
            fillable.SetFillPercent(fillPercent);
            _commandBuffer.SetComponent(data.WorkerTarget, fillable);
            if (_progressBarReferenceDataRO.HasComponent(data.WorkerTarget))
            {
                Entity progressBarRefTarget = _progressBarReferenceDataRO[data.WorkerTarget].Bar;
                _commandBuffer.SetComponent(progressBarRefTarget, new Components.BarFillPercent()
                {
                    Value = fillPercent
                });
            }
            // Queues a game state update of type Other after the amount changes.
            _gameStateArchetypesStorage.UpdateGameState(_commandBuffer, GameStateSystems.GameStateUpdateTaskType.Other);
            // Reread after the write above, so it sees the reduced amount.
            resource = resourceData[data.WorkerTarget];
            if (resource.CurrentAmount() > 0)
            {
                return;
            }
            _commandBuffer.AddComponent<Components.RawComponents.SourceResourceEmpty>(data.WorkerTarget);
            _commandBuffer.AddComponent(data.WorkerTarget, new Components.EmptyingTime()
            {
                time = _elapsedTime
            });
        }

        /// <summary>
        /// Removes the cargo even when its count is zero. It adds to the tracker and the counter
        /// only for a positive count and a non-null counter entity.
        /// </summary>
        private void ApplyResourceWithoutStorage<TUIResource>(ref CurrentInfo data,
            EnumsStorage.ResourceType resourceType, ComponentDataFromEntity<TUIResource> uiResourceData,
            Entity uiResourceEntity) where TUIResource : struct, IComponentData,
            InterfacesStorage.IUserUIResource
        {
            RemoveWorkerCatch(ref data);
            if (data.CatchResourceCount > 0 && uiResourceEntity != Entity.Null)
            {
                ResourcesChangeTracker resourcesContainer = _resourcesContainer.Value;
                resourcesContainer.AddCurrentByType(resourceType, data.CatchResourceCount);
                _resourcesContainer.Value = resourcesContainer;
                uiResourceData.ChangeCurrentResourceValue(uiResourceEntity, data.CatchResourceCount);
            }
            _gameStateArchetypesStorage.UpdateGameState(_commandBuffer, GameStateSystems.GameStateUpdateTaskType.Resources);
            _gameStateArchetypesStorage.UpdateGameState(_commandBuffer, GameStateSystems.GameStateUpdateTaskType.Buildings);
        }

        /// <summary>
        /// Stores as much of the cargo as fits. The remainder stays with the worker as a new catch,
        /// and production statistics are updated for the matching profession and resource. Nothing
        /// changes when the storage has no free space, but the caller still clears the target and
        /// idles the worker, who keeps the cargo.
        /// </summary>
        private void ApplyResource<TStorage, TUIResource>(ref CurrentInfo data,
            EnumsStorage.ResourceType resourceType, ComponentDataFromEntity<TStorage> storageData,
            ComponentDataFromEntity<TUIResource> uiResourceData, Entity uiResourceEntity) 
            where TStorage : struct, IComponentData,
            InterfacesStorage.IResourceStorage
            where TUIResource : struct, IComponentData, InterfacesStorage.IUserUIResource
        {
            float freeSpace = FreeSpaceInStorage(data.WorkerTarget, resourceType);
            if (freeSpace <= 0)
            {
                return;
            }

            // Free space is truncated to whole units before comparing. Example: 3.7 free and 5
            // carried store 3 and leave 2 with the worker.
            int getResourceCount = math.clamp(math.min((int) freeSpace, data.CatchResourceCount), 0, int.MaxValue);
            int restResourceCount = data.CatchResourceCount - getResourceCount;
            if (restResourceCount > 0)
            {
                ApplyWorkerCatchResource(ref data, resourceType, restResourceCount);
            }
            else
            {
                RemoveWorkerCatch(ref data);
            }

            if (getResourceCount > 0)
            {
                TStorage currentStorage = storageData[data.WorkerTarget];
                currentStorage.IncreaseAmount(getResourceCount);
                storageData[data.WorkerTarget] = currentStorage;
                var currentResourcesStatisticContainer = _currentResourcesStatisticContainer.Value;
                // Only the listed professions delivering their own resource type count toward
                // statistics; other deliveries, such as corpses, are stored without counting.
                switch (data.WorkerTypeCalculated)
                {
                    case EnumsStorage.CitizenType.Woodcutter:
                        if (resourceType == EnumsStorage.ResourceType.Wood)
                        {
                            currentResourcesStatisticContainer.wood += getResourceCount;
                        }

                        break;
                    case EnumsStorage.CitizenType.StoneCutter:
                        if (resourceType == EnumsStorage.ResourceType.Stone)
                        {
                            currentResourcesStatisticContainer.stone += getResourceCount;
                        }

                        break;
                    case EnumsStorage.CitizenType.Steelmaker:
                        if (resourceType == EnumsStorage.ResourceType.Iron)
                        {
                            currentResourcesStatisticContainer.iron += getResourceCount;
                        }

                        break;
                    case EnumsStorage.CitizenType.Farmer:
                        if (resourceType == EnumsStorage.ResourceType.Food)
                        {
                            currentResourcesStatisticContainer.foodByFarms += getResourceCount;
                        }

                        break;
                    case EnumsStorage.CitizenType.Fisher:
                        if (resourceType == EnumsStorage.ResourceType.Food)
                        {
                            currentResourcesStatisticContainer.foodByFishers += getResourceCount;
                        }

                        break;
                    case EnumsStorage.CitizenType.BerryPicker:
                        if (resourceType == EnumsStorage.ResourceType.Food)
                        {
                            currentResourcesStatisticContainer.foodByBerrypickers += getResourceCount;
                        }

                        break;
                }

                _currentResourcesStatisticContainer.Value = currentResourcesStatisticContainer;
            }

            // The tracker and the UI counter are changed only for a real counter entity, which is
            // what keeps corpses out of the resource totals.
            if (getResourceCount > 0 && uiResourceEntity != Entity.Null)
            {
                ResourcesChangeTracker resourcesContainer = _resourcesContainer.Value;
                resourcesContainer.AddCurrentByType(resourceType, getResourceCount);
                _resourcesContainer.Value = resourcesContainer;
                uiResourceData.ChangeCurrentResourceValue(uiResourceEntity, getResourceCount);
            }
            _gameStateArchetypesStorage.UpdateGameState(_commandBuffer, GameStateSystems.GameStateUpdateTaskType.Resources);
            _gameStateArchetypesStorage.UpdateGameState(_commandBuffer, GameStateSystems.GameStateUpdateTaskType.Buildings);
        }
        
        /// <summary>
        /// Starts the target's gathering animation: xy holds the direction from worker to target
        /// (zero when they coincide), and z holds the start time.
        /// </summary>
        private void ApplyTargetGatheringAnimation(ref CurrentInfo data)
        {
            _commandBuffer.AddComponent(data.WorkerTarget, new Components.RawComponents.GatheringAnimationData()
            {
                Value = new float4(
                    math.normalizesafe(data.WorkerTargetPosition - data.Position), _elapsedTime, 0f)
            });
        }

        /// <summary>
        /// Free capacity = capacity − stored (rounded up) − reserved. Wood, stone and iron share
        /// one capacity. Example: 100 − 21 − 5 − 10 gives 64. Other resource types report 0.
        /// </summary>
        private float FreeSpaceInStorage(Entity storageEntity, EnumsStorage.ResourceType resourceType)
        {
            Components.StorageBase storageBase = _storageBaseDataRO[storageEntity];
            switch (resourceType)
            {
                case EnumsStorage.ResourceType.Food:
                    return storageBase.value.Value.foodCapacity
                           - math.ceil(_foodStorageDataRW[storageEntity].stored)
                           - _foodReserveDataRW[storageEntity].reserved;
                case EnumsStorage.ResourceType.Corpse:
                    return storageBase.value.Value.corpseCapacity
                           - math.ceil(_corpseStorageDataRW[storageEntity].stored) 
                           - _corpseReserveDataRW[storageEntity].reserved;
                case EnumsStorage.ResourceType.Wood:
                case EnumsStorage.ResourceType.Stone:
                case EnumsStorage.ResourceType.Iron:
                    return storageBase.value.Value.woodStoneIronCapacity
                           - math.ceil(_woodStorageDataRW[storageEntity].stored) - _woodReserveDataRW[storageEntity].reserved
                           - math.ceil(_stoneStorageDataRW[storageEntity].stored) - _stoneReserveDataRW[storageEntity].reserved
                           - math.ceil(_ironStorageDataRW[storageEntity].stored) - _ironReserveDataRW[storageEntity].reserved;
            }
            return 0f;
        }

        /// <summary>
        /// Resets the animation time and sets the new type only when the type differs from the one
        /// the chunk reported this frame.
        /// </summary>
        private void ApplyWorkAnimation(ref CurrentInfo data, EnumsStorage.AnimationType animationType)
        {
            if (data.AnimationType == animationType)
            {
                return;
            }

            _commandBuffer.SetComponent(data.WorkerEntity, new Components.MmAnimationPropertyTime()
            {
                Value = _elapsedTime
            });
            _commandBuffer.SetComponent(data.WorkerEntity,
                new Components.MmAnimationPropertyType()
                {
                    Value = (int)animationType
                });
        }

        /// <summary>
        /// Stamps the process start with the current time; ProcessingDone measures elapsed time
        /// from it.
        /// </summary>
        private void ApplyWorkerProcess(ref CurrentInfo data)
        {
            _commandBuffer.AddComponent(data.WorkerEntity, new Components.WorkerProcess()
                {
                    workStartTime = _elapsedTime
                });
        }

        private void PlayOutsideProcessingSound(ref CurrentInfo data)
        {
            _commandBuffer.AddComponent<Components.RawComponents.UnitActionAudioTask>(data.WorkerEntity);
        }

        /// <summary>
        /// Issues the carried resource and count as a component; the carrying branch reads it on
        /// later frames.
        /// </summary>
        private void ApplyWorkerCatchResource(ref CurrentInfo data, EnumsStorage.ResourceType resourceType,
            int resourceCount)
        {
            _commandBuffer.AddComponent(data.WorkerEntity, new Components.WorkerCatchResource()
            {
                type = resourceType,
                count = resourceCount
            });
        }

        private void RemoveWorkerCatch(ref CurrentInfo data)
        {
            _commandBuffer.RemoveComponent<Components.WorkerCatchResource>(data.WorkerEntity);
        }

        private void RemoveWorkerProcess(ref CurrentInfo data)
        {
            _commandBuffer.RemoveComponent<Components.WorkerProcess>(data.WorkerEntity);
        }

        /// <summary>
        /// Resets the target's gathering animation only when it has one, since setting a missing
        /// component through the buffer would fail on playback.
        /// </summary>
        private void RemoveTargetGatheringAnimation(ref CurrentInfo data)
        {
            if (!_gatheringAnimationDataDataRO.HasComponent(data.WorkerTarget))
            {
                return;
            }

            _commandBuffer.SetComponent(data.WorkerTarget, new Components.RawComponents.GatheringAnimationData()
            {
                Value = default
            });
        }

        /// <summary>
        /// Writes both the agent target and the status through the command buffer. A request goes
        /// to the given position, while a stop ignores that position.
        /// </summary>
        private void ApplyPathState(ref CurrentInfo data, float2 targetPosition, bool isRequest)
        {
            Components.Navigation.AgentTarget navigationAgentTarget;
            Components.Navigation.AgentStatus navigationAgentStatus;
            if (isRequest)
            {
                _navigationUtility.ForceRequest(targetPosition, out navigationAgentTarget,
                    out navigationAgentStatus);
            }
            else
            {
                _navigationUtility.ForceStop(out navigationAgentTarget, out navigationAgentStatus);
            }

            _commandBuffer.SetComponent(data.WorkerEntity, navigationAgentTarget);
            _commandBuffer.SetComponent(data.WorkerEntity, navigationAgentStatus);
        }

        /// <summary>
        /// Adds ToInside for building targets that do not already have it, so the worker enters the
        /// building on arrival.
        /// </summary>
        private void ToInsideFixup(ref CurrentInfo data)
        {
            if (!data.WorkerTargetIsBuilding ||
                data.ToInside)
            {
                return;
            }

            _commandBuffer.AddComponent<Components.ToInside>(data.WorkerEntity);
        }

        /// <summary>
        /// Stops the agent where it stands; the position argument is not used for a stop.
        /// </summary>
        private void StopWorker(ref CurrentInfo data)
        {
            ApplyPathState(ref data, data.Position, false);
        }

        /// <summary>
        /// Audio is stopped by queueing a clear task, and only when a source is playing.
        /// </summary>
        private void StopAudio(ref CurrentInfo data)
        {
            if (data.HasAudio)
            {
                _commandBuffer.AddComponent<Components.RawComponents.ClearPlayingAudioSourceTask>(data.WorkerEntity);
            }
        }

        /// <summary>
        /// Working state for one worker. The read-only flags and citizen type are fixed per chunk
        /// in the constructor; the other fields are overwritten for each entity by
        /// InitPerEntityData.
        /// </summary>
        private struct CurrentInfo
        {
            /// <summary>
            /// Wraps the main command buffer for the UI indicator removal in
            /// WorkerImmediateCatchCheck.
            /// </summary>
            public CommandBufferCommands ChangeBufferCommands;

            public Entity WorkerEntity => _workerEntity;
            public Entity WorkerTarget => _workerTarget;
            public Entity WorkerBuildingEntity => _workerBuildingEntity;
            public float2 Position => _worldPosition;
            public float2 WorkerTargetPosition => _workerTargetPosition;
            public bool WorkerTargetIsBuilding => _workerTargetIsBuilding;
            public bool PathStatusStanding => _pathStatusStanding;
            public bool PathStatusInvalid => _pathStatusInvalid;
            public EnumsStorage.AnimationType AnimationType => _animationType;
            public EnumsStorage.ResourceType CatchResourceType => _catchResourceType;
            public int CatchResourceCount => _catchResourceCount;
            public int WorkerAreaId => _workerAreaId;
            public int WorkerTargetAreaId => _workerTargetAreaId;
            public float WorkProcessTime => _workProcessTime;
            public float UnitRadius => _unitRadius;
            public float ProduceModifierFactor => _produceModifierFactor;
            
            public readonly bool HasAudio => _hasAudio;
            public readonly bool HasDisease => _hasDisease;
            public readonly bool ToInside => _toInside;
            public readonly bool IsInside => _isInside;
            public readonly bool CatchResource => _catchResource;
            public readonly bool HasWorkProcess => _hasWorkProcess;
            public readonly bool HasFearTrigger => _hasFearTrigger;
            public readonly bool HasCold => _hasCold;
            public readonly EnumsStorage.CitizenType WorkerTypeCalculated => _workerTypeCalculated;
            
            private Entity _workerEntity;
            private Entity _workerTarget;
            private Entity _workerBuildingEntity;
            private float2 _worldPosition;
            private float2 _workerTargetPosition;
            private bool _workerTargetIsBuilding;
            private bool _pathStatusStanding;
            private bool _pathStatusInvalid;
            private EnumsStorage.AnimationType _animationType;
            private EnumsStorage.ResourceType _catchResourceType;
            private int _catchResourceCount;
            private int _workerAreaId;
            private int _workerTargetAreaId;
            private float _workProcessTime;
            private float _unitRadius;
            private float _produceModifierFactor;
            private readonly bool _hasDisease;
            private readonly bool _hasAudio;
            private readonly bool _toInside;
            private readonly bool _isInside;
            private readonly bool _catchResource;
            private readonly bool _hasWorkProcess;
            private readonly bool _hasFearTrigger;
            private readonly bool _hasCold;
            private readonly EnumsStorage.CitizenType _workerTypeCalculated;

            /// <summary>
            /// Reads the chunk-level flags and sets neutral defaults for the per-entity fields. A
            /// chunk with none of the profession tags stays Unemployed and falls through every
            /// profession switch.
            /// </summary>
            public CurrentInfo(ref WorkerDeliveryProcessJob jobData, ArchetypeChunk batchInChunk)
            {
                ChangeBufferCommands = new CommandBufferCommands(jobData._commandBuffer, Entity.Null);
                _catchResource = batchInChunk.Has(jobData._workerCatchResourceHandleRO);
                _hasWorkProcess = batchInChunk.Has(jobData._workerProcessHandleRO);
                _hasFearTrigger = batchInChunk.Has(jobData._fearTriggerHandleRO);
                _toInside = batchInChunk.Has(jobData._toInsideHandleRO);
                _isInside = batchInChunk.Has(jobData._isInsideHandleRO);
                _hasAudio = batchInChunk.Has(jobData._playingAudioSourceHandleRO);
                _hasDisease = batchInChunk.Has(jobData._diseaseHandleRO);
                _hasCold = batchInChunk.Has(jobData._coldHandleRO);
                _workerEntity = Entity.Null;
                _workerTarget = Entity.Null;
                _workerBuildingEntity = Entity.Null;
                _worldPosition = float2.zero;
                _workerTargetPosition = float2.zero;
                _animationType = EnumsStorage.AnimationType.Static;
                _catchResourceType = EnumsStorage.ResourceType.Food;
                _workerTypeCalculated = EnumsStorage.CitizenType.Unemployed;
                _catchResourceCount = 0;
                _workerAreaId = 0;
                _workerTargetAreaId = 0;
                _workProcessTime = 0f;
                _unitRadius = 0f;
                _produceModifierFactor = 1f;
                _workerTargetIsBuilding = false;
                _pathStatusStanding = false;
                _pathStatusInvalid = false;
                // Checked in this order and the first tag found wins, so a chunk carrying two
                // profession tags gets the earlier one.
                if (batchInChunk.Has(jobData._berryPickerHandleRO))
                {
                    _workerTypeCalculated = EnumsStorage.CitizenType.BerryPicker;
                }
                else if (batchInChunk.Has(jobData._graveDiggerHandleRO))
                {
                    _workerTypeCalculated = EnumsStorage.CitizenType.Gravedigger;
                }
                else if (batchInChunk.Has(jobData._woodCutterHandleRO))
                {
                    _workerTypeCalculated = EnumsStorage.CitizenType.Woodcutter;
                }
                else if (batchInChunk.Has(jobData._foresterHandleRO))
                {
                    _workerTypeCalculated = EnumsStorage.CitizenType.Forester;
                }
                else if (batchInChunk.Has(jobData._builderHandleRO))
                {
                    _workerTypeCalculated = EnumsStorage.CitizenType.Builder;
                }
                else if (batchInChunk.Has(jobData._stoneCutterHandleRO))
                {
                    _workerTypeCalculated = EnumsStorage.CitizenType.StoneCutter;
                }
                else if (batchInChunk.Has(jobData._steelmakerHandleRO))
                {
                    _workerTypeCalculated = EnumsStorage.CitizenType.Steelmaker;
                }
                else if (batchInChunk.Has(jobData._soulBlacksmithHandleRO))
                {
                    _workerTypeCalculated = EnumsStorage.CitizenType.SoulBlacksmith;
                }
                else if (batchInChunk.Has(jobData._fisherHandleRO))
                {
                    _workerTypeCalculated = EnumsStorage.CitizenType.Fisher;
                }
                else if (batchInChunk.Has(jobData._farmerHandleRO))
                {
                    _workerTypeCalculated = EnumsStorage.CitizenType.Farmer;
                }
            }

            /// <summary>
            /// Fills the per-entity fields and derives the target point, the area ids of worker and
            /// target, the path status flags and the produce factor from the worker building's
            /// modifiers.
            /// </summary>
            public void InitPerEntityData(Entity workerEntity, float2 worldPosition, Components.Worker workerData,
                Components.MmAnimationPropertyType animationType, Components.WorkerTarget workerTarget,
                bool workerTargetIsBuilding, Components.UnitSizeBase unitSize,
                Components.WorkerCatchResource catchData, Components.Navigation.AgentStatus navigationAgentStatus,
                float workProcessTime, in GlobalMap globalMap, BufferFromEntity<Components.RawComponents.ProduceSpeedModifier> produceSpeedModifierBuffers)
            {
                _animationType = (EnumsStorage.AnimationType)(int) animationType.Value;
                _catchResourceType = catchData.type;
                _catchResourceCount = catchData.count;
                _workerEntity = workerEntity;
                _workerTarget = workerTarget.target;
                _workerTargetIsBuilding = workerTargetIsBuilding;
                _worldPosition = worldPosition;
                // Shifts the target point by 0.5 on both axes, e.g. (3, 7) becomes (3.5, 7.5), and
                // all distance and cell tests use the shifted point.
                _workerTargetPosition = (float2) workerTarget.point + 0.5f;
                _workerBuildingEntity = workerData.workerBuilding;
                _workProcessTime = workProcessTime;
                _unitRadius = unitSize.value.Value.radius;
                // Area ids are compared in InvalidState; a negative id or a mismatch between
                // worker and target invalidates the worker.
                _workerAreaId = globalMap.GetAreaIdByPosition(_worldPosition);
                _workerTargetAreaId = globalMap.GetAreaIdByPosition(_workerTargetPosition);
                // Only Stand and Invalid are tracked; any other status counts as moving in the
                // path checks.
                _pathStatusStanding = navigationAgentStatus.CurrentStatus == EnumsStorage.PathRequestStatus.Stand;
                _pathStatusInvalid = navigationAgentStatus.CurrentStatus == EnumsStorage.PathRequestStatus.Invalid;
                // Reset for every entity, since the struct is reused across the chunk.
                _produceModifierFactor = 1f;
                if (produceSpeedModifierBuffers.HasComponent(workerData.workerBuilding))
                {
                    for (int i = 0; i < produceSpeedModifierBuffers[workerData.workerBuilding].Length; i++)
                    {
                        _produceModifierFactor += produceSpeedModifierBuffers[workerData.workerBuilding][i].Value;
                    }
                    // The factor is 1 / (1 + sum of modifiers): a sum of 0.5 gives 0.667, and a
                    // shorter process time. A sum of −0.5 gives 2, and a longer one.
                    _produceModifierFactor = 1f / _produceModifierFactor;
                }
            }
        }
    }
}
