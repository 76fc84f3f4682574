using System.Runtime.CompilerServices;
using Attributes;
using Components;
using static Components.Navigation;
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.Skills;
using Components.SystemStateComponents;
using Components.SingletonComponents;
using Components.SharedContainerSingletons;
using ScriptableObjectDefinitions;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.NativeContainers;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems
{
    /// <summary>
    /// OrderFirst puts this system ahead of the others in the simulation group, so systems updating
    /// later in the same frame can chain their jobs after the cache jobs scheduled here.
    /// </summary>
    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    public sealed class SpaceCacheSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Exposes the system's last Dependency handle. After an update it covers every job
        /// scheduled that frame, because each Handle method starts from the Dependency left by the
        /// one before it, so readers of the caches should combine it into their own handles.
        /// </summary>
        public JobHandle CacheDependency => Dependency;

        /// <summary>
        /// Counts entities that already hold RayObstacleCacheState plus those with
        /// CollisionObstacleBase that do not yet hold it. It is used only to size the ray cache, so
        /// it deliberately ignores the removal tags.
        /// </summary>
        private EntityQuery _rayQuery;
        /// <summary>
        /// Selects the ray obstacles that need work this frame: live obstacles not yet cached,
        /// cached ones matched through the removal tags and ForceCacheUpdate, and cached ones whose
        /// Translation is gone. ProcessRayCacheJob runs over exactly this query.
        /// </summary>
        private EntityQuery _rayProcessQuery;
        /// <summary>
        /// Counts tracked and trackable navigation obstacles, used only for the capacity of the
        /// navigation cache and its multi-bound layout.
        /// </summary>
        private EntityQuery _navTrackQuery;
        /// <summary>
        /// Selects navigation obstacles to cache or to clear this frame. Its unfiltered count is
        /// also used as the size of the add raster lists, so it must stay a superset of the
        /// entities that CacheNavObstaclesJob adds.
        /// </summary>
        private EntityQuery _navCacheQuery;
        /// <summary>
        /// Selects only the navigation obstacles that will be cleared. Its count sizes the remove
        /// raster lists, so its descriptions must match the clearing descriptions inside
        /// _navCacheQuery.
        /// </summary>
        private EntityQuery _navClearQuery;
        /// <summary>
        /// Covers every unit the unit job touches: new units, cached live units, cached units with
        /// a removal tag, and cached units whose Translation is gone. The same query serves both
        /// capacity sizing and the ProcessUnitJob schedule.
        /// </summary>
        private EntityQuery _unitQuery;
        /// <summary>
        /// Counts buildings already cached plus those with BuildingBase that are not, for capacity
        /// sizing only.
        /// </summary>
        private EntityQuery _buildingQuery;
        /// <summary>
        /// Buildings that should be added to the cache: they have BuildingBase, no removal tag and
        /// no BuildingCacheState yet.
        /// </summary>
        private EntityQuery _buildingCacheQuery;
        /// <summary>
        /// Cached buildings that carry a removal tag or have lost Translation and must leave the
        /// cache.
        /// </summary>
        private EntityQuery _buildingClearQuery;

        /// <summary>
        /// Rectangles, stored as min/max float4 values in XZ, that CacheNavObstaclesJob queues for
        /// rasterizing onto the friendly global map. The enemy lists receive only obstacles flagged
        /// as enemy, and the remove lists receive the rectangles of cleared obstacles.
        /// </summary>
        private NativeList<float4> _addRasterObstacles;
        private NativeList<float4> _addEnemyRasterObstacles;
        private NativeList<float4> _removeRasterObstacles;
        private NativeList<float4> _removeEnemyRasterObstacles;

        /// <summary>
        /// One flag per cell of the unit space, set when the collisions in that cell must be
        /// recomputed. ProcessUnitUniformJob collects and resets set flags. The array is created on
        /// the first update because its length comes from the unit cache singleton.
        /// </summary>
        private NativeArray<bool> _collisionMarkers;
        /// <summary>
        /// One flag per group of 64 unit-space cells, at index floor(cell / 64); cell 130, for
        /// example, sets entry 2. The three arrays let ProcessUnitUniformJob skip whole 64-cell
        /// batches in which no position, bound or collision change was recorded.
        /// </summary>
        private NativeArray<bool> _positionBatchMarker;
        private NativeArray<bool> _boundBatchMarker;
        private NativeArray<bool> _collisionBatchMarker;

        /// <summary>
        /// Indexed by unit cache index. A unit's entry is set when it is first cached, so that the
        /// first stationary Update afterwards marks its bound cells for a collision pass once, and
        /// it is cleared again in Clean.
        /// </summary>
        private NativeArray<bool> _delayUpdateMarker;

        /// <summary>
        /// Per-thread index collectors used by ProcessUnitUniformJob for the cells whose position
        /// layout, bound layout or collision data needs resolving.
        /// </summary>
        private NativeThreadCollector<int> _unitIndexCollector;
        private NativeThreadCollector<int> _unitBoundIndexCollector;
        private NativeThreadCollector<int> _unitCollisionIndexCollector;

        /// <summary>
        /// Caches a set of navigation obstacles from parallel slices and blocks until done. The job
        /// adds each entity to the navigation cache and queues its multi-bound entry, and the
        /// NavObstacleCacheState components are written to the caller's command buffer, so they
        /// appear only once the caller plays it back. Unlike CacheNavObstaclesJob, this path adds
        /// no raster rectangles and marks no collision cells.
        /// </summary>
        public static void CacheNavObstacleOnLoad(
            SystemBase system,
            NativeSlice<Entity> entity,
            NativeSlice<LocalToWorld> localToWorld,
            NativeSlice<NavigationObstacleBase> navigationObstacleBase,
            ComponentDataFromEntity<Enemy> enemy,
            ComponentDataFromEntity<Parent> parent,
            EntityCommandBuffer.ParallelWriter ecb
        )
        {
            var navCache = system.GetSingleton<NavObstacleCacheSingleton>().Container;

            var job = CacheNavObstacleSliceJob.GetJob(navCache, entity, localToWorld, navigationObstacleBase, enemy,
                parent, ecb);

            // Runs the slice job over every element, 32 indices per work item, with no prior
            // dependency, because the whole call completes synchronously.
            var jobHandle = job.ScheduleParallel(entity.Length, 32, default(JobHandle));
            // The slice job only queues additions into a parallel buffer; the playback that
            // applies them to the multi-bound layout has to run after it finishes.
            jobHandle = navCache.MultiBoundLayout.PlaybackChanges(jobHandle, true);
            // Completing here means the navigation cache is fully populated when the method
            // returns, which a caller that reads it immediately depends on.
            jobHandle.Complete();
        }

        /// <summary>
        /// Bundles the system with its change command buffer and that buffer's parallel writer. It
        /// is built once per update and handed to every Schedule helper, so all structural changes
        /// from one frame land in the same buffer.
        /// </summary>
        internal class SystemJobContext
        {
            public SpaceCacheSystem System { get; }
            public EntityCommandBuffer ChangeEcb { get; }
            public EntityCommandBuffer.ParallelWriter ChangeEcbParallel { get; }

            public SystemJobContext(SpaceCacheSystem system)
            {
                System = system;
                ChangeEcb = system.ChangeCommandBuffer;
                ChangeEcbParallel = ChangeEcb.AsParallelWriter();
            }
        }

        /// <summary>
        /// Adds presets to the shared query builder. The removal presets list the same twelve tags,
        /// so an entity counts as removed as soon as it carries any one of them.
        /// </summary>
        private class CacheQueryBuilder : QueryBuilder
        {
            public CacheQueryBuilder AnyRemoved()
            {
                Any<IsInside,Disabled,InternalDisable>(true);
                Any<Dead,GhostCitizen,InTraining>(true);
                Any<DelayedDestroy,BuildingDestroyRequest,UnitOnTower>(true);
                Any<WaveUnitDisabled, CurrentBuildingForConstruction, CurrentFarmFieldForConstruction>(true);

                return this;
            }

            public CacheQueryBuilder NoneRemoved()
            {
                None<IsInside,Disabled,InternalDisable>(true);
                None<Dead,GhostCitizen,InTraining>(true);
                None<DelayedDestroy,BuildingDestroyRequest, UnitOnTower>(true);
                None<WaveUnitDisabled, CurrentBuildingForConstruction, CurrentFarmFieldForConstruction>(true);

                return this;
            }

            /// <summary>
            /// Matches entities that have lost Translation. The cache-state components can remain
            /// after that, and these queries use this to find entries that still have to be
            /// cleared.
            /// </summary>
            public CacheQueryBuilder Destroyed()
            {
                None<Translation>(true);

                return this;
            }

            /// <summary>
            /// Requires the components Update reads for a cached unit that is still live: heading,
            /// position and size.
            /// </summary>
            public CacheQueryBuilder AllUpdated()
            {
                All<MoveHeading, Translation, UnitSizeBase>(true);

                return this;
            }
        }

        /// <summary>
        /// Builds every query and allocates the persistent lists. The collision and batch markers
        /// are left for the first update, because their length depends on the unit space held in a
        /// singleton.
        /// </summary>
        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The update runs only while the game-running singleton and both global map singletons
            // exist, so the navigation path can always reach both maps.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<GlobalMapFriendlySingleton>();
            RequireSingletonForUpdate<GlobalMapEnemySingleton>();

            var builder = new CacheQueryBuilder();

            _rayQuery = GetEntityQuery(
                builder.All<RayObstacleCacheState>(true).GetDesc(),
                builder.None<RayObstacleCacheState>(true).All<CollisionObstacleBase>(true).GetDesc()
            );

            _rayProcessQuery = GetEntityQuery(
                builder.NoneRemoved().All<CollisionObstacleBase>(true).None<RayObstacleCacheState>(true).GetDesc(),
                builder.AnyRemoved().All<RayObstacleCacheState>(true).Any<ForceCacheUpdate>(true).GetDesc(),
                builder.Destroyed().All<RayObstacleCacheState>(true).GetDesc()
            );

            _navTrackQuery = GetEntityQuery(
                builder.All<NavObstacleCacheState>(true).GetDesc(),
                builder.None<NavObstacleCacheState>(true).All<NavigationObstacleBase>(true).GetDesc()
            );

            _navCacheQuery = GetEntityQuery(
                builder.NoneRemoved().All<NavigationObstacleBase>(true).None<NavObstacleCacheState>(true).GetDesc(),
                builder.AnyRemoved().All<NavObstacleCacheState>(true).Any<ForceCacheUpdate>(true).GetDesc(),
                builder.Destroyed().All<NavObstacleCacheState>(true).GetDesc()
            );

            _navClearQuery = GetEntityQuery(
                builder.AnyRemoved().All<NavObstacleCacheState>(true).Any<ForceCacheUpdate>(true).GetDesc(),
                builder.Destroyed().All<NavObstacleCacheState>(true).GetDesc()
            );

            // The unit job takes all four descriptions at once and chooses per batch between
            // Clean, Cache and Update from the tags and components it finds.
            _unitQuery = GetEntityQuery(
                builder.NoneRemoved().All<UnitSizeBase>(true).None<UnitCacheState>(true).GetDesc(),
                builder.NoneRemoved().AllUpdated().All<UnitCacheState>(true).GetDesc(),
                builder.AnyRemoved().All<UnitCacheState>(true).GetDesc(),
                builder.Destroyed().All<UnitCacheState>(true).GetDesc()
            );

            _buildingQuery = GetEntityQuery(
                builder.All<BuildingBase>(true).None<BuildingCacheState>(true).GetDesc(),
                builder.All<BuildingCacheState>(true).GetDesc()
            );

            _buildingCacheQuery = GetEntityQuery(
                builder.NoneRemoved().All<BuildingBase>(true).None<BuildingCacheState>(true).GetDesc()
            );

            _buildingClearQuery = GetEntityQuery(
                builder.AnyRemoved().All<BuildingCacheState>(true).GetDesc(),
                builder.Destroyed().All<BuildingCacheState>(true).GetDesc()
            );

            // Initial capacity only: PrepareRasterLists grows these lists before every navigation
            // pass, so the parallel AddNoResize calls have room.
            _addRasterObstacles = new NativeList<float4>(64, Allocator.Persistent);
            _addEnemyRasterObstacles = new NativeList<float4>(64, Allocator.Persistent);

            _removeRasterObstacles = new NativeList<float4>(64, Allocator.Persistent);
            _removeEnemyRasterObstacles = new NativeList<float4>(64, Allocator.Persistent);

            // Initial size only: HandleUnits replaces this array with a larger copy when the unit
            // cache capacity outgrows it.
            _delayUpdateMarker = new NativeArray<bool>(1024, Allocator.Persistent, NativeArrayOptions.ClearMemory);

            _unitIndexCollector = new NativeThreadCollector<int>(64, Allocator.Persistent);
            _unitBoundIndexCollector = new NativeThreadCollector<int>(64, Allocator.Persistent);
            _unitCollisionIndexCollector = new NativeThreadCollector<int>(64, Allocator.Persistent);
        }

        /// <summary>
        /// Disposes every persistent container the system owns. The IsCreated checks are needed
        /// because the marker arrays are created on the first update, which may never have run.
        /// </summary>
        protected override void OnDestroy()
        {
            if (_addRasterObstacles.IsCreated)
                _addRasterObstacles.Dispose();

            if (_addEnemyRasterObstacles.IsCreated)
                _addEnemyRasterObstacles.Dispose();

            if (_removeRasterObstacles.IsCreated)
                _removeRasterObstacles.Dispose();

            if (_removeEnemyRasterObstacles.IsCreated)
                _removeEnemyRasterObstacles.Dispose();

            if (_collisionMarkers.IsCreated)
                _collisionMarkers.Dispose();

            if (_unitIndexCollector.IsCreated)
                _unitIndexCollector.Dispose();

            if (_unitBoundIndexCollector.IsCreated)
                _unitBoundIndexCollector.Dispose();

            if (_unitCollisionIndexCollector.IsCreated)
                _unitCollisionIndexCollector.Dispose();

            if (_positionBatchMarker.IsCreated)
                _positionBatchMarker.Dispose();

            if (_boundBatchMarker.IsCreated)
                _boundBatchMarker.Dispose();

            if (_collisionBatchMarker.IsCreated)
                _collisionBatchMarker.Dispose();

            if (_delayUpdateMarker.IsCreated)
                _delayUpdateMarker.Dispose();
        }

        /// <summary>
        /// Runs every time the system starts running, and asks both global maps to schedule their
        /// initial updates through this system.
        /// </summary>
        protected override void OnStartRunning()
        {
            GetSingleton<GlobalMapEnemySingleton>().Container.InitialTriggerUpdates(this);
            
            GetSingleton<GlobalMapFriendlySingleton>().Container.InitialTriggerUpdates(this);
        }

        /// <summary>
        /// Runs each frame while the required singletons exist. It prepares the per-frame context
        /// and the lazily created markers, then hands the work to the four Handle methods.
        /// </summary>
        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var jobContext = new SystemJobContext(this);

            var unitCacheSingleton = GetSingleton<UnitCacheSingleton>();
            // The collision index stack is emptied before any job pushes to it, so after the unit
            // chain it holds only the cells collected this frame.
            unitCacheSingleton.Container.CollisionUpdateIndexes.Clear();
            
            // Created once and never reallocated, so its length stays at the UnitSpace length seen
            // on the first update; cell indices from a larger space would fall outside it.
            if (_collisionMarkers.IsCreated == false)
                _collisionMarkers = new NativeArray<bool>(
                        unitCacheSingleton.Container.UnitSpace.Length,
                        Allocator.Persistent,
                        NativeArrayOptions.ClearMemory
                    );

            if (_positionBatchMarker.IsCreated == false)
            {
                // One batch flag per 64 cells, rounded up so a partial last batch still has a
                // flag. For example, 1000 cells give ceil(15.625) = 16 batches, and the last batch
                // covers cells 960 to 999.
                var length = (int)math.ceil(unitCacheSingleton.Container.UnitSpace.Length / 64f);
                
                _positionBatchMarker = new NativeArray<bool>(
                    length,
                    Allocator.Persistent,
                    NativeArrayOptions.ClearMemory
                );
                
                _boundBatchMarker = new NativeArray<bool>(
                    length,
                    Allocator.Persistent,
                    NativeArrayOptions.ClearMemory
                );
                
                _collisionBatchMarker = new NativeArray<bool>(
                    length,
                    Allocator.Persistent,
                    NativeArrayOptions.ClearMemory
                );
            }

            // Navigation obstacles go first: the collision cells they mark are then consumed by
            // ProcessUnitUniformJob within the unit chain of the same frame, since HandleUnits
            // continues from the Dependency left here.
            HandleNavObstacles(jobContext);
            HandleUnits(jobContext);
            HandleBuildings(jobContext);
            HandleRayObstacles(jobContext);
        }

        /// <summary>
        /// Returns the axis-aligned XZ rectangle that an obstacle covers on the raster maps. The
        /// rectangle is shrunk by 0.005 per side before it is transformed, so a width of 4 gives
        /// half extents of 1.995. Clear in CacheNavObstaclesJob applies the same inset when it
        /// removes the rectangle.
        /// </summary>
        private static float4 GetRasterBound(float halfWidth, float halfHeight, float4x4 localToWorld)
        {
            //fake inset for avoid problems with navmesh
            const float INSET_COEFF = 0.005f;
            
            halfWidth -= INSET_COEFF;
            halfHeight -= INSET_COEFF;
            
            var localBound = new float4(-halfWidth, -halfHeight, halfWidth, halfHeight);

            // Transforms the local rectangle into world XZ and takes the min/max, so a rotated
            // obstacle yields the axis-aligned box around its corners.
            return UtilityMethods.MinMax(localToWorld.FastMulXZ(localBound));
        }

        /// <summary>
        /// Resizes the unit cache when needed, then schedules the unit chain. ProcessUnitJob
        /// records requests and marks, ResolveRemove applies the removals, ProcessUnitUniformJob
        /// resolves the marked 64-cell batches, and the two playbacks apply the queued layout
        /// changes. Every step depends on the one before it, and the whole chain sits inside the
        /// UnitCacheSingleton write dependency.
        /// </summary>
        private void HandleUnits(SystemJobContext jobContext)
        {
            var unitCacheSingleton = GetSingleton<UnitCacheSingleton>();

            // Capacity is the unit count rounded up to a power of two, so 300 units give 512.
            // Because it is compared with the stored capacity, the cache only ever grows.
            var capacity = math.ceilpow2(_unitQuery.CalculateEntityCountWithoutFiltering());

            if (unitCacheSingleton.capacity < capacity)
            {
                unitCacheSingleton.capacity = capacity;

                unitCacheSingleton.Container.Cache.Resize(capacity);
                unitCacheSingleton.Container.UniformLayout.Resize(capacity);
                unitCacheSingleton.Container.MultiBoundLayout.Resize(capacity);

                // The new marker array copies the old flags, so units cached before the resize
                // keep their pending delayed update.
                if (_delayUpdateMarker.Length < capacity)
                {
                    var newMarker = new NativeArray<bool>(capacity, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                    NativeArray<bool>.Copy(_delayUpdateMarker, newMarker, _delayUpdateMarker.Length);
                    _delayUpdateMarker.Dispose();
                    
                    _delayUpdateMarker = newMarker;
                }

                // CollisionHelperData is replaced by a fresh zeroed array of the new capacity. Its
                // old contents are not copied, and each entry is filled again by
                // UpdateCollisionData.
                if (unitCacheSingleton.Container.CollisionHelperData.IsCreated)
                    unitCacheSingleton.Container.CollisionHelperData.Dispose();

                unitCacheSingleton.Container.CollisionHelperData =
                    new NativeArray<CollisionHelperData>(capacity, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            }

            // Prepared on every update, whether or not the capacity changed, before ProcessUnitJob
            // writes offsets into the buffer.
            unitCacheSingleton.Container.CollisionBuffer.Prepare(capacity);

            Dependency = this.GetWriteDependency<UnitCacheSingleton>(Dependency);
            Dependency = ProcessUnitJob.ScheduleParallel(jobContext, Dependency);
            Dependency = unitCacheSingleton.Container.Cache.ResolveRemove(Dependency);
            // Scheduled even when ProcessUnitJob returned early for an empty query, so collision
            // cells marked by navigation obstacles are still collected this frame.
            Dependency = ProcessUnitUniformJob.ScheduleBatch(jobContext, Dependency);
            Dependency = unitCacheSingleton.Container.UniformLayout.PlayBackChanges(Dependency);
            Dependency = unitCacheSingleton.Container.MultiBoundLayout.PlaybackChanges(Dependency, false);
            this.AddWriteDependency<UnitCacheSingleton>(Dependency);
        }

        /// <summary>
        /// Walks every unit batch and keeps the unit caches in step. It adds newly valid units,
        /// moves cached units between cells, refreshes their bounds, ray height counts, mini-map
        /// counts and collision helper data, and removes units that became invalid. Layout changes
        /// are queued as requests per batch, and changed cells are flagged in the shared marker
        /// arrays for ProcessUnitUniformJob.
        /// </summary>
        [BurstCompile]
        internal struct ProcessUnitJob : IJobEntityBatch
        {
            [ReadOnly] private float _deltaTime;
            /// <summary>
            /// Rate at which a unit's collision sign blend moves toward the new sign, chosen per
            /// batch by unit kind: army, enemy or citizen.
            /// </summary>
            [ReadOnly] private float _armySwitchSpeed;
            [ReadOnly] private float _enemySwitchSpeed;
            [ReadOnly] private float _citizenSwitchSpeed;
            [ReadOnly] private UniformSpace _unitSpace;
            [ReadOnly] private UniformSpace _miniMapSpace;
            [ReadOnly] private SkillsUtility _skillsUtility;
            [ReadOnly] private NativeArray<UniformSpace> _raySpaces;
            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [ReadOnly] private ComponentTypeHandle<Dead> _deadHandle;
            [ReadOnly] private ComponentTypeHandle<Disabled> _disabledHandle;
            [ReadOnly] private ComponentTypeHandle<InternalDisable> _internalDisableHandle;
            [ReadOnly] private ComponentTypeHandle<WaveUnitDisabled> _waveUnitDisabledHandle;
            [ReadOnly] private ComponentTypeHandle<BuildingDestroyRequest> _buildingDestroyRequestHandle;
            [ReadOnly] private ComponentTypeHandle<CurrentBuildingForConstruction> _currentBuildingForConstructionHandle;
            [ReadOnly] private ComponentTypeHandle<CurrentFarmFieldForConstruction> _currentFarmFieldForConstructionHandle;
            [ReadOnly] private ComponentTypeHandle<Enemy> _enemyHandle;
            [ReadOnly] private ComponentTypeHandle<EnemyCitizen> _enemyCitizenHandle;
            [ReadOnly] private ComponentTypeHandle<InFight> _inFightHandle;
            [ReadOnly] private ComponentTypeHandle<IsInside> _isInsideHandle;
            [ReadOnly] private ComponentTypeHandle<UnitBase> _unitBaseHandle;
            [ReadOnly] private ComponentTypeHandle<Rotation> _rotationHandle;
            [ReadOnly] private ComponentTypeHandle<CastTarget> _castTargetHandle;
            [ReadOnly] private ComponentTypeHandle<InTraining> _inTrainingHandle;
            [ReadOnly] private ComponentTypeHandle<FightTarget> _fightTargetHandle;
            [ReadOnly] private ComponentTypeHandle<UnitOnTower> _unitOnTowerHandle;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandle;
            [ReadOnly] private ComponentTypeHandle<UnitSizeBase> _unitSizeBaseHandle;
            [ReadOnly] private ComponentTypeHandle<GhostCitizen> _ghostCitizenHandle;
            [ReadOnly] private ComponentTypeHandle<WithFinalWave> _withFinalWaveHandle;
            [ReadOnly] private ComponentTypeHandle<WaveHolderReference> _waveReferenceHandle;
            [ReadOnly] private ComponentTypeHandle<ExplodedInFly> _explodedInFlyHandle;
            [ReadOnly] private ComponentTypeHandle<MapIndicatorReference> _mapIndicatorHandle;
            [ReadOnly] private ComponentTypeHandle<DelayedDestroy> _delayedDestroyHandle;
            [ReadOnly] private ComponentTypeHandle<UnitCacheState> _unitCacheStateHandle;
            [ReadOnly] private ComponentTypeHandle<CocoonSkillData> _cocoonSkillDataHandle;
            [ReadOnly] private ComponentTypeHandle<AgentStatus> _navigationAgentStatusHandle;

            /// <summary>
            /// Several batches can write the same entries in these arrays. The cell and batch
            /// markers are only ever set to true here, and the delay marker and helper data are
            /// written only at the unit's own cache index.
            /// </summary>
            [NativeDisableParallelForRestriction] private ComponentTypeHandle<MoveHeading> _moveHeadingHandle;
            [NativeDisableParallelForRestriction] private NativeArray<bool> _delayUpdateMarker;
            [NativeDisableParallelForRestriction] private NativeArray<bool> _collisionMarkers;
            [NativeDisableParallelForRestriction] private NativeArray<bool> _positionBatchMarker;
            [NativeDisableParallelForRestriction] private NativeArray<bool> _boundBatchMarker;
            [NativeDisableParallelForRestriction] private NativeArray<bool> _collisionBatchMarker;
            [NativeDisableParallelForRestriction] private NativeArray<CollisionHelperData> _collisionHelperData;
            [WriteOnly] private NativeCollisionBuffer.ParallelInitializer _collisionInitializer;
            [WriteOnly] private NativeIndexedList<Entity>.ParallelBuffer _cache;
            [WriteOnly] private NativeUniformLayout.UpdateParallelBuffer _uniformLayout;
            [WriteOnly] private NativeUniformMultiBoundLayout.UpdateParallelBuffer _multiBoundLayout;
            [WriteOnly] private NativeUniformTypeCounterLayout.ParallelWriter _rayHeightMap;
            [WriteOnly] private NativeUniformCounter.Concurrent _friendlyMiniMapCounter;
            [WriteOnly] private NativeUniformCounter.Concurrent _enemyMiniMapCounter;
            [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;

            /// <summary>
            /// Builds the job from the unit singleton, the current settings and the skills
            /// container, and schedules it over _unitQuery. It returns the incoming handle
            /// unchanged when the query has no entities at all, ignoring filters.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemJobContext context, JobHandle jobHandle)
            {
                if (context.System._unitQuery.IsEmptyIgnoreFilter)
                    return jobHandle;

                var container = context.System.GetSingleton<UnitCacheSingleton>().Container;
                var gameSettings = context.System.GetSingleton<CurrentSettingsSingleton>().globalSettings.data;
                var skillsContainer = context.System.GetContainer<SkillsContainer, SkillsContainerSingleton>();

                var job = new ProcessUnitJob
                {
                    _deltaTime = context.System.Time.DeltaTime,
                    _armySwitchSpeed = gameSettings.collisionSettings.collisionSwitchSpeed,
                    _enemySwitchSpeed = gameSettings.enemyCollisionSettings.collisionSwitchSpeed,
                    _citizenSwitchSpeed = gameSettings.citizenCollisionSettings.collisionSwitchSpeed,
                    _unitSpace = container.UnitSpace,
                    _miniMapSpace = container.MiniMapSpace,
                    _skillsUtility = SkillsUtility.InitializeRead(context.System, skillsContainer),
                    _raySpaces = container.RayHeightMap.SpacesAsNativeArray(),

                    _entityTypeHandle = context.System.GetEntityTypeHandle(),
                    _deadHandle = context.System.GetComponentTypeHandle<Dead>(true),
                    _disabledHandle = context.System.GetComponentTypeHandle<Disabled>(true),
                    _internalDisableHandle = context.System.GetComponentTypeHandle<InternalDisable>(true),
                    _waveUnitDisabledHandle = context.System.GetComponentTypeHandle<WaveUnitDisabled>(true),
                    _buildingDestroyRequestHandle = context.System.GetComponentTypeHandle<BuildingDestroyRequest>(true),
                    _currentBuildingForConstructionHandle = context.System.GetComponentTypeHandle<CurrentBuildingForConstruction>(true),
                    _currentFarmFieldForConstructionHandle = context.System.GetComponentTypeHandle<CurrentFarmFieldForConstruction>(true),
                    _enemyHandle = context.System.GetComponentTypeHandle<Enemy>(true),
                    _enemyCitizenHandle = context.System.GetComponentTypeHandle<EnemyCitizen>(true),
                    _inFightHandle = context.System.GetComponentTypeHandle<InFight>(true),
                    _isInsideHandle = context.System.GetComponentTypeHandle<IsInside>(true),
                    _unitBaseHandle = context.System.GetComponentTypeHandle<UnitBase>(true),
                    _rotationHandle = context.System.GetComponentTypeHandle<Rotation>(true),
                    _castTargetHandle = context.System.GetComponentTypeHandle<CastTarget>(true),
                    _inTrainingHandle = context.System.GetComponentTypeHandle<InTraining>(true),
                    _fightTargetHandle = context.System.GetComponentTypeHandle<FightTarget>(true),
                    _unitOnTowerHandle = context.System.GetComponentTypeHandle<UnitOnTower>(true),
                    _translationHandle = context.System.GetComponentTypeHandle<Translation>(true),
                    _unitSizeBaseHandle = context.System.GetComponentTypeHandle<UnitSizeBase>(true),
                    _ghostCitizenHandle = context.System.GetComponentTypeHandle<GhostCitizen>(true),
                    _withFinalWaveHandle = context.System.GetComponentTypeHandle<WithFinalWave>(true),
                    _waveReferenceHandle = context.System.GetComponentTypeHandle<WaveHolderReference>(true),
                    _explodedInFlyHandle = context.System.GetComponentTypeHandle<ExplodedInFly>(true),
                    _mapIndicatorHandle = context.System.GetComponentTypeHandle<MapIndicatorReference>(true),
                    _delayedDestroyHandle = context.System.GetComponentTypeHandle<DelayedDestroy>(true),
                    _unitCacheStateHandle = context.System.GetComponentTypeHandle<UnitCacheState>(true),
                    _cocoonSkillDataHandle = context.System.GetComponentTypeHandle<CocoonSkillData>(true),
                    _navigationAgentStatusHandle = context.System.GetComponentTypeHandle<AgentStatus>(true),
                    _moveHeadingHandle = context.System.GetComponentTypeHandle<MoveHeading>(false),
                    
                    _delayUpdateMarker = context.System._delayUpdateMarker,
                    _collisionMarkers = context.System._collisionMarkers,
                    _positionBatchMarker = context.System._positionBatchMarker,
                    _boundBatchMarker = context.System._boundBatchMarker,
                    _collisionBatchMarker = context.System._collisionBatchMarker,
                    _collisionHelperData = container.CollisionHelperData,
                    _collisionInitializer = container.CollisionBuffer.AsParallelInitializer(),
                    _cache = container.Cache.AsParallelBuffer(),
                    _uniformLayout = container.UniformLayout.AsUpdateParallelBuffer(),
                    _multiBoundLayout = container.MultiBoundLayout.AsUpdateParallelBuffer(),
                    _rayHeightMap = container.RayHeightMap.AsParallelWriter(),
                    _friendlyMiniMapCounter = container.FriendlyMiniMapCounter.AsConcurrent(),
                    _enemyMiniMapCounter = container.EnemyUnitMiniMapCounter.AsConcurrent(),
                    _ecb = context.ChangeEcbParallel
                };

                // SkillsUtility reads skill data during the job, so the job waits for writers of
                // the skills container and then registers itself as a reader.
                jobHandle = context.System.GetReadDependency<SkillsContainerSingleton>(jobHandle);

                jobHandle = job.ScheduleParallel(context.System._unitQuery, jobHandle);

                context.System.AddReadDependency<SkillsContainerSingleton>(jobHandle);

                return jobHandle;
            }

            /// <summary>
            /// Handles one batch. Each entity is cleaned, cached or updated, and the position and
            /// bound requests collected in the batch are pushed to the shared layouts at the end.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var iterator = new BatchIterator(this, batchInChunk, batchIndex);

                // All entities in a chunk share one archetype, so checking these twelve tags once
                // decides validity for the whole batch. The list matches the removal tags in
                // CacheQueryBuilder.
                var isAllInvalid = batchInChunk.Has(_deadHandle) ||
                                   batchInChunk.Has(_isInsideHandle) ||
                                   batchInChunk.Has(_inTrainingHandle) ||
                                   batchInChunk.Has(_unitOnTowerHandle) ||
                                   batchInChunk.Has(_ghostCitizenHandle) ||
                                   batchInChunk.Has(_disabledHandle) ||
                                   batchInChunk.Has(_internalDisableHandle) ||
                                   batchInChunk.Has(_waveUnitDisabledHandle) ||
                                   batchInChunk.Has(_buildingDestroyRequestHandle) ||
                                   batchInChunk.Has(_currentBuildingForConstructionHandle) ||
                                   batchInChunk.Has(_currentFarmFieldForConstructionHandle) ||
                                   batchInChunk.Has(_delayedDestroyHandle);

                while (iterator.Next(_skillsUtility))
                {
                    // Units that are invalid, destroyed (no Translation) or resetting a cocoon are
                    // removed from the caches if they were cached; uncached ones are simply
                    // skipped.
                    if (isAllInvalid || iterator.Translation.Has == false || iterator.IsCocoonReset)
                    {
                        if (iterator.UnitCacheState.Has)
                            Clean(ref iterator);
                        continue;
                    }

                    // A valid unit without a cache state is new to the cache. Because the state is
                    // added through the command buffer, it shows up in the query only after
                    // playback, and the Update path sees the unit from a later frame on.
                    if (iterator.UnitCacheState.Has == false)
                    {
                        Cache(ref iterator);
                        continue;
                    }

                    Update(ref iterator);
                }

                // Requests are gathered in Temp lists per batch and pushed once, which keeps the
                // number of pushes into the shared layouts down to one per batch.
                if (iterator.Requests.IsEmpty == false)
                    _uniformLayout.PushRequests(iterator.Requests);

                if (iterator.BoundRequests.IsEmpty == false)
                    _multiBoundLayout.PushRequests(iterator.BoundRequests);
            }

            /// <summary>
            /// Adds a unit to the cache: a cache index, the cache-state component, a uniform layout
            /// entry for its cell and, unless it exploded in flight, a bound with collision, ray
            /// and mini-map bookkeeping.
            /// </summary>
            private void Cache(ref BatchIterator iterator)
            {
                var isEnemy = iterator.Enemy.Has || iterator.EnemyCitizen.Has;

                var translation = iterator.Translation.Value;
                var position = translation.Value.xz;

                // A unit outside the unit space is not cached at all. It still matches the
                // new-unit query, so it is tried again on every update until it enters the space.
                if (_unitSpace.IsInSpace(position) == false)
                    return;

                var sizeData = iterator.UnitSizeBase.Value.value.Value;
                // Height types 0, 1 and 2 decide how many ray height levels the unit occupies in
                // UpdateRayMap.
                var heightType = GetHeightType(sizeData.height);

                var state = new UnitCacheState(_cache.Add(iterator.Entity), isEnemy, heightType);

                // Flags the new unit so that its first stationary update marks its bound cells
                // once for a collision pass.
                _delayUpdateMarker[state.cacheIndex] = true;

                _ecb.AddComponent(iterator.BatchIndex, iterator.Entity, state);

                // The bound covers the larger of the collision radius, which may be a cocoon
                // radius, and the selection radius, clamped to the unit space.
                var maxRadius = math.max(iterator.UnitRadius, sizeData.selectionRadius);
                var unitUniformSpace = GetUnitUniformSpace(maxRadius);

                var world = _unitSpace.Clamp(UtilityMethods.WorldToWorldBound(position, maxRadius));
                var local = _unitSpace.WorldToLocalBound(world);

                var index = _unitSpace.WorldToIndex(position);
                iterator.Requests.Add(_uniformLayout.Add(state.cacheIndex, position, index));

                // Marks the 64-cell batch of the unit's cell for position resolving; cell 200 sets
                // batch entry 3.
                var positionBatchIndex = (int)math.floor(index / 64f);
                _positionBatchMarker[positionBatchIndex] = true;

                // A unit that exploded in flight keeps only its position entry; it gets no bound,
                // no collision data and no ray or mini-map counts.
                if (iterator.ExplodedInFly)
                    return;

                Add(ref iterator, state, unitUniformSpace, local, world, position);
                UpdateCollisionData(ref iterator, state, position, local);
            }

            /// <summary>
            /// Refreshes a cached unit. A unit that has not moved only has its bound resolved and
            /// possibly its delayed collision marks applied. A moving unit has its uniform layout
            /// position updated, its mini-map counts adjusted, its collision data rewritten and its
            /// bound either kept, with the covered cells marked, or moved, added or removed.
            /// </summary>
            private void Update(ref BatchIterator iterator)
            {
                var state = iterator.UnitCacheState.Value;

                var currentPosition = iterator.Translation.Value.Value.xz;
                var cachedPosition = _uniformLayout.GetPosition(state.cacheIndex);

                // The threshold is the smallest normal float, so this amounts to an exact equality
                // test: any measurable movement takes the moving path.
                if (math.all(math.abs(currentPosition - cachedPosition) < math.FLT_MIN_NORMAL))
                {
                    ResolveBound(ref iterator, state, cachedPosition);

                    // The first stationary update after caching marks every cell under the unit's
                    // bound for collision recomputation, then clears the flag so this happens only
                    // once.
                    if (_delayUpdateMarker[state.cacheIndex])
                    {
                        _delayUpdateMarker[state.cacheIndex] = false;

                        var sizeData = iterator.UnitSizeBase.Value.value.Value;
                        var maxRadius = math.max(iterator.UnitRadius, sizeData.selectionRadius);
                        var world = _unitSpace.Clamp(
                            UtilityMethods.WorldToWorldBound(
                                currentPosition,
                                maxRadius
                            ));
                        var local = _unitSpace.WorldToLocalBound(world);

                        var localIterator = new UniformSpaceIterator(local);
                        while (localIterator.Next(out var v))
                        {
                            var index = _unitSpace.LocalToIndex(v);
                            _collisionMarkers[index] = true;

                            var collisionMarkerIndex = (int)math.floor(index / 64f);
                            _collisionBatchMarker[collisionMarkerIndex] = true;
                        }
                    }

                    return;
                }

                // The layout entry is touched only when both the old and the new position are
                // inside the unit space. Otherwise the cached position is left as it was.
                if (_unitSpace.IsInSpace(currentPosition) && _unitSpace.IsInSpace(cachedPosition))
                {
                    var prev = _unitSpace.WorldToLocal(cachedPosition);
                    var cur = _unitSpace.WorldToLocal(currentPosition);

                    // Within the same cell only the stored position changes, and no layout request
                    // or batch mark is needed.
                    if (math.all(prev == cur))
                    {
                        _uniformLayout.WritePosition(state.cacheIndex, currentPosition);
                    }
                    else
                    {
                        // A cell change queues an Update request and marks the batches of both the
                        // new and the previous cell, since both cells' layout sizes change. For
                        // example, moving from cell 63 to cell 64 marks batches 0 and 1.
                        var index = _unitSpace.LocalToIndex(cur);
                        iterator.Requests.Add(
                            _uniformLayout.Update(
                                state.cacheIndex,
                                currentPosition,
                                index,
                                out var prevIndex
                            ));

                        var batchPosIndex = (int)math.floor(index / 64f);
                        _positionBatchMarker[batchPosIndex] = true;

                        batchPosIndex = (int)math.floor(prevIndex / 64f);
                        _positionBatchMarker[batchPosIndex] = true;
                    }
                }

                // The bound is looked up from the multi-bound layout by cache index; the stored
                // local and world bound describe where the unit was last registered.
                var hasBound = _multiBoundLayout.HasBound(state.cacheIndex, out var local1, out var world1);

                // A unit that exploded in flight loses any bound it still has, together with its
                // ray and mini-map counts, and keeps only its position.
                if (iterator.ExplodedInFly)
                {
                    if (hasBound)
                        Remove(ref iterator, state, local1, world1, cachedPosition);
                    return;
                }

                var maxRadius1 = math.max(iterator.UnitRadius, iterator.UnitSizeBase.Value.value.Value.selectionRadius);
                var world2 = _unitSpace.Clamp(
                    UtilityMethods.WorldToWorldBound(
                        currentPosition,
                        maxRadius1
                    ));
                var local2 = _unitSpace.WorldToLocalBound(world2);

                // No stored bound, for instance after a unit that was cached while exploded in
                // flight lost that tag, so the full bound bookkeeping is added now.
                if (hasBound == false)
                {
                    var size = GetUnitUniformSpace(maxRadius1);
                    
                    UpdateCollisionData(ref iterator, state, currentPosition, local2);
                    
                    Add(ref iterator, state, size, local2, world2, currentPosition);
                    return;
                }

                // Units with a map indicator are left out of the mini-map counters. For the
                // others, the count moves only when the mini-map cell changes, as UpdateMiniMap
                // checks.
                if (iterator.MapIndicator == false)
                {
                    UpdateMiniMap(state.isEnemy, true, true, currentPosition, cachedPosition);
                }

                UpdateCollisionData(ref iterator, state, currentPosition, local2);

                // The same cells are covered, so the bound layout needs no change and only
                // collision recomputation is requested for every covered cell.
                if (math.all(local1 == local2))
                {
                    /*collision update*/
                    
                    var localBoundIterator = new UniformSpaceIterator(local2);

                    while (localBoundIterator.Next(out var v))
                    {
                        var index = _unitSpace.LocalToIndex(v);
                        _collisionMarkers[index] = true;
                        
                        var collisionMarkerIndex = (int)math.floor(index / 64f);
                        _collisionBatchMarker[collisionMarkerIndex] = true;
                    }

                    return;
                }

                // The covered cells changed, so the bound is moved, its cells are re-marked and
                // the ray height counts are shifted from the old bound to the new one.
                Update(ref iterator, state, local1, local2, world1, world2);
            }

            /// <summary>
            /// Removes a unit from every cache: the component through the command buffer, its cache
            /// index, its uniform layout entry and, if present, its bound with the ray and mini-map
            /// counts.
            /// </summary>
            private void Clean(ref BatchIterator iterator)
            {
                _ecb.RemoveComponent<UnitCacheState>(iterator.BatchIndex, iterator.Entity);

                var state = iterator.UnitCacheState.Value;

                // Cleared so that a later unit reusing this cache index does not inherit a pending
                // delayed update.
                _delayUpdateMarker[state.cacheIndex] = false;

                _cache.Remove(state.cacheIndex);

                /*remove logic*/
                var cached = _uniformLayout.GetPosition(state.cacheIndex);
                // The cached position is read before this removal request so that Remove below can
                // still decrement the mini-map cell the unit was counted in. The batch of the
                // previous layout cell is marked so its size is resolved again.
                iterator.Requests.Add(
                    _uniformLayout.Remove(state.cacheIndex, out var prevLayoutIndex));

                var markBatchPosIndex = (int)math.floor(prevLayoutIndex / 64f);
                _positionBatchMarker[markBatchPosIndex] = true;

                if (_multiBoundLayout.HasBound(state.cacheIndex, out var local, out var world) == false)
                    return;
                
                Remove(ref iterator, state, local, world, cached);
            }

            /// <summary>
            /// Maps a unit height to 0 for heights up to 4, to 2 for heights of 16 or more and to 1
            /// in between; heights 3, 10 and 20 give 0, 1 and 2. The inner select picks 1 or 2, and
            /// the outer one overrides it with 0.
            /// </summary>
            private byte GetHeightType(float height)
            {
                return (byte)math.select(math.select(1, 2, height >= 16f), 0, height <= 4f);
            }

            /// <summary>
            /// Returns how many cells a unit's bound may touch, used as the capacity of its
            /// multi-bound entry. A span of 2r can touch ceil(2r / UnitPerUnit) + 1 cells per axis,
            /// with at least 3. For r = 1.5 and UnitPerUnit = 1 that gives side 4 and 16 cells; for
            /// r = 0.3 the minimum gives side 3 and 9 cells.
            /// </summary>
            private int GetUnitUniformSpace(float unitRadius)
            {
                var side = (int)math.max(2f, math.ceil(2f * unitRadius / _unitSpace.UnitPerUnit)) + 1;

                return side * side;
            }

            /// <summary>
            /// Moves a unit's count between mini-map cells. A unit leaving the mini-map space only
            /// decrements, one entering only increments, one changing cells does both, and one
            /// staying in the same cell or outside the space changes nothing. The -1 sentinels are
            /// used only for the side that is flagged as absent.
            /// </summary>
            private void UpdateMiniMap(bool isEnemy, bool hasCurrent, bool hasCached, float2 current, float2 cached)
            {
                var isCurrentInSpace = hasCurrent && _miniMapSpace.IsInSpace(current);
                var isCachedInSpace = hasCached && _miniMapSpace.IsInSpace(cached);

                if (isCurrentInSpace == false && isCachedInSpace == false)
                    return;

                var currentLocal = isCurrentInSpace ? _miniMapSpace.WorldToLocal(current) : new int2(-1);
                var cachedLocal = isCachedInSpace ? _miniMapSpace.WorldToLocal(cached) : new int2(-1);

                var isMoved = isCurrentInSpace && isCachedInSpace && math.any(currentLocal != cachedLocal);

                var counter = isEnemy ? _enemyMiniMapCounter : _friendlyMiniMapCounter;

                if (isMoved || isCurrentInSpace == false)
                    counter.Decrement(_miniMapSpace.LocalToIndex(cachedLocal));

                if (isMoved || isCachedInSpace == false)
                    counter.Increment(_miniMapSpace.LocalToIndex(currentLocal));
            }

            /// <summary>
            /// For each ray space, adds the unit to the height counts of cells newly covered and
            /// removes it from cells no longer covered, on every level from 0 up to its height
            /// type. Unchanged bounds are skipped. For a bound shifted one cell to the right, only
            /// the entered column is incremented and the left column decremented.
            /// </summary>
            private void UpdateRayMap(byte heightType, bool hasCurrent, bool hasCached, float4 current, float4 cached)
            {
                for (var j = 0; j < _raySpaces.Length; j++)
                {
                    var raySpace = _raySpaces[j];

                    var cachedBound = hasCached ? new UniformBound(raySpace.WorldToLocalBound(cached)) : default;
                    var currentBound = hasCurrent ? new UniformBound(raySpace.WorldToLocalBound(current)) : default;

                    if (hasCached && hasCurrent && cachedBound == currentBound)
                        continue;

                    if (hasCurrent)
                    {
                        var localIterator = new UniformSpaceIterator(currentBound);

                        while (localIterator.Next(out var point))
                        {
                            if (hasCached && cachedBound.Contains(point))
                                continue;

                            var index = raySpace.LocalToIndex(point);

                            // Levels are cumulative: a unit of height type 2 counts on levels 0, 1
                            // and 2, and one of type 0 counts on level 0 only.
                            for (var k = 0; k <= heightType; k++)
                            {
                                _rayHeightMap.Increment(k, j, index);
                            }
                        }
                    }

                    if (hasCached)
                    {
                        var localIterator = new UniformSpaceIterator(cachedBound);

                        while (localIterator.Next(out var point))
                        {
                            if (hasCurrent && currentBound.Contains(point))
                                continue;

                            var index = raySpace.LocalToIndex(point);

                            for (var k = 0; k <= heightType; k++)
                            {
                                _rayHeightMap.Decrement(k, j, index);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Registers bound cells in the multi-bound layout. Each newly covered cell gets a
            /// collision mark, an added buffer slot and bound and collision batch marks. Each
            /// previously covered cell gets a removed slot and a bound batch mark only, with no
            /// collision mark from here.
            /// </summary>
            private void UpdateBounds(bool hasCurrent, bool hasCached, int4 currentBound, int4 cachedBound)
            {
                if (hasCurrent == false && hasCached == false)
                    return;

                var cached = new UniformBound(cachedBound);
                var current = new UniformBound(currentBound);

                if (hasCurrent)
                {
                    var localIterator = new UniformSpaceIterator(current);

                    while (localIterator.Next(out var v))
                    {
                        var index = _unitSpace.LocalToIndex(v);
                        _collisionMarkers[index] = true;
                        _multiBoundLayout.AddBuffer(index);

                        var batchIndex = (int)math.floor(index / 64f);
                        _boundBatchMarker[batchIndex] = true;
                        _collisionBatchMarker[batchIndex] = true;
                    }
                }

                if (hasCached)
                {
                    var localIterator = new UniformSpaceIterator(cached);

                    while (localIterator.Next(out var v))
                    {
                        var index = _unitSpace.LocalToIndex(v);
                        var batchIndex = (int)math.floor(index / 64f);

                        _multiBoundLayout.RemoveBuffer(index);
                        _boundBatchMarker[batchIndex] = true;
                    }
                }
            }

            /// <summary>
            /// Registers a new bound for a unit. The -1 values are sentinels for the absent cached
            /// side and are never read, because hasCached is false.
            /// </summary>
            private void Add(ref BatchIterator iterator, UnitCacheState state, int capacity, int4 uniform, float4 world, float2 position)
            {
                iterator.BoundRequests.Add(_multiBoundLayout.AddRequest(state.cacheIndex, capacity, uniform, world));

                UpdateBounds(true, false, uniform, new int4(-1));
                UpdateRayMap(state.heightType, true, false, world, new float4(-1));

                if (iterator.MapIndicator == false)
                    UpdateMiniMap(state.isEnemy, true, false, position, new float2(-1));
            }

            /// <summary>
            /// The stationary counterpart of the bound handling in Update. Exploded units lose any
            /// bound, units with a bound only refresh their collision data, and units without one
            /// get a full bound added at their current position.
            /// </summary>
            private void ResolveBound(ref BatchIterator iterator, UnitCacheState cacheState, float2 currentPosition)
            {
                var hasBound = _multiBoundLayout.HasBound(cacheState.cacheIndex, out var local, out var world);

                if (iterator.ExplodedInFly)
                {
                    if (hasBound)
                        Remove(ref iterator, cacheState, local, world, currentPosition);
                    return;
                }

                if (hasBound)
                {
                    UpdateCollisionData(ref iterator, cacheState, currentPosition, local);
                    return;
                }

                var maxRadius = math.max(iterator.UnitRadius, iterator.UnitSizeBase.Value.value.Value.selectionRadius);
                var currentWorld = _unitSpace.Clamp(UtilityMethods.WorldToWorldBound(currentPosition, maxRadius));
                var currentLocal = _unitSpace.WorldToLocalBound(currentWorld);
                var size = GetUnitUniformSpace(maxRadius);

                Add(ref iterator, cacheState, size, currentLocal, currentWorld, currentPosition);
                UpdateCollisionData(ref iterator, cacheState, currentPosition, currentLocal);
            }

            /// <summary>
            /// Moves an existing bound. The mini-map counts are not changed here, because the
            /// caller has already adjusted them from the positions.
            /// </summary>
            private void Update(
                ref BatchIterator iterator,
                UnitCacheState state,
                int4 cachedUniform,
                int4 currentUniform,
                float4 cachedWorld,
                float4 currentWorld
            )
            {
                iterator.BoundRequests.Add(_multiBoundLayout.UpdateRequest(state.cacheIndex, currentUniform, currentWorld));

                UpdateBounds(true, true, currentUniform, cachedUniform);
                UpdateRayMap(state.heightType, true, true, currentWorld, cachedWorld);
            }

            /// <summary>
            /// Drops a unit's bound. The cells it leaves and the ray counts it held are released,
            /// and, unless it has a map indicator, its mini-map cell count is decremented.
            /// </summary>
            private void Remove(ref BatchIterator iterator, UnitCacheState state, int4 uniform, float4 world, float2 position)
            {
                iterator.BoundRequests.Add(_multiBoundLayout.RemoveRequest(state.cacheIndex, uniform));

                UpdateBounds(false, true, new int4(-1), uniform);
                UpdateRayMap(state.heightType, false, true, new float4(-1), world);

                if (iterator.MapIndicator == false)
                    UpdateMiniMap(state.isEnemy, false, true, new float2(-1), position);
            }

            /// <summary>
            /// Reserves the unit's slot in the collision buffer, advances its collision sign blend
            /// and writes the per-unit CollisionHelperData that the collision pass reads by cache
            /// index.
            /// </summary>
            private void UpdateCollisionData(ref BatchIterator iterator, UnitCacheState state, float2 position, int4 bound)
            {
                // Number of cells in an inclusive bound; for example, a bound of (2, 3, 4, 5)
                // covers 3 by 3, so 9 cells.
                var length = (bound.z - bound.x + 1) * (bound.w - bound.y + 1);
                _collisionInitializer.SetupOffset(state.cacheIndex, length);

                var moveHeading = iterator.MoveHeading.Value;
                var sign = (byte)iterator.GetCurrentSign();
                var switchStep = iterator.SignSwitchSpeed * _deltaTime;

                // A negative currentModify is treated as an uninitialised heading: the sign
                // applies at once at full weight.
                if (moveHeading.currentModify < 0f)
                {
                    moveHeading.currentSign = sign;
                    moveHeading.currentModify = 1f;
                }
                else if (moveHeading.currentSign != sign)
                {
                    moveHeading.delaySign = moveHeading.currentSign;
                    moveHeading.delayModify = moveHeading.currentModify;
                    moveHeading.currentSign = sign;
                    moveHeading.currentModify = math.clamp(switchStep, 0f, 1f);
                }
                else if (moveHeading.currentModify < 1f)
                {
                    // While the blend is still rising, the bound cells are marked every frame so
                    // the collision pass sees the changing weight.
                    moveHeading.currentModify = math.clamp(moveHeading.currentModify + switchStep, 0f, 1f);

                    var boundIterator = new UniformSpaceIterator(bound);

                    while (boundIterator.Next(out var v))
                    {
                        var index = _unitSpace.LocalToIndex(v);
                        var batchIndex = (int)math.floor(index / 64f);

                        _collisionMarkers[index] = true;
                        _collisionBatchMarker[batchIndex] = true;
                    }
                }

                // The updated heading is written back through the MoveHeading handle, the only
                // component this job modifies.
                iterator.MoveHeading.Value = moveHeading;

                var rotation = iterator.Rotation.Value;
                var sizeData = iterator.UnitSizeBase.Value.value.Value;

                _collisionHelperData[state.cacheIndex] = new CollisionHelperData
                {
                    groupId = moveHeading.moveGroupId,
                    radius = iterator.UnitRadius,
                    mass = sizeData.mass,
                    delayModify = moveHeading.delayModify,
                    currentModify = moveHeading.currentModify,
                    delaySign = moveHeading.delaySign,
                    currentSign = moveHeading.currentSign,
                    bound = bound,
                    position = position,
                    forward = math.forward(rotation.Value).xz,
                    isInFight = iterator.InFight,
                    heavyLayer = sizeData.heavyLayer
                };
            }

            /// <summary>
            /// Per-batch view over the unit components. Chunk-level tags and the base collision
            /// sign are fixed once per batch, and per-entity values such as the radius and the
            /// cocoon reset flag are refreshed in Next.
            /// </summary>
            private struct BatchIterator
            {
                private readonly EnumsStorage.CollisionSignType _baseSign;
                
                private ChunkBatch _batch;
                private ChunkComponent<AgentStatus> _navigationAgentStatus;

                public readonly ChunkEntity Entity;
                public readonly ChunkTag<Enemy> Enemy;
                public readonly ChunkTag<InFight> InFight;
                public readonly ChunkTag<EnemyCitizen> EnemyCitizen;
                public readonly float SignSwitchSpeed;
                public readonly ChunkTag<ExplodedInFly> ExplodedInFly;
                public readonly ChunkTag<MapIndicatorReference> MapIndicator;

                public ChunkComponent<Rotation> Rotation;
                public ChunkComponent<Translation> Translation;
                public ChunkComponent<MoveHeading> MoveHeading;
                public ChunkComponent<UnitSizeBase> UnitSizeBase;
                public ChunkComponent<UnitCacheState> UnitCacheState;
                public ChunkComponent<CocoonSkillData> CocoonSkillData;
                public readonly int BatchIndex => _batch.BatchIndex;
                public NativeList<NativeUniformLayout.ResolveItemRequest> Requests;
                public NativeList<NativeUniformMultiBoundLayout.UpdateBoundRequest> BoundRequests;

                public bool IsCocoonReset { get; private set; }

                public float UnitRadius { get; private set; }

                public BatchIterator(ProcessUnitJob job, ArchetypeChunk batchInChunk, int batchIndex)
                {
                    _batch = new ChunkBatch(batchInChunk, batchIndex);
                    IsCocoonReset = false;
                    UnitRadius = 0;

                    Entity = new ChunkEntity(_batch, job._entityTypeHandle);
                    Enemy = new ChunkTag<Enemy>(_batch, job._enemyHandle);
                    EnemyCitizen = new ChunkTag<EnemyCitizen>(_batch, job._enemyCitizenHandle);
                    InFight = new ChunkTag<InFight>(_batch, job._inFightHandle);
                    ExplodedInFly = new ChunkTag<ExplodedInFly>(_batch, job._explodedInFlyHandle);

                    Rotation = new ChunkComponent<Rotation>(_batch, job._rotationHandle);
                    Translation = new ChunkComponent<Translation>(_batch, job._translationHandle);
                    MoveHeading = new ChunkComponent<MoveHeading>(_batch, job._moveHeadingHandle);
                    UnitSizeBase = new ChunkComponent<UnitSizeBase>(_batch, job._unitSizeBaseHandle);
                    UnitCacheState = new ChunkComponent<UnitCacheState>(_batch, job._unitCacheStateHandle);
                    MapIndicator = new ChunkTag<MapIndicatorReference>(_batch, job._mapIndicatorHandle);
                    CocoonSkillData = new ChunkComponent<CocoonSkillData>(_batch, job._cocoonSkillDataHandle);

                    _navigationAgentStatus = new ChunkComponent<AgentStatus>(_batch,
                        job._navigationAgentStatusHandle);

                    // Temp request lists sized to the batch, one request at most per entity and
                    // list. Execute pushes them to the shared layouts after the loop.
                    Requests = new NativeList<NativeUniformLayout.ResolveItemRequest>(batchInChunk.Count, Allocator.Temp);
                    BoundRequests = new NativeList<NativeUniformMultiBoundLayout.UpdateBoundRequest>(
                        batchInChunk.Count,
                        Allocator.Temp
                    );

                    // Enemy batches build their base sign from chunk tags: in fight, in a wave
                    // when the chunk has a wave holder reference or a final wave, and the chill
                    // flag when the chunk has neither a fight target nor a cast target.
                    if (Enemy)
                    {
                        _baseSign = EnumsStorage.CollisionSignType.EnemySign;
                        SignSwitchSpeed = job._enemySwitchSpeed;

                        if (InFight)
                            _baseSign |= EnumsStorage.CollisionSignType.InFightSign;

                        if (batchInChunk.Has(job._waveReferenceHandle) ||
                            batchInChunk.Has(job._withFinalWaveHandle)
                        )
                            _baseSign |= EnumsStorage.CollisionSignType.InWave;

                        if (batchInChunk.Has(job._fightTargetHandle) == false &&
                            batchInChunk.Has(job._castTargetHandle) == false
                        )
                            _baseSign |= EnumsStorage.CollisionSignType.ChillSing;
                    }
                    else if (_batch.Batch.Has(job._unitBaseHandle))
                    {
                        // Non-enemy batches with UnitBase use the army sign and switch speed.
                        // EnemyCitizen without Enemy also lands in this branch or the citizen
                        // branch below.
                        _baseSign = EnumsStorage.CollisionSignType.UnitSign;
                        SignSwitchSpeed = job._armySwitchSpeed;
                    }
                    else
                    {
                        // Everything else is treated as a citizen, with the citizen switch speed.
                        _baseSign = EnumsStorage.CollisionSignType.CitizenSign;
                        SignSwitchSpeed = job._citizenSwitchSpeed;
                    }
                }

                /// <summary>
                /// Advances to the next entity and resets its per-entity values. The collision
                /// radius comes from the unit size, or from the cocoon skill while the cocoon state
                /// is Enter or Inside.
                /// </summary>
                public bool Next(SkillsUtility skillsUtility)
                {
                    var hasEntity = _batch.Next();
                    
                    if (hasEntity == false)
                        return false;

                    IsCocoonReset = false;
                    UnitRadius = UnitSizeBase.Has ? UnitSizeBase.Value.value.Value.radius : 0;

                    if (CocoonSkillData.Has == false)
                        return true;

                    var data = CocoonSkillData.Value;

                    switch (data.state)
                    {
                        // Enter and Ended mark a reset: Execute then cleans the unit, so the next
                        // cache pass rebuilds it with the radius that applies at that point.
                        case CocoonState.Ended:
                        case CocoonState.Enter:
                            IsCocoonReset = true;
                            break;
                    }

                    switch (data.state)
                    {
                        case CocoonState.Enter:
                        case CocoonState.Inside:

                            skillsUtility.GetSkillData(Entity, out CocoonSkill skill);
                            UnitRadius = skill.cocoonRadius;

                            break;
                    }

                    return true;
                }

                /// <summary>
                /// Adds per-entity flags to the batch's base sign. Enemies get the move flag when
                /// their path request status is Success and the heavy flag when the size data has a
                /// positive heavy layer.
                /// </summary>
                public EnumsStorage.CollisionSignType GetCurrentSign()
                {
                    var sign = _baseSign;

                    if (Enemy)
                    {
                        if (_navigationAgentStatus.Value.CurrentStatus == EnumsStorage.PathRequestStatus.Success)
                            sign |= EnumsStorage.CollisionSignType.MoveSign;

                        if (UnitSizeBase.Value.value.Value.heavyLayer > 0)
                            sign |= EnumsStorage.CollisionSignType.IsHeavy;
                    }

                    return sign;
                }
            }
        }

        /// <summary>
        /// Walks the whole unit space in 64-cell batches, the same grouping as the batch markers.
        /// For each marked batch it resolves the position and bound layout sizes and collects the
        /// flagged collision cells into per-thread collectors, then pushes the results in one go.
        /// </summary>
        [BurstCompile]
        internal struct ProcessUnitUniformJob : IJobParallelForBatch
        {
            /// <summary>
            /// While the time scale is zero or below, collision batches are neither collected nor
            /// reset, so their marks build up until the game resumes. Position and bound batches
            /// are still resolved.
            /// </summary>
            [ReadOnly] private bool _isPause;
            [NativeSetThreadIndex] private int _threadIndex;
            [NativeDisableParallelForRestriction] private NativeArray<bool> _collisionMarkers;
            [NativeDisableParallelForRestriction] private NativeThreadCollector<int> _indexCollector;
            [NativeDisableParallelForRestriction] private NativeThreadCollector<int> _boundIndexCollector;
            [NativeDisableParallelForRestriction] private NativeThreadCollector<int> _collisionIndexCollector;
            
            [NativeDisableParallelForRestriction] private NativeArray<bool> _boundBatchMarker;
            [NativeDisableParallelForRestriction] private NativeArray<bool> _positionBatchMarker;
            [NativeDisableParallelForRestriction] private NativeArray<bool> _collisionBatchMarker;

            [WriteOnly] private NativeStack<int>.ParallelPushWriter _collisionIndexes;
            [WriteOnly] private NativeUniformLayout.ResolveSizeHandle _resolveSizeHandle;
            [WriteOnly] private NativeUniformMultiBoundLayout.ResolveSizeHandle _resolveBoundSizeHandle;

            public static JobHandle ScheduleBatch(SystemJobContext context, JobHandle jobHandle)
            {
                var container = context.System.GetSingleton<UnitCacheSingleton>().Container;
                
                var job = new ProcessUnitUniformJob
                {
                    _isPause = UnityEngine.Time.timeScale <= 0f,
                    _collisionMarkers = context.System._collisionMarkers,
                    _indexCollector = context.System._unitIndexCollector,
                    _boundIndexCollector = context.System._unitBoundIndexCollector,
                    _collisionIndexCollector = context.System._unitCollisionIndexCollector,
                    
                    _positionBatchMarker = context.System._positionBatchMarker,
                    _boundBatchMarker = context.System._boundBatchMarker,
                    _collisionBatchMarker = context.System._collisionBatchMarker,
                    
                    _collisionIndexes = container.CollisionUpdateIndexes.AsParallelPushWriter(),
                    _resolveSizeHandle = container.UniformLayout.AsResolveSizeHandle(),
                    _resolveBoundSizeHandle = container.MultiBoundLayout.AsResolveSizeHandle()
                };

                // The batch size of 64 makes startIndex a multiple of 64, so each Execute call
                // maps to exactly one marker entry.
                return job.ScheduleBatch(container.UnitSpace.Length, 64, jobHandle);
            }

            public void Execute(int startIndex, int count)
            {
                // startIndex / 64 is exact here; cells 128 to 191 map to batch 2.
                var batchIndex = (int)math.floor(startIndex / 64f);
                var boundUpdate = _boundBatchMarker[batchIndex];
                var positionUpdate = _positionBatchMarker[batchIndex];
                var collisionUpdate = _isPause == false && _collisionBatchMarker[batchIndex];

                // Batches without any mark are skipped entirely, which keeps the cost proportional
                // to the areas that changed.
                if (positionUpdate == false && boundUpdate == false && collisionUpdate == false)
                    return;
                
                _boundBatchMarker[batchIndex] = false;
                _positionBatchMarker[batchIndex] = false;
                
                if(_isPause == false)
                    _collisionBatchMarker[batchIndex] = false;

                // Collectors are fetched only for the kinds of update the batch needs; the default
                // values are never written to.
                var resolveCollector = positionUpdate ? _indexCollector.GetCollector(_threadIndex, 0) : default;
                var resolveBoundCollector = boundUpdate ? _boundIndexCollector.GetCollector(_threadIndex, 0) : default;
                var collisionCollector = collisionUpdate ? _collisionIndexCollector.GetCollector(_threadIndex, 0) : default;

                for (var i = 0; i < count; i++)
                {
                    var index = startIndex + i;

                    if (positionUpdate)
                    {
                        // Only cells for which Resolve returns true are collected and pushed as
                        // resolve indexes for the later playback.
                        if(_resolveSizeHandle.Resolve(index))
                            resolveCollector.Write(index);
                    }
                    
                    if (boundUpdate)
                    {
                        if(_resolveBoundSizeHandle.Resolve(index))
                            resolveBoundCollector.Write(index);
                    }
                    
                    // A flagged cell is collected once and its flag reset, so each change leads to
                    // one collision update.
                    if (collisionUpdate == false || _collisionMarkers[index] == false)
                        continue;

                    collisionCollector.Write(index);
                    _collisionMarkers[index] = false;
                }

                if (positionUpdate)
                    _resolveSizeHandle.PushResolveIndexes(resolveCollector.Markup, resolveCollector.Count);
                
                if (boundUpdate)
                    _resolveBoundSizeHandle.PushResolveIndexes(resolveBoundCollector.Markup, resolveBoundCollector.Count);
                
                if (collisionUpdate)
                    _collisionIndexes.Push(collisionCollector.Markup, collisionCollector.Count);
            }
        }

        //map
        private void HandleNavObstacles(SystemJobContext jobContext)
        {
            var navObstacleCacheSingleton = GetSingleton<NavObstacleCacheSingleton>();
            var navCache = navObstacleCacheSingleton.Container;

            // The capacity is the tracked count rounded up to a power of two, and it only ever
            // grows.
            var cacheCapacity = math.ceilpow2(_navTrackQuery.CalculateEntityCountWithoutFiltering());

            if (navObstacleCacheSingleton.capacity < cacheCapacity)
            {
                navObstacleCacheSingleton.capacity = cacheCapacity;
                navCache.Cache.Resize(cacheCapacity);
                navCache.MultiBoundLayout.Resize(cacheCapacity);
            }

            var cacheLength = _navCacheQuery.CalculateEntityCountWithoutFiltering();
            var clearLength = _navClearQuery.CalculateEntityCountWithoutFiltering();

            var enemyCache = GetSingleton<GlobalMapEnemySingleton>().Container;
            var friendlyCache = GetSingleton<GlobalMapFriendlySingleton>().Container;

            // Pending updates on either map reset both maps, before the early return, so this runs
            // even on frames without obstacle changes.
            if (friendlyCache.HasUpdates || enemyCache.HasUpdates)
            {
                friendlyCache.ResetUpdates(this);
                enemyCache.ResetUpdates(this);
            }
            
            // With nothing to cache or clear, the raster lists, indicator trigger and jobs are all
            // skipped.
            if (cacheLength <= 0 && clearLength <= 0)
                return;

            PrepareRasterLists(cacheLength, clearLength);

            Dependency = this.GetWriteDependency<NavObstacleCacheSingleton>(Dependency);

            var buffer = jobContext.ChangeEcb;
            if (clearLength > 0 ||
                cacheLength > 0)
            {
                // Creates an entity with the radius indicator trigger through the change command
                // buffer, on frames where obstacles are added or removed.
                Dependency = Job.WithCode(() =>
                    {
                        buffer.AddComponent<IndicatorsSystems.TriggerRadiusIndicatorBuilders>(buffer.CreateEntity());
                    })
                    .Schedule(Dependency);
            }

            Dependency = CacheNavObstaclesJob.ScheduleParallel(jobContext, Dependency);
            // Cache removals are applied after the job that queued them and before the multi-bound
            // playback.
            Dependency = navObstacleCacheSingleton.Container.Cache.ResolveRemove(Dependency);
            var navObstacleBufferDependency = navCache.MultiBoundLayout.PlaybackChanges(Dependency, true);

            this.AddWriteDependency<NavObstacleCacheSingleton>(navObstacleBufferDependency);

            // The map jobs continue from the point after ResolveRemove, so the raster lists filled
            // by the cache job are complete before they are read.
            var mapsDependency = Dependency;

            // Removals run before rasterization on both maps, so an obstacle cleared and re-added
            // in one frame ends up rasterized.
            if (clearLength > 0)
            {
                mapsDependency = this.GetWriteDependency<GlobalMapFriendlySingleton>(mapsDependency);
                mapsDependency = friendlyCache.RemoveObstaclesFromMapAsync(
                    _removeRasterObstacles, mapsDependency);
                this.AddWriteDependency<GlobalMapFriendlySingleton>(mapsDependency);

                mapsDependency = this.GetWriteDependency<GlobalMapEnemySingleton>(mapsDependency);
                mapsDependency = enemyCache.RemoveObstaclesFromMapAsync(
                    _removeEnemyRasterObstacles, mapsDependency);
                this.AddWriteDependency<GlobalMapEnemySingleton>(mapsDependency);
            }

            if (cacheLength > 0)
            {
                mapsDependency = this.GetWriteDependency<GlobalMapFriendlySingleton>(mapsDependency);
                mapsDependency = friendlyCache.RasterizeObstaclesToMapAsync(_addRasterObstacles, mapsDependency);
                this.AddWriteDependency<GlobalMapFriendlySingleton>(mapsDependency);

                mapsDependency = this.GetWriteDependency<GlobalMapEnemySingleton>(mapsDependency);
                mapsDependency = enemyCache.RasterizeObstaclesToMapAsync(_addEnemyRasterObstacles, mapsDependency);
                this.AddWriteDependency<GlobalMapEnemySingleton>(mapsDependency);
            }

            // Dependency now waits on both the navigation buffer playback and the map chain, so
            // later work in this update sees both finished.
            Dependency = JobHandle.CombineDependencies(navObstacleBufferDependency, mapsDependency);
        }

        /// <summary>
        /// Runs immediately on the main thread. Growing each list to the count and then clearing it
        /// leaves the length at zero and the capacity at least the count, which AddNoResize in the
        /// parallel jobs needs. For example, a list of length 64 with a cacheLength of 100 is
        /// resized to 100 and then cleared.
        /// </summary>
        private void PrepareRasterLists(int cacheLength, int clearLength)
        {
            var addRasterObstacles = _addRasterObstacles;
            var addEnemyRasterObstacles = _addEnemyRasterObstacles;
            var removeRasterObstacles = _removeRasterObstacles;
            var removeEnemyRasterObstacles = _removeEnemyRasterObstacles;

            Job.WithName("prepare_raster_lists").WithCode(() =>
            {
                if (addRasterObstacles.Length < cacheLength)
                {
                    addRasterObstacles.Resize(cacheLength, NativeArrayOptions.UninitializedMemory);
                }

                if (addEnemyRasterObstacles.Length < cacheLength)
                {
                    addEnemyRasterObstacles.Resize(cacheLength, NativeArrayOptions.UninitializedMemory);
                }

                if (removeRasterObstacles.Length < clearLength)
                {
                    removeRasterObstacles.Resize(clearLength, NativeArrayOptions.UninitializedMemory);
                }

                if (removeEnemyRasterObstacles.Length < clearLength)
                {
                    removeEnemyRasterObstacles.Resize(clearLength, NativeArrayOptions.UninitializedMemory);
                }

                addRasterObstacles.Clear();
                addEnemyRasterObstacles.Clear();
                removeRasterObstacles.Clear();
                removeEnemyRasterObstacles.Clear();
            }).Run();
        }

        /// <summary>
        /// Slice-based caching of navigation obstacles from precomputed LocalToWorld matrices, used
        /// by CacheNavObstacleOnLoad. Each index adds one entity to the cache, records its state
        /// and queues its multi-bound entry.
        /// </summary>
        [BurstCompile]
        private struct CacheNavObstacleSliceJob : IJobFor
        {
            [ReadOnly] private UniformSpace _navSpace;
            [ReadOnly] private NativeSlice<Entity> _entity;
            [ReadOnly] private NativeSlice<LocalToWorld> _localToWorld;
            [ReadOnly] private NativeSlice<NavigationObstacleBase> _navigationObstacleBase;
            [ReadOnly] private ComponentDataFromEntity<Enemy> _enemy;
            [ReadOnly] private ComponentDataFromEntity<Parent> _parentDataRO;
            [WriteOnly] private NativeIndexedList<Entity>.ParallelAddWriter _navObstacleCache;
            [WriteOnly] private NativeUniformMultiBoundLayout.UpdateParallelBuffer _navObstacleMultiBound;
            [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;

            public static CacheNavObstacleSliceJob GetJob(
                NavObstacleCacheContainer navCache,
                NativeSlice<Entity> entity,
                NativeSlice<LocalToWorld> localToWorld,
                NativeSlice<NavigationObstacleBase> navigationObstacleBase,
                ComponentDataFromEntity<Enemy> enemy,
                ComponentDataFromEntity<Parent> parentDataRo,
                EntityCommandBuffer.ParallelWriter ecb
            )
            {
                return new CacheNavObstacleSliceJob
                {
                    _navSpace = navCache.NavCollisionSpace,
                    _entity = entity,
                    _localToWorld = localToWorld,
                    _navigationObstacleBase = navigationObstacleBase,
                    _enemy = enemy,
                    _parentDataRO = parentDataRo,
                    _navObstacleCache = navCache.Cache.AsParallelAddWriter(),
                    _navObstacleMultiBound = navCache.MultiBoundLayout.AsUpdateParallelBuffer(),
                    _ecb = ecb
                };
            }

            [ExcludeFromDocs]
            public void Execute(int index)
            {
                var localToWorld = _localToWorld[index].Value;

                var baseData = _navigationObstacleBase[index].value.Value;

                // Width and length are full extents, halved here to build a bound centred on the
                // obstacle.
                var halfWidth = baseData.width / 2;
                var halfHeight = baseData.length / 2;

                var world = _navSpace.Clamp(UtilityMethods.WorldToWorldBound(localToWorld, halfWidth, halfHeight));
                var local = _navSpace.WorldToLocalBound(world);

                var entity = _entity[index];

                var id = _navObstacleCache.Add(entity);
                // An obstacle without a parent is treated as enemy, as is one whose parent carries
                // Enemy.
                var isEnemy = (_parentDataRO.HasComponent(entity) == false || _enemy.HasComponent(_parentDataRO[entity].Value));

                var state = new NavObstacleCacheState(id, isEnemy);

                _ecb.AddComponent(index, entity, state);

                // The cache entry and state are kept even for an obstacle that is not fully inside
                // the navigation space, but no bound is added and an error is logged.
                if (!_navSpace.IsAllInSpace(local))
                {
                    UnityEngine.Debug.LogError(
                        $"Navigation obstacle for entity '{entity.Index}' is out of map.");
                    return;
                }

                _navObstacleMultiBound.Add(id, local.GetUniformLength(), world);
            }
        }

        /// <summary>
        /// Caches or clears navigation obstacles per batch. New obstacles get a cache index, a
        /// state, a multi-bound entry, raster rectangles for the maps and collision marks on the
        /// unit cells they overlap. Cleared ones release all of these again and queue their
        /// rectangles for removal from the maps.
        /// </summary>
        [BurstCompile]
        internal struct CacheNavObstaclesJob : IJobEntityBatch
        {
            [ReadOnly] private UniformSpace _navCollisionSpace;
            [ReadOnly] private UniformSpace _unitSpace;
            [ReadOnly] private EntityTypeHandle _entityHandle;
            [ReadOnly] private ComponentTypeHandle<Parent> _parentHandle;
            [ReadOnly] private ComponentTypeHandle<Disabled> _disabledHandle;
            [ReadOnly] private ComponentTypeHandle<Rotation> _rotationHandle;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandle;
            [ReadOnly] private ComponentTypeHandle<DelayedDestroy> _delayedDestroyHandle;
            [ReadOnly] private ComponentTypeHandle<InternalDisable> _internalDisableHandle;
            [ReadOnly] private ComponentTypeHandle<NavObstacleCacheState> _navObstacleCacheStateHandle;
            [ReadOnly] private ComponentTypeHandle<NavigationObstacleBase> _navigationObstacleBaseHandle;
            [ReadOnly] private ComponentTypeHandle<BuildingDestroyRequest> _buildingDestroyRequestHandle;
            [ReadOnly] private ComponentTypeHandle<CurrentBuildingForConstruction> _currentBuildingForConstructionHandle;
            [ReadOnly] private ComponentTypeHandle<CurrentFarmFieldForConstruction> _currentFarmFieldForConstructionHandle;
            [ReadOnly] private ComponentDataFromEntity<Rotation> _rotation;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translation;
            [ReadOnly] private ComponentDataFromEntity<Enemy> _enemy;
            [ReadOnly] private ComponentDataFromEntity<InternalDisable> _internalDisable;
            [NativeDisableParallelForRestriction] private NativeArray<bool> _collisionMarkers;
            [NativeDisableParallelForRestriction] private NativeArray<bool> _collisionBatchMarker;
            [WriteOnly] private NativeIndexedList<Entity>.ParallelBuffer _navObstacleCache;
            [WriteOnly] private NativeUniformMultiBoundLayout.UpdateParallelBuffer _navObstacleMultiBound;
            [WriteOnly] private NativeList<float4>.ParallelWriter _addRasterObstacles;
            [WriteOnly] private NativeList<float4>.ParallelWriter _addEnemyRasterObstacles;
            [WriteOnly] private NativeList<float4>.ParallelWriter _removeRasterObstacles;
            [WriteOnly] private NativeList<float4>.ParallelWriter _removeEnemyRasterObstacles;
            [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;

            /// <summary>
            /// Returns the incoming handle unchanged when the query is empty after filtering, and
            /// otherwise schedules the job inside the UnitCacheSingleton write dependency.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemJobContext jobContext, JobHandle jobHandle)
            {
                var query = jobContext.System._navCacheQuery;
                var system = jobContext.System;

                if (query.IsEmpty)
                    return jobHandle;

                var container = system.GetSingleton<NavObstacleCacheSingleton>().Container;
                var unitCache = system.GetSingleton<UnitCacheSingleton>().Container;

                var job = new CacheNavObstaclesJob
                {
                    _navCollisionSpace = container.NavCollisionSpace,
                    _unitSpace = unitCache.UnitSpace,

                    _entityHandle = system.GetEntityTypeHandle(),
                    _parentHandle = system.GetComponentTypeHandle<Parent>(true),
                    _disabledHandle = system.GetComponentTypeHandle<Disabled>(true),
                    _rotationHandle = jobContext.System.GetComponentTypeHandle<Rotation>(true),
                    _translationHandle = jobContext.System.GetComponentTypeHandle<Translation>(true),
                    _delayedDestroyHandle = system.GetComponentTypeHandle<DelayedDestroy>(true),
                    _internalDisableHandle = system.GetComponentTypeHandle<InternalDisable>(true),
                    _navObstacleCacheStateHandle = system.GetComponentTypeHandle<NavObstacleCacheState>(true),
                    _navigationObstacleBaseHandle = system.GetComponentTypeHandle<NavigationObstacleBase>(true),
                    _buildingDestroyRequestHandle = system.GetComponentTypeHandle<BuildingDestroyRequest>(true),
                    _currentBuildingForConstructionHandle = system.GetComponentTypeHandle<CurrentBuildingForConstruction>(true), 
                    _currentFarmFieldForConstructionHandle = system.GetComponentTypeHandle<CurrentFarmFieldForConstruction>(true),
                    _rotation = system.GetComponentDataFromEntity<Rotation>(true),
                    _translation = system.GetComponentDataFromEntity<Translation>(true),
                    _enemy = system.GetComponentDataFromEntity<Enemy>(true),
                    _internalDisable = system.GetComponentDataFromEntity<InternalDisable>(true),
                    _collisionMarkers = system._collisionMarkers,
                    _collisionBatchMarker = system._collisionBatchMarker,
                    _navObstacleCache = container.Cache.AsParallelBuffer(),
                    _navObstacleMultiBound = container.MultiBoundLayout.AsUpdateParallelBuffer(),
                    _addRasterObstacles = system._addRasterObstacles.AsParallelWriter(),
                    _addEnemyRasterObstacles = system._addEnemyRasterObstacles.AsParallelWriter(),
                    _removeRasterObstacles = system._removeRasterObstacles.AsParallelWriter(),
                    _removeEnemyRasterObstacles = system._removeEnemyRasterObstacles.AsParallelWriter(),
                    _ecb = jobContext.ChangeEcbParallel
                };

                // The job sets the collision markers that the unit chain later consumes, so it is
                // ordered with the other jobs registered on UnitCacheSingleton.
                jobHandle = system.GetWriteDependency<UnitCacheSingleton>(jobHandle);
                jobHandle = job.ScheduleParallel(query, jobHandle);
                system.AddWriteDependency<UnitCacheSingleton>(jobHandle);

                return jobHandle;
            }

            [ExcludeFromDocs]
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var iterator = new BatchIterator(this, batchInChunk, batchIndex);

                // A batch without Translation or with a removal tag has all of its entities
                // cleared; the checks are per chunk, so the whole batch goes one way.
                if (iterator.Translation.Has == false || IsRemoved(batchInChunk))
                {
                    Clear(ref iterator);
                    return;
                }

                Cache(ref iterator);
            }

            private struct BatchIterator
            {
                private ChunkBatch _batch;

                public readonly ChunkEntity Entity;
                public readonly int BatchIndex => _batch.BatchIndex;

                public ChunkComponent<Parent> Parent;
                public ChunkComponent<Rotation> Rotation;
                public ChunkComponent<Translation> Translation;
                public ChunkComponent<NavObstacleCacheState> NavObstacleCacheState;
                public ChunkComponent<NavigationObstacleBase> NavigationObstacleBase;

                public BatchIterator(
                    CacheNavObstaclesJob job,
                    ArchetypeChunk batchInChunk,
                    int batchIndex
                )
                {
                    _batch = new ChunkBatch(batchInChunk, batchIndex);

                    Entity = new ChunkEntity(_batch, job._entityHandle);
                    Parent = new ChunkComponent<Parent>(_batch, job._parentHandle);
                    Rotation = new ChunkComponent<Rotation>(_batch, job._rotationHandle);
                    Translation = new ChunkComponent<Translation>(_batch, job._translationHandle);
                    NavObstacleCacheState = new ChunkComponent<NavObstacleCacheState>(_batch, job._navObstacleCacheStateHandle);
                    NavigationObstacleBase = new ChunkComponent<NavigationObstacleBase>(_batch, job._navigationObstacleBaseHandle);
                }

                public bool Next() => _batch.Next();
            }

            /// <summary>
            /// The world transform is the entity's own TRS, premultiplied by the parent's TRS when
            /// there is a parent. Obstacles whose parent has InternalDisable, or whose parent lacks
            /// Translation or Rotation, are skipped and tried again on a later frame.
            /// </summary>
            private void Cache(ref BatchIterator iterator)
            {
                while (iterator.Next())
                {
                    if (iterator.Parent.Has && _internalDisable.HasComponent(iterator.Parent.Value.Value))
                        continue;

                    var entity = iterator.Entity.Value;

                    var localToWorld = float4x4.TRS(
                        iterator.Translation.Value.Value,
                        iterator.Rotation.Value.Value,
                        1
                    );

                    var baseData = iterator.NavigationObstacleBase.Value.value.Value;

                    if (iterator.Parent.Has)
                    {
                        var parentEnt = iterator.Parent.Value.Value;

                        if (_rotation.HasComponent(parentEnt) == false || _translation.HasComponent(parentEnt) == false)
                            continue;

                        var rot = _rotation[iterator.Parent.Value.Value].Value;
                        localToWorld = math.mul(
                            float4x4.TRS(
                                _translation[iterator.Parent.Value.Value].Value,
                                rot,
                                1),
                            localToWorld
                        );
                    }

                    var halfWidth = baseData.width / 2;
                    var halfHeight = baseData.length / 2;

                    var world = _navCollisionSpace.Clamp(
                        UtilityMethods.WorldToWorldBound(localToWorld, halfWidth, halfHeight)
                    );
                    var local = _navCollisionSpace.WorldToLocalBound(world);

                    // The raster rectangle is queued before the space checks below, so an obstacle
                    // outside the navigation space still reaches the global maps.
                    var raster = GetRasterBound(halfWidth, halfHeight, localToWorld);

                    _addRasterObstacles.AddNoResize(raster);

                    var isEnemy = (!iterator.Parent.Has || _enemy.HasComponent(iterator.Parent.Value.Value));

                    if (isEnemy)
                        _addEnemyRasterObstacles.AddNoResize(raster);

                    // AddNoResize relies on PrepareRasterLists, which sized the lists by the query
                    // count.
                    var id = _navObstacleCache.Add(entity);

                    var state = new NavObstacleCacheState(id, isEnemy);

                    _ecb.AddComponent(iterator.BatchIndex, entity, state);

                    // An obstacle entirely outside the navigation space keeps its cache entry
                    // without a bound and without a log; a partly outside one logs an error
                    // instead.
                    if(_navCollisionSpace.IsAnyInSpace(local) == false)
                        continue;
                    
                    if (!_navCollisionSpace.IsAllInSpace(local))
                    {
                        UnityEngine.Debug.LogError(
                            $"Navigation obstacle for entity '{entity.Index}' is out of map.");
                        continue;
                    }

                    _navObstacleMultiBound.Add(id, local.GetUniformLength(), world);

                    // The same half extents are mapped into the unit space to find the unit cells
                    // whose collisions the new obstacle affects.
                    var localToWorldBoundUni = _unitSpace.WorldToLocalBound(localToWorld, baseData.width / 2,
                        baseData.length / 2);

                    if (_unitSpace.IsAnyInSpace(localToWorldBoundUni) == false)
                        continue;

                    var cal = new UniformSpaceIterator(localToWorldBoundUni);

                    // When the bound lies fully inside the unit space, every cell is marked
                    // without per-cell checks; otherwise each cell is tested first.
                    if (_unitSpace.IsAllInSpace(localToWorldBoundUni))
                    {
                        //calculate the positions and markup them
                        while (cal.Next(out var v))
                        {
                            var index = _unitSpace.LocalToIndex(v);
                            var batchIndex = (int)math.floor(index / 64f);

                            _collisionMarkers[index] = true;
                            _collisionBatchMarker[batchIndex] = true;
                        }

                        continue;
                    }

                    while (cal.Next(out var v))
                    {
                        if (_unitSpace.IsInSpace(v) == false)
                            continue;

                        var index = _unitSpace.LocalToIndex(v);
                        var batchIndex = (int)math.floor(index / 64f);

                        _collisionMarkers[index] = true;
                        _collisionBatchMarker[batchIndex] = true;
                    }
                }
            }

            /// <summary>
            /// Removes each obstacle in the batch from the multi-bound layout, the raster maps and
            /// the cache, and removes its state component.
            /// </summary>
            private void Clear(ref BatchIterator iterator)
            {
                while (iterator.Next())
                {
                    var entity = iterator.Entity.Value;

                    var navState = iterator.NavObstacleCacheState.Value;

                    _navObstacleMultiBound.Remove2(navState.cacheIndex, out var v);

                    // Applies to the removed bound the same 0.005 inset that GetRasterBound uses
                    // on additions, so the rectangle removed from the maps matches the one added.
                    v.xy += 0.005f;
                    v.zw -= 0.005f;
                    
                    // Enemy obstacles go to both remove lists, matching Cache, which added them to
                    // both add lists.
                    if (navState.isEnemy)
                        _removeEnemyRasterObstacles.AddNoResize(v);

                    _removeRasterObstacles.AddNoResize(v);

                    _navObstacleCache.Remove(navState.cacheIndex);
                    _ecb.RemoveComponent<NavObstacleCacheState>(iterator.BatchIndex, entity);
                }
            }

            /// <summary>
            /// The removal tags for navigation obstacles, checked per chunk: Disabled,
            /// InternalDisable, DelayedDestroy, a destroy request, or a current construction
            /// target.
            /// </summary>
            private bool IsRemoved(ArchetypeChunk batchInChunk)
            {
                if (batchInChunk.Has(_disabledHandle) ||
                    batchInChunk.Has(_internalDisableHandle))
                {
                    return true;
                }

                if (batchInChunk.Has(_delayedDestroyHandle))
                {
                    return true;
                }

                if (batchInChunk.Has(_buildingDestroyRequestHandle))
                {
                    return true;
                }

                if (batchInChunk.Has(_currentBuildingForConstructionHandle))
                {
                    return true;
                }

                if (batchInChunk.Has(_currentFarmFieldForConstructionHandle))
                {
                    return true;
                }

                return false;
            }
        }

        //rays
        private void HandleRayObstacles(SystemJobContext jobContext)
        {
            var obstacleCacheSingleton = GetSingleton<RayObstacleCacheSingleton>();
            var rayCache = obstacleCacheSingleton.Container;

            var cacheCapacity = math.ceilpow2(_rayQuery.CalculateEntityCountWithoutFiltering());

            if (obstacleCacheSingleton.capacity < cacheCapacity)
            {
                obstacleCacheSingleton.capacity = cacheCapacity;
                rayCache.Cache.Resize(cacheCapacity);
                rayCache.MultiBoundLayout.Resize(cacheCapacity);
            }

            Dependency = this.GetWriteDependency<RayObstacleCacheSingleton>(Dependency);
            Dependency = ProcessRayCacheJob.ScheduleParallel(jobContext, Dependency);
            Dependency = obstacleCacheSingleton.Container.Cache.ResolveRemove(Dependency);
            Dependency = rayCache.MultiBoundLayout.PlaybackChanges(Dependency, true);
            this.AddWriteDependency<RayObstacleCacheSingleton>(Dependency);
        }

        /// <summary>
        /// Caches or clears ray obstacles per batch. Each cached obstacle gets a cache index, a
        /// state with its height type, a multi-bound entry and increments in the height map of
        /// every ray space it overlaps; clearing reverses each of these.
        /// </summary>
        [BurstCompile]
        internal struct ProcessRayCacheJob : IJobEntityBatch
        {
            [ReadOnly] private UniformSpace _raySpace;
            [ReadOnly] private NativeArray<UniformSpace> _raySpaces;
            [ReadOnly] private EntityTypeHandle _entityHandle;
            [ReadOnly] private ComponentTypeHandle<Parent> _parentHandle;
            [ReadOnly] private ComponentTypeHandle<Rotation> _rotationHandle;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandle;
            [ReadOnly] private ComponentTypeHandle<DelayedDestroy> _delayedDestroyHandle;
            [ReadOnly] private ComponentTypeHandle<InternalDisable> _internalDisableHandle;
            [ReadOnly] private ComponentTypeHandle<ForceCacheUpdate> _forceCacheUpdateHandle;
            [ReadOnly] private ComponentTypeHandle<RayObstacleCacheState> _cacheStateHandle;
            [ReadOnly] private ComponentTypeHandle<CollisionObstacleBase> _rayObstacleHandle;
            [ReadOnly] private ComponentTypeHandle<BuildingDestroyRequest> _buildingDestroyRequestHandle;
            [ReadOnly] private ComponentTypeHandle<CurrentBuildingForConstruction> _currentBuildingForConstructionHandle;
            [ReadOnly] private ComponentTypeHandle<CurrentFarmFieldForConstruction> _currentFarmFieldForConstructionHandle;
            [ReadOnly] private ComponentDataFromEntity<Rotation> _rotation;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translation;
            [WriteOnly] private NativeIndexedList<Entity>.ParallelBuffer _cache;
            [WriteOnly] private NativeUniformTypeCounterLayout.ParallelWriter _heightMap;
            [WriteOnly] private NativeUniformMultiBoundLayout.UpdateParallelBuffer _multiBoundLayout;
            [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;

            /// <summary>
            /// Returns the incoming handle unchanged when the query is empty after filtering, and
            /// otherwise schedules one job over all the processing descriptions.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemJobContext jobContext, JobHandle jobHandle)
            {
                var query = jobContext.System._rayProcessQuery;

                if (query.IsEmpty)
                    return jobHandle;

                var rayObstacleCacheSingleton = jobContext.System.GetSingleton<RayObstacleCacheSingleton>();
                var container = rayObstacleCacheSingleton.Container;

                var job = new ProcessRayCacheJob()
                {
                    _raySpace = container.RayObstacleSpace,
                    _raySpaces = container.RaySpaces,
                    _entityHandle = jobContext.System.GetEntityTypeHandle(),
                    _parentHandle = jobContext.System.GetComponentTypeHandle<Parent>(true),
                    _rotationHandle = jobContext.System.GetComponentTypeHandle<Rotation>(true),
                    _translationHandle = jobContext.System.GetComponentTypeHandle<Translation>(true),
                    _delayedDestroyHandle = jobContext.System.GetComponentTypeHandle<DelayedDestroy>(true),
                    _internalDisableHandle = jobContext.System.GetComponentTypeHandle<InternalDisable>(true),
                    _forceCacheUpdateHandle = jobContext.System.GetComponentTypeHandle<ForceCacheUpdate>(true),
                    _cacheStateHandle = jobContext.System.GetComponentTypeHandle<RayObstacleCacheState>(true),
                    _rayObstacleHandle = jobContext.System.GetComponentTypeHandle<CollisionObstacleBase>(true),
                    _buildingDestroyRequestHandle = jobContext.System.GetComponentTypeHandle<BuildingDestroyRequest>(true),
                    _currentBuildingForConstructionHandle = jobContext.System.GetComponentTypeHandle<CurrentBuildingForConstruction>(true), 
                    _currentFarmFieldForConstructionHandle = jobContext.System.GetComponentTypeHandle<CurrentFarmFieldForConstruction>(true), 
                    _rotation = jobContext.System.GetComponentDataFromEntity<Rotation>(true),
                    _translation = jobContext.System.GetComponentDataFromEntity<Translation>(true),
                    _cache = container.Cache.AsParallelBuffer(),
                    _heightMap = container.HeightMap.AsParallelWriter(),
                    _multiBoundLayout = container.MultiBoundLayout.AsUpdateParallelBuffer(),
                    _ecb = jobContext.ChangeEcbParallel
                };

                return job.ScheduleParallel(query, jobHandle);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var iterator = new BatchIterator(this, batchInChunk, batchIndex);

                /*if it does not have translation it mean that it already destroyed and translation was rewriting with default value*/
                if (iterator.ForceCacheUpdate || iterator.Translation.Has == false || IsRemove(batchInChunk))
                {
                    Clear(ref iterator);
                    return;
                }

                Cache(ref iterator);
            }

            private void Cache(ref BatchIterator iterator)
            {
                while (iterator.Next())
                {
                    var entity = iterator.Entity.Value;

                    var localToWorld = float4x4.TRS(
                        iterator.Translation.Value.Value,
                        iterator.Rotation.Value.Value,
                        1
                    );
                    
                    var obstacleBase = iterator.CollisionObstacleBase.Value.value.Value;
                    
                    // A parented obstacle needs Translation and Rotation on its parent, otherwise
                    // it is skipped this frame and stays uncached.
                    if (iterator.Parent.Has)
                    {
                        var parentEnt = iterator.Parent.Value.Value;

                        if (_rotation.HasComponent(parentEnt) == false ||
                            _translation.HasComponent(parentEnt) == false)
                            continue;
                        
                        var rot = _rotation[iterator.Parent.Value.Value].Value;
                        localToWorld = math.mul(
                            float4x4.TRS(
                                _translation[iterator.Parent.Value.Value].Value,
                                rot,
                                1
                            ),
                            localToWorld
                        );
                    }

                    var id = _cache.Add(entity);

                    // Height type is 0 for heights up to 5, 2 for heights of 24 or more and 1 in
                    // between; heights 4, 10 and 30 give 0, 1 and 2.
                    var heightType = (byte)math.select(
                        math.select(1, 2,obstacleBase.height >= 24f),
                        0,
                        obstacleBase.height <= 5f);

                    _ecb.AddComponent(iterator.BatchIndex, entity,
                        new RayObstacleCacheState(id, heightType));

                    // The bound is built from the obstacle's width and length as given, and is not
                    // clamped; cells outside a ray space are filtered below.
                    var world = UtilityMethods.WorldToWorldBound(localToWorld, obstacleBase.width,
                        obstacleBase.length);

                    var local = _raySpace.WorldToLocalBound(world);
                    _multiBoundLayout.Add(id, local.GetUniformLength(), world);

                    for (var j = 0; j < _raySpaces.Length; j++)
                    {
                        var raySpace = _raySpaces[j];

                        var localWidth = raySpace.WorldToLocalBound(world);
                        var localIterator = new UniformSpaceIterator(localWidth);

                        while (localIterator.Next(out var point))
                        {
                            if (raySpace.IsInSpace(point))
                            {
                                var index = raySpace.LocalToIndex(point);

                                // Counts are cumulative per level: a type-2 obstacle increments
                                // levels 0, 1 and 2 in every covered cell.
                                for (var k = 0; k <= heightType; k++)
                                {
                                    _heightMap.Increment(k, j, index);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Undoes Cache for every entity in the batch: removes the state, and the
            /// ForceCacheUpdate tag if present, frees the cache index and decrements the same cells
            /// and levels.
            /// </summary>
            private void Clear(ref BatchIterator iterator)
            {
                while (iterator.Next())
                {
                    var entity = iterator.Entity.Value;
                    var v = iterator.RayObstacleCacheState.Value;
                    
                    _ecb.RemoveComponent<RayObstacleCacheState>(iterator.BatchIndex, entity);

                    if (iterator.ForceCacheUpdate)
                    {
                        _ecb.RemoveComponent<ForceCacheUpdate>(iterator.BatchIndex, entity);
                    }

                    _cache.Remove(v.CacheIndex);

                    // The cells to decrement come from the bound that Remove2 returns for the
                    // index, so the counts stay balanced only while that is the bound Cache added.
                    _multiBoundLayout.Remove2(v.CacheIndex, out var world);

                    for (var j = 0; j < _raySpaces.Length; j++)
                    {
                        var raySpace = _raySpaces[j];

                        var localWidth = raySpace.WorldToLocalBound(world);
                        var localIterator = new UniformSpaceIterator(localWidth);

                        while (localIterator.Next(out var point))
                        {
                            if (raySpace.IsInSpace(point))
                            {
                                var index = raySpace.LocalToIndex(point);

                                for (var k = 0; k <= v.HeightType; k++)
                                {
                                    _heightMap.Decrement(k, j, index);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// The removal tags for ray obstacles, checked per chunk: InternalDisable,
            /// DelayedDestroy, a destroy request, or a current construction target.
            /// </summary>
            private bool IsRemove(ArchetypeChunk batchInChunk)
            {
                if (batchInChunk.Has(_internalDisableHandle) ||
                    batchInChunk.Has(_delayedDestroyHandle))
                    return true;

                if (batchInChunk.Has(_buildingDestroyRequestHandle))
                {
                    return true;
                }

                if (batchInChunk.Has(_currentBuildingForConstructionHandle))
                {
                    return true;
                }

                if (batchInChunk.Has(_currentFarmFieldForConstructionHandle))
                {
                    return true;
                }

                return false;
            }

            private struct BatchIterator
            {
                private ChunkBatch _batch;

                public readonly ChunkEntity Entity;
                public readonly ChunkTag<ForceCacheUpdate> ForceCacheUpdate;

                public ChunkComponent<Parent> Parent;
                public ChunkComponent<Rotation> Rotation;
                public ChunkComponent<Translation> Translation;
                public ChunkComponent<RayObstacleCacheState> RayObstacleCacheState;
                public ChunkComponent<CollisionObstacleBase> CollisionObstacleBase;
                public readonly int BatchIndex => _batch.BatchIndex;

                public BatchIterator(
                    ProcessRayCacheJob job,
                    ArchetypeChunk batchInChunk,
                    int batchIndex
                )
                {
                    _batch = new ChunkBatch(batchInChunk, batchIndex);

                    Entity = new ChunkEntity(_batch, job._entityHandle);
                    ForceCacheUpdate = new ChunkTag<ForceCacheUpdate>(_batch, job._forceCacheUpdateHandle);

                    Parent = new ChunkComponent<Parent>(_batch, job._parentHandle);
                    Rotation = new ChunkComponent<Rotation>(_batch, job._rotationHandle);
                    Translation = new ChunkComponent<Translation>(_batch, job._translationHandle);

                    RayObstacleCacheState = new ChunkComponent<RayObstacleCacheState>(_batch, job._cacheStateHandle);
                    CollisionObstacleBase = new ChunkComponent<CollisionObstacleBase>(_batch, job._rayObstacleHandle);
                }

                public bool Next() => _batch.Next();
            }
        }

        //building
        private void HandleBuildings(SystemJobContext jobContext)
        {
            var obstacleCacheSingleton = GetSingleton<BuildingCacheSingleton>();
            var buildingCache = obstacleCacheSingleton.Container;

            var cacheCapacity = math.ceilpow2(_buildingQuery.CalculateEntityCountWithoutFiltering());

            if (obstacleCacheSingleton.capacity < cacheCapacity)
            {
                obstacleCacheSingleton.capacity = cacheCapacity;

                buildingCache.Cache.Resize(cacheCapacity);
                buildingCache.BoundLayout.Resize(cacheCapacity);
            }

            Dependency = this.GetWriteDependency<BuildingCacheSingleton>(Dependency);
            Dependency = ProcessBuildingCacheJob.ScheduleParallel(jobContext, Dependency);
            Dependency = buildingCache.Cache.ResolveRemove(Dependency);
            this.AddWriteDependency<BuildingCacheSingleton>(Dependency);
        }

        /// <summary>
        /// Caches or clears buildings per batch: a cache index, a BuildingCacheState component and
        /// a local bound in the bound layout, which the job writes directly.
        /// </summary>
        [BurstCompile]
        internal struct ProcessBuildingCacheJob : IJobEntityBatch
        {
            [ReadOnly] private UniformSpace _space;
            [ReadOnly] private EntityTypeHandle _entityHandle;
            [ReadOnly] private ComponentTypeHandle<Rotation> _rotationHandle;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandle;
            [ReadOnly] private ComponentTypeHandle<BuildingBase> _buildingBaseHandle;
            [ReadOnly] private ComponentTypeHandle<DelayedDestroy> _delayedDestroyHandle;
            [ReadOnly] private ComponentTypeHandle<InternalDisable> _internalDisableHandle;
            [ReadOnly] private ComponentTypeHandle<BuildingCacheState> _buildingCacheStateHandle;
            [ReadOnly] private ComponentTypeHandle<BuildingDestroyRequest> _buildingDestroyRequestHandle;
            [ReadOnly] private ComponentTypeHandle<CurrentBuildingForConstruction> _currentBuildingForConstructionHandle; 
            [ReadOnly] private ComponentTypeHandle<CurrentFarmFieldForConstruction> _currentFarmFieldForConstructionHandle; 
            [WriteOnly] private NativeIndexedList<Entity>.ParallelBuffer _cache;
            [NativeDisableParallelForRestriction] private NativeUniformBoundLayout _boundLayout;
            [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;

            /// <summary>
            /// One job value is scheduled twice, first over the clear query and then over the cache
            /// query, chained so that removals finish before additions. A query with no entities,
            /// ignoring filters, is not scheduled.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemJobContext jobContext, JobHandle jobHandle)
            {
                var cacheQuery = jobContext.System._buildingCacheQuery;
                var clearQuery = jobContext.System._buildingClearQuery;

                var hasCache = !cacheQuery.IsEmptyIgnoreFilter;
                var hasClear = !clearQuery.IsEmptyIgnoreFilter;

                if (!hasCache && !hasClear)
                    return jobHandle;

                var container = jobContext.System.GetSingleton<BuildingCacheSingleton>().Container;

                var job = new ProcessBuildingCacheJob
                {
                    _space = container.Space,
                    _entityHandle = jobContext.System.GetEntityTypeHandle(),
                    _rotationHandle = jobContext.System.GetComponentTypeHandle<Rotation>(true),
                    _translationHandle = jobContext.System.GetComponentTypeHandle<Translation>(true),
                    _buildingBaseHandle = jobContext.System.GetComponentTypeHandle<BuildingBase>(true),
                    _delayedDestroyHandle = jobContext.System.GetComponentTypeHandle<DelayedDestroy>(true),
                    _internalDisableHandle = jobContext.System.GetComponentTypeHandle<InternalDisable>(true),
                    _buildingCacheStateHandle = jobContext.System.GetComponentTypeHandle<BuildingCacheState>(true),
                    _buildingDestroyRequestHandle = jobContext.System.GetComponentTypeHandle<BuildingDestroyRequest>(true),
                    _currentBuildingForConstructionHandle = jobContext.System.GetComponentTypeHandle<CurrentBuildingForConstruction>(true), 
                    _currentFarmFieldForConstructionHandle = jobContext.System.GetComponentTypeHandle<CurrentFarmFieldForConstruction>(true),
                    _cache = container.Cache.AsParallelBuffer(),
                    _boundLayout = container.BoundLayout,
                    _ecb = jobContext.ChangeEcbParallel
                };

                if (hasClear)
                    jobHandle = job.ScheduleParallel(clearQuery, jobHandle);

                if (hasCache)
                    jobHandle = job.ScheduleParallel(cacheQuery, jobHandle);

                return jobHandle;
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var iterator = new BatchIterator(this, batchInChunk, batchIndex);

                // Batches without Translation or with a removal tag are cleared as a whole; the
                // others are cached.
                if (iterator.Translation.Has == false || IsRemoved(batchInChunk))
                {
                    Clear(ref iterator);
                    return;
                }

                Cache(ref iterator);
            }

            /// <summary>
            /// Computes each building's world transform from its own Translation and Rotation, with
            /// no parent step, and stores the local bound derived from it and the building data
            /// under the new cache index.
            /// </summary>
            private void Cache(ref BatchIterator iterator)
            {
                while (iterator.Next())
                {
                    var entity = iterator.Entity.Value;

                    var localToWorld = float4x4.TRS(
                        iterator.Translation.Value.Value,
                        iterator.Rotation.Value.Value,
                        1
                    );
                    var buildingBase = iterator.BuildingBase.Value.value.Value;

                    var index = _cache.Add(entity);

                    _ecb.AddComponent(iterator.BatchIndex, entity, new BuildingCacheState(index));

                    var local = _space.WorldToLocalBound(localToWorld, buildingBase);

                    _boundLayout.Add(index, local);
                }
            }

            /// <summary>
            /// Removes each building's bound and cache index and queues the removal of its state
            /// component.
            /// </summary>
            private void Clear(ref BatchIterator iterator)
            {
                while (iterator.Next())
                {
                    var entity = iterator.Entity.Value;

                    var buildingState = iterator.BuildingCacheState.Value;

                    _boundLayout.Remove(buildingState.CacheIndex);
                    _cache.Remove(buildingState.CacheIndex);

                    _ecb.RemoveComponent<BuildingCacheState>(iterator.BatchIndex, entity);
                }
            }

            /// <summary>
            /// The removal tags for buildings, checked per chunk: InternalDisable, DelayedDestroy,
            /// a destroy request, or a current construction target.
            /// </summary>
            private bool IsRemoved(ArchetypeChunk batchInChunk)
            {
                if (batchInChunk.Has(_internalDisableHandle) ||
                    batchInChunk.Has(_delayedDestroyHandle))
                    return true;

                if (batchInChunk.Has(_buildingDestroyRequestHandle))
                {
                    return true;
                }

                if (batchInChunk.Has(_currentBuildingForConstructionHandle))
                {
                    return true;
                }

                if (batchInChunk.Has(_currentFarmFieldForConstructionHandle))
                {
                    return true;
                }

                return false;
            }

            private struct BatchIterator
            {
                private ChunkBatch _batch;

                public readonly ChunkEntity Entity;
                public readonly int BatchIndex => _batch.BatchIndex;

                public ChunkComponent<Rotation> Rotation;
                public ChunkComponent<Translation> Translation;
                public ChunkComponent<BuildingBase> BuildingBase;
                public ChunkComponent<BuildingCacheState> BuildingCacheState;

                public BatchIterator(
                    ProcessBuildingCacheJob job,
                    ArchetypeChunk batchInChunk,
                    int batchIndex
                )
                {
                    _batch = new ChunkBatch(batchInChunk, batchIndex);

                    Entity = new ChunkEntity(_batch, job._entityHandle);
                    Rotation = new ChunkComponent<Rotation>(_batch, job._rotationHandle);
                    Translation = new ChunkComponent<Translation>(_batch, job._translationHandle);
                    BuildingBase = new ChunkComponent<BuildingBase>(_batch, job._buildingBaseHandle);
                    BuildingCacheState = new ChunkComponent<BuildingCacheState>(_batch, job._buildingCacheStateHandle);
                }

                public bool Next() => _batch.Next();
            }
        }
    }
}
