/*
 * Pairs builders with the construction and repair sites in the construction queue, and writes each
 * pairing into a map keyed by builder entity. Schedule collects the builder entities from a query,
 * the read-only component lookups, the resource singletons and the settings, runs the job on one
 * thread, and then disposes the entity array. Execute first turns every usable builder into a
 * candidate with its map position and work area. It then walks the queue in order, and for each
 * open site it keeps up to the number of free builder slots, preferring shorter paths found
 * through GlobalMap. A builder taken by one site is blanked in the candidate list, so each builder
 * gets at most one site per run.
 */
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.NativeContainers;
using EnumsStorage = Utility.EnumsStorage;

// ReSharper disable Unity.Entities.BurstCodeErrors

namespace Systems.WorkersDeliverySystems
{
    /// <summary>
    /// Value stored per builder in the result map: the assigned building, the point found next to
    /// that building, and the point the path starts from (for a builder inside a building, the
    /// start point chosen on its own building).
    /// </summary>
    public struct BuilderTargetInfo
    {
        private Entity _building;
        private float2 _targetPosition;
        private float2 _builderPosition;

        public Entity Building => _building;
        public float2 TargetPosition => _targetPosition;
        public float2 BuilderPosition => _builderPosition;

        public BuilderTargetInfo(Entity building, float2 targetPosition, float2 builderPosition)
        {
            _building = building;
            _targetPosition = targetPosition;
            _builderPosition = builderPosition;
        }
    }

    /// <summary>
    /// Runs as a single IJob, so the queue is walked strictly in order and every candidate list is
    /// local to this run.
    /// </summary>
    [BurstCompile]
    public struct BuildersConstructionSearchPrepareJob : IJob
    {
        [ReadOnly] private BufferFromEntity<ConstructionQueueBuffer>  _constructionQueueBufferBufferRO;
        [ReadOnly] private ComponentDataFromEntity<ConstructionWorkCollector> _constructionWorkCollectorDataRO;
        [ReadOnly] private ComponentDataFromEntity<ConstructionOnPause>       _constructionOnPauseDataRO;
        [ReadOnly] private ComponentDataFromEntity<InConstruction>            _inConstructionDataRO;
        [ReadOnly] private ComponentDataFromEntity<WorkTargetLink>            _workTargetLinkDataRO;
        [ReadOnly] private ComponentDataFromEntity<BuildingBase>              _buildingBaseDataRO;

        [ReadOnly] private ComponentDataFromEntity<CurrentMoney> _currentMoneyDataRO;
        [ReadOnly] private ComponentDataFromEntity<CurrentStone> _currentStoneDataRO;
        [ReadOnly] private ComponentDataFromEntity<CurrentWood>  _currentWoodDataRO;
        [ReadOnly] private ComponentDataFromEntity<CurrentIron>  _currentIronDataRO;

        [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
        [ReadOnly] private ComponentDataFromEntity<WorkRadius>  _workRadiusDataRO;

        [ReadOnly] private ComponentDataFromEntity<PriceBase> _priceBaseDataRO;

        [ReadOnly] private ComponentDataFromEntity<IsInside>  _isInsideDataRO;
        [ReadOnly] private ComponentDataFromEntity<InRepair>  _inRepairDataRO;
        [ReadOnly] private ComponentDataFromEntity<Health>    _healthDataRO;
        [ReadOnly] private ComponentDataFromEntity<Worker>    _workerDataRO;

        /// <summary>
        /// Converts a site's price into a total work amount when the per-second repair cost is
        /// checked.
        /// </summary>
        [ReadOnly] private BuildResourcesCoefficients _buildResourcesCoefficients;

        /// <summary>
        /// Builder entities copied from the query; Schedule disposes them only after the job
        /// finishes.
        /// </summary>
        [ReadOnly] private NativeArray<Entity> _buildersEntitiesArrayRO;
        [ReadOnly] private Entity              _constructionQueueEntity;
        [ReadOnly] private Entity              _currentMoneyEntity;
        [ReadOnly] private Entity              _currentWoodEntity;
        [ReadOnly] private Entity              _currentStoneEntity;
        [ReadOnly] private Entity              _currentIronEntity;

        [ReadOnly] private GlobalMap _globalMap;

        /// <summary>
        /// Output of the job, cleared at the start of every Execute, so it holds only this run's
        /// pairings.
        /// </summary>
        private NativeParallelHashMap<Entity, BuilderTargetInfo> _constructionPairMapRW;
        /// <summary>
        /// Scratch search state that is cleared before each builder's path search.
        /// </summary>
        private AStarSearchSetUtility                            _searchSetUtility;
        /// <summary>
        /// Work done per second, used to scale a repair price down to the cost of one second of
        /// repair.
        /// </summary>
        private float _workersPerformancePerSecond;
        /// <summary>
        /// Compared with a site's underAttackTimerEnd; repair of a site is skipped while that time
        /// is still ahead.
        /// </summary>
        private float                  _elapsedTime;
        private bool                 _buildersTick;
        /// <summary>
        /// True only in a Sandbox mission with the freeConstructionAndTrain cheat set; it is passed
        /// to the price lookup.
        /// </summary>
        private bool                 _freeConstructionAndTrain;

        /// <summary>
        /// Builds the job from the system's lookups and singletons and returns a handle that covers
        /// both the job and the disposal of the builder array.
        /// </summary>
        public static JobHandle Schedule(
            SystemBase                                            system,
            EntityQuery                                           query,
            JobHandle                                             dependency,
            GlobalMap                                             globalMap,
            AStarSearchSetUtility searchSetUtility,
            NativeParallelHashMap<Entity, BuilderTargetInfo>          constructionPairMap,
            float                                                 elapsedTime,
            bool                                                  buildersTick)
        {
            var settings           = system.GetSingleton<CurrentSettingsSingleton>();
            var citizenLifecycle = system.GetSingleton<CitizensLifecycleSingleton>();

            // The asynchronous copy has its own handle, which is merged with the incoming
            // dependency so the job only starts once the array is filled.
            var buildersEntities = query.ToEntityArrayAsync(Allocator.TempJob, out JobHandle queryJobHandle);
            var jobHandle        = JobHandle.CombineDependencies(dependency, queryJobHandle);

            var job = new BuildersConstructionSearchPrepareJob()
            {
                _constructionQueueBufferBufferRO = system.GetBufferFromEntity<ConstructionQueueBuffer>(true),
                _constructionWorkCollectorDataRO = system.GetComponentDataFromEntity<ConstructionWorkCollector>(),
                _constructionOnPauseDataRO       = system.GetComponentDataFromEntity<ConstructionOnPause>(true),
                _inConstructionDataRO            = system.GetComponentDataFromEntity<InConstruction>(true),
                _workTargetLinkDataRO            = system.GetComponentDataFromEntity<WorkTargetLink>(true),
                _buildingBaseDataRO              = system.GetComponentDataFromEntity<BuildingBase>(true),
                _currentMoneyDataRO              = system.GetComponentDataFromEntity<CurrentMoney>(true),
                _currentStoneDataRO              = system.GetComponentDataFromEntity<CurrentStone>(true),
                _currentWoodDataRO               = system.GetComponentDataFromEntity<CurrentWood>(true),
                _currentIronDataRO               = system.GetComponentDataFromEntity<CurrentIron>(true),
                _translationDataRO               = system.GetComponentDataFromEntity<Translation>(true),
                _workRadiusDataRO                = system.GetComponentDataFromEntity<WorkRadius>(true),
                _priceBaseDataRO                 = system.GetComponentDataFromEntity<PriceBase>(true),
                _isInsideDataRO                  = system.GetComponentDataFromEntity<IsInside>(true),
                _inRepairDataRO                  = system.GetComponentDataFromEntity<InRepair>(true),
                _healthDataRO                    = system.GetComponentDataFromEntity<Health>(true),
                _workerDataRO                    = system.GetComponentDataFromEntity<Worker>(true),

                _buildResourcesCoefficients = settings.globalSettings.data.buildResourcesCoefficients,

                _buildersEntitiesArrayRO = buildersEntities,
                _constructionQueueEntity = system.GetSingletonEntity<ConstructionQueueBuffer>(),
                _currentMoneyEntity      = system.GetSingletonEntity<CurrentMoney>(),
                _currentWoodEntity       = system.GetSingletonEntity<CurrentWood>(),
                _currentStoneEntity      = system.GetSingletonEntity<CurrentStone>(),
                _currentIronEntity       = system.GetSingletonEntity<CurrentIron>(),

                _globalMap = globalMap,

                _constructionPairMapRW = constructionPairMap,
                _searchSetUtility      = searchSetUtility,

                _workersPerformancePerSecond = citizenLifecycle.workersPerformancePerSecond,
                _elapsedTime               = elapsedTime,
                _buildersTick              = buildersTick,

                _freeConstructionAndTrain = settings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox
                                            && settings.sandboxOverride is { cheats: {  freeConstructionAndTrain: true } },
            };

            jobHandle = job.Schedule(jobHandle);

            // Disposal is chained after the job so the array stays alive for as long as Execute
            // reads it.
            jobHandle = buildersEntities.Dispose(jobHandle);

            return jobHandle;
        }

        public void Execute()
        {
            // The map is cleared before the early returns, so a tick with no work still leaves no
            // stale pairings.
            _constructionPairMapRW.Clear();

            if (!_buildersTick || _buildersEntitiesArrayRO.Length == 0)
            {
                return;
            }

            var constructionQueue = _constructionQueueBufferBufferRO[_constructionQueueEntity];

            if (constructionQueue.Length == 0)
            {
                return;
            }

            PrepareBuildersData(out NativeList<BuilderData> buildersToProcess);

            // Each candidate gets at most one entry, so this capacity is enough for every pairing
            // this run can add.
            if (_constructionPairMapRW.Capacity < buildersToProcess.Length)
            {
                _constructionPairMapRW.Capacity = buildersToProcess.Length;
            }

            ProcessBuildingQueue(constructionQueue, buildersToProcess);
        }

        /// <summary>
        /// Fills a Temp list with builders that have a usable workplace and a resolvable map
        /// position. Builders whose workplace is not a building, or is still being built, are
        /// skipped. Builders that cannot be placed on the map are skipped as well.
        /// </summary>
        private void PrepareBuildersData(out NativeList<BuilderData> buildersToProcess)
        {
            buildersToProcess = new NativeList<BuilderData>(Allocator.Temp);

            for (int i = 0; i < _buildersEntitiesArrayRO.Length; i++)
            {
                var builderEntity = _buildersEntitiesArrayRO[i];

                if (EntityNotNeedProcess(builderEntity))
                {
                    continue;
                }

                var workerBuildingEntity = _workerDataRO[builderEntity].workerBuilding;
                var workerPosition       = _translationDataRO[builderEntity].Value.xz;

                if (!CalculateWorkerMapPosition(builderEntity, workerBuildingEntity,
                    workerPosition, out var workerPoints,
                    out var workerRegions, out var workerAreas, out var workerBuildingBounds,
                    out var isInside))
                {
                    continue;
                }

                CalculateSearchAnchorAndRadius(workerBuildingEntity,
                    out var workPlaceAnchorPosition, out var workPlaceRadius, out var workPlaceIsOddBuilding);

                var builder = new BuilderData(
                    builderEntity, workerPoints, workerRegions, workerAreas,
                    workPlaceAnchorPosition, workPlaceRadius, workPlaceIsOddBuilding, isInside,
                    workerBuildingBounds);

                buildersToProcess.Add(builder);
            }
        }

        /// <summary>
        /// Queue order decides priority: earlier sites choose first from a candidate pool that
        /// shrinks as builders are assigned. The chosen list is reused for each site and cleared
        /// inside ProcessBuilders.
        /// </summary>
        private void ProcessBuildingQueue(DynamicBuffer<ConstructionQueueBuffer> constructionQueue,
            NativeList<BuilderData> buildersToProcess)
        {
            var chosenBuilders = new NativeList<ChosenBuilder>(Allocator.Temp);

            for (int i = 0; i < constructionQueue.Length; i++)
            {
                var buildingForConstructionEntity = constructionQueue[i].constructionEntity;

                if (CheckBuildingInConstructionNotAllowed(buildingForConstructionEntity, out var countToAssign,
                    out var forConstructionBuildingBounds))
                {
                    continue;
                }

                ProcessBuilders(buildersToProcess, chosenBuilders, buildingForConstructionEntity, countToAssign,
                    forConstructionBuildingBounds);
            }
        }

        /// <summary>
        /// Returns the longest path length among the chosen builders and its index. For example,
        /// lengths [5, 12, 8] return 12 with index 1. An empty list returns -1 with index -1.
        /// </summary>
        private int GetMaxDistanceForOverride(NativeList<ChosenBuilder> buildersToAssign, out int farDistanceIndex)
        {
            farDistanceIndex = -1;
            int maxPathLength = -1;

            for (int i = 0; i < buildersToAssign.Length; i++)
            {
                if (buildersToAssign[i].pathLength > maxPathLength)
                {
                    farDistanceIndex = i;
                    maxPathLength = buildersToAssign[i].pathLength;
                }
            }

            return maxPathLength;
        }

        /// <summary>
        /// foundBuilders counts the open slots for this site. While slots remain, any builder with
        /// a found path is appended and searched without a length limit. Once the slots are full,
        /// each further builder searches starting from the current longest chosen path, and a hit
        /// replaces that longest entry. The final loop commits the chosen builders to the map and
        /// blanks them in the candidate list.
        /// </summary>
        private void ProcessBuilders(NativeList<BuilderData> buildersToProcess, NativeList<ChosenBuilder> buildersToAssign,
            Entity buildingForConstructionEntity, int countToAssign, int4 forConstructionBuildingBounds)
        {
            buildersToAssign.Clear();

            var foundBuilders = math.min(countToAssign, buildersToProcess.Length);

            if (buildersToAssign.Capacity < foundBuilders)
            {
                buildersToAssign.Capacity = foundBuilders;
            }

            for (int i = 0; i < buildersToProcess.Length; i++)
            {
                var builder = buildersToProcess[i];

                // Entries blanked by earlier sites are dropped here, and i is stepped back so the
                // element swapped into slot i is still visited. Only the unvisited last element
                // moves, so the indices already stored in the chosen list stay valid.
                if (builder.IsNull)
                {
                    buildersToProcess.RemoveAtSwapBack(i);
                    i--;
                    continue;
                }

                // The site counts as untouched when no work has been done on it yet and it is not
                // under repair. This flag enables the center-area check for outside builders and
                // is passed to the outside search.
                var isFirstHandWorker = _constructionWorkCollectorDataRO[buildingForConstructionEntity].WorkAmountDone == 0f
                                        &&
                                        !_inRepairDataRO.HasComponent(buildingForConstructionEntity);

                if (CheckBuildingInConstructionNotReachable(buildingForConstructionEntity, builder.WorkPlaceAnchorPosition,
                    builder.WorkPlaceIsOddBuilding, builder.WorkPlaceRadius, builder.WorkerAreas,
                    checkCenter: !builder.IsInside && isFirstHandWorker))
                {
                    continue;
                }

                // True while open slots remain, so a found builder is appended rather than
                // replacing one.
                bool searchUnlimited = foundBuilders > 0;

                // Search sets are cleared per builder so that one builder's search does not carry
                // into the next.
                _searchSetUtility.ClearOpenCloseSet();

                // closestPoint starts at float.MaxValue. buildingPoint starts at the first worker
                // point; for an outside builder all four points are the same position.
                float2 closestPoint       = new float2(float.MaxValue);
                int        replaceIndex   = -1;
                float2 buildingPoint      = builder.WorkerPoints.c0;
                bool   found              = false;

                // With open slots the bound is int.MaxValue. Otherwise the bound is the longest
                // chosen path, and replaceIndex points at that entry.
                int optimalPathLength = searchUnlimited ? int.MaxValue : GetMaxDistanceForOverride(buildersToAssign, out replaceIndex);

                if(builder.IsInside)
                {
                    // Inside builders search from the bounds of their own building; buildingPoint
                    // is passed by ref and later stored as the path start.
                    _globalMap.GetClosestRegionPathToBuilding(builder.WorkerBuildingBounds, forConstructionBuildingBounds
                        , _searchSetUtility, ref optimalPathLength, ref buildingPoint, ref closestPoint, out found);
                }
                else
                {
                    _globalMap.GetClosestRegionPathToBuilding(buildingPoint, forConstructionBuildingBounds, _searchSetUtility,
                        ref optimalPathLength, ref closestPoint, out found, isFirstHandWorker);
                }

                if (found)
                {
                    if (searchUnlimited)
                    {
                        var chosenBuilder = new ChosenBuilder(builder.Worker, i,
                            buildingPoint, closestPoint, optimalPathLength);

                        buildersToAssign.Add(chosenBuilder);
                        foundBuilders--;
                    }
                    else
                    {
                        // Overwrites the longest-path entry found by GetMaxDistanceForOverride
                        // with this builder.
                        buildersToAssign[replaceIndex] = new ChosenBuilder(builder.Worker, i, buildingPoint, closestPoint, optimalPathLength);
                    }
                }
            }

            // Each chosen builder is removed from the chosen list, blanked in buildersToProcess so
            // later sites skip it, and added to the map. This is why a builder key is added at
            // most once.
            while (buildersToAssign.Length > 0)
            {
                var chosenBuilder = buildersToAssign[^1];

                buildersToAssign.RemoveAtSwapBack(buildersToAssign.Length - 1);
                buildersToProcess[chosenBuilder.index] = default;

                _constructionPairMapRW.Add(chosenBuilder.builder,
                    new BuilderTargetInfo(buildingForConstructionEntity, chosenBuilder.targetPoint, chosenBuilder.workerPoint));
            }
        }

        /// <summary>
        /// A builder is skipped when its workerBuilding has no BuildingBase, or when that building
        /// is itself InConstruction.
        /// </summary>
        private bool EntityNotNeedProcess(Entity builderEntity)
        {
            var worker = _workerDataRO[builderEntity];

            return !_buildingBaseDataRO.HasComponent(worker.workerBuilding)
                   || _inConstructionDataRO.HasComponent(worker.workerBuilding);
        }

        /// <summary>
        /// An inside builder gets the edge points, regions and areas of its own building's map
        /// bounds, and fails if no edge point is reported. An outside builder repeats its own
        /// position in all four slots, fails when no region is found (-1), and otherwise has its
        /// area repeated four times.
        /// </summary>
        private bool CalculateWorkerMapPosition(Entity builderEntity, Entity workerBuildingEntity,
            float2 workerPosition, out float2x4 workerPoints, out int4 workerRegions,
            out int4 workerAreas, out int4 workerBuildingBounds, out bool isInside)
        {
            workerPoints = float2x4.zero;
            workerRegions = int4.zero;
            workerAreas = int4.zero;
            workerBuildingBounds = int4.zero;
            isInside = _isInsideDataRO.HasComponent(builderEntity);

            if (isInside)
            {
                workerBuildingBounds = _buildingBaseDataRO[workerBuildingEntity].currentMapWorldBounds;

                if (!math.any(_globalMap.GetBuildingEdgePoints(workerBuildingBounds,
                    out workerPoints, out workerRegions, out workerAreas, -1)))
                {
                    return false;
                }
            }
            else
            {
                workerPoints.c0 = workerPoints.c1 = workerPoints.c2 = workerPoints.c3 = workerPosition;
                workerRegions = new int4(_globalMap.GetRegionIdByPosition(workerPosition));

                if (workerRegions.x == -1)
                {
                    return false;
                }

                workerAreas = new int4(_globalMap.GetAreaIdByPosition(workerPosition));
            }

            return true;
        }

        /// <summary>
        /// A workplace with WorkTargetLink searches around the linked point, uses its floored
        /// WorkRadius, and is treated as odd. Any other workplace searches around its own
        /// translation, and UtilityMethods derives the odd flag from the building's width and
        /// length and may adjust the radius.
        /// </summary>
        private void CalculateSearchAnchorAndRadius(Entity workerBuildingEntity,
            out float2 anchorPosition, out int radius, out bool isOddBuilding)
        {
            isOddBuilding = false;
            anchorPosition = float2.zero;
            radius = 0;

            if (_workTargetLinkDataRO.HasComponent(workerBuildingEntity))
            {
                isOddBuilding = true;
                anchorPosition = _workTargetLinkDataRO[workerBuildingEntity].Point;
                radius = (int)math.floor(_workRadiusDataRO[workerBuildingEntity].Value);

                return;
            }

            radius = _workRadiusDataRO[workerBuildingEntity].Value;

            var anchorData = _translationDataRO[workerBuildingEntity];
            var buildingBase = _buildingBaseDataRO[workerBuildingEntity];

            anchorPosition = anchorData.Value.xz;
            isOddBuilding = UtilityMethods.GetIsOddBuildingAndModifyRadius(
                buildingBase.value.Value.width, buildingBase.value.Value.length, ref radius);
        }

        /// <summary>
        /// Returns true when the site's bounds lie outside the workplace circle. Otherwise it
        /// returns true only when the center check fails and none of the site's edge points are
        /// reported for the builder's areas. Without checkCenter, notReachableCenter stays true, so
        /// the edge points alone decide.
        /// </summary>
        private bool CheckBuildingInConstructionNotReachable(Entity buildingForConstructionEntity,
            float2 anchorPosition, bool isOddBuilding, int radius, int4 workerAreas , bool checkCenter)
        {
            var forConstructionBase = _buildingBaseDataRO[buildingForConstructionEntity];

            if (!UtilityMethods.CircleIntersectRect(forConstructionBase.currentMapWorldBounds, anchorPosition, radius,
                _globalMap.CellSize, isOddBuilding))
            {
                return true;
            }

            bool notReachableCenter = true;

            if (checkCenter)
            {
                var centerAreaId = _globalMap.GetAreaIdByPosition(_translationDataRO[buildingForConstructionEntity].Value.xz);
                // A negative area id means the site's center is in no area; otherwise one of the
                // builder's four areas must match it.
                notReachableCenter = centerAreaId < 0 || !math.any(workerAreas == centerAreaId);
            }

            var buildingPoints = _globalMap.GetBuildingEdgePoints(forConstructionBase.currentMapWorldBounds,
                out _, out var regions, out var areas, workerAreas);

            return notReachableCenter && !math.any(buildingPoints);
        }

        /// <summary>
        /// Returns true to skip a site: it is paused, lacks BuildingBase or
        /// ConstructionWorkCollector, is Done, or is full. countToAssign is the number of free
        /// slots, for example maxBuildersCount 4 with 1 worker gives 3. Non-repair sites stop
        /// there. Repair sites are also skipped while under attack or when stock cannot cover one
        /// second of repair.
        /// </summary>
        private bool CheckBuildingInConstructionNotAllowed(Entity buildingForConstructionEntity,
            out int countToAssign, out int4 buildingBounds)
        {
            buildingBounds = int4.zero;
            countToAssign = 0;

            if (_constructionOnPauseDataRO.HasComponent(buildingForConstructionEntity)
                || !_buildingBaseDataRO.HasComponent(buildingForConstructionEntity)
                || !_constructionWorkCollectorDataRO.HasComponent(buildingForConstructionEntity))
            {
                return true;
            }

            buildingBounds = _buildingBaseDataRO[buildingForConstructionEntity].currentMapWorldBounds;
            var constructionWorkCollector = _constructionWorkCollectorDataRO[buildingForConstructionEntity];
            var baseBuilding = _buildingBaseDataRO[buildingForConstructionEntity];

            if (constructionWorkCollector.IsBitSet(EnumsStorage.ConstructionState.Done))
            {
                return true;
            }

            var maxBuildersCount = baseBuilding.value.Value.maxBuildersCount;

            if (constructionWorkCollector.WorkersCount >= maxBuildersCount)
            {
                return true;
            }

            // Always positive here, because full sites have already returned.
            countToAssign = baseBuilding.value.Value.maxBuildersCount - constructionWorkCollector.WorkersCount;

            if (!_inRepairDataRO.HasComponent(buildingForConstructionEntity))
            {
                return false;
            }

            if (_healthDataRO[buildingForConstructionEntity].underAttackTimerEnd > _elapsedTime)
            {
                return true;
            }

            var priceBase = _priceBaseDataRO[buildingForConstructionEntity].Value(_freeConstructionAndTrain);

            var allWorkAmount = _buildResourcesCoefficients.GetTotalWorkAmountForPrice(priceBase, withRepairPrice: true);

            // Fraction of the full repair price that one second of work costs, clamped to [0, 1].
            // For example, performance 2 over a total work of 50 gives 0.04.
            var workAmountNormalize = math.clamp(_workersPerformancePerSecond / allWorkAmount, 0f, 1f);

            float woodPrice     = priceBase.woodPrice * workAmountNormalize;
            float stonePrice     = priceBase.stonePrice * workAmountNormalize;
            float ironPrice     = priceBase.ironPrice * workAmountNormalize;
            float moneyPrice    = priceBase.moneyPrice * workAmountNormalize;

            // Each share is rounded up before it is compared with stock. For example, a wood price
            // of 100 at 0.04 needs 4 wood, so 3 in stock skips the site.
            if (_currentWoodDataRO[_currentWoodEntity].CurrentAmount() - math.ceil(woodPrice) < 0
                || _currentStoneDataRO[_currentStoneEntity].CurrentAmount() - math.ceil(stonePrice) < 0
                || _currentIronDataRO[_currentIronEntity].CurrentAmount() - math.ceil(ironPrice) < 0
                || _currentMoneyDataRO[_currentMoneyEntity].CurrentAmount() - math.ceil(moneyPrice) < 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Snapshot of one candidate builder's position and work area. A default value marks a
        /// builder that has already been assigned (IsNull).
        /// </summary>
        private readonly struct BuilderData
        {
            private readonly Entity     _worker;
            private readonly float2x4 _workerPoints;
            private readonly int4     _workerRegions;
            private readonly int4     _workerAreas;
            private readonly int4     _workerBuildingBounds;

            private readonly float2 _workPlaceAnchorPosition;
            private readonly int      _workPlaceRadius;
            private readonly bool     _workPlaceIsOddBuilding;

            private readonly bool     _isInside;

            public bool IsNull => _worker == Entity.Null;

            public Entity     Worker                  => _worker;
            public float2x4 WorkerPoints // World position
                                      => _workerPoints;
            public int4 WorkerRegions => _workerRegions;
            public int4 WorkerAreas => _workerAreas;
            public float2 WorkPlaceAnchorPosition => _workPlaceAnchorPosition;
            public int      WorkPlaceRadius         => _workPlaceRadius;
            public bool     WorkPlaceIsOddBuilding  => _workPlaceIsOddBuilding;
            public bool     IsInside => _isInside;
            public int4 WorkerBuildingBounds => _workerBuildingBounds;

            public BuilderData(Entity worker, float2x4 workerPoints,  int4 workerRegions, int4 workerAreas,
                float2 workPlaceAnchorPosition, int workPlaceRadius, bool workPlaceIsOddBuilding, bool isInside, int4 workerBuildingBounds)
            {
                _worker = worker;
                _workerPoints = workerPoints;
                _workerRegions = workerRegions;
                _workerAreas = workerAreas;
                _workPlaceAnchorPosition = workPlaceAnchorPosition;
                _workPlaceRadius = workPlaceRadius;
                _workPlaceIsOddBuilding = workPlaceIsOddBuilding;
                _isInside = isInside;
                _workerBuildingBounds = workerBuildingBounds;
            }
        }

        /// <summary>
        /// Tentative pick for the current site. index points into buildersToProcess so the entry
        /// can be blanked on commit, and pathLength ranks picks for replacement.
        /// </summary>
        private readonly struct ChosenBuilder
        {
            public readonly Entity     builder;
            public readonly int      index;
            public readonly float2 workerPoint;
            public readonly float2 targetPoint;
            public readonly int      pathLength;

            public ChosenBuilder(Entity builder, int index, float2 workerPoint, float2 targetPoint, int pathLength)
            {
                this.builder = builder;
                this.index = index;
                this.workerPoint = workerPoint;
                this.targetPoint = targetPoint;
                this.pathLength = pathLength;
            }
        }
    }
}
