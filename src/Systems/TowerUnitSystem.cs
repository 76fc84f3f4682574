/*
 * Moves units into tower places once they walk into their target tower, and frees those places
 * when units on towers die or are destroyed. Each update first sets the per-building marker back
 * to 0 for every tower whose places are empty. A parallel job then checks units heading to a tower
 * against the building bounds, claims the tower's size mark, and collects touching units in a
 * building-index-to-unit map and a unique stack of building indices. A single-threaded job walks
 * that stack and seats the collected units, and a last job frees the places held by units in a bad
 * state. The three jobs share the marker, the map, the stack and the change command buffer, and
 * must run in this order.
 */
using Attributes;
using Components;
using Components.Commands.UnitCommands;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using Components.SystemStateComponents;
using Systems.ComponentSystemGroups;
using Systems.FightSystems;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.Jobs;
using Utility.NativeContainers;
using Debug = UnityEngine.Debug;
using EnumsStorage = Utility.EnumsStorage;
using UniformContainers = Utility.NativeContainers.UniformContainers;

namespace Systems
{
    [UpdateBeforeAttribute(typeof(UnitCommandSystem))]
    [UpdateInGroupAttribute(typeof(FightGroup))]
    public partial class TowerUnitSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Non-empty only while some UnitOutTowerCommand exists; it makes the collision job leave
        /// alone units whose selected tower is being emptied.
        /// </summary>
        private EntityQuery _towerOutQuery;
        /// <summary>
        /// Non-empty only while some UnitToTowerCommand exists; it makes the collision job leave
        /// alone selected units that are getting a new tower order.
        /// </summary>
        private EntityQuery _toTowerQuery;

        /// <summary>
        /// Live units still heading to a tower; excluding Dead, DelayedDestroy and Exploded keeps
        /// dying units from claiming a place.
        /// </summary>
        private EntityQuery _unitCollisionQuery;
        /// <summary>
        /// Units that still hold a tower place but are dead, delayed-destroyed or exploded and
        /// already have DeadProcessed; the cleanup job frees their places.
        /// </summary>
        private EntityQuery _badStateUnitsQuery;
        
        private SpaceCacheSystem _cacheSystem;

        /// <summary>
        /// Per building cache index, the unit tower size that currently owns that tower's places; 0
        /// means unclaimed and is set back to 0 each update for towers with empty places.
        /// </summary>
        private NativeIndexedMarker _towerUnitTypeMarker;
        /// <summary>
        /// Keyed by building cache index, lists the units that touched that building this update;
        /// cleared at the start of every update.
        /// </summary>
        private NativeParallelMultiHashMap<int, Entity> _unitToTowerMap;
        /// <summary>
        /// Unique building cache indices that received units this update; it drives the placement
        /// job, one execution per building.
        /// </summary>
        private NativeUniqIndexStack _updateTowerStack;

        private Navigation _navigationUtility;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // Without a running game and a building cache there is nothing to resolve, so the
            // system does not update.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<BuildingCacheSingleton>();

            _towerOutQuery = GetEntityQuery(ComponentType.ReadOnly<UnitOutTowerCommand>());
            _toTowerQuery = GetEntityQuery(ComponentType.ReadOnly<UnitToTowerCommand>());
            _unitCollisionQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<UnitSizeBase>(),
                    ComponentType.ReadOnly<Translation>(),
                    ComponentType.ReadOnly<UnitToTower>(),
                },
                None = new[]
                {
                    ComponentType.ReadOnly<Dead>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<Exploded>(),
                }
            });
            _badStateUnitsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<DeadProcessed>(),
                    ComponentType.ReadOnly<Translation>(),
                    ComponentType.ReadOnly<UnitOnTower>(),
                },
                Any = new[]
                {
                    ComponentType.ReadOnly<Dead>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<Exploded>(),
                }
            });

            _navigationUtility = Navigation.Initialize(this);
        }

        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            base.OnStartRunning();

            var cacheContainer = this.GetSingleton<BuildingCacheSingleton>().Container;

            _cacheSystem = World.GetExistingSystem<SpaceCacheSystem>();
            // The marker and the stack are indexed by building cache index, so both start at the
            // cache capacity and are resized together in the update when the cache grows.
            _towerUnitTypeMarker = new NativeIndexedMarker(cacheContainer.Cache.Capacity, Allocator.Persistent);
            // The initial capacity is only a starting size; each update raises it to the unit
            // count before the parallel writer fills it.
            _unitToTowerMap =
                new NativeParallelMultiHashMap<int, Entity>(1000, Allocator.Persistent);
            _updateTowerStack = new NativeUniqIndexStack(cacheContainer.Cache.Capacity, Allocator.Persistent);
        }

        [ExcludeFromDocs]
        protected override void OnStopRunning()
        {
            base.OnStopRunning();
            
            // Each container is disposed only if it was created, so stopping before a start does
            // not throw.
            if (_towerUnitTypeMarker.IsCreated)
            {
                _towerUnitTypeMarker.Dispose();
            }
            
            if (_unitToTowerMap.IsCreated)
            {
                _unitToTowerMap.Dispose();
            }
            
            if (_updateTowerStack.IsCreated)
            {
                _updateTowerStack.Dispose();
            }
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // While the game is paused, no jobs are scheduled at all, so units touching towers are
            // seated only after time resumes.
            if (UnityEngine.Time.timeScale <= 0)
            {
                return;
            }
            
            // The context refreshes the navigation utility and takes the command buffer once, so
            // all three jobs write to the same buffer.
            var jobContext = new SystemJobContext(this);
            var cacheContainer = this.GetSingleton<BuildingCacheSingleton>().Container;

            // The jobs read the building cache that SpaceCacheSystem builds, so they must wait for
            // its pending work.
            Dependency = JobHandle.CombineDependencies(Dependency, _cacheSystem.CacheDependency);
            
            // The cache can grow while the system runs; without this resize, cache indices past
            // the old length would fall outside the marker and the stack.
            if (_towerUnitTypeMarker.Length < cacheContainer.Cache.Capacity)
            {
                _towerUnitTypeMarker.Resize(cacheContainer.Cache.Capacity);
                _updateTowerStack.Resize(cacheContainer.Cache.Capacity);
            }

            // Both collections describe only this update's collisions, so leftovers from the
            // previous frame must not reach the placement job.
            _updateTowerStack.Clear();
            _unitToTowerMap.Clear();
            // Each unit adds at most one entry, and the parallel writer cannot grow the map.
            var unitCount = _unitCollisionQuery.CalculateEntityCount();
            if (_unitToTowerMap.Capacity < unitCount)
            {
                _unitToTowerMap.Capacity = unitCount;
            }

            // Copied to a local because the ForEach lambda cannot capture the system's fields.
            var towerMarkerSingle = _towerUnitTypeMarker;
            var towerPlacesUtility = TowerPlacesUtility.PlacesRWMetadataRW.Initialize(this);
            // Sets the mark back to 0 for towers with places but no occupant, so the next arriving
            // unit of any size can claim them; occupied towers keep their size mark. Parallel
            // writes are allowed because each building writes only its own cache index.
            Entities
                .WithNone<CurrentBuildingForConstruction>()
                .WithAll<BuildingCacheState, TowerPlace>()
                .WithNativeDisableParallelForRestriction(towerMarkerSingle)
                .ForEach(
                    (Entity e, in BuildingCacheState uniformCacheState) =>
                    {
                        if (towerPlacesUtility.HasPlaces(e) && towerPlacesUtility.IsEmpty(e))
                        {
                            towerMarkerSingle.ExchangeMark(uniformCacheState.CacheIndex, 0);
                        }
                    }).ScheduleParallel();

            // Order matters: collisions read the marks just reset, placement reads the map and
            // stack the collision job filled, and cleanup edits the same place buffers and
            // metadata after placement has finished.
            Dependency = UnitTowerCollisionJob.ScheduleParallel(jobContext, Dependency);
            Dependency = PlaceUnitToTowerJob.Schedule(jobContext, towerPlacesUtility, Dependency);
            Dependency = BadTowerUnitsCleanupJob.Schedule(jobContext, towerPlacesUtility, Dependency);
        }

        /// <summary>
        /// Per-update bundle of what the three jobs share, built on the main thread before any of
        /// them is scheduled.
        /// </summary>
        internal class SystemJobContext
        {
            public UnitFightState.Accessor UnitFightStateAccessor;
            public TowerUnitSystem System;
            public EntityCommandBuffer ChangeEcb;
            public EntityCommandBuffer.ParallelWriter ChangeEcbParallel;
            public Navigation NavigationUtility;

            public SystemJobContext(TowerUnitSystem system)
            {
                // Navigation is updated before being copied into the context, because the
                // placement job uses this copy to stop agents.
                system._navigationUtility.Update(system);
                System = system;
                ChangeEcb = system.ChangeCommandBuffer;
                ChangeEcbParallel = ChangeEcb.AsParallelWriter();
                // Passing false is an argument to the project accessor; its meaning is not shown
                // here.
                UnitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(
                    system, false);
                NavigationUtility = system._navigationUtility;
            }
        }

        /// <summary>
        /// Runs in parallel over the units heading to a tower; it only records which units touch
        /// which tower and leaves seating them to the placement job.
        /// </summary>
        [BurstCompile]
        internal struct UnitTowerCollisionJob : IJobEntityBatch
        {
            /// <summary>
            /// Both flags are read on the main thread when the job is scheduled, so they show
            /// whether such commands exist in this update.
            /// </summary>
            [ReadOnly] private bool _anyOutCommand;
            [ReadOnly] private bool _anyToTowerCommand;
            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [ReadOnly] private ComponentTypeHandle<UnitSizeBase> _unitSizeBaseTypeHandle;
            [ReadOnly] private ComponentDataFromEntity<Selected> _selected;
            [ReadOnly] private ComponentDataFromEntity<TowerPlace> _towerPlace;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translation;
            [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBase;
            [ReadOnly] private ComponentDataFromEntity<BuildingCacheState> _buildingCacheState;
            [ReadOnly] private NativeIndexedList<Entity> _buildingCache;
            [ReadOnly] private UnitFightState.Accessor _unitFightStateAccessor;

            /// <summary>
            /// Shared across threads; the compare-exchange on it settles which unit size claims a
            /// tower first.
            /// </summary>
            private NativeIndexedMarker.ParallelWriter _towerMarker;

            private ComponentTypeHandle<UnitToTower> _unitToTowerTypeHandle;

            /// <summary>
            /// Push only if the index is not already on the stack, so a tower reached by several
            /// units is processed once.
            /// </summary>
            [WriteOnly] private NativeUniqIndexStack.ParallelPushWriter _updateTowerStack;
            /// <summary>
            /// Added to without growth, which is why the update raises the map capacity to the unit
            /// count first.
            /// </summary>
            [WriteOnly] private NativeParallelMultiHashMap<int, Entity>.ParallelWriter _unitToTowerMap;

            [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;

            /// <summary>
            /// Builds the job from the system's current handles and containers and schedules it
            /// over the unit collision query.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemJobContext context, JobHandle jobHandle)
            {
                var system = context.System;
                
                var buildingCacheContainer = system.GetSingleton<BuildingCacheSingleton>().Container;
                var job = new UnitTowerCollisionJob
                {
                    _anyOutCommand = !system._towerOutQuery.IsEmptyIgnoreFilter,
                    _anyToTowerCommand = !system._toTowerQuery.IsEmptyIgnoreFilter,
                    _entityTypeHandle = system.GetEntityTypeHandle(),
                    _unitToTowerTypeHandle = system.GetComponentTypeHandle<UnitToTower>(),
                    _unitSizeBaseTypeHandle = system.GetComponentTypeHandle<UnitSizeBase>(true),
                    _selected = system.GetComponentDataFromEntity<Selected>(true),
                    _towerPlace = system.GetComponentDataFromEntity<TowerPlace>(true),
                    _translation = system.GetComponentDataFromEntity<Translation>(true),
                    _buildingBase = system.GetComponentDataFromEntity<BuildingBase>(true),
                    _buildingCacheState = system.GetComponentDataFromEntity<BuildingCacheState>(true),
                    _buildingCache = buildingCacheContainer.Cache,
                    _towerMarker = system._towerUnitTypeMarker.AsParallelWriter(),
                    _updateTowerStack = system._updateTowerStack.AsParallelPushWriter(),
                    _unitToTowerMap = system._unitToTowerMap.AsParallelWriter(),
                    _ecb = context.ChangeEcbParallel,
                    _unitFightStateAccessor = context.UnitFightStateAccessor,
                };
                
                // Chains after the dependency the system tracks for BuildingCacheSingleton and
                // records the new handle back, so later writers of the cache wait for this job.
                jobHandle = system.GetReadDependency<BuildingCacheSingleton>(jobHandle);
                jobHandle = job.ScheduleParallel(system._unitCollisionQuery, jobHandle);
                system.AddReadDependency<BuildingCacheSingleton>(jobHandle);
                
                return jobHandle;
            }

            /// <summary>
            /// For each unit, either drops an invalid target, skips the unit for now, or registers
            /// it against the tower it touches.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                NativeArray<Entity> entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                NativeArray<UnitToTower> unitToTowers = batchInChunk.GetNativeArray(_unitToTowerTypeHandle);
                NativeArray<UnitSizeBase> unitSizeBases = batchInChunk.GetNativeArray(_unitSizeBaseTypeHandle);

                for (var i = 0; i < entities.Length; i++)
                {
                    var entity = entities[i];
                    var building = unitToTowers[i].Building;
                    // A unit whose fight state is being switched is left for a later update so two
                    // state switches do not overlap.
                    if (_unitFightStateAccessor.StateSwitchInProgress(entity))
                    {
                        continue;
                    }
                    // While a to-tower command exists, selected units are skipped because that
                    // command may replace their target in this update.
                    if (_anyToTowerCommand && _selected.HasComponent(entity))
                    {
                        continue;
                    }
                    // If the target lost any of the tower components, the unit stops heading to
                    // it. The chunk copy is also marked removed right away, because the ECB
                    // removal takes effect only when the buffer plays back.
                    if (!IsValidTower(building))
                    {
                        _ecb.RemoveComponent<UnitToTower>(batchIndex, entity);
                        unitToTowers[i] = UnitToTower.SetRemoved(unitToTowers[i]);
                        continue;
                    }

                    // Units of a selected tower are held back while an out-of-tower command
                    // exists, so they are not seated while that tower is being emptied.
                    if (_anyOutCommand && _selected.HasComponent(building))
                    {
                        continue;
                    }

                    // A tower that has left the building cache has no valid index for the marker
                    // and the stack, so the unit drops its target.
                    var buildingCacheIndex = _buildingCacheState[building].CacheIndex;
                    if (!_buildingCache.HasItem(buildingCacheIndex))
                    {
                        _ecb.RemoveComponent<UnitToTower>(batchIndex, entity);
                        unitToTowers[i] = UnitToTower.SetRemoved(unitToTowers[i]);
                        continue;
                    }

                    UnitSizeBaseData unitSizeBaseData = unitSizeBases[i].value.Value;
                    BuildingBase buildingBase = _buildingBase[building];
                    Translation translation = _translation[entity];
                    float2 startPosition = translation.Value.xz;
                    // Touch radius is the unit radius, at least 1, enlarged by 20%; a radius of
                    // 0.5 gives 1.2 and a radius of 2 gives 2.4.
                    float radius = math.max(1, unitSizeBaseData.radius) * 1.2f;
                    int4 boundsOffset = buildingBase.currentMapWorldBounds;

                    // Units not yet overlapping the building bounds keep their UnitToTower and are
                    // checked again next update.
                    if (!UtilityMethods.CircleBoundCollision(startPosition, radius, boundsOffset, out float2 _))
                    {
                        continue;
                    }
                    
                    TowerPlace towerPlace = _towerPlace[building];
                    // Ship places are taken only by units that allow ships, and they always use
                    // the fixed mark 1 whatever the unit size, so units of any allowed size can
                    // board together.
                    if (towerPlace.Blob.Value.towerType == EnumsStorage.PlacesPatternType.Ship)
                    {
                        if (!unitSizeBaseData.ShipAvailable)
                        {
                            continue;
                        }
                        
                        _updateTowerStack.TryPush(buildingCacheIndex);
                        _unitToTowerMap.Add(buildingCacheIndex, entity);
                        // Sets the mark to 1 only if it is still 0; the returned old value is not
                        // needed because ship units never conflict.
                        _towerMarker.CompareExchangeMark(buildingCacheIndex, 1, default);
                    }
                    else
                    {
                        // Atomically claims an unclaimed tower for this unit's size and returns
                        // the mark that was there before. For example, if a size-2 unit claims
                        // first, later size-2 units get 2 back and join, while a size-3 unit gets
                        // 2 and is skipped.
                        var oldMark = _towerMarker.
                            CompareExchangeMark(buildingCacheIndex, (byte) unitSizeBaseData.UnitTowerSize, default);
                        // A tower already owned by a different size is left alone; the unit keeps
                        // its UnitToTower and tries again in a later update.
                        if (oldMark != default && oldMark != (byte) unitSizeBaseData.UnitTowerSize)
                        {
                            continue;
                        }
                        
                        _updateTowerStack.TryPush(buildingCacheIndex);
                        _unitToTowerMap.Add(buildingCacheIndex, entity);
                    }
                }
            }

            /// <summary>
            /// A tower is usable only when the entity still has a position, building data, a cache
            /// slot and tower places.
            /// </summary>
            private bool IsValidTower(Entity e)
            {
                if (!_translation.HasComponent(e))
                {
                    return false;
                }

                if (!_buildingBase.HasComponent(e))
                {
                    return false;
                }

                if (!_buildingCacheState.HasComponent(e))
                {
                    return false;
                }

                return _towerPlace.HasComponent(e);
            }
        }

        /// <summary>
        /// Runs once per building index on the update stack, single-threaded, and seats the units
        /// collected for that building either in tower place slots or across adjacent sections.
        /// </summary>
        [BurstCompile]
        private struct PlaceUnitToTowerJob : IJobForStack<int>
        {
            /// <summary>
            /// Session time captured at scheduling; SetUnit writes it as the unit's animation time.
            /// </summary>
            [ReadOnly] private float _elapsed;
            [ReadOnly] private NativeParallelMultiHashMap<int, Entity> _unitToTowerMap;
            [ReadOnly] private NativeIndexedList<Entity> _buildingCache;
            [ReadOnly] private UniformContainers.NativeUniformBoundLayout _boundLayout;
            [ReadOnly] private NativeIndexedMarker _buildingTowerType;
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
            [ReadOnly] private ComponentDataFromEntity<UnitBase> _unitBase;
            [ReadOnly] private ComponentDataFromEntity<Rotation> _rotation;
            [ReadOnly] private ComponentDataFromEntity<TowerPlace> _towerPlace;
            [ReadOnly] private ComponentDataFromEntity<LocalToWorld> _localToWorld;
            [ReadOnly] private ComponentDataFromEntity<SectionBuilding> _sectionBuilding;
            [ReadOnly] private ComponentDataFromEntity<PlaceMergeReference> _placeMergeReference;
            [ReadOnly] private ComponentDataFromEntity<MmAnimationPropertyType> _mmAnimationPropertyType;
            [ReadOnly] private BufferFromEntity<MergePlaceReference> _mergePlaceReference;
            private LayersConstantsUtility _layers;
            /// <summary>
            /// These lookups are written from the job, one entry per seated unit, so the
            /// parallel-for restriction is turned off for them.
            /// </summary>
            [NativeDisableParallelForRestriction] private ComponentDataFromEntity<Navigation.AgentTarget> _agentTargetDataRO;
            [NativeDisableParallelForRestriction] private ComponentDataFromEntity<Navigation.AgentStatus> _agentStatusDataRO;
            [NativeDisableParallelForRestriction] private ComponentDataFromEntity<UnitToTower> _unitToTower;
            [NativeDisableParallelForRestriction] private UnitFightState.Accessor _unitFightStateAccessor;
            [WriteOnly] private EntityCommandBuffer _ecb;
            private TowerPlacesUtility.PlacesRWMetadataRW _towerPlacesUtility;
            private Navigation _navigationUtility;

            /// <summary>
            /// Schedules over the unique building stack; it must run after the collision job
            /// because it reads the map and the marks that job wrote.
            /// </summary>
            public static JobHandle Schedule(SystemJobContext context, TowerPlacesUtility.PlacesRWMetadataRW towerPlacesUtility, JobHandle jobHandle)
            {
                var system = context.System;
                
                var buildingCacheContainer = system.GetSingleton<BuildingCacheSingleton>().Container;
                var job = new PlaceUnitToTowerJob
                {
                    _elapsed = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                    _unitToTowerMap = system._unitToTowerMap,
                    _buildingCache = buildingCacheContainer.Cache,
                    _boundLayout = buildingCacheContainer.BoundLayout,
                    _buildingTowerType = system._towerUnitTypeMarker,
                    _ecb = context.ChangeEcb,
                    _agentTargetDataRO = system.GetComponentDataFromEntity<Navigation.AgentTarget>(),
                    _agentStatusDataRO = system.GetComponentDataFromEntity<Navigation.AgentStatus>(),
                    _unitToTower = system.GetComponentDataFromEntity<UnitToTower>(),
                    _unitBase = system.GetComponentDataFromEntity<UnitBase>(true),
                    _rotation = system.GetComponentDataFromEntity<Rotation>(true),
                    _towerPlace = system.GetComponentDataFromEntity<TowerPlace>(true),
                    _localToWorld = system.GetComponentDataFromEntity<LocalToWorld>(true),
                    _sectionBuilding = system.GetComponentDataFromEntity<SectionBuilding>(true),
                    _placeMergeReference = system.GetComponentDataFromEntity<PlaceMergeReference>(true),
                    _mmAnimationPropertyType = system.GetComponentDataFromEntity<MmAnimationPropertyType>(true),
                    _mergePlaceReference = system.GetBufferFromEntity<MergePlaceReference>(true),
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _layers = LayersConstantsUtility.Init(),
                    _unitFightStateAccessor = context.UnitFightStateAccessor,
                    _towerPlacesUtility = towerPlacesUtility,
                    _navigationUtility = context.NavigationUtility,
                };
                
                jobHandle = system.GetReadDependency<BuildingCacheSingleton>(jobHandle);
                // The stack's parallel reader only feeds the indices; the single command buffer
                // and the buffer writes need one executing thread.
                jobHandle = job.Schedule(system._updateTowerStack.AsParallelReader(), jobHandle);
                system.AddReadDependency<BuildingCacheSingleton>(jobHandle);
                
                return jobHandle;
            }

            [ExcludeFromDocs]
            public void Execute(int buildingIndex, int executeIndex)
            {
                // The size written by the collision job or the reset ForEach; a building reaching
                // here with 0 is logged and skipped.
                var towerPlaceSize = (EnumsStorage.UnitTowerSize) _buildingTowerType.Get(buildingIndex);
                if (towerPlaceSize == 0)
                {
                    Debug.LogError($"Tower place for building '{buildingIndex}' is 0.");
                    return;
                }
                
                var buildingEntity = _buildingCache[buildingIndex];
                var towerPlace = _towerPlace[buildingEntity];
                ref var blob = ref towerPlace.Blob.Value;
                // The tower layout must define places for the claimed size, otherwise no slots can
                // be generated.
                if (!blob.HasPlaces(towerPlaceSize))
                {
                    Debug.LogError(
                        $"Missing tower places for size '{(byte) towerPlaceSize}'. Building '{buildingIndex}'.");
                    return;
                }

                // Metadata is read once and modified locally; for non-section towers it is written
                // back at the end.
                var metadata = _towerPlacesUtility.GetPlacesMetadata(buildingEntity);
                metadata.UnitTowerSize = towerPlaceSize;
                // Section buildings give one unit to each empty linked section; other towers seat
                // units in slots.
                var isSection = _sectionBuilding.HasComponent(buildingEntity);
                if (isSection)
                {
                    FillSection(buildingIndex, buildingEntity);
                }
                else
                {
                    // An empty tower's place buffer is cleared by the cleanup job, so its slots
                    // are rebuilt for the size that just claimed it.
                    if (metadata.IsEmpty)
                    {
                        PrefillPlaces(buildingEntity, ref blob, ref metadata);
                    }
                    FillTower(buildingIndex, buildingEntity, ref blob, ref metadata);
                }

                // Requests refreshes of tower placement, building and UI game state once per
                // processed building.
                _gameStateArchetypesStorage.UpdateGameState(_ecb, GameStateUpdateTaskType.TowerPlacementUpdate);
                _gameStateArchetypesStorage.UpdateGameState(_ecb, GameStateUpdateTaskType.Buildings);
                _gameStateArchetypesStorage.UpdateGameState(_ecb, GameStateUpdateTaskType.UI);
                // Section metadata is written per linked section inside FillSection, so only
                // non-section towers store the local copy here.
                if (!isSection)
                {
                    _towerPlacesUtility.SetPlacesMetadata(buildingEntity, metadata);
                }
            }

            /// <summary>
            /// Puts each collected unit into the first free slot until the units run out or every
            /// slot is taken; units left over keep their UnitToTower and are not changed.
            /// </summary>
            private void FillTower(int buildingIndex, Entity building, ref TowerPlaceBase towerPlace, ref PlaceElementsMetadata metadata)
            {
                var hasUnits = _unitToTowerMap.TryGetFirstValue(buildingIndex, out Entity unit, out var iterator);
                if (!hasUnits)
                {
                    Debug.LogError($"Missing any unit entities for building map '{buildingIndex}'");
                    return;
                }
                var towerRotation = _rotation[building].Value;
                // Not reset between units: the inner scan moves past the slot filled in the
                // previous iteration and continues from there.
                var startIndex = 0;
                // Begins at the current occupant count so that existing occupants use up capacity.
                // The inner scan relies on this count matching the occupied slots, since a free
                // slot is assumed whenever placeSet is below the buffer length.
                var placeSet = metadata.UnitOnTowerCount;
                var towerPlaces = _towerPlacesUtility.GetWritablePlacesBuffer(building);
                while (hasUnits && placeSet < towerPlaces.Length)
                {
                    var placeElement = towerPlaces[startIndex];
                    // Skips occupied slots; for example, with slots 0 and 1 taken, the first new
                    // unit lands in slot 2 and the next scan starts from 2.
                    while (placeElement.Unit != Entity.Null)
                    {
                        startIndex++;
                        placeElement = towerPlaces[startIndex];
                    }

                    placeElement.Unit = unit;
                    towerPlaces[startIndex] = placeElement;
                    
                    var parent = _towerPlacesUtility.GetPlaceReference(building).Value;
                    // Rotation depends on the tower layout, the tower's own rotation, the claimed
                    // size and the slot index.
                    var rotation = UnitTowerUtility.GetRotation(ref towerPlace, towerRotation, metadata.UnitTowerSize, startIndex);
                    SetUnit(startIndex, towerPlace.towerType == EnumsStorage.PlacesPatternType.Ship, 
                        parent, unit, placeElement.Place, rotation);
                    // The count is raised and stored after each unit, so the metadata stays right
                    // if the loop ends early when the tower is full.
                    hasUnits = _unitToTowerMap.TryGetNextValue(out unit, ref iterator);
                    placeSet++;
                    metadata.UnitOnTowerCount = placeSet;
                }
            }

            /// <summary>
            /// Breadth-first walk over the merge links of the section group, starting at this
            /// building's own merge node; each empty section reached takes one unit at the first
            /// small place position.
            /// </summary>
            private void FillSection(int buildingIndex, Entity building)
            {
                var hasUnits = _unitToTowerMap.TryGetFirstValue(buildingIndex, out Entity unit, out var iterator);
                if (!hasUnits)
                {
                    Debug.LogError($"Missing any unit entities for building map '{buildingIndex}'");
                    return;
                }

                // Sections without tower places or without a merge link have no group to spread
                // into, and their collected units are left unchanged.
                if (!_towerPlacesUtility.HasPlaces(building))
                {
                    return;
                }
                var placeReference = _towerPlacesUtility.GetPlaceReference(building);
                if (!_placeMergeReference.HasComponent(placeReference.Value))
                {
                    return;
                }
                // The unique queue adds each merge index at most once, so the walk ends even when
                // the links form cycles; its capacity is the bound layout's space length.
                var nodes = new NativeUniqQueue<int>(_boundLayout.Space.Length, Allocator.Temp);
                PlaceMergeReference mergeReference = _placeMergeReference[placeReference.Value];
                DynamicBuffer<MergePlaceReference> mergeReferenceBuffer = _mergePlaceReference[mergeReference.Value];
                // The building's own node goes first, so its own section is filled first if it is
                // empty.
                nodes.Add(mergeReference.LocalIndex, mergeReference.LocalIndex);
                // Ends when the group is exhausted or every collected unit is seated; units beyond
                // the number of empty sections keep their UnitToTower.
                while (nodes.Next(out var currentMergeIndex) && hasUnits)
                {
                    var currentNeighbours = mergeReferenceBuffer[currentMergeIndex];
                    // All four neighbours are queued before the current node is checked, so the
                    // walk goes on through occupied or unlinked sections.
                    nodes.Add(currentNeighbours.neighbours.x, currentNeighbours.neighbours.x);
                    nodes.Add(currentNeighbours.neighbours.y, currentNeighbours.neighbours.y);
                    nodes.Add(currentNeighbours.neighbours.z, currentNeighbours.neighbours.z);
                    nodes.Add(currentNeighbours.neighbours.w, currentNeighbours.neighbours.w);
                    
                    // Nodes whose entity has no PlaceMergeReference still pass on their neighbours
                    // but take no unit.
                    if (!_placeMergeReference.HasComponent(currentNeighbours.Value))
                    {
                        continue;
                    }

                    // The building parameter is reused to hold the section reached through this
                    // node.
                    building = _towerPlacesUtility.GetTowerReference(currentNeighbours.Value).Value;
                    // A section that already has an occupant is passed over, so every section
                    // holds at most one unit.
                    if (!_towerPlacesUtility.IsEmpty(building))
                    {
                        continue;
                    }

                    var localToWorld = _localToWorld[building];
                    var towerPlace = _towerPlace[building];
                    var position = UnitTowerUtility.GetPosition(ref towerPlace.Blob.Value, localToWorld.Value, EnumsStorage.UnitTowerSize.Small, 0);
                    var towerMetadata = _towerPlacesUtility.GetPlacesMetadata(building);
                    // Each filled section is stored as holding one small unit, written at once
                    // because there is no shared local metadata for sections.
                    towerMetadata.UnitTowerSize = EnumsStorage.UnitTowerSize.Small;
                    towerMetadata.UnitOnTowerCount = 1;
                    _towerPlacesUtility.SetPlacesMetadata(building, towerMetadata);
                    // Slot index 0 and non-ship are passed because each section holds exactly one
                    // unit in its first place.
                    AppendToPlaceBuffer(default, false, building, unit, position);
                    hasUnits = _unitToTowerMap.TryGetNextValue(out unit, ref iterator);
                }
            }

            /// <summary>
            /// Adds one empty slot for every position the layout gives for the claimed size under
            /// the tower's current world transform.
            /// </summary>
            private void PrefillPlaces(Entity buildingEntity, ref TowerPlaceBase towerPlace, ref PlaceElementsMetadata metadata)
            {
                var localToWorld = _localToWorld[buildingEntity];
                var places = _towerPlacesUtility.GetWritablePlacesBuffer(buildingEntity);
                var placeSize = UnitTowerUtility.GetPositionsSize(ref towerPlace, localToWorld.Value, metadata.UnitTowerSize);
                for (var i = 0; i < placeSize; i++)
                {
                    places.Add(new PlaceElement(UnitTowerUtility.GetPosition(ref towerPlace, localToWorld.Value, metadata.UnitTowerSize, i)));
                }
            }

            /// <summary>
            /// Appends a slot holding the unit; a null unit only adds the slot, without setting
            /// anything on an entity.
            /// </summary>
            private void AppendToPlaceBuffer(int itemIndex, bool isShip, Entity building, Entity unit, float3 position)
            {
                _towerPlacesUtility.GetWritablePlacesBuffer(building).Add(new PlaceElement(position, unit));

                if (unit == Entity.Null)
                {
                    return;
                }
                
                var parent = _towerPlacesUtility.GetPlaceReference(building).Value;
                SetUnit(itemIndex, isShip, parent, unit, position, quaternion.identity);
            }

            /// <summary>
            /// Seats the unit: the ECB changes take effect at playback, while UnitToTower,
            /// navigation and fight state are updated directly so later work in this update sees
            /// the unit as placed.
            /// </summary>
            private void SetUnit(int itemIndex, bool isShip, Entity placeHolder, Entity unit, float3 position, quaternion rotation)
            {
                var unitBase = _unitBase[unit];
                var towerViewObject = unitBase.value.Value.towerViewObjectId;
                // A positive id means the unit has a separate view while on a tower.
                if (towerViewObject > 0)
                {
                    _ecb.AddComponent(unit,
                        new ViewSwitchRequest(towerViewObject, false));
                }

                // Ship passengers are switched out of the friendly layer and flagged IsInside.
                if (isShip)
                {
                    LayerSwitchRequest.SwitchFriendlyLayer(_ecb, unit, false, _layers);
                    _ecb.AddComponent<IsInside>(unit);
                }

                _ecb.RemoveComponent<UnitToTower>(unit);
                // Marking the live component as removed keeps the unit from counting as still
                // heading to a tower before the ECB removal plays back.
                _unitToTower[unit] = UnitToTower.SetRemoved(_unitToTower[unit]);
                // Stops the agent in place by overwriting its target and status directly.
                _navigationUtility.ForceStop(out var agentTarget, out var agentStatus);
                _agentTargetDataRO[unit] = agentTarget;
                _agentStatusDataRO[unit] = agentStatus;
                _ecb.SetComponent(unit,
                    new Translation
                    {
                        Value = position
                    });
                _ecb.SetComponent(unit,
                    new Rotation
                    {
                        Value = rotation
                    });
                // UnitOnTower stores the place holder and slot index; the cleanup job uses them to
                // find and free this slot.
                _ecb.AddComponent(unit,
                    UnitOnTower.Create(placeHolder, itemIndex));
                _ecb.AddComponent<UpdateFogAffectTask>(unit);
                // Clears forced-move and queued-command states, so the unit does not walk off the
                // tower right after being seated.
                var state = _unitFightStateAccessor.BeginStateSwitch(unit);
                state.RemoveState(EnumsStorage.UnitFightStates.InForceMove | EnumsStorage.UnitFightStates.WithCommandQueue);
                _unitFightStateAccessor.EndStateSwitch(unit, ref state, false);
                _ecb.SetComponent(unit, new MoveHeading());
                // When the animation type is already 1 the animation clock is left as is;
                // otherwise the time is restarted at the session time and the type set to 1.
                if (_mmAnimationPropertyType[unit].Value == 1)
                {
                    return;
                }
                _ecb.SetComponent(unit,
                    new MmAnimationPropertyTime
                    {
                        Value = _elapsed
                    });
                _ecb.SetComponent(unit,
                    new MmAnimationPropertyType
                    {
                        Value = 1f
                    });
            }
        }

        /// <summary>
        /// Frees the tower slots of units that still carry UnitOnTower but are dead,
        /// delayed-destroyed or exploded, and resets towers left empty.
        /// </summary>
        [BurstCompile]
        internal struct BadTowerUnitsCleanupJob : IJobEntityBatch
        {
            [ReadOnly] private EntityTypeHandle _entityHandleRO;
            [ReadOnly] private ComponentTypeHandle<UnitOnTower> _unitOnTowerHandleRO;
            
            private TowerPlacesUtility.PlacesRWMetadataRW _towerPlacesUtility;
            [WriteOnly] private EntityCommandBuffer _changeBuffer;

            public static JobHandle Schedule(SystemJobContext context, TowerPlacesUtility.PlacesRWMetadataRW towerPlacesUtility, JobHandle jobHandle)
            {
                var system = context.System;
                var job = new BadTowerUnitsCleanupJob
                {
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _unitOnTowerHandleRO = system.GetComponentTypeHandle<UnitOnTower>(true),
                    _towerPlacesUtility = towerPlacesUtility,
                    _changeBuffer = context.ChangeEcb,
                };
                
                // Single-threaded because it uses a non-parallel command buffer and edits shared
                // place buffers and metadata.
                return job.Schedule(system._badStateUnitsQuery, jobHandle);
            }
            
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var entities = batchInChunk.GetNativeArray(_entityHandleRO);
                var unitOnTowers = batchInChunk.GetNativeArray(_unitOnTowerHandleRO);

                for (var i = 0; i < entities.Length; i++)
                {
                    var entity = entities[i];
                    var unitOnTower = unitOnTowers[i];
                    // The building is found through the place holder stored in UnitOnTower.
                    Entity building = _towerPlacesUtility.GetTowerReference(unitOnTower.PlacesHolder).Value;
                    DynamicBuffer<PlaceElement> towerPlaces = _towerPlacesUtility.GetWritablePlacesBuffer(building);
                    PlaceElementsMetadata metadata = _towerPlacesUtility.GetPlacesMetadata(building);
                    // A stored index past the buffer end is logged, and the return ends the whole
                    // batch, so later entities in this chunk are not processed in this execution.
                    if (unitOnTower.PositionIndex >= towerPlaces.Length)
                    {
                        Debug.LogError("Unit on tower out of bounds!");
                        return;
                    }
                    // UnitOnTower removal and the fog update are recorded before the owner check,
                    // so they happen even if the slot holds another entity.
                    _changeBuffer.RemoveComponent<UnitOnTower>(entity);
                    _changeBuffer.AddComponent<UpdateFogAffectTask>(entity);

                    var towerPlace = towerPlaces[unitOnTower.PositionIndex];
                    // If the slot holds another entity, the slot is left untouched and the return
                    // ends the batch.
                    if (towerPlace.Unit != entity)
                    {
                        Debug.LogError("Unit on tower index points to wrong entity!");
                        return;
                    }

                    towerPlace.Unit = Entity.Null;
                    towerPlaces[unitOnTower.PositionIndex] = towerPlace;

                    // Recounts occupants from the buffer rather than decrementing; for example,
                    // with units in slots 0 and 2, freeing slot 2 gives a count of 1.
                    var count = 0;
                    for (var placeIndex = 0; placeIndex < towerPlaces.Length; placeIndex++)
                    {
                        if (towerPlaces[placeIndex].Unit != Entity.Null)
                        {
                            count++;
                        }
                    }

                    metadata.UnitOnTowerCount = count;
                    // An empty tower loses its size and slots, so the next arrival can claim it at
                    // any size and its slots are rebuilt by PrefillPlaces.
                    if (metadata.IsEmpty)
                    {
                        metadata.UnitTowerSize = EnumsStorage.UnitTowerSize.Non;
                        towerPlaces.Clear();
                    }

                    _towerPlacesUtility.SetPlacesMetadata(building, metadata);
                }
            }
        }
    }
}
