/*
 * Turns buildings that carry a destroy request into their destroyed state. A system in the
 * initialization group schedules one batch job over every entity the request query matches. The
 * job does not edit entities directly: it records structural changes into a change buffer and a
 * destroy buffer. Refunds and losses build up in a persistent resource tracker, which is opened
 * before the job and flushed into the change buffer after it, so those three schedules must keep
 * their order. For each building, the job fills a per-entity snapshot struct from chunk data and
 * then runs a fixed chain of steps: audio, component cleanup, children, dust, resources, tower
 * occupants, wall merges, spawns, indicators, army limit, final removal and curse removal.
 */
using Attributes;
using Audio;
using Components;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SingletonComponents;
using Components.SharedContainerSingletons;
using Components.Structs;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.ConfigOverrides;
using ScriptableObjectDefinitions.Structs;
using UI;
using UI.HelpersStorage;
using Utility;
using Systems.GameStateSystems;
using Systems.IndicatorsSystems;
using Systems.ConstructionSystems;
using Components.RawComponents.FightComponents;
using Utility.EntityCommands;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using Utility.InterfacesStorage;
using Utility.Uniform;
using EnumsStorage = Utility.EnumsStorage;
using NativeContainers = Utility.NativeContainers;

namespace Systems
{
  /// <summary>
  /// Owns the persistent resource tracker and schedules the destroy job each frame. It is ordered
  /// ahead of ChangeCommandBufferSystem in the same group, and it records its changes into
  /// ChangeCommandBuffer.
  /// </summary>
  [UpdateInGroup(typeof(InitializationSystemGroup))]
  [UpdateBefore(typeof(ComponentSystemGroups.ChangeCommandBufferSystem))]
  public class BuildingsDestroyer : SystemBaseSimulation
  {
    /// <summary>
    /// Matches entities that carry BuildingDestroyRequest together with health, price, base data
    /// and a LinkedEntityGroup. It also gates the system's update, and every entity it matches is
    /// handled in one job run.
    /// </summary>
    private EntityQuery _destroyRequestQuery;
    /// <summary>
    /// Lets the job test any child entity for a RenderMesh without a type lookup. Only children
    /// that match it are given the destruct shader trigger.
    /// </summary>
    private EntityQueryMask _renderMeshMask;
    /// <summary>
    /// Lets Burst code test children for the managed ParticleSystem component without touching the
    /// managed object. Children that match are destroyed outright.
    /// </summary>
    private EntityQueryMask _particleSystemMask;
    /// <summary>
    /// Accumulates the resource changes of one update. It is allocated cleared in
    /// OnCreateSimulation and disposed in OnDestroy. The job adds refunds and spends to it, and the
    /// ResourceUtility begin and end schedules bracket each frame's job around it.
    /// </summary>
    private NativeReference<ResourcesChangeTracker> _resourcesContainer;

    [ExcludeFromDocs]
    protected override void OnCreateSimulation()
    {
      // All six components are required. Execute reads LinkedEntityGroup, PriceBase and
      // BuildingBase for every entity without a presence check, so a requested building that lacks
      // any of these is never processed.
      _destroyRequestQuery = GetEntityQuery(new EntityQueryDesc
      {
        All = new[]
        {
          ComponentType.ReadOnly<Health>(),
          ComponentType.ReadOnly<PriceBase>(),
          ComponentType.ReadOnly<HealthBase>(),
          ComponentType.ReadOnly<BuildingBase>(),
          ComponentType.ReadOnly<LinkedEntityGroup>(),
          ComponentType.ReadOnly<BuildingDestroyRequest>()
        }
      });

      // The query is turned into a mask so that single arbitrary entities can be tested with
      // Matches, instead of iterating chunks.
      _renderMeshMask = EntityManager.GetEntityQueryMask(GetEntityQuery(new EntityQueryDesc
      {
        All = new[]
        {
          ComponentType.ReadOnly<RenderMesh>()
        }
      }));

      _particleSystemMask = EntityManager.GetEntityQueryMask(GetEntityQuery(new EntityQueryDesc()
      {
        All = new[]
        {
          ComponentType.ReadOnly<UnityEngine.ParticleSystem>()
        }
      }));
      
      // Schedule and OnUpdateSimulation read several of these singletons through GetSingleton,
      // GetSingletonEntity or GetContainer. Requiring them keeps the system from updating while
      // one is missing, and GameRunningSingleton works as a pure run gate.
      RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
      RequireSingletonForUpdate<GlobalMapFriendlySingleton>();
      RequireSingletonForUpdate<CurrentSettingsSingleton>();
      RequireSingletonForUpdate<ConstructionQueueBuffer>();
      RequireSingletonForUpdate<GameRunningSingleton>();
      RequireSingletonForUpdate<PrefabsMapSingleton>();
            
      // With this, frames that have no pending destroy request skip the update entirely, and no
      // job or resource bracket is scheduled.
      RequireForUpdate(_destroyRequestQuery);

      // ClearMemory makes the tracker start from all-zero counters before the first begin-update
      // runs.
      _resourcesContainer = new NativeReference<ResourcesChangeTracker>( Allocator.Persistent, NativeArrayOptions.ClearMemory);
    }

    [ExcludeFromDocs]
    protected override void OnDestroy()
    {
      // The guard keeps disposal safe if creation never reached the allocation.
      if (_resourcesContainer.IsCreated) _resourcesContainer.Dispose();
    }

    [ExcludeFromDocs]
    protected override void OnUpdateSimulation()
    {
      // Both containers come from singleton entities. Their job access is ordered by the read and
      // write dependencies registered just below.
      var cacheContainer = this.GetContainer<NativeContainers.BuildingCacheContainer, BuildingCacheSingleton>();
      var globalMap = this.GetContainer<NativeContainers.GlobalMap, GlobalMapFriendlySingleton>();
      
      // The cache is only read, but the global map is written: the job breaks curse cells and
      // removes block cells on it directly. So a write dependency is taken on the map and a read
      // dependency on the cache.
      Dependency = this.GetReadDependency<BuildingCacheSingleton>(Dependency);
      Dependency = this.GetWriteDependency<GlobalMapFriendlySingleton>(Dependency);
      
      // This must be scheduled before the job, so that the tracker is prepared before the job adds
      // refunds and spends to it.
      Dependency = ResourceUtility.ScheduleBeginUpdateResource(this, _resourcesContainer, Dependency);

      // The same handle chain keeps the job after the resource begin step and before the end step.
      // All entity changes go to the two buffers passed here.
      Dependency = BuildingDestroyJob.Schedule(this, globalMap, cacheContainer, _resourcesContainer, _renderMeshMask, _particleSystemMask, ChangeCommandBuffer, DestroyCommandBuffer, _destroyRequestQuery, Dependency);
      
      // Flushes what the job accumulated in the tracker into ChangeCommandBuffer. Running it after
      // the job is what makes the refunds of this frame take effect.
      Dependency = ResourceUtility.ScheduleEndUpdateResource(this, _resourcesContainer, ChangeCommandBuffer, Dependency);
      
      // The final handle covers the job and the resource flush. Registering it makes later users
      // of the map and the cache wait for both.
      this.AddWriteDependency<GlobalMapFriendlySingleton>(Dependency);
      this.AddReadDependency<BuildingCacheSingleton>(Dependency);
    }

    /// <summary>
    /// Processes every requested building in sequence. Schedule uses
    /// JobEntityBatchExtensions.Schedule rather than a parallel variant, so batches run one after
    /// another, and the shared NativeReferences and writable lookups are read-modified-written
    /// without atomics.
    /// </summary>
    [BurstCompile]
    internal struct BuildingDestroyJob : IJobEntityBatch
    {
      /// <summary>
      /// Read-only chunk handles. Many of these components are optional: Execute gets a zero-length
      /// array for a component the chunk lacks and falls back to default.
      /// </summary>
      [ReadOnly] private BufferTypeHandle<LinkedEntityGroup> _linkedEntityGroupBufferHandleRO;
      [ReadOnly] private BufferTypeHandle<FarmFieldElement> _farmFieldElementBufferHandleRO;

      [ReadOnly] private EntityTypeHandle _entityHandleRO;

      [ReadOnly] private ComponentTypeHandle<RepairPersistentCollector> _repairPersistentCollectorHandleRO;
      [ReadOnly] private ComponentTypeHandle<ConstructionWorkCollector> _constructionWorkCollectorHandleRO;
      [ReadOnly] private ComponentTypeHandle<ResourceSourceReference> _resourceSourceReferenceHandleRO;
      [ReadOnly] private ComponentTypeHandle<BuildingDestroyRequest> _buildingDestroyRequestHandleRO;
      /// <summary>
      /// Some handles, such as the section, town hall, enemy, trap, farm and repair ones, are used
      /// only through ArchetypeChunk.Has in CurrentInfo to set per-batch flags. Their data is never
      /// read.
      /// </summary>
      [ReadOnly] private ComponentTypeHandle<CursedGroundSpreader> _cursedGroundSpreaderHandleRO;
      [ReadOnly] private ComponentTypeHandle<ProgressBarReference> _progressBarReferenceHandleRO;
      [ReadOnly] private ComponentTypeHandle<ConstructionOnPause> _constructionOnPauseHandleRO;
      [ReadOnly] private ComponentTypeHandle<DestroyUnitSpawner> _destroyUnitSpawnerHandleRO;
      [ReadOnly] private ComponentTypeHandle<HealthBarReference> _healthBarReferenceHandleRO;
      [ReadOnly] private ComponentTypeHandle<OverrideNextLevel> _overrideNextLevelHandleRO;
      [ReadOnly] private ComponentTypeHandle<SectionBuilding> _sectionBuildingHandleRO;
      [ReadOnly] private ComponentTypeHandle<InConstruction> _inConstructionHandleRO;
      [ReadOnly] private ComponentTypeHandle<NextLevelBase> _nextLevelBaseHandleRO;
      [ReadOnly] private ComponentTypeHandle<CorpseStorage> _corpseStorageHandleRO;
      [ReadOnly] private ComponentTypeHandle<SpikeTrapBase> _spikeTrapBaseHandleRO;
      [ReadOnly] private ComponentTypeHandle<BonesStorage> _bonesStorageHandleRO;
      [ReadOnly] private ComponentTypeHandle<ProducerBase> _producerBaseHandleRO;
      [ReadOnly] private ComponentTypeHandle<BuildingBase> _buildingBaseHandleRO;
      [ReadOnly] private ComponentTypeHandle<MineTrapBase> _mineTrapBaseHandleRO;
      [ReadOnly] private ComponentTypeHandle<StoneStorage> _stoneStorageHandleRO;
      [ReadOnly] private ComponentTypeHandle<LocalToWorld> _localToWorldHandleRO;
      [ReadOnly] private ComponentTypeHandle<UndeadArmyLimiter> _armyLimiterHandleRO;
      [ReadOnly] private ComponentTypeHandle<StorageBase> _storageBaseHandleRO;
      [ReadOnly] private ComponentTypeHandle<WoodStorage> _woodStorageHandleRO;
      [ReadOnly] private ComponentTypeHandle<IronStorage> _ironStorageHandleRO;
      [ReadOnly] private ComponentTypeHandle<FoodStorage> _foodStorageHandleRO;
      [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
      [ReadOnly] private ComponentTypeHandle<Orientation> _orientationHandleRO;
      [ReadOnly] private ComponentTypeHandle<Selectable> _selectableHandleRO;
      [ReadOnly] private ComponentTypeHandle<AutoRepair> _autoRepairHandleRO;
      [ReadOnly] private ComponentTypeHandle<PriceBase> _priceBaseHandleRO;
      [ReadOnly] private ComponentTypeHandle<InUpgrade> _inUpgradeHandleRO;
      [ReadOnly] private ComponentTypeHandle<ObjectId> _objectIdHandleRO;
      [ReadOnly] private ComponentTypeHandle<TownHall> _townHallHandleRO;
      [ReadOnly] private ComponentTypeHandle<InRepair> _inRepairHandleRO;
      [ReadOnly] private ComponentTypeHandle<Health> _healthHandleRO;
      [ReadOnly] private ComponentTypeHandle<Enemy> _enemyHandleRO;
      [ReadOnly] private ComponentTypeHandle<Farm> _farmHandleRO;

      // writable
      private BufferFromEntity<ConstructionQueueBuffer> _constructionQueueBufferDataRW;
      /// <summary>
      /// Written in place when a destroyed wall's entry is removed from a neighbour's merge buffer.
      /// Presence is checked before each access.
      /// </summary>
      private BufferFromEntity<WallMergeGroup> _wallMergeGroupDataRW;
      
      /// <summary>
      /// Source amounts and maxima are rescaled in ProcessResourceSourcesDestroy when a producer
      /// linked to a source is destroyed.
      /// </summary>
      private ComponentDataFromEntity<ResourceSource> _resourceSourceDataRW;
      private ComponentDataFromEntity<ResourceSourceBase> _resourceSourceBaseDataRW;
      /// <summary>
      /// The five current-resource counters are lowered directly by SpentResourceFromUiDirectly
      /// when a storage building is destroyed by damage.
      /// </summary>
      private ComponentDataFromEntity<CurrentBones> _currentBonesDataRW;
      private ComponentDataFromEntity<CurrentFood> _currentFoodDataRW;
      private ComponentDataFromEntity<CurrentWood> _currentWoodDataRW;
      private ComponentDataFromEntity<CurrentStone> _currentStoneDataRW;
      private ComponentDataFromEntity<CurrentIron> _currentIronDataRW;

      // writable UI counters
      private NativeReference<UndeadResourcesStatisticContainer> _currentResourcesStatisticContainer;
      /// <summary>
      /// This is the tracker owned by the system. Every write here is a read, modify and assign
      /// back, because NativeReference.Value returns a copy.
      /// </summary>
      private NativeReference<ResourcesChangeTracker> _resourcesContainer;

      // other
      private EntityCommandBuffer _destroyBuffer;
      /// <summary>
      /// Two buffers are used. The destroy buffer gets DestroyEntity calls and the removal of the
      /// request, and the change buffer gets adds, sets, removals, instantiations and task
      /// entities.
      /// </summary>
      private EntityCommandBuffer _changeBuffer;
      
      /// <summary>
      /// Written directly, not through a buffer: BreakCurseCell and RemoveBlockCellsMapWithoutJob
      /// change it while the job runs, which is why the system takes a write dependency on it.
      /// </summary>
      private NativeContainers.GlobalMap _globalMap;
      /// <summary>
      /// Copied from the thread random singleton when the job is built. Execute takes a reference
      /// to its generator so that all draws in a batch advance the same state.
      /// </summary>
      private ThreadRandom _random;

      [ReadOnly] private UnitSpawnUtility.JobThread _unitSpawnUtility;
      
      /// <summary>
      /// Reads tower place buffers and references. Buildings with places get their occupants
      /// released in ProcessUnitsPlacement.
      /// </summary>
      private TowerPlacesUtility.PlacesRO _towerPlacesUtility;
      
      /// <summary>
      /// Supplies the research-adjusted HealthBase data for a building. Its maxHealth is the
      /// denominator of the health percent used in the manual refund.
      /// </summary>
      [ReadOnly] private ResearchAffectUtility<ResearchHealthAffectData, HealthBase, HealthBaseData> _healthAffectUtility;
      
      // readonly
      [ReadOnly] private NativeContainers.BuildingCacheContainer _cacheContainer;
      [ReadOnly] private ComponentDataFromEntity<CollisionObstacleBase> _collisionObstacleBaseDataRO;
      [ReadOnly] private ComponentDataFromEntity<PlaceMergeReference> _placeMergeReferenceDataRO;
      [ReadOnly] private ComponentDataFromEntity<HideOnDestroy> _hideOnDestroyDataRO;
      [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBaseDataRO;
      [ReadOnly] private ComponentDataFromEntity<Orientation> _orientationDataRO;
      [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
      [ReadOnly] private ComponentDataFromEntity<PriceBase> _priceBaseDataRO;
      [ReadOnly] private ComponentDataFromEntity<IsInside> _isInsideDataRO;
      [ReadOnly] private ComponentDataFromEntity<UnitBase> _unitBaseDataRO;
      [ReadOnly] private ComponentDataFromEntity<ObjectId> _objectIdDataRO;
      [ReadOnly] private ComponentDataFromEntity<Bone> _boneDataRO;
      [ReadOnly] private ComponentDataFromEntity<Wood> _woodDataRO;
      [ReadOnly] private ComponentDataFromEntity<Stone> _stoneDataRO;
      [ReadOnly] private ComponentDataFromEntity<Food> _foodDataRO;
      [ReadOnly] private ComponentDataFromEntity<Iron> _ironDataRO;
      [ReadOnly] private EntityQueryMask _renderMeshMask;
      [ReadOnly] private EntityQueryMask _particleSystemMask;
      [ReadOnly] private BuildResourcesCoefficients _buildResourcesCoefficients;
      [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
      /// <summary>
      /// Maps object ids to prefab entities. It is used for dust prefabs, spawned units and
      /// next-level prefabs, and it is indexed without a presence check.
      /// </summary>
      [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
      /// <summary>
      /// The entities of these singletons are resolved once per schedule. The job uses them as
      /// targets for queue edits and counter writes.
      /// </summary>
      [ReadOnly] private Entity _constructionQueueEntity;
      [ReadOnly] private Entity _currentBonesEntity;
      [ReadOnly] private Entity _currentFoodEntity;
      [ReadOnly] private Entity _currentWoodEntity;
      [ReadOnly] private Entity _currentStoneEntity;
      [ReadOnly] private Entity _currentIronEntity;
      /// <summary>
      /// Prefab ids for the dust effect. The undead variant is chosen only when the game is undead
      /// and the destroyed building is not an enemy.
      /// </summary>
      [ReadOnly] private int _destructionDustPrefabUndead;
      [ReadOnly] private int _destructionDustPrefab;
      /// <summary>
      /// Fallbacks from global settings. Each one is used only when the building's own value is
      /// zero or below.
      /// </summary>
      [ReadOnly] private float _defaultDestroyDustVelocity;
      [ReadOnly] private float _defaultDestroyDustDelay;
      [ReadOnly] private float _defaultDestroyVelocity;
      [ReadOnly] private float _defaultDestroyDelay;
      [ReadOnly] private float _defaultDestroyTime;
      /// <summary>
      /// The session time when scheduling. It stamps cursed cells as broken and sets the dust end
      /// time.
      /// </summary>
      [ReadOnly] private float _elapsedTime;
      [ReadOnly] private bool _isUndead;
      /// <summary>
      /// True only in sandbox missions whose override enables the free construction cheat. When
      /// set, the whole refund of the building price is skipped.
      /// </summary>
      [ReadOnly] private bool _freeConstructionAndTrain;

      /// <summary>
      /// Builds a fresh job each frame. Type handles and lookups are taken from the system per
      /// update, because handles from an earlier update are not valid for the current one.
      /// </summary>
      public static JobHandle Schedule(SystemBase system, NativeContainers.GlobalMap globalMap,
        NativeContainers.BuildingCacheContainer cacheContainer, NativeReference<ResourcesChangeTracker> resourcesContainer,
        EntityQueryMask renderMeshMask, EntityQueryMask particleSystemMask,
        EntityCommandBuffer changeBuffer, EntityCommandBuffer destroyBuffer,
        EntityQuery query, JobHandle dependency)
      {
        // Settings are read once here. Every later field takes plain values from this copy, so the
        // job sees the settings as they were when scheduled.
        var currentSettingsSingleton = system.GetSingleton<CurrentSettingsSingleton>();
        var prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap;

        // The Has checks in CurrentInfo need every type handle, including those whose arrays are
        // never read, so all of them must be set here.
        var destroyJob = new BuildingDestroyJob()
        {
          // batch data handles
          _linkedEntityGroupBufferHandleRO = system.GetBufferTypeHandle<LinkedEntityGroup>( true),
          _farmFieldElementBufferHandleRO = system.GetBufferTypeHandle<FarmFieldElement>( true),

          _entityHandleRO = system.GetEntityTypeHandle(),

          _repairPersistentCollectorHandleRO = system.GetComponentTypeHandle<RepairPersistentCollector>( true),
          _constructionWorkCollectorHandleRO = system.GetComponentTypeHandle<ConstructionWorkCollector>( true),
          _resourceSourceReferenceHandleRO = system.GetComponentTypeHandle<ResourceSourceReference>( true),
          _buildingDestroyRequestHandleRO = system.GetComponentTypeHandle<BuildingDestroyRequest>( true),
          _cursedGroundSpreaderHandleRO = system.GetComponentTypeHandle<CursedGroundSpreader>( true),
          _progressBarReferenceHandleRO = system.GetComponentTypeHandle<ProgressBarReference>( true),
          _constructionOnPauseHandleRO = system.GetComponentTypeHandle<ConstructionOnPause>( true),
          _destroyUnitSpawnerHandleRO = system.GetComponentTypeHandle<DestroyUnitSpawner>( true),
          _healthBarReferenceHandleRO = system.GetComponentTypeHandle<HealthBarReference>( true),
          _overrideNextLevelHandleRO = system.GetComponentTypeHandle<OverrideNextLevel>( true),
          _sectionBuildingHandleRO = system.GetComponentTypeHandle<SectionBuilding>( true),
          _inConstructionHandleRO = system.GetComponentTypeHandle<InConstruction>( true),
          _nextLevelBaseHandleRO = system.GetComponentTypeHandle<NextLevelBase>( true),
          _corpseStorageHandleRO = system.GetComponentTypeHandle<CorpseStorage>( true),
          _spikeTrapBaseHandleRO = system.GetComponentTypeHandle<SpikeTrapBase>( true),
          _bonesStorageHandleRO = system.GetComponentTypeHandle<BonesStorage>( true),
          _producerBaseHandleRO = system.GetComponentTypeHandle<ProducerBase>( true),
          _buildingBaseHandleRO = system.GetComponentTypeHandle<BuildingBase>( true),
          _mineTrapBaseHandleRO = system.GetComponentTypeHandle<MineTrapBase>( true),
          _stoneStorageHandleRO = system.GetComponentTypeHandle<StoneStorage>( true),
          _localToWorldHandleRO = system.GetComponentTypeHandle<LocalToWorld>( true),
          _armyLimiterHandleRO = system.GetComponentTypeHandle<UndeadArmyLimiter>( true),
          _storageBaseHandleRO = system.GetComponentTypeHandle<StorageBase>( true),
          _woodStorageHandleRO = system.GetComponentTypeHandle<WoodStorage>( true),
          _ironStorageHandleRO = system.GetComponentTypeHandle<IronStorage>( true),
          _foodStorageHandleRO = system.GetComponentTypeHandle<FoodStorage>( true),
          _translationHandleRO = system.GetComponentTypeHandle<Translation>( true),
          _orientationHandleRO = system.GetComponentTypeHandle<Orientation>( true),
          _selectableHandleRO = system.GetComponentTypeHandle<Selectable>( true),
          _autoRepairHandleRO = system.GetComponentTypeHandle<AutoRepair>( true),
          _priceBaseHandleRO = system.GetComponentTypeHandle<PriceBase>( true),
          _inUpgradeHandleRO = system.GetComponentTypeHandle<InUpgrade>( true),
          _objectIdHandleRO = system.GetComponentTypeHandle<ObjectId>( true),
          _townHallHandleRO = system.GetComponentTypeHandle<TownHall>( true),
          _inRepairHandleRO = system.GetComponentTypeHandle<InRepair>( true),
          _healthHandleRO = system.GetComponentTypeHandle<Health>( true),
          _enemyHandleRO = system.GetComponentTypeHandle<Enemy>( true),
          _farmHandleRO = system.GetComponentTypeHandle<Farm>( true),
          
          // writable collections
          _constructionQueueBufferDataRW = system.GetBufferFromEntity<ConstructionQueueBuffer>(),
          _wallMergeGroupDataRW = system.GetBufferFromEntity<WallMergeGroup>(),
          _resourceSourceBaseDataRW = system.GetComponentDataFromEntity<ResourceSourceBase>(),
          _resourceSourceDataRW = system.GetComponentDataFromEntity<ResourceSource>(),
          _currentBonesDataRW = system.GetComponentDataFromEntity<CurrentBones>(),
          _currentFoodDataRW = system.GetComponentDataFromEntity<CurrentFood>(),
          _currentWoodDataRW = system.GetComponentDataFromEntity<CurrentWood>(),
          _currentStoneDataRW = system.GetComponentDataFromEntity<CurrentStone>(),
          _currentIronDataRW = system.GetComponentDataFromEntity<CurrentIron>(),
          _collisionObstacleBaseDataRO = system.GetComponentDataFromEntity<CollisionObstacleBase>(true),
          _placeMergeReferenceDataRO = system.GetComponentDataFromEntity<PlaceMergeReference>(true),
          _hideOnDestroyDataRO = system.GetComponentDataFromEntity<HideOnDestroy>(true),
          _buildingBaseDataRO = system.GetComponentDataFromEntity<BuildingBase>(true),
          _orientationDataRO = system.GetComponentDataFromEntity<Orientation>(true),
          _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
          _priceBaseDataRO = system.GetComponentDataFromEntity<PriceBase>(true),
          _isInsideDataRO = system.GetComponentDataFromEntity<IsInside>(true),
          _unitBaseDataRO = system.GetComponentDataFromEntity<UnitBase>(true),
          _objectIdDataRO = system.GetComponentDataFromEntity<ObjectId>(true),
          _boneDataRO = system.GetComponentDataFromEntity<Bone>(true),
          _woodDataRO = system.GetComponentDataFromEntity<Wood>(true),
          _stoneDataRO = system.GetComponentDataFromEntity<Stone>(true),
          _foodDataRO = system.GetComponentDataFromEntity<Food>(true),
          _ironDataRO = system.GetComponentDataFromEntity<Iron>(true),
          
          // writable counters
          _currentResourcesStatisticContainer = GameState.CurrentUndeadResourcesStatisticRef,

          // other
          _resourcesContainer = resourcesContainer,
          _destroyBuffer = destroyBuffer,
          _changeBuffer = changeBuffer,

          _globalMap = globalMap,
          _cacheContainer = cacheContainer,
          
          _towerPlacesUtility = TowerPlacesUtility.PlacesRO.Initialize(system),
          _unitSpawnUtility = UnitSpawnUtility.JobThread.Init(system, prefabsMap, currentSettingsSingleton),

          _healthAffectUtility = ResearchAffectUtility<ResearchHealthAffectData, HealthBase, HealthBaseData>.Get(system),
          
          _renderMeshMask = renderMeshMask,
          _particleSystemMask = particleSystemMask,
          _buildResourcesCoefficients =
            currentSettingsSingleton.globalSettings.data.buildResourcesCoefficients,

          _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),

          _prefabsMap = prefabsMap,
          _constructionQueueEntity = system.GetSingletonEntity<ConstructionQueueBuffer>(),
          _currentFoodEntity = system.GetSingletonEntity<CurrentFood>(),
          _currentWoodEntity = system.GetSingletonEntity<CurrentWood>(),
          _currentStoneEntity = system.GetSingletonEntity<CurrentStone>(),
          _currentBonesEntity = system.GetSingletonEntity<CurrentBones>(),
          _currentIronEntity = system.GetSingletonEntity<CurrentIron>(),
          _destructionDustPrefabUndead = currentSettingsSingleton.globalSettings.data.destructionDustPrefabUndead,
          _destructionDustPrefab = currentSettingsSingleton.globalSettings.data.destructionDustPrefab,
          _defaultDestroyDustVelocity = currentSettingsSingleton.globalSettings.data.destroyDustVelocity,
          _defaultDestroyDustDelay = currentSettingsSingleton.globalSettings.data.destroyDustDelay,
          _defaultDestroyVelocity = currentSettingsSingleton.globalSettings.data.destroyVelocity,
          _defaultDestroyDelay = currentSettingsSingleton.globalSettings.data.destroyDelay,
          _defaultDestroyTime = currentSettingsSingleton.globalSettings.data.destroyTime,

          _random = system.GetSingleton<ThreadRandomSingleton>().Random,
          _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
          _isUndead = GameState.IsUndead,
          _freeConstructionAndTrain = currentSettingsSingleton.missionConfiguration.type ==
                                      MissionConfiguration.MissionType.Sandbox && currentSettingsSingleton
                                        .sandboxOverride is SandboxOverride { cheats: { freeConstructionAndTrain: true } }
        };

        // Single-threaded schedule over the request query. The returned handle is chained into
        // Dependency by the system.
        return JobEntityBatchExtensions.Schedule(destroyJob, query, dependency);
      }

      /// <summary>
      /// Runs once per batch. The archetype flags are computed once into the snapshot, and then
      /// each entity gets its per-entity data filled before the full destroy chain runs on it.
      /// </summary>
      public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
      {
        // A reference, not a copy, so the random state advances across all entities of the batch.
        ref var rnd = ref _random.GetRandomRef();
        // The constructor reads only the chunk, so every readonly flag in dataArray holds for
        // every entity of this batch.
        var dataArray = new CurrentInfo(ref this, batchInChunk);
        
        // For a component the chunk lacks, GetNativeArray returns a zero-length array. That is why
        // each optional read below checks Length before indexing.
        var entityArray                         = batchInChunk.GetNativeArray(_entityHandleRO);
        var constructionWorkCollectorArray      = batchInChunk.GetNativeArray(_constructionWorkCollectorHandleRO);
        var buildingDestroyRequestArray         = batchInChunk.GetNativeArray(_buildingDestroyRequestHandleRO);
        var progressBarReferenceArray           = batchInChunk.GetNativeArray(_progressBarReferenceHandleRO);
        var destroyUnitSpawnerArray             = batchInChunk.GetNativeArray(_destroyUnitSpawnerHandleRO);
        var resourceSourceReferenceArray        = batchInChunk.GetNativeArray(_resourceSourceReferenceHandleRO);
        var cursedGroundSpreaderArray           = batchInChunk.GetNativeArray(_cursedGroundSpreaderHandleRO);
        var healthBarReferenceArray             = batchInChunk.GetNativeArray(_healthBarReferenceHandleRO);
        var producerBaseArray                   = batchInChunk.GetNativeArray(_producerBaseHandleRO);  
        var overrideNextLevelArray              = batchInChunk.GetNativeArray(_overrideNextLevelHandleRO); 
        var nextLevelBaseArray                  = batchInChunk.GetNativeArray(_nextLevelBaseHandleRO);
        var buildingBaseArray                   = batchInChunk.GetNativeArray(_buildingBaseHandleRO);
        var translationArray                    = batchInChunk.GetNativeArray(_translationHandleRO);
        var orientationArray                    = batchInChunk.GetNativeArray(_orientationHandleRO);
        var corpseStorageArray                  = batchInChunk.GetNativeArray(_corpseStorageHandleRO);      
        var stoneStorageArray                   = batchInChunk.GetNativeArray(_stoneStorageHandleRO);
        var localToWorldArray                   = batchInChunk.GetNativeArray(_localToWorldHandleRO);           
        var bonesStorageArray                   = batchInChunk.GetNativeArray(_bonesStorageHandleRO);        
        var storageBaseArray                    = batchInChunk.GetNativeArray(_storageBaseHandleRO);          
        var woodStorageArray                    = batchInChunk.GetNativeArray(_woodStorageHandleRO);
        var ironStorageArray                    = batchInChunk.GetNativeArray(_ironStorageHandleRO);
        var foodStorageArray                    = batchInChunk.GetNativeArray(_foodStorageHandleRO);
        var selectableArray                     = batchInChunk.GetNativeArray(_selectableHandleRO);
        var priceBaseArray                      = batchInChunk.GetNativeArray(_priceBaseHandleRO);
        var healthArray                         = batchInChunk.GetNativeArray(_healthHandleRO);
        var objectIdArray                       = batchInChunk.GetNativeArray(_objectIdHandleRO);
        var linkedEntityGroupBufferAccessor     = batchInChunk.GetBufferAccessor(_linkedEntityGroupBufferHandleRO); 
        var farmFieldElementBufferAccessor      = batchInChunk.GetBufferAccessor(_farmFieldElementBufferHandleRO);

        for (int i = 0; i < entityArray.Length; ++i)
        {
          var buildingEntity          = entityArray[i];
          var buildingDestroyRequest  = buildingDestroyRequestArray[i];
          var buildingBase            = buildingBaseArray[i];
          var priceBase               = priceBaseArray[i];
          var translation             = translationArray[i];
          var orientation             = orientationArray[i];
          // Indexed without a check because the query requires LinkedEntityGroup, so the accessor
          // always has one entry per entity.
          var linkedEntityGroup       = linkedEntityGroupBufferAccessor[i];
          // Farms carry field elements; other buildings get a default buffer, which
          // InitPerEntityData does not store unless the farm flag is set.
          var farmFieldElement        = farmFieldElementBufferAccessor.Length > 0 ? farmFieldElementBufferAccessor[i] : default;
          
          // Each optional value falls back to default when the chunk lacks it. InitPerEntityData
          // then keeps only those whose presence flag is set.
          var constructionWorkCollector = constructionWorkCollectorArray.Length > 0 ? 
            constructionWorkCollectorArray[i] : default;
            
          var resourceSourceReferenceData = resourceSourceReferenceArray.Length > 0 ? 
            resourceSourceReferenceArray[i] : default;

          var progressBarReferenceData = progressBarReferenceArray.Length > 0 ?
            progressBarReferenceArray[i] : default;

          var destroyUnitSpawnerData = destroyUnitSpawnerArray.Length > 0 ? 
            destroyUnitSpawnerArray[i] : default;

          var healthBarReferenceData = healthBarReferenceArray.Length > 0 ?
            healthBarReferenceArray[i] : default;

          var producerBaseData = producerBaseArray.Length > 0 ? 
            producerBaseArray[i] : default;
            
          var overrideNextLevel = overrideNextLevelArray.Length > 0 ?
            overrideNextLevelArray[i] : default;

          var nextLevelBase = nextLevelBaseArray.Length > 0 ? 
            nextLevelBaseArray[i] : default;

          var stoneStorage = stoneStorageArray.Length > 0 ? 
            stoneStorageArray[i] : default;

          var bonesStorage = bonesStorageArray.Length > 0 ? 
            bonesStorageArray[i] : default;

          var woodStorage = woodStorageArray.Length > 0 ? 
            woodStorageArray[i] : default;

          var ironStorage = ironStorageArray.Length > 0 ? 
            ironStorageArray[i] : default;

          var foodStorage = foodStorageArray.Length > 0 ? 
            foodStorageArray[i] : default;
            
          var selectableData = selectableArray.Length > 0 ? 
            selectableArray[i] : default;

          var storageBase = storageBaseArray.Length > 0 ? 
            storageBaseArray[i] : default;
            
          var cursedGroundSpreaderData = cursedGroundSpreaderArray.Length > 0 ? 
            cursedGroundSpreaderArray[i] : default;

          var localToWorld = localToWorldArray.Length > 0 ? 
            localToWorldArray[i] : default;

          // Health is required by the query, so this branch always reads the array. The check only
          // matches the pattern of the optional reads.
          var healthData = healthArray.Length > 0 ?
            healthArray[i] : default;

          var corpseStorage = corpseStorageArray.Length > 0 ? 
            corpseStorageArray[i] : default;            
            
          var objectId = objectIdArray.Length > 0 ? 
            objectIdArray[i] : default;
          
          // current data archetype specific
          dataArray.InitPerEntityData(ref this, buildingEntity, buildingDestroyRequest, buildingBase, 
            priceBase, translation, orientation, linkedEntityGroup, farmFieldElement, constructionWorkCollector,
            resourceSourceReferenceData, progressBarReferenceData, destroyUnitSpawnerData, healthBarReferenceData,
            producerBaseData, overrideNextLevel, nextLevelBase, stoneStorage,
            bonesStorage, woodStorage, ironStorage, foodStorage, selectableData, storageBase, cursedGroundSpreaderData,
            localToWorld, healthData, corpseStorage, objectId);

          // Everything downstream reads the snapshot, not live chunk data, so earlier steps that
          // queue removals do not hide values from later steps.
          ProcessBuildingDestroy(ref dataArray, ref rnd);
        }

        // Called after every batch, but it acts only for batch 0. So the game-state update tasks
        // are recorded once per job run, however many batches there are.
        TriggerUpdateGameStateOnce(batchIndex);
      }

      /// <summary>
      /// Each step records into the buffers in this call order, and playback keeps that order
      /// within each buffer. RemoveBlockCells inside SimpleComponentsRemove changes the map before
      /// RemoveCursedGround reads cell indexes from it, and FinalizeDestroy decides between instant
      /// destruction and a DelayedDestroy after all other commands for the building.
      /// </summary>
      private void ProcessBuildingDestroy(ref CurrentInfo data, ref Random rnd)
      {
        TriggerDestroyAudio(ref data);
        SimpleComponentsRemove(ref data); 
        ChildEntitiesDestroy(ref data);
        CreateDestructionDust(ref data);
        
        ProcessResourcesOnDamageDestroy(ref data);
        ProcessResourcesOnManualDestroy(ref data);
        ProcessResourceSourcesDestroy(ref data);
        ProcessUnitsPlacement(ref data, ref rnd);
        ProcessWallMergeGroups(ref data);
        
        ProcessPrefabsSpawnAfterDestroy(ref data, ref rnd);
        ProcessUiIndicators(ref data);
        ProcessArmyLimiter(ref data);

        FinalizeDestroy(ref data);
        RemoveCursedGround(ref data);
      }

      /// <summary>
      /// Only for curse spreaders. It converts the spread radius into a world-space bound around
      /// the building's LocalToWorld, walks every cached cell inside that bound, and breaks the
      /// curse on cells whose rectangle meets the circle around the building's xz position.
      /// </summary>
      private void RemoveCursedGround(ref CurrentInfo data)
      {
        if (!data.HasCursedGroundSpreader) return;
        
        var spacing = new int2(data.BuildingBaseData.value.Value.width, data.BuildingBaseData.value.Value.length);
        
        var radius = data.CursedGroundSpreaderData.Value.Value.spreadRadius;
        // The width and length decide whether the footprint counts as odd, and the radius may be
        // adjusted in place. The returned flag is passed on to the intersection test.
        var isOddRadius = UtilityMethods.GetIsOddBuildingAndModifyRadius(spacing.x, spacing.y, ref radius);
        // For example, an adjusted radius of 3 with a CellSize of 2 gives 6 world units to each
        // side of the building for the search bound.
        var radiusInWorld = radius * _globalMap.CellSize;

        var mapBound = _cacheContainer.Space.WorldToLocalBound(data.LocalToWorldData.Value, radiusInWorld,
          radiusInWorld);

        var uniformSpaceIterator = new UniformSpaceIterator(mapBound);
        
        while (uniformSpaceIterator.Next(out var localCellCenter))
        {
          // The cell's world coordinates are cast to int2. The test rectangle runs from that point
          // to that point plus CellSize on both axes.
          var worldCellCenter = (int2) _cacheContainer.Space.LocalToWorld(localCellCenter);
          var cellBound = new int4(worldCellCenter, worldCellCenter + _globalMap.CellSize);
            
          // The bound is square, so its corner cells can lie outside the circle. This test skips
          // them.
          if (!UtilityMethods.CircleIntersectRect(cellBound, data.TranslationData.Value.xz, radius, _globalMap.CellSize,
            isOddRadius)) continue;
          
          // The index in the cached space is translated to a full-map index through
          // PlayableCellsIndexes, because BreakCurseCell takes a full-map index.
          var cacheIndex = _cacheContainer.Space.LocalToIndex( localCellCenter);
          var fullMapIndex = _globalMap.PlayableCellsIndexes[cacheIndex];

          _globalMap.BreakCurseCell(fullMapIndex, _elapsedTime);
        }
        
        // A trigger entity is created for every destroyed spreader, even when no cell passed the
        // circle test.
        _changeBuffer.AddComponent<CursedGroundTrigger>(_changeBuffer.CreateEntity());
      }

      /// <summary>
      /// Spawns countToSpawn units of the configured prefab at the building's position, all through
      /// the change buffer. A count of zero or less spawns nothing.
      /// </summary>
      private void ProcessPrefabsSpawnAfterDestroy(ref CurrentInfo data, ref Random rnd)
      {
        if (!data.HasDestroyUnitSpawner) return;
        
        var destroyUnitSpawnerData = data.DestroyUnitSpawnerData.value.Value;
        
        for (var i = 0; i < destroyUnitSpawnerData.countToSpawn; i++)
        {
          var unitPrefab = _prefabsMap[destroyUnitSpawnerData.unitToSpawn];

          // Each spawned undead citizen adds one to zombiesByCemetery. The struct is copied out,
          // incremented and written back, because NativeReference.Value returns a copy.
          if (_unitSpawnUtility.IsUndeadCitizen(unitPrefab))
          {
            var zombiesByCemetery = _currentResourcesStatisticContainer.Value;
            zombiesByCemetery.zombiesByCemetery++;
            _currentResourcesStatisticContainer.Value = zombiesByCemetery;
          }

          // No owner entity and identity rotation. The three false flags are passed unchanged to
          // UnitSpawnUtility.
          var unit = _unitSpawnUtility.Spawn(Entity.Null, unitPrefab,
            data.TranslationData.Value,
            quaternion.identity, false, false, false, _changeBuffer, ref rnd);

          // Every spawned unit starts in the defend fight state, with a null InDefend target.
          _changeBuffer.AddComponent(unit, InDefend.Null);
          _changeBuffer.AddComponent(unit, new UnitFightState(EnumsStorage.UnitFightStates.InDefend));
        }
      }

      /// <summary>
      /// IsFullCemetery is set only for corpse storages whose stored count equals their capacity
      /// exactly. Only those have their cemetery-full indicator removed.
      /// </summary>
      private void ProcessUiIndicators(ref CurrentInfo data)
      {
        if (data.IsFullCemetery)
        {
          IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands, UIIndicatorType.CemeteryFull,
            data.BuildingEntity, 0);
        }
      }

      /// <summary>
      /// Destroying an army limiter changes the limit, so an army limiter update task is queued for
      /// the game-state pipeline.
      /// </summary>
      private void ProcessArmyLimiter(ref CurrentInfo data)
      {
        if(!data.IsArmyLimiter) return;
        
        _gameStateArchetypesStorage.UpdateGameState( _changeBuffer,
          GameStateUpdateTaskType.ArmyLimiterUpdate);
      }

      /// <summary>
      /// With KeepBlockCells, the building is destroyed at once through the destroy buffer and
      /// nothing sinks. Otherwise it gets a DelayedDestroy, and each timing value falls back to the
      /// global default when the building's own value is zero or less.
      /// </summary>
      private void FinalizeDestroy(ref CurrentInfo data)
      {
        if (data.BuildingDestroyRequestData.KeepBlockCells)
        {
          _destroyBuffer.DestroyEntity(data.BuildingEntity);
          return;
        }
        // For example, a destroyTime of 0 with a default of 3 gives a timeLeft of 3. A
        // destroyMoveSpeed of 1.5 is kept as it is. Acceleration has no fallback and is copied
        // even when it is zero.
        var delayedDestroy = new DelayedDestroy
        {
          timeLeft = data.BuildingBaseData.value.Value.destroyTime > 0 ? data.BuildingBaseData.value.Value.destroyTime : _defaultDestroyTime,
          undergroundMoveVelocity = data.BuildingBaseData.value.Value.destroyMoveSpeed > 0 ? data.BuildingBaseData.value.Value.destroyMoveSpeed : _defaultDestroyVelocity,
          timeDelayBeforeMove = data.BuildingBaseData.value.Value.destroyTimeOffset > 0 ? data.BuildingBaseData.value.Value.destroyTimeOffset : _defaultDestroyDelay,
          acceleration = data.BuildingBaseData.value.Value.destroyMoveAcceleration
        };
        _changeBuffer.AddComponent(data.BuildingEntity, delayedDestroy);
      }
      
      /// <summary>
      /// For each merge entry of the destroyed wall, it destroys the merge entity and the optional
      /// additional one. Then it removes the back reference from the target wall's own merge
      /// buffer.
      /// </summary>
      private void ProcessWallMergeGroups(ref CurrentInfo data)
      {
        if (!data.HasWallMergeGroup) return;

        for (var i = 0; i < data.WallMergeGroup.Length; i++)
        {
          var mergeGroup = data.WallMergeGroup[i];
          
          _destroyBuffer.DestroyEntity(mergeGroup.MergeEntity);
          
          if (mergeGroup.AdditionalMergeEntity != Entity.Null)
            _destroyBuffer.DestroyEntity(mergeGroup.AdditionalMergeEntity);

          // The target may no longer carry a merge buffer, for example when an earlier step
          // already removed it. In that case there is nothing to unlink.
          if (!_wallMergeGroupDataRW.HasComponent(mergeGroup.TargetEntity)) continue;
          
          var targetElementMergeGroupBufferData = _wallMergeGroupDataRW[mergeGroup.TargetEntity];

          // A target with a single entry loses the whole WallMergeGroup component through the
          // change buffer, whichever entity that entry names.
          if (targetElementMergeGroupBufferData.Length == 1)
          {
            _changeBuffer.RemoveComponent<WallMergeGroup>(mergeGroup.TargetEntity);
            continue;
          }
          
          // Otherwise only the first entry that points back at this building is removed, directly
          // in the target's buffer.
          for (var j = 0; j < targetElementMergeGroupBufferData.Length; j++)
          {
            if (targetElementMergeGroupBufferData[j].TargetEntity != data.BuildingEntity) continue;
            
            targetElementMergeGroupBufferData.RemoveAt(j);
            break;
          }
        }
      }
      
      /// <summary>
      /// Releases every unit that sits in a tower place of the building. Each unit loses
      /// UnitOnTower and IsInside, is flagged for a fog update, and may get a view switch. Then the
      /// place reference is removed, the place entity destroyed, and any merged place set told to
      /// update.
      /// </summary>
      private void ProcessUnitsPlacement(ref CurrentInfo data, ref Random rnd)
      {
        if (!data.HasPlaceElementReferenceData) return;
        
        var placesBuffer = _towerPlacesUtility.GetReadablePlacesBuffer(data.BuildingEntity);
        
        for (int i = 0; i < placesBuffer.Length; i++)
        {
          var element = placesBuffer[i];

          if (element.Unit == Entity.Null) continue;
          
          // The unit's live translation is read through the lookup, and a new one is built from
          // its xz through ToF3.
          var unitPosition = _translationDataRO[element.Unit].Value.xz;

          _changeBuffer.SetComponent(element.Unit, new Translation{Value = unitPosition.ToF3()});
          _changeBuffer.RemoveComponent<UnitOnTower>(element.Unit);
          _changeBuffer.AddComponent<UpdateFogAffectTask>(element.Unit);

          if (_isInsideDataRO.HasComponent(element.Unit))
          {
            _changeBuffer.RemoveComponent<IsInside>(element.Unit);
          }

          // The water test uses the building's position, so it gives the same result for every
          // unit of this tower. When it passes, the later SetComponent to the place position
          // replaces the one above at playback, because commands on the same entity play back in
          // order.
          if (_globalMap.GetFullMapCellValueByPos(data.TranslationData.Value.xz).IsAllBitSet(EnumsStorage.GlobalMapCellFlags.Water))
          {
            _changeBuffer.SetComponent(element.Unit, new Translation {Value = element.Place});
            _changeBuffer.AddComponent(element.Unit, new ExplodedInFly());
            // The velocity direction is up plus a random offset in [-2, 2] on two axes, normalized
            // and scaled to length 5. If that sum is zero, normalizesafe yields zero. The rotation
            // is random in 0 to 360 on each axis.
            _changeBuffer.AddComponent(element.Unit, new Exploded()
            {
              Delay = 0.5f,
              Velocity = math.normalizesafe(math.up() + rnd.NextFloat2(-2, 2).ToF3()) * 5.0f,
              Rotation = rnd.NextFloat3(float3.zero, new float3(360.0f))
            });
          }

          // Only units whose base data names a tower view object id above zero get a switch back
          // to their own ObjectId view.
          if (_unitBaseDataRO[element.Unit].value.Value.towerViewObjectId > 0)
          {
            _changeBuffer.AddComponent(element.Unit, new ViewSwitchRequest(_objectIdDataRO[element.Unit].value, false));
          }
        }
        
        _changeBuffer.RemoveComponent<TowerPlaceReference>(data.BuildingEntity);
        // The place reference is read from the tower utility's live data, so it is still available
        // even though removal of TowerPlaceReference was just queued.
        var placeReference = _towerPlacesUtility.GetPlaceReference(data.BuildingEntity);
        
        _destroyBuffer.DestroyEntity(placeReference.Value);
        
        // Place entities without a merge reference have no merged group to refresh.
        if(!_placeMergeReferenceDataRO.HasComponent(placeReference.Value)) return;

        var placeMergeReference = _placeMergeReferenceDataRO[placeReference.Value];
        _changeBuffer.AddComponent<UpdatePlaceMergeTask>(placeMergeReference.Value);
      }

      /// <summary>
      /// Clears the footprint that width, length, orientation and position of destroyEntity occupy
      /// in the global map, right away and outside the buffers. It is skipped when the request
      /// keeps the block cells and for entities without BuildingBase. It is used for the building
      /// itself and for each farm field.
      /// </summary>
      private void RemoveBlockCells(ref CurrentInfo data, Entity destroyEntity)
      {
        if (data.BuildingDestroyRequestData.KeepBlockCells) return;
        if (!_buildingBaseDataRO.HasComponent(destroyEntity)) return;
        
        var buildingBase = _buildingBaseDataRO[destroyEntity];
        var buildingBaseData = buildingBase.value.Value;

        var orientation = _orientationDataRO[destroyEntity].value;
        var position = _translationDataRO[destroyEntity].Value;
        
        _globalMap.RemoveBlockCellsMapWithoutJob(position, buildingBaseData.width,
          buildingBaseData.length, orientation, EnumsStorage.GlobalMapCellFlags.Water);
      }
      
      /// <summary>
      /// Runs only for destruction by damage. Whatever each storage held is removed from the
      /// player's totals, and a building can be several storage types at once.
      /// </summary>
      private void ProcessResourcesOnDamageDestroy(ref CurrentInfo data)
      {
        if (!data.BuildingDestroyRequestData.FromDamage) return;
        
        if (data.IsWoodStorage)
        {
          SpentResourceFromUiDirectly(data.WoodStorageData.stored, EnumsStorage.ResourceType.Wood, _currentWoodEntity, _currentWoodDataRW);
        }

        if (data.IsStoneStorage)
        {
          SpentResourceFromUiDirectly(data.StoneStorageData.stored, EnumsStorage.ResourceType.Stone, _currentStoneEntity, _currentStoneDataRW);
        }

        if (data.IsIronStorage)
        {
          SpentResourceFromUiDirectly(data.IronStorageData.stored, EnumsStorage.ResourceType.Iron, _currentIronEntity, _currentIronDataRW);
        }

        if (data.IsFoodStorage)
        {
          SpentResourceFromUiDirectly(data.FoodStorageData.stored, EnumsStorage.ResourceType.Food, _currentFoodEntity, _currentFoodDataRW);
        }

        if (data.IsBonesStorage)
        {
          SpentResourceFromUiDirectly(data.BonesStorageData.stored, EnumsStorage.ResourceType.Bones, _currentBonesEntity, _currentBonesDataRW);
        }
      }

      /// <summary>
      /// Stored amounts of zero or less are ignored. Otherwise the amount is recorded as spent in
      /// the tracker and the counter singleton is lowered by it, so a stored value of 40 gives a
      /// spend of 40 and a counter change of -40.
      /// </summary>
      private void SpentResourceFromUiDirectly<TUIResource>(int stored, EnumsStorage.ResourceType resourceType, Entity uiResourceEntity, ComponentDataFromEntity<TUIResource> uiResourceData)
        where TUIResource : unmanaged, IComponentData, IUserUIResource
      {
        if (stored <= 0) return;
        
        var resourcesContainer = _resourcesContainer.Value;
        resourcesContainer.SpentCurrentByType(resourceType, stored);
        _resourcesContainer.Value = resourcesContainer;

        ResourceUtility.ChangeCurrentResourceValue(uiResourceData, uiResourceEntity, -stored);
      }

      /// <summary>
      /// Runs only for manual destruction. The price refund depends on state. An unfinished build
      /// refunds half of the finished share (floored) plus all of the unfinished share. An upgrade
      /// refunds half the current price (floored) plus the same split applied to the price
      /// difference. A finished building refunds half its price times its health share, floored at
      /// each step. Stored resources then go to refill, except for town halls.
      /// </summary>
      private void ProcessResourcesOnManualDestroy(ref CurrentInfo data)
      {
        if (data.BuildingDestroyRequestData.FromDamage) return;
        
        // refund new
        if (!_freeConstructionAndTrain)
        {
          // Inside this block the flag is always false, so the full price is read.
          var buildingPrice = data.PriceBaseData.Value(_freeConstructionAndTrain);
          
          if (data.InConstruction || data.InUpgrade)
          {
            var workAmountDone = data.ConstructionWorkCollectorData.WorkAmountDone;

            PriceBaseData backup;
            
            if (data.InUpgrade)
            {
              backup = buildingPrice.DivideWithFloorRounding(2f);

              // The upgrade part is the next level's price minus the current one. For example, 160
              // minus 100 gives 60, and with 0.5 of its work done that is 30 done, so the refund
              // is 50 + 15 + 30 = 95.
              var upgradePrice = _priceBaseDataRO[data.NextLevelEntityPrefab].Value(_freeConstructionAndTrain)
                                 - buildingPrice;
              
              var upgradePriceTotalWork = _buildResourcesCoefficients.GetTotalWorkAmountForPrice(upgradePrice, false);
              
              var workDonePrice = upgradePrice.Multiply(workAmountDone / upgradePriceTotalWork);
              
              backup = backup + workDonePrice.MultiplyWithFloorRounding(0.5f) + (upgradePrice - workDonePrice);
            }
            else
            {
              // For example, a price of 100 with 0.4 of its total work done gives 40 done and 60
              // not done, so the refund is 20 + 60 = 80.
              var buildingPriceTotalWork = _buildResourcesCoefficients.GetTotalWorkAmountForPrice(buildingPrice, false);
              var workDonePrice = buildingPrice.Multiply(workAmountDone / buildingPriceTotalWork);
              backup = workDonePrice.MultiplyWithFloorRounding(0.5f)  + (buildingPrice - workDonePrice);
            }
        
            var resourcesContainer = _resourcesContainer.Value;
            resourcesContainer.AddToCurrent(backup);
            _resourcesContainer.Value = resourcesContainer;
          }
          else
          {
            // For example, a price of 100 at 0.6 health gives 50, then 30.
            var backup = buildingPrice.DivideWithFloorRounding(2f)
              .MultiplyWithFloorRounding(data.HealthPercent);
            
            var resourcesContainer = _resourcesContainer.Value;
            resourcesContainer.AddToCurrent(backup);
            _resourcesContainer.Value = resourcesContainer;
          }
        }
        // refund old
        
        if (data.IsTownHall) return;
        
        // After manual destruction, stored goods are added to the refill counters. Destruction by
        // damage spends them instead.
        if (data.IsWoodStorage)
        {
          var wood = data.WoodStorageData.stored;

          var resourcesContainer = _resourcesContainer.Value;
          resourcesContainer.WoodToRefill += wood;
          _resourcesContainer.Value = resourcesContainer;
        }

        if (data.IsStoneStorage)
        {
          var stone = data.StoneStorageData.stored;

          var resourcesContainer = _resourcesContainer.Value;
          resourcesContainer.StoneToRefill += stone;
          _resourcesContainer.Value = resourcesContainer;
        }

        if (data.IsIronStorage)
        {
          var iron = data.IronStorageData.stored;

          var resourcesContainer = _resourcesContainer.Value;
          resourcesContainer.IronToRefill += iron;
          _resourcesContainer.Value = resourcesContainer;
        }

        if (data.IsFoodStorage)
        {
          var food = data.FoodStorageData.stored;

          var resourcesContainer = _resourcesContainer.Value;
          resourcesContainer.FoodToRefill += food;
          _resourcesContainer.Value = resourcesContainer;
        }
          
        if (data.IsBonesStorage)
        {
          var bones = data.BonesStorageData.stored;

          var resourcesContainer = _resourcesContainer.Value;
          resourcesContainer.BonesToRefill += bones;
          _resourcesContainer.Value = resourcesContainer;
        }
      }

      /// <summary>
      /// Skipped for enemy buildings, buildings still in construction, and buildings without a
      /// source reference. The linked source's current amount is divided by the producer's
      /// multiplier, floored and clamped to at least 0, and its maximum is lowered by the same
      /// multiplier. For example, 300 with a multiplier of 2 leaves 150.
      /// </summary>
      private void ProcessResourceSourcesDestroy(ref CurrentInfo data)
      {
        if (data.IsEnemy || data.InConstruction || !data.HasResourceSourceReference) return;
        
        var sourceReference = data.ResourceSourceReferenceData;
        var resourceSourceData = _resourceSourceDataRW[sourceReference.sourceReference];
        var resourceSourceBaseData = _resourceSourceBaseDataRW[sourceReference.sourceReference];
          
        var multiplier = data.ProducerBaseData.value.Value.resourceSourceMultiplier;
        
        var amount = resourceSourceData.currentAmount / multiplier;
        
        resourceSourceData.currentAmount = (int)math.clamp(math.floor(amount), 0, int.MaxValue);
        _resourceSourceDataRW[sourceReference.sourceReference] = resourceSourceData;

        resourceSourceBaseData.DecreaseMax(multiplier);
        _resourceSourceBaseDataRW[sourceReference.sourceReference] = resourceSourceBaseData;
        
        // The source change is announced through a general game-state update task.
        _gameStateArchetypesStorage.UpdateGameState( _changeBuffer,
          GameStateUpdateTaskType.Other);
      }
      
      /// <summary>
      /// Spawns a dust effect scaled to the building's map footprint. It is skipped when block
      /// cells are kept or the request asks for no dust.
      /// </summary>
      private void CreateDestructionDust(ref CurrentInfo data)
      {
        if (data.BuildingDestroyRequestData.KeepBlockCells || data.BuildingDestroyRequestData.WithoutDust) return;
        
        var currentBuildingWorldData = data.BuildingBaseData.currentMapWorldBounds;
        // The footprint comes from the world bounds, with the absolute value allowing either
        // corner order. For example, bounds (0,0,4,6) give a size of (4,6) and a non-uniform scale
        // of (4,5,6), while a 4 by 4 footprint gives a uniform scale of 4.
        var buildingSize = math.abs(currentBuildingWorldData.zw - currentBuildingWorldData.xy);
        
        var unitPrefab = _isUndead && !data.IsEnemy ? _destructionDustPrefabUndead : _destructionDustPrefab;
        // Instantiate on the buffer returns a deferred entity, which later commands in the same
        // buffer can target. The prefab must already carry Translation, DustDensity and
        // DustEndTime, because those are set rather than added.
        var entity = _changeBuffer.Instantiate(_prefabsMap[unitPrefab]);
        
        _changeBuffer.AddComponent(entity, new ConstructionHelper() {parentBuilding = data.BuildingEntity});
        _changeBuffer.SetComponent(entity, data.TranslationData);
        _changeBuffer.SetComponent(entity, new DustDensity(1f));
          
        if (buildingSize.x != buildingSize.y)
          _changeBuffer.AddComponent(entity, new NonUniformScale {Value = new float3(buildingSize.x, 5, buildingSize.y)});
        else
          _changeBuffer.AddComponent(entity, new Scale {Value = buildingSize.x});

        var destroyComponent = new DelayedDestroy
        {
          timeLeft = data.BuildingBaseData.value.Value.destroyTime > 0
            ? data.BuildingBaseData.value.Value.destroyTime
            : _defaultDestroyTime,
          acceleration = data.BuildingBaseData.value.Value.destroyMoveAcceleration,
          timeDelayBeforeMove = data.BuildingBaseData.value.Value.destroyDustTimeOffset > 0
            ? data.BuildingBaseData.value.Value.destroyDustTimeOffset
            : _defaultDestroyDustDelay,
          undergroundMoveVelocity = data.BuildingBaseData.value.Value.destroyDustMoveSpeed > 0
            ? data.BuildingBaseData.value.Value.destroyDustMoveSpeed
            : _defaultDestroyDustVelocity
        };
        
        // Dust ends halfway through the building's destroy time. For example, at time 10 with a
        // timeLeft of 3 it ends at 11.5.
        _changeBuffer.SetComponent(entity, new DustEndTime(_elapsedTime + destroyComponent.timeLeft / 2));
        
        // This replaces the building's acceleration set in the initializer, so the dust moves with
        // its own acceleration value.
        destroyComponent.acceleration = data.BuildingBaseData.value.Value.destroyDustMoveAcceleration;
        _changeBuffer.AddComponent(entity, destroyComponent);
      }

      /// <summary>
      /// Handles each entity of the LinkedEntityGroup with independent tests, so one child can
      /// match more than one of them. Hide-on-destroy children, particle children and resource pile
      /// children are destroyed. Collision obstacles are disabled. Render meshes of finished
      /// buildings get the destruct shader.
      /// </summary>
      private void ChildEntitiesDestroy(ref CurrentInfo data)
      {
        for (int i = 0; i < data.LinkedEntityGroup.Length; i++)
        {
          var childEntity = data.LinkedEntityGroup[i].Value;

          if (_hideOnDestroyDataRO.HasComponent(childEntity)) _destroyBuffer.DestroyEntity(childEntity);
          if (_particleSystemMask.Matches(childEntity)) _destroyBuffer.DestroyEntity(childEntity);
          // Obstacles are only disabled, not destroyed, so they stay with the sinking building
          // until it is removed.
          if (_collisionObstacleBaseDataRO.HasComponent(childEntity)) _changeBuffer.AddComponent<InternalDisable>(childEntity);
          if (_woodDataRO.HasComponent(childEntity) || _stoneDataRO.HasComponent(childEntity) ||
              _foodDataRO.HasComponent(childEntity) || _ironDataRO.HasComponent(childEntity) ||
              _boneDataRO.HasComponent(childEntity))
          {
            _destroyBuffer.DestroyEntity(childEntity);
          }

          if (!data.InConstruction && _renderMeshMask.Matches(childEntity))
          {
            // Noise values of zero or less fall back to 1.
            _changeBuffer.AddComponent(childEntity, new TriggerDestructShader
            {
              noiseStrength = data.BuildingBaseData.value.Value.destroyNoiseStrength > 0 ? data.BuildingBaseData.value.Value.destroyNoiseStrength : 1,
              noiseSpeed = data.BuildingBaseData.value.Value.destroyNoiseSpeed > 0 ? data.BuildingBaseData.value.Value.destroyNoiseSpeed : 1
            });
          }
        }
      }
      
      /// <summary>
      /// Removes components and helper entities that tie the building to gameplay. Everything after
      /// the KeepBlockCells return is skipped in that mode: farm fields, health and progress bars,
      /// and selection all stay.
      /// </summary>
      private void SimpleComponentsRemove(ref CurrentInfo data)
      {
        RemoveBlockCells(ref data, data.BuildingEntity);
        
        // remove request
        _destroyBuffer.RemoveComponent<BuildingDestroyRequest>(data.BuildingEntity);

        if (data.HasAutoRepair)
        {
          _changeBuffer.RemoveComponent<AutoRepair>(data.BuildingEntity);
        }
        
        if (data.HasRepairPersistentCollector)
        {
          _changeBuffer.RemoveComponent<RepairPersistentCollector>(data.BuildingEntity);
        }

        if (data.HasConstructionOnPause)
        {
          _changeBuffer.RemoveComponent<ConstructionOnPause>(data.BuildingEntity);
        }
        
        // The else-if chain means at most one of construction, repair or upgrade is cleared. A
        // building carrying two of these has only the first one, in this order, taken out of the
        // queue.
        if (data.InConstruction)
        {
          // The construction queue buffer is edited directly through the writable lookup.
          ConstructionUtility.RemoveFromConstructionQueue(_constructionQueueBufferDataRW, _constructionQueueEntity,
            data.BuildingEntity);
          _changeBuffer.RemoveComponent<InConstruction>(data.BuildingEntity);
          _changeBuffer.RemoveComponent<Progress>(data.BuildingEntity);
        }
        else if(data.InRepair)
        {
          ConstructionUtility.RemoveFromConstructionQueue(_constructionQueueBufferDataRW, _constructionQueueEntity,
            data.BuildingEntity);
          _changeBuffer.RemoveComponent<InRepair>(data.BuildingEntity);
        }
        else if (data.InUpgrade)
        {
          ConstructionUtility.RemoveFromConstructionQueue(_constructionQueueBufferDataRW, _constructionQueueEntity,
            data.BuildingEntity);
          _changeBuffer.RemoveComponent<InUpgrade>(data.BuildingEntity);
          _changeBuffer.RemoveComponent<Progress>(data.BuildingEntity);
        }
        
        // Sections and merged walls removed by hand ask for a re-skin of the neighbouring area,
        // described by position, orientation and footprint. Destruction by damage does not queue
        // this task.
        if (!data.BuildingDestroyRequestData.FromDamage)
        {
          if (data.HasSectionBuilding || data.HasWallMergeGroup)
          {
            var maskBufferEntity = _changeBuffer.CreateEntity();

            _changeBuffer.AddComponent(maskBufferEntity, new CheckSectionSkinningTask
            {
              position = data.TranslationData.Value.xz,
              orientation = data.OrientationData.value,
              buildingSize = new int2(data.BuildingBaseData.value.Value.width,
                data.BuildingBaseData.value.Value.length),
            });
          }
        }

        if (data.IsEnemy)
        {
          // Enemy buildings drop mana over their map bounds unless their base data disables it.
          if (!data.BuildingBaseData.value.Value.disableManaDrop)
          {
            _changeBuffer.AddComponent(_changeBuffer.CreateEntity(), new ManaDropRequest
            {
              objectId = data.ObjectIdData.value,
              dropBound = data.BuildingBaseData.currentMapWorldBounds
            });
          }
        }

        if (data.BuildingDestroyRequestData.KeepBlockCells) return;
        
        if (data.IsFarm)
        {
          // Each farm field entity is destroyed and its own footprint cleared from the map.
          for (var i = 0; i < data.FarmFieldElement.Length; i++)
          {
            var element = data.FarmFieldElement[i];
            _destroyBuffer.DestroyEntity(element.farmField);
            RemoveBlockCells(ref data, element.farmField);
          }
        }
        
        if (data.HasHealthBarReference)
        {
          var healthBarReferenceData = data.HealthBarReferenceData;
          _destroyBuffer.DestroyEntity(healthBarReferenceData.Bar);
          _changeBuffer.RemoveComponent<HealthBarReference>(data.BuildingEntity);
        }
        
        if (data.HasProgressBarReference)
        {
          var progressBarReferenceData = data.ProgressBarReferenceData;
          _destroyBuffer.DestroyEntity(progressBarReferenceData.Bar);
          _changeBuffer.RemoveComponent<ProgressBarReference>(data.BuildingEntity);
        }

        // Buildings without Selectable keep their BuildingBase and Health components, because
        // those are removed only after this return.
        if (!data.HasSelectable) return;

        var selectableData = data.SelectableData;
          
        _destroyBuffer.DestroyEntity(selectableData.selectionEntity);
        _destroyBuffer.DestroyEntity(selectableData.weakSelectable);
          
        _changeBuffer.RemoveComponent<Selectable>(data.BuildingEntity);
        _changeBuffer.RemoveComponent<SelectableState>(data.BuildingEntity);
        _changeBuffer.RemoveComponent<BuildingBase>(data.BuildingEntity);
        _changeBuffer.RemoveComponent<Health>(data.BuildingEntity);
      }

      /// <summary>
      /// Manual destruction plays a player action sound chosen by building size, with small as the
      /// fallback. Damage destruction instead queues a map one-shot event at the building's
      /// position: traps are silent, and enemy buildings use a single event type instead of the
      /// size-based one.
      /// </summary>
      private void TriggerDestroyAudio(ref CurrentInfo data)
      {
        var size = data.BuildingBaseData.value.Value.size;

        if (!data.BuildingDestroyRequestData.FromDamage)
        {
          var actionAudioEventType = size switch
          {
            EnumsStorage.BuildingSize.Small => ActionAudioEventType.DestroySmallByPlayer,
            EnumsStorage.BuildingSize.Medium => ActionAudioEventType.DestroyMediumByPlayer,
            EnumsStorage.BuildingSize.Large => ActionAudioEventType.DestroyBigByPlayer,
            _ => ActionAudioEventType.DestroySmallByPlayer
          };
          
          _changeBuffer.AddComponent(_changeBuffer.CreateEntity(), new PlayActionAudioTask {audioActionAudioType = actionAudioEventType});
        }
        else
        {
          if(data.IsTrap) return;
          
          var oneShotEventType = size switch
          {
            EnumsStorage.BuildingSize.Small => MapOneShotEventType.DestroySmallByDamage,
            EnumsStorage.BuildingSize.Medium => MapOneShotEventType.DestroyMediumByDamage,
            EnumsStorage.BuildingSize.Large => MapOneShotEventType.DestroyBigByDamage,
            _ => MapOneShotEventType.DestroySmallByDamage
          };

          if (data.IsEnemy) oneShotEventType = MapOneShotEventType.DestroyByPlayerDamage;
          
          _changeBuffer.AddComponent(_changeBuffer.CreateEntity(), new OneShotEventTask
          {
            type = oneShotEventType,
            translation = data.TranslationData.Value
          });
        }
      }
      
      /// <summary>
      /// Only batch 0 records these five update tasks. Any job run that has work has a batch 0, so
      /// each run records them exactly once.
      /// </summary>
      private void TriggerUpdateGameStateOnce(int batchIndex)
      {
        if(batchIndex != 0) return;
        
        _gameStateArchetypesStorage.UpdateGameState( _changeBuffer,
          GameStateUpdateTaskType.Resources);
        
        _gameStateArchetypesStorage.UpdateGameState( _changeBuffer,
          GameStateUpdateTaskType.Buildings);
        
        _gameStateArchetypesStorage.UpdateGameState( _changeBuffer,
          GameStateUpdateTaskType.Grass);
        
        _gameStateArchetypesStorage.UpdateGameState( _changeBuffer,
          GameStateUpdateTaskType.LinkFlag);
          
        _gameStateArchetypesStorage.UpdateGameState( _changeBuffer,
          GameStateUpdateTaskType.Overlay);
      }

      /// <summary>
      /// Snapshot of the entity being destroyed. Readonly flags come from the chunk archetype once
      /// per batch. Per-entity fields are overwritten for each entity, and optional data is stored
      /// only when its flag is set. Because the flags do not change within a batch, an unset
      /// optional field stays default and never carries another entity's values.
      /// </summary>
      private struct CurrentInfo
      {
        /// <summary>
        /// Wraps the change buffer for IndicatorsUtility, which takes this wrapper rather than a
        /// raw buffer.
        /// </summary>
        public CommandBufferCommands ChangeBufferCommands;
        
        private DynamicBuffer<LinkedEntityGroup> _linkedEntityGroup;
        private DynamicBuffer<FarmFieldElement> _farmFieldElement;
        private DynamicBuffer<WallMergeGroup> _wallMergeGroup;
        
        private ConstructionWorkCollector _constructionWorkCollectorData;
        private ResourceSourceReference _resourceSourceReferenceData;
        private BuildingDestroyRequest _buildingDestroyRequestData;
        private ProgressBarReference _progressBarReferenceData;
        private CursedGroundSpreader _cursedGroundSpreaderData;
        private DestroyUnitSpawner _destroyUnitSpawnerData;
        private HealthBarReference _healthBarReferenceData;
        private LocalToWorld _localToWorldData;
        private ProducerBase _producerBaseData;
        private BuildingBase _buildingBaseData;
        private StoneStorage _stoneStorageData;
        private BonesStorage _bonesStorageData;
        private WoodStorage _woodStorageData;
        private IronStorage _ironStorageData;
        private FoodStorage _foodStorageData;
        private Translation _translationData;
        private Orientation _orientationData;
        private Selectable _selectableData;
        private PriceBase _priceBaseData;
        private ObjectId _objectIdData;
        private Entity _buildingEntity;
        private Entity _nextLevelEntityPrefab;
        
        /// <summary>
        /// These flags are per entity, not per archetype. Tower places and the wall merge buffer
        /// are looked up by entity, and the cemetery and health values depend on component data.
        /// </summary>
        private bool _hasPlaceElementReferenceData;
        private bool _hasCursedGroundSpreader;
        private bool _hasDestroyUnitSpawner;
        private bool _hasWallMergeGroup;
        private bool _isFullCemetery;
        /// <summary>
        /// Current health over research-adjusted maximum, clamped into 0 to 1. It scales the refund
        /// of a finished building.
        /// </summary>
        private float _healthPercent;

        /// <summary>
        /// Set only in the constructor from ArchetypeChunk.Has, so they are fixed for the whole
        /// batch.
        /// </summary>
        private readonly bool _hasRepairPersistentCollector;
        private readonly bool _hasResourceSourceReference;
        private readonly bool _hasProgressBarReference;
        private readonly bool _hasConstructionOnPause;
        private readonly bool _hasHealthBarReference;
        private readonly bool _hasSectionBuilding;
        private readonly bool _isCorpseStorage;
        private readonly bool _inConstruction;
        private readonly bool _isStoneStorage;
        private readonly bool _isArmyLimiter;
        private readonly bool _isBonesStorage;
        private readonly bool _hasAutoRepair;
        private readonly bool _isWoodStorage;
        private readonly bool _isIronStorage;
        private readonly bool _isFoodStorage;
        private readonly bool _hasSelectable;
        private readonly bool _isTownHall;
        private readonly bool _inUpgrade;
        private readonly bool _inRepair;
        private readonly bool _isEnemy;
        private readonly bool _isFarm;
        private readonly bool _isTrap;
        private readonly bool _hasOverrideNextLevel;
        
        public DynamicBuffer<LinkedEntityGroup> LinkedEntityGroup => _linkedEntityGroup;
        public DynamicBuffer<FarmFieldElement> FarmFieldElement => _farmFieldElement;
        public DynamicBuffer<WallMergeGroup> WallMergeGroup => _wallMergeGroup;
        
        public ConstructionWorkCollector ConstructionWorkCollectorData => _constructionWorkCollectorData;
        public ResourceSourceReference ResourceSourceReferenceData => _resourceSourceReferenceData;
        public BuildingDestroyRequest BuildingDestroyRequestData => _buildingDestroyRequestData;
        public ProgressBarReference ProgressBarReferenceData => _progressBarReferenceData;
        public CursedGroundSpreader CursedGroundSpreaderData => _cursedGroundSpreaderData;
        public DestroyUnitSpawner DestroyUnitSpawnerData => _destroyUnitSpawnerData;
        public HealthBarReference HealthBarReferenceData => _healthBarReferenceData;
        public LocalToWorld LocalToWorldData => _localToWorldData;
        public ProducerBase ProducerBaseData => _producerBaseData;
        public BuildingBase BuildingBaseData => _buildingBaseData;
        public StoneStorage StoneStorageData => _stoneStorageData;
        public BonesStorage BonesStorageData => _bonesStorageData;
        public WoodStorage WoodStorageData => _woodStorageData;
        public IronStorage IronStorageData => _ironStorageData;
        public FoodStorage FoodStorageData => _foodStorageData;
        public Translation TranslationData => _translationData;
        public Orientation OrientationData => _orientationData;
        public Selectable SelectableData => _selectableData;
        public PriceBase PriceBaseData => _priceBaseData;
        public ObjectId ObjectIdData => _objectIdData;
        public Entity BuildingEntity => _buildingEntity;
        public Entity NextLevelEntityPrefab => _nextLevelEntityPrefab;
        public bool HasPlaceElementReferenceData => _hasPlaceElementReferenceData;
        public bool HasCursedGroundSpreader => _hasCursedGroundSpreader;
        public bool HasDestroyUnitSpawner => _hasDestroyUnitSpawner;
        public bool HasWallMergeGroup => _hasWallMergeGroup;
        public bool IsFullCemetery => _isFullCemetery;
        public float HealthPercent => _healthPercent;
        
        public readonly bool HasRepairPersistentCollector => _hasRepairPersistentCollector;
        public readonly bool HasResourceSourceReference => _hasResourceSourceReference;
        public readonly bool HasProgressBarReference => _hasProgressBarReference;
        public readonly bool HasConstructionOnPause => _hasConstructionOnPause;
        public readonly bool HasHealthBarReference => _hasHealthBarReference;
        public readonly bool HasSectionBuilding => _hasSectionBuilding;
        public readonly bool InConstruction => _inConstruction;
        public readonly bool IsStoneStorage => _isStoneStorage;
        public readonly bool IsArmyLimiter => _isArmyLimiter;
        public readonly bool IsBonesStorage => _isBonesStorage;
        public readonly bool HasAutoRepair => _hasAutoRepair;
        public readonly bool IsWoodStorage => _isWoodStorage;
        public readonly bool IsIronStorage => _isIronStorage;
        public readonly bool IsFoodStorage => _isFoodStorage;
        public readonly bool HasSelectable => _hasSelectable;
        public readonly bool IsTownHall => _isTownHall;
        public readonly bool InUpgrade => _inUpgrade;
        public readonly bool InRepair => _inRepair;
        public readonly bool IsEnemy => _isEnemy;
        public readonly bool IsFarm => _isFarm;
        public readonly bool IsTrap => _isTrap;

        /// <summary>
        /// Chaining this() zeroes every field first. The readonly flags can be assigned only here.
        /// </summary>
        public CurrentInfo(ref BuildingDestroyJob jobData, ArchetypeChunk batchInChunk) : this()
        {
          ChangeBufferCommands = new CommandBufferCommands(jobData._changeBuffer, default);
          _hasOverrideNextLevel = batchInChunk.Has( jobData._overrideNextLevelHandleRO);
          // A trap is any building with either mine or spike trap base data. Traps make no sound
          // when destroyed by damage.
          _isTrap = batchInChunk.Has(jobData._mineTrapBaseHandleRO) || batchInChunk.Has(jobData._spikeTrapBaseHandleRO);
          _hasRepairPersistentCollector = batchInChunk.Has(jobData._repairPersistentCollectorHandleRO);
          _hasResourceSourceReference = batchInChunk.Has(jobData._resourceSourceReferenceHandleRO);
          _hasProgressBarReference = batchInChunk.Has(jobData._progressBarReferenceHandleRO);
          _hasCursedGroundSpreader = batchInChunk.Has(jobData._cursedGroundSpreaderHandleRO);
          _hasConstructionOnPause = batchInChunk.Has(jobData._constructionOnPauseHandleRO);
          _hasDestroyUnitSpawner = batchInChunk.Has(jobData._destroyUnitSpawnerHandleRO);
          _hasHealthBarReference = batchInChunk.Has(jobData._healthBarReferenceHandleRO);
          _hasSectionBuilding = batchInChunk.Has(jobData._sectionBuildingHandleRO);
          _isCorpseStorage = batchInChunk.Has(jobData._corpseStorageHandleRO);
          _isBonesStorage = batchInChunk.Has(jobData._bonesStorageHandleRO);
          _inConstruction = batchInChunk.Has(jobData._inConstructionHandleRO);
          _isStoneStorage = batchInChunk.Has(jobData._stoneStorageHandleRO);
          _isArmyLimiter = batchInChunk.Has(jobData._armyLimiterHandleRO);
          _hasAutoRepair = batchInChunk.Has(jobData._autoRepairHandleRO);
          _isWoodStorage = batchInChunk.Has(jobData._woodStorageHandleRO);
          _isIronStorage = batchInChunk.Has(jobData._ironStorageHandleRO);
          _isFoodStorage = batchInChunk.Has(jobData._foodStorageHandleRO);
          _hasSelectable = batchInChunk.Has(jobData._selectableHandleRO);
          _isTownHall = batchInChunk.Has(jobData._townHallHandleRO);
          _inUpgrade = batchInChunk.Has(jobData._inUpgradeHandleRO);
          _inRepair = batchInChunk.Has(jobData._inRepairHandleRO);
          _isEnemy = batchInChunk.Has(jobData._enemyHandleRO);
          _isFarm = batchInChunk.Has(jobData._farmHandleRO);
          
          _linkedEntityGroup = default;
          _farmFieldElement = default;
          _wallMergeGroup = default;
          _constructionWorkCollectorData = default;
          _resourceSourceReferenceData = default;
          _buildingDestroyRequestData = default;
          _progressBarReferenceData = default;
          _cursedGroundSpreaderData = default;
          _destroyUnitSpawnerData = default;
          _healthBarReferenceData = default;
          _localToWorldData = default;
          _producerBaseData = default;
          _buildingBaseData = default;
          _stoneStorageData = default;
          _bonesStorageData = default;
          _woodStorageData = default;
          _ironStorageData = default;
          _foodStorageData = default;
          _translationData = default;
          _orientationData = default;
          _selectableData = default;
          _priceBaseData = default;
          _objectIdData = default;
          _buildingEntity = Entity.Null;
          _nextLevelEntityPrefab = Entity.Null;
          _hasPlaceElementReferenceData = false;
          _hasWallMergeGroup = false;
          _isFullCemetery = false;
          _healthPercent = 0f;
        }

        /// <summary>
        /// Copies the required data unconditionally and optional data only under its archetype
        /// flag. It then resolves the per-entity lookups: tower places, wall merge buffer, health
        /// share and, for upgrades, the next-level prefab.
        /// </summary>
        public void InitPerEntityData(ref BuildingDestroyJob jobData, Entity buildingEntity, BuildingDestroyRequest buildingDestroyRequest, BuildingBase buildingBase, PriceBase priceBase, Translation translation,
          Orientation orientation, DynamicBuffer<LinkedEntityGroup> linkedEntityGroup, DynamicBuffer<FarmFieldElement> farmFieldElement,
          ConstructionWorkCollector constructionWorkCollectorData, ResourceSourceReference resourceSourceReferenceData,
          ProgressBarReference progressBarReferenceData, DestroyUnitSpawner destroyUnitSpawnerData,
          HealthBarReference healthBarReferenceData, ProducerBase producerBaseData,
          OverrideNextLevel overrideNextLevel, NextLevelBase nextLevelBase, StoneStorage stoneStorage,
          BonesStorage bonesStorage, WoodStorage woodStorage,
          IronStorage ironStorage, FoodStorage foodStorage, Selectable selectableData, StorageBase storageBase, 
          CursedGroundSpreader cursedGroundSpreaderData, LocalToWorld localToWorld, Health healthData, CorpseStorage corpseStorage, 
          ObjectId objectId)
        {
          _linkedEntityGroup = linkedEntityGroup;
          
          _buildingDestroyRequestData = buildingDestroyRequest;
          _buildingBaseData = buildingBase;
          _priceBaseData = priceBase;
          _objectIdData = objectId;
          _buildingEntity = buildingEntity;
          _translationData = translation;
          _orientationData = orientation;
          _localToWorldData = localToWorld;

          if (_isStoneStorage)
          {
            _stoneStorageData = stoneStorage;
          }

          if (_isIronStorage)
          {
            _ironStorageData = ironStorage;
          }

          if (_isFoodStorage)
          {
            _foodStorageData = foodStorage;
          }

          if (_isWoodStorage)
          {
            _woodStorageData = woodStorage;
          }      
          
          if (_isBonesStorage)
          {
            _bonesStorageData = bonesStorage;
          }

          // Checked through the tower utility per entity, so a tower without places skips
          // ProcessUnitsPlacement.
          _hasPlaceElementReferenceData = jobData._towerPlacesUtility.HasPlaces(_buildingEntity);

          if (_hasSelectable)
          {
            _selectableData = selectableData;
          }

          // The work collector is needed only by the construction and upgrade refund branches.
          if (_inConstruction || _inUpgrade)
          {
            _constructionWorkCollectorData = constructionWorkCollectorData;
          }

          if (_isFarm)
          {
            _farmFieldElement = farmFieldElement;
          }
          
          if (_hasHealthBarReference)
          {
            _healthBarReferenceData = healthBarReferenceData;
          }
          
          if (_hasProgressBarReference)
          {
            _progressBarReferenceData = progressBarReferenceData;
          }
          
          if (_hasDestroyUnitSpawner)
          {
            _destroyUnitSpawnerData = destroyUnitSpawnerData;
          }

          // Producer data is copied together with the source reference, because
          // ProcessResourceSourcesDestroy needs both the source entity and the multiplier.
          if (_hasResourceSourceReference)
          {
            _resourceSourceReferenceData = resourceSourceReferenceData;
            _producerBaseData = producerBaseData;
          }
          
          if (_isCorpseStorage)
          {
            // The indicator counts as present only at exact capacity. Any lower count leaves the
            // flag false.
            _isFullCemetery = corpseStorage.stored == storageBase.value.Value.corpseCapacity;
          }

          // The research utility supplies the maximum, so a building whose health is above its
          // base maximum because of research is not clamped below full too early.
          var healthBaseData = jobData._healthAffectUtility.GetData(_buildingEntity);
          _healthPercent = math.clamp(healthData.currentHealth / healthBaseData.maxHealth, 0, 1);
          
          // Looked up per entity, and the buffer is kept for ProcessWallMergeGroups to iterate.
          _hasWallMergeGroup = jobData._wallMergeGroupDataRW.HasComponent(buildingEntity);
          if (_hasWallMergeGroup)
          {
            _wallMergeGroup = jobData._wallMergeGroupDataRW[buildingEntity];
          }

          if (_hasCursedGroundSpreader)
          {
            _cursedGroundSpreaderData = cursedGroundSpreaderData;
          }
          
          // Only upgrades need a next-level prefab, whose price gives the upgrade part of the
          // refund.
          if(!_inUpgrade) return;
          
          // An override on the building takes precedence over the next level named in its base
          // data.
          var nextLevelObjectId = _hasOverrideNextLevel ? overrideNextLevel.objectId : nextLevelBase.value.Value.objectId;
          _nextLevelEntityPrefab = jobData._prefabsMap[nextLevelObjectId];
        }
      }
    }
  }
}
