/*
 * Moves every flocking animal on the map once per frame. Each boid is steered by alignment,
 * cohesion and separation against nearby boids of its own group, pushed back from the map border
 * and from non-walkable cells, and pushed away from buildings, units and citizens nearby. Each
 * frame, a single job empties the boid spatial map, and a parallel job refills it from
 * LocalToWorld positions. Every two seconds of session time, the same parallel job also works out
 * a fear vector for each boid from a separately rebuilt map of fear affectors. Then one chunk job
 * per BoidGroup value reads both maps, picks a velocity, turns the boid, and moves it in fixed
 * sub-steps with collision against static cells. All component writes go through
 * ChangeCommandBuffer, and the jobs are chained through Dependency in a fixed order: clear, build,
 * simulate.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Attributes;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;

using static Unity.Mathematics.math;
using static Utility.UtilityMethods;

namespace Systems.AnimalsSystems
{
    /// <summary>
    /// The fear vector for a boid is kept from the last fear tick until the next one, because
    /// _fearVectorMap is only cleared on ticks. A boid therefore keeps fleeing for up to two
    /// seconds after an affector is seen.
    /// </summary>
    public class AnimalsBoidsSimulationSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Resolution passed to both spatial maps when they are first set up in OnStartRunning.
        /// </summary>
        private const int   MAP_RESOLUTION = 10;
        /// <summary>
        /// Smoothing time for the SmoothDamp that blends the current velocity toward the cohesion
        /// offset; a larger value gives a weaker pull per frame.
        /// </summary>
        private const float COHESION_SMOOTH_TIME = 3f;
        private const float ALIGN_WIGHT = 1f;
        private const float COHESION_WIGHT = 4f;
        private const float SEPARATION_WIGHT = 2f;
        private const float BORDER_MOVE_WIGHT = 5f;
        /// <summary>
        /// Width of the strip inside the border in which the border push acts. It is also the
        /// margin kept by the hard position clamp during movement.
        /// </summary>
        private const float BORDER_BUFFER_SIZE = 0.5f;
        private const float SEPARATION_OBSTACLE_WIGHT = 5f;
        /// <summary>
        /// Longest sub-step used when moving a boid. Frames longer than 1/60 s are split into steps
        /// of this size plus a remainder.
        /// </summary>
        private const float MAX_FRAME_DELTA = 1f / 60f;

        /// <summary>
        /// Boids used for the spatial map and its capacity: LocalToWorld, BoidBase and Boid,
        /// without Exploded. Assigned in OnCreateForCompiler.
        /// </summary>
        private EntityQuery                                             _boidsQuery;
        /// <summary>
        /// Narrower set that is actually steered. It also needs animation type, BoidGroup,
        /// Translation and Rotation, and it is filtered per BoidGroup value on each update.
        /// </summary>
        private EntityQuery                                             _boidsSimulationQuery;
        /// <summary>
        /// Buildings, units and citizens that scare boids. Assigned in OnCreateForCompiler.
        /// </summary>
        private EntityQuery                                             _fearAffectorsQuery;
        /// <summary>
        /// Fear push per boid entity. It is filled only on fear ticks and read every frame, so an
        /// entry lives until the next tick clears the map.
        /// </summary>
        private NativeParallelHashMap<Entity, float2>                   _fearVectorMap;
        /// <summary>
        /// Boid positions rebuilt every frame. It is read by the simulation job to find flock
        /// neighbours.
        /// </summary>
        private SpatialSearchMap                                        _boidsMap;
        /// <summary>
        /// Fear affector positions, rebuilt only on fear ticks and read only on those ticks.
        /// </summary>
        private SpatialSearchMap                                        _mapFearAffectors;
        /// <summary>
        /// Reused buffer of distinct BoidGroup values, cleared and refilled each update to drive
        /// the per-group scheduling loop.
        /// </summary>
        private List<BoidGroup>                                         _uniqueSharedComponentsList;

#pragma warning disable CS0414
        private float                                                   _refreshLastPositionCounter;
        private float                                                   _nextFearPositionsRefreshTime;
#pragma warning restore CS0414

        private EntityQuery                                             Animals_Boid_Build_Fear_Affectors_Map_Query;
        private EntityQuery                                             Animals_Boid_Build_Map_Collect_Fear_Affectors_Query;
        private EntityQuery                                             __query_2;
        private EntityQuery                                             __query_3;
        private ComponentTypeHandle<Unity.Transforms.Translation>       __Unity_Transforms_Translation_RO_ComponentTypeHandle;
        private ComponentTypeHandle<Unity.Transforms.LocalToWorld>      __Unity_Transforms_LocalToWorld_RO_ComponentTypeHandle;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The update does not run until all three singletons exist, so the GetSingleton calls
            // in OnUpdateSimulation can rely on them.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            // Translation and Rotation appear here as read-only, but the job still changes them.
            // It does so through SetComponent on the command buffer, not by writing chunk data.
            _boidsSimulationQuery = GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new[]
                    {
                        ComponentType.ReadOnly<BoidBase>(),
                        ComponentType.ReadOnly<MmAnimationPropertyType>(),
                        ComponentType.ReadOnly<Boid>(),
                        ComponentType.ReadOnly<BoidGroup>(),
                        ComponentType.ReadOnly<Unity.Transforms.Translation>(),
                        ComponentType.ReadOnly<Unity.Transforms.Rotation>(),
                    },
                    None = new[]
                    {
                        ComponentType.ReadOnly<Exploded>()
                    }
                });
            // Starting the counter at 1 delays the first animation refresh by about a second.
            // Starting the fear time at 0 makes the first update a fear tick.
            _uniqueSharedComponentsList = new List<BoidGroup>();
            _refreshLastPositionCounter = 1f;
            _nextFearPositionsRefreshTime = 0f;
            // Created with capacity 1. LambdaJob_3 grows it to the boid count on every fear tick,
            // before any parallel writes happen.
            _fearVectorMap = new NativeParallelHashMap<Entity, float2>(1, Allocator.Persistent);
        }

        protected override void OnStartRunning()
        {
            // The maps are set up here and not in OnCreateSimulation, and LazyInitialize is called
            // on every start of running.
            _boidsMap.LazyInitialize(this, MAP_RESOLUTION, true);
            _mapFearAffectors.LazyInitialize(this, MAP_RESOLUTION, true);
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // Both spatial maps and the fear map are persistent native containers, so they must be
            // released here.
            _boidsMap.SafeDispose();
            _mapFearAffectors.SafeDispose();
            if (_fearVectorMap.IsCreated)
                _fearVectorMap.Dispose();
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var deltaTime = Time.DeltaTime;
            var random = __query_2.GetSingleton<ThreadRandomSingleton>().Random;
            var settings = this.GetSingleton<CurrentSettingsSingleton>();
            var globalMap = this.GetContainer<GlobalMap, GlobalMapFriendlySingleton>();

            var cellSize = settings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize;
            // Half the playable size in world units, measured from the origin. For example,
            // playableMapSize 100 and cellSize 2 give 100, so boids stay within x and z of about
            // ±100.
            var borderSize = settings.missionDifficultyConfiguration.mapGenerator.data.common.playableMapSize / 2f * cellSize;
            var currentTime = __query_3.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;

            // Counts down by deltaTime each frame; when it reaches zero it is reset to 0.5. At 60
            // fps the first refresh happens after about 1 s, then roughly every half second. Only
            // refresh frames update lastSecondPos and the walk or idle state.
            var refreshPosOnPart = _refreshLastPositionCounter <= 0f;
            if (refreshPosOnPart)
                _refreshLastPositionCounter = .5f; // 2 Hz
            else
                _refreshLastPositionCounter -= deltaTime;
            
            var fearRange = settings.missionDifficultyConfiguration.animalsConfig.fearRange;
            var fearRangeSq = fearRange * fearRange;
            
            
            var mapBoids = _boidsMap;
            var mapFearAffectors = _mapFearAffectors;
            var fearVectorMap = _fearVectorMap;
            var fearVectorMapParallel = _fearVectorMap.AsParallelWriter();
            // This counts without shared-component filtering, so it covers all groups. It is used
            // only as the minimum capacity for the boid and fear maps.
            var boidsCount = _boidsQuery.CalculateEntityCountWithoutFiltering();
            
            Dependency = this.GetReadDependency<GlobalMapFriendlySingleton>(Dependency);
            // The boid map must be emptied and resized before the collect job adds to it in
            // parallel. That is why this single-threaded job goes first in the chain.
            Dependency = AnimalsBoidsSimulationSystem_LambdaJob_2_Execute(mapBoids, boidsCount, Dependency);
            
            // Fear ticks follow session elapsed time, not frame count, so they stay every 2 s
            // whatever the frame rate.
            var fearUpdateTick = _nextFearPositionsRefreshTime <= currentTime;
            if (fearUpdateTick)
            {
                _nextFearPositionsRefreshTime = currentTime + 2f; // Update each 2 seconds
            
                // The fear map is cleared only here. On other frames the simulation job keeps
                // reading the vectors stored at the last tick.
                Dependency = AnimalsBoidsSimulationSystem_LambdaJob_3_Execute(fearVectorMap, boidsCount, Dependency);
                
                // The affector map is emptied and resized only on ticks. Between ticks it keeps
                // the last snapshot, which only the collect job reads, and only on ticks.
                Dependency = mapFearAffectors.ClearAndCheckCapacityAsync(_fearAffectorsQuery, Dependency);
                Dependency = Animals_Boid_Build_Fear_Affectors_Map_Execute(mapFearAffectors, Dependency);
            }
            // Runs every frame to refill the boid map. The fearUpdateTick flag turns the fear pass
            // inside it on or off. It comes after both clears and the affector build, because it
            // writes one map and reads the other.
            Dependency = Animals_Boid_Build_Map_Collect_Fear_Affectors_Execute(
                fearRange, fearRangeSq, mapBoids, mapFearAffectors, fearVectorMapParallel, fearUpdateTick, Dependency);
            
            // GetAllUniqueSharedComponentData reads EntityManager on the main thread, so the group
            // list is rebuilt each update before the scheduling loop.
            _uniqueSharedComponentsList.Clear();
            EntityManager.GetAllUniqueSharedComponentData(_uniqueSharedComponentsList);

            var changeBufferParallel = ChangeCommandBuffer.AsParallelWriter();
            var translationDataRO = GetComponentDataFromEntity<Unity.Transforms.Translation>(true);
            var rotationDataRO = GetComponentDataFromEntity<Unity.Transforms.Rotation>(true);
            var boidBaseDataRO = GetComponentDataFromEntity<BoidBase>(true);
            var boidDataRO = GetComponentDataFromEntity<Boid>(true);
            var animationPropertyTypeHandleRO = GetComponentTypeHandle<MmAnimationPropertyType>(true);
            var delayedDestroyHandleRO = GetComponentTypeHandle<DelayedDestroy>(true);
            var boidBaseHandleRO = GetComponentTypeHandle<BoidBase>(true);
            var entityHandleRO = GetEntityTypeHandle();
        
            // Each group gets its own job on the same Dependency chain, so groups are processed
            // one after another. All of them share the same maps, random source and command buffer
            // writer.
            for (int groupIdx = 0; groupIdx < _uniqueSharedComponentsList.Count; groupIdx++)
            {
                var groupComponent = _uniqueSharedComponentsList[groupIdx];
                _boidsSimulationQuery.ResetFilter();
                // ResetFilter clears the previous group's filter first, so each schedule sees only
                // the chunks of this BoidGroup value.
                _boidsSimulationQuery.SetSharedComponentFilter(groupComponent);
                
                // Translation, Rotation, BoidBase and Boid are read through
                // ComponentDataFromEntity. Entity lookups are needed because neighbours found
                // through mapBoids can sit in any chunk.
                Dependency = new AnimalsBoidSimulationJob
                {
                    translationDataRO = translationDataRO,
                    rotationDataRO = rotationDataRO,
                    boidBaseDataRO = boidBaseDataRO,
                    boidDataRO = boidDataRO,
                    fearVectorMap = fearVectorMap,
                    animationPropertyTypeHandleRO = animationPropertyTypeHandleRO,
                    delayedDestroyHandleRO = delayedDestroyHandleRO,
                    boidBaseHandleRO = boidBaseHandleRO,
                    entityHandleRO = entityHandleRO,
                    globalMap = globalMap,
                    mapBoids = mapBoids,
                    random = random,
                    cellSize = cellSize,
                    borderSize = borderSize,
                    deltaTime = deltaTime,
                    doRefresh = refreshPosOnPart,
                    changeBufferParallel = changeBufferParallel
                }.ScheduleParallel(_boidsSimulationQuery, Dependency);
            }
            // Any later writer of GlobalMap must now wait for every job scheduled above.
            this.AddReadDependency<GlobalMapFriendlySingleton>(Dependency);
        }

        /// <summary>
        /// Steers and moves each boid in a chunk. Neighbour reads see only the positions and
        /// rotations from before this frame, because every change goes into the command buffer and
        /// none is written to the chunks directly.
        /// </summary>
        [BurstCompile]
        internal struct AnimalsBoidSimulationJob : IJobChunk
        {
            [ReadOnly]
            public ComponentDataFromEntity<Unity.Transforms.Translation> translationDataRO;
            [ReadOnly]
            public ComponentDataFromEntity<Unity.Transforms.Rotation> rotationDataRO;
            [ReadOnly]
            public ComponentDataFromEntity<BoidBase> boidBaseDataRO;
            [ReadOnly]
            public ComponentDataFromEntity<Boid> boidDataRO;
            [ReadOnly]
            public NativeParallelHashMap<Entity, float2> fearVectorMap;
            [ReadOnly]
            public ComponentTypeHandle<MmAnimationPropertyType> animationPropertyTypeHandleRO;
            [ReadOnly]
            public ComponentTypeHandle<DelayedDestroy> delayedDestroyHandleRO;
            [ReadOnly]
            public ComponentTypeHandle<BoidBase> boidBaseHandleRO;
            [ReadOnly]
            public EntityTypeHandle entityHandleRO;
            [ReadOnly]
            public GlobalMap globalMap;
            [ReadOnly]
            public SpatialSearchMap mapBoids;

            /// <summary>
            /// Shared by all threads. Each entity takes a ref to its own generator through
            /// GetRandomRef, which the collision code uses to jitter teleport targets.
            /// </summary>
            public ThreadRandom random;

            public int cellSize;
            public float borderSize;
            public float deltaTime;
            /// <summary>
            /// True only on the frames where the countdown in OnUpdateSimulation has expired.
            /// </summary>
            public bool doRefresh;

            /// <summary>
            /// The chunkIndex is used as the sort key for every command written from a chunk.
            /// </summary>
            public EntityCommandBuffer.ParallelWriter changeBufferParallel;
            
            /// <summary>
            /// Per entity, the steps are: refresh the animation state, gather neighbour sums from
            /// mapBoids, build weighted steering vectors, clamp to maxSpeed, turn toward the
            /// velocity, then move in sub-steps with collision. Boid, Rotation and Translation go
            /// out as separate SetComponent commands.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
            {
                var animationTypes = chunk.GetNativeArray(animationPropertyTypeHandleRO);
                var boidsBases = chunk.GetNativeArray(boidBaseHandleRO);
                var entities = chunk.GetNativeArray(entityHandleRO);
                var delayedDestroyArray = chunk.GetNativeArray(delayedDestroyHandleRO);

                for (var i = 0; i < entities.Length; i++)
                {
                    // This test applies only when the chunk has DelayedDestroy components.
                    // Entities with timeDelayBeforeMove of zero or less are skipped entirely, so
                    // they are neither steered nor moved.
                    if (delayedDestroyArray.Length > 0 && delayedDestroyArray[i].timeDelayBeforeMove <= 0f)
                        continue;
                        
                    var e = entities[i];
                    var animationType = animationTypes[i];
                    var boidBase = boidsBases[i];
                    // A ref, so draws made during collision advance this thread's generator state.
                    ref var random = ref this.random.GetRandomRef();
                    var translation = translationDataRO[e];
                    var rotation = rotationDataRO[e];
                    var boid = boidDataRO[e];
                    // Distance moved since the last refresh is compared with maxSpeedThirdPartSq.
                    // Walk1 switches to Idle1 when the distance is below it, and Idle1 switches to
                    // Walk1 when it is at or above it. Any other animation type is left alone.
                    if (doRefresh)
                    {
                        if (distancesq(boid.lastSecondPos, translation.Value.xz) < boidBase.Value.Value.maxSpeedThirdPartSq &&
                            animationType.Value == (float)AnimationType.Walk1) // Is stopped
                            changeBufferParallel.SetComponent(chunkIndex, e, new MmAnimationPropertyType(AnimationType.Idle1));
                        else if (distancesq(boid.lastSecondPos, translation.Value.xz) >= boidBase.Value.Value.maxSpeedThirdPartSq &&
                                 animationType.Value == (float)AnimationType.Idle1) // Is moving
                            changeBufferParallel.SetComponent(chunkIndex, e, new MmAnimationPropertyType(AnimationType.Walk1));
                        // This change to the local boid copy is saved only when the boid is
                        // written to the command buffer later in this method.
                        boid.lastSecondPos = translation.Value.xz;
                    }
                    // Taken from the chunk value before this refresh's animation change, which
                    // only lands on playback. A boid that starts moving still turns at the idle
                    // rate for the rest of this frame.
                    var isIdle = animationType.Value == (float)AnimationType.Idle1;
                    var forward = math.forward(rotation.Value);
                    var alignmentVector = float2.zero;
                    var separationVector = float2.zero;
                    var cohesionVector = float2.zero;
                    var separationAverage = float2.zero;
                    var alignmentCount = 0;
                    var cohesionCount = 0;
                    var separationCount = 0;
                    
                    // Neighbour iteration uses chunkIndex as its per-iteration slot in mapBoids.
                    // The map can return entries beyond the radius, so the exact distance is
                    // checked again below.
                    mapBoids.BeginIterateParallel(translation.Value.xz, boidBase.Value.Value.flockRadius, 0f, chunkIndex);
                    while (mapBoids.IterateParallel(out var skipEntry, out var _, chunkIndex))
                    {
                        var iterEntity = mapBoids.GetCurrentEntityParallel(chunkIndex);
                        if (skipEntry)
                            continue;
                        // Default entities and the boid itself are skipped, so a lone boid ends up
                        // with all counts at zero.
                        if (iterEntity == default)
                            continue;
                        if (iterEntity == e)
                            continue;
                        var iterBoidBase = boidBaseDataRO[iterEntity];
                        // Only neighbours with the same groupId in BoidBase affect steering. This
                        // holds even if they were stored in mapBoids from another BoidGroup chunk.
                        if (iterBoidBase.Value.Value.groupId != boidBase.Value.Value.groupId)
                            continue;
                        var translationConnected = translationDataRO[iterEntity];
                        var distanceToConnected = lengthsq(translationConnected.Value.xz - translation.Value.xz);
                        // Squared distances are compared with the squared radius, which avoids a
                        // square root. A neighbour exactly at flockRadius is still counted.
                        if (distanceToConnected > boidBase.Value.Value.flockRadius * boidBase.Value.Value.flockRadius)
                            continue;
                        var rotationConnected = rotationDataRO[iterEntity];
                        
                        alignmentVector += math.forward(rotationConnected.Value).xz;
                        alignmentCount++;
                        
                        cohesionVector += translationConnected.Value.xz;
                        cohesionCount++;

                        // Separation uses only the closer neighbours. Alignment and cohesion use
                        // all neighbours within flockRadius.
                        if (distanceToConnected <= boidBase.Value.Value.separationRadius * boidBase.Value.Value.separationRadius)
                        {
                            separationAverage += translation.Value.xz - translationConnected.Value.xz;
                            separationCount++;
                        }
                    }
                    
                    //=================
                    //Align
                    if (alignmentCount == 0)
                        alignmentVector = forward.xz;
                    else
                    {
                        // Average neighbour heading, then scaled and clamped to length 1. With no
                        // neighbours the boid's own forward is used instead, so it keeps its
                        // heading.
                        alignmentVector /= alignmentCount;
                        alignmentVector *= ALIGN_WIGHT;
                        alignmentVector = alignmentVector.ClampMagnitude(ALIGN_WIGHT);
                    }
                    //=================
                    
                    //=================
                    //Cohesion
                    if (cohesionCount > 0)
                    {
                        // The average neighbour position minus the boid's own position gives an
                        // offset toward the group centre. For example, neighbours at (2,0) and
                        // (4,0) with the boid at (0,0) give (3,0).
                        cohesionVector /= cohesionCount;
                        cohesionVector -= translation.Value.xz;

                        var cohesionSmoothVel = float2.zero;
                        // The smoothing velocity starts at zero every time, so the result is one
                        // SmoothDamp step from the current velocity toward the offset. It is then
                        // multiplied by 4 and clamped to length 4.
                        cohesionVector = SmoothDamp(boid.velocity, cohesionVector, ref cohesionSmoothVel, COHESION_SMOOTH_TIME, deltaTime);
                        cohesionVector *= COHESION_WIGHT;
                        cohesionVector = cohesionVector.ClampMagnitude(COHESION_WIGHT);
                    }
                    //=================

                    var borderVector = float2.zero;
                    // Distance from the boid to the border on each axis, never below zero. Since
                    // the border is symmetric about the origin, the absolute coordinate is
                    // compared with borderSize.
                    var borderLeftDist = clamp(borderSize - abs(translation.Value.x), 0f, float.MaxValue);
                    var borderDownDist = clamp(borderSize - abs(translation.Value.z), 0f, float.MaxValue);
                    
                    // Inside the 0.5 strip the push points back toward the origin and grows as the
                    // boid nears the border. For example, 0.2 from the border gives 0.3, and after
                    // the weight of 5 that becomes 1.5.
                    if (borderLeftDist < BORDER_BUFFER_SIZE)
                        borderVector.x = -sign(translation.Value.x) * (BORDER_BUFFER_SIZE - borderLeftDist);
                    if (borderDownDist < BORDER_BUFFER_SIZE)
                        borderVector.y = -sign(translation.Value.z) * (BORDER_BUFFER_SIZE - borderDownDist);

                    borderVector *= BORDER_MOVE_WIGHT;
                    borderVector = borderVector.ClampMagnitude(BORDER_MOVE_WIGHT);
                    
                    //=================
                    //Separation
                    if (separationCount > 0)
                    {
                        //Friendly
                        separationAverage /= separationCount;
                        // Average of the offsets away from close neighbours, multiplied by 2 and
                        // clamped to length 2.
                        separationAverage *= SEPARATION_WIGHT;
                        separationAverage = separationAverage.ClampMagnitude(SEPARATION_WIGHT);
                    }
                    //=================

                    //Steering from obstacles
                    var separationObstacleVector = float2.zero;
                    var separationObstacleCount = 0;
                    // The boid's cell, then the cells at AdditionalConstants.Offsets around it,
                    // are tested for nearby blocking cells.
                    var myCellPos = globalMap.GetFullMapCellByPos(translation.Value);
                    
                    ProcessObstacleSeparation(ref globalMap, ref translation, cellSize, myCellPos, ref separationObstacleVector, ref separationObstacleCount);
                    for (int cellOffsetIdx = 0; cellOffsetIdx < AdditionalConstants.Offsets.Length; cellOffsetIdx++)
                    {
                        var cellPos = myCellPos + AdditionalConstants.Offsets[cellOffsetIdx];
                        ProcessObstacleSeparation(ref globalMap, ref translation, cellSize, cellPos, ref separationObstacleVector, ref separationObstacleCount);
                    }
                    // Average repulsion from the blocking cells found, multiplied by 5 and clamped
                    // to 5.
                    if (separationObstacleCount > 0)
                    {
                        separationObstacleVector /= separationObstacleCount;
                        separationObstacleVector *= SEPARATION_OBSTACLE_WIGHT;
                        separationObstacleVector = separationObstacleVector.ClampMagnitude(SEPARATION_OBSTACLE_WIGHT);
                    }
                    //==================
                    
                    var newVelocity = float2.zero;
                    // The six parts are summed before the single driveFactor scale and maxSpeed
                    // clamp. Each part is capped only by its own weight, so the weights set the
                    // balance between them.
                    newVelocity += alignmentVector;            // 1
                    newVelocity += separationAverage;          // 2
                    newVelocity += cohesionVector;             // 3
                    newVelocity += borderVector;               // 4
                    newVelocity += separationObstacleVector;   // 5
                    // Present only for boids that had an affector in range at the last fear tick.
                    if (fearVectorMap.ContainsKey(e))
                        newVelocity += fearVectorMap[e];       // 6
                    //
                    
                    newVelocity *= boidBase.Value.Value.driveFactor;
                    // The final speed never exceeds maxSpeed from BoidBase, whatever the sum of
                    // the parts.
                    newVelocity = newVelocity.ClampMagnitude(boidBase.Value.Value.maxSpeed);
                    
                    // The stored velocity is also the starting value for next frame's cohesion
                    // SmoothDamp.
                    boid.velocity = newVelocity;

                    //==================
                    //Move
                    changeBufferParallel.SetComponent(chunkIndex, e, boid);

                    // A zero velocity leaves the rotation unchanged, so LookRotationSafe is never
                    // asked for a direction of length zero.
                    if (any(abs(boid.velocity) > 0f))
                    {
                        // Turns at most rotationSpeed times deltaTime toward the velocity, and a
                        // quarter of that while idle. The movement below uses this new rotation.
                        rotation.Value = rotation.Value.RotateTowards( 
                            quaternion.LookRotationSafe(boid.velocity.ToF3(), up()), 
                            deltaTime * (isIdle ? boidBase.Value.Value.rotationSpeed * 0.25f : boidBase.Value.Value.rotationSpeed));
                        changeBufferParallel.SetComponent(chunkIndex, e, rotation);
                    }
                    //==================

                    #region Move & Collisions

                    var canceledVelocity = translation.Value;
                    // For example, deltaTime 0.04 gives a ratio of 2.4, so stepModifier is 2 and
                    // there are 3 steps: 1/60, 1/60, and a last step of about 0.0067. When
                    // deltaTime is at most 1/60, there is one step of the whole deltaTime.
                    var timeMultiplier = deltaTime / MAX_FRAME_DELTA;
                    var internalSteps = 1;
                    var stepModifier = 0;
                    if (timeMultiplier > 1)
                    {
                        stepModifier = (int)floor(timeMultiplier);
                        internalSteps += stepModifier;
                    }
                    for (int i1 = 0; i1 < internalSteps; i1++)
                    {
                        // The last step takes whatever time the full-length steps left over, so
                        // the step times add up to deltaTime.
                        var deltaTimeLocal = i1 == internalSteps - 1 ? deltaTime - MAX_FRAME_DELTA * stepModifier : MAX_FRAME_DELTA;
                        
                        var startPos = canceledVelocity;
                        // Moves along the current facing, not along the velocity. Only the
                        // velocity's length is used, so a boid still turning moves in an arc.
                        translation.Value.xz += math.forward(rotation.Value).xz * length(boid.velocity) * deltaTimeLocal;
                        // Hard limit that keeps each coordinate at least 0.5 inside the border.
                        translation.Value.xz = clamp(translation.Value.xz, -borderSize + BORDER_BUFFER_SIZE, borderSize - BORDER_BUFFER_SIZE);
                        var endPos = translation.Value;
                        
                        //Collision with static objects
                        var startCellPos = globalMap.GetFullMapCellByPos(startPos);
                        var endCellPos = globalMap.GetFullMapCellByPos(endPos);
                        // Collision is checked only when a step crosses into a different cell.
                        // Moves inside one cell are never tested against walls.
                        if (any(startCellPos != endCellPos) && 
                            ProcessSimpleCollision(ref globalMap, ref translation, ref random, startPos, endPos, startCellPos, endCellPos, cellSize))
                        {
                            // Once a collision has moved the boid, the rest of the steps are
                            // dropped for this frame.
                            break;
                        }

                        // The start of the next step is the position after this step.
                        canceledVelocity = translation.Value;
                    }
                    // Always written, even after an early break, so the clamped or
                    // collision-adjusted position is stored.
                    changeBufferParallel.SetComponent(chunkIndex, e, translation);

                    #endregion
                }
            }
        }

        /// <summary>
        /// Adds the repulsion from one cell if that cell blocks and lies within 1 unit. Cells
        /// flagged None are ignored, as are walkable cells inside the play map. Cells outside the
        /// play map repel even when walkable. The sum and count are accumulated by the caller.
        /// </summary>
        private static void ProcessObstacleSeparation(
            ref GlobalMap globalMap, ref Unity.Transforms.Translation translation,
            int cellSize, int2 mapPosition, ref float2 separationObstacle, ref int separationObstacleCount)
        {
            // Treated as the cell's lower-left corner in xz, so the cell covers corner to corner
            // plus cellSize on both axes.
            var posFromFullMap = globalMap.GetPosFromFullMapCell(mapPosition);
            var insidePlayMap = globalMap.InsidePlayMapReal(posFromFullMap);
            var cellType = globalMap.GetFullMapCellValueByCellPos(mapPosition);
            if (cellType == GlobalMapCellFlags.None || insidePlayMap && IsAllBitSet(cellType, GlobalMapCellFlags.Walkable))
                return;
            
            var cellLeftDownCornerPos = posFromFullMap;
            var cellCenter = posFromFullMap + cellSize / 2f;
            var cellRightUpCornerPos = posFromFullMap + cellSize;
            // The repulsion is measured from the nearest point of the cell rectangle, not from its
            // centre.
            var obstaclePoint = ClosestPointOnRect(cellLeftDownCornerPos, cellRightUpCornerPos, translation.Value.xz);
            if (lengthsq(cellCenter - translation.Value.xz) < lengthsq(obstaclePoint - translation.Value.xz))
                obstaclePoint = cellCenter;
            var repulsionVector = translation.Value.xz - obstaclePoint;
            // Only obstacles within 1 world unit push, because a squared length of 1 means a
            // length of 1.
            if (lengthsq(repulsionVector) > 1)
                return; // skip if obstacle is not close to entity
            separationObstacle += repulsionVector;
            separationObstacleCount += 1;
        }

        /// <summary>
        /// Corrects a sub-step that crossed into a new cell. Returns true when translation was
        /// changed, and the caller then stops moving for the frame. It tries three things in order:
        /// escape from a blocked start cell, then crossing an edge of a blocked side neighbour,
        /// then crossing an edge of a blocked corner neighbour.
        /// </summary>
        private static bool ProcessSimpleCollision(
            ref GlobalMap globalMap, ref Unity.Transforms.Translation translation, ref Random random,
            float3 startPos, float3 endPos, int2 startPosMapCell, int2 endPosMapCell, int cellSize)
        {
            // Runs only when the step started inside a blocked cell. The search then looks for the
            // walkable cell nearest to the start position.
            if (globalMap.GetFullMapCellValueByCellPos(startPosMapCell) is var startValue and not GlobalMapCellFlags.None &&
                !IsAllBitSet(startValue, GlobalMapCellFlags.Walkable))
            {
                //Find closest walkable
                var closestDistSq = float.MaxValue;
                var closestWalkableCell = Unity.Mathematics.int2.zero;
                var hasClosestWalkableCell = false;
                // The wave goes outward ring by ring from startPos over the full cell map. If it
                // ends without finding a walkable cell, the code goes on to the edge tests below.
                var waveIter = new WaveSearchIterator<GlobalMapCellFlags>(globalMap.FullCellMap, cellSize, globalMap.MapFullCellSize, startPos.xz, globalMap.MapFullCellSize);
                
                while (waveIter.MoveNext())
                {
                    // The best candidate is taken only after a whole ring has been checked, so a
                    // closer cell later in the same ring can still win.
                    if (waveIter.LevelFinished && hasClosestWalkableCell)
                    {
                        // Moves the boid to the centre of the walkable cell, plus a random offset
                        // of up to 1 unit on each axis.
                        translation.Value.xz = globalMap.GetPosFromFullMapCell(closestWalkableCell) + cellSize / 2f + 
                               random.NextFloat2(-1f, 1f);
                        return true;
                    }
                    if (waveIter.Current(out var value) && IsAllBitSet(value, GlobalMapCellFlags.Walkable) && waveIter.CurrentWorldPosition(out var worldPos))
                    {
                        var distSq = distancesq(worldPos, startPos.xz);
                        if (distSq < closestDistSq)
                        {
                            closestDistSq = distSq;
                            waveIter.CurrentMapPosition(out closestWalkableCell);
                            hasClosestWalkableCell = true;
                        }
                    }
                }
            }  
            
            //Try to find collisions on direct push by wall, 
            
            for (int i = 0; i < AdditionalConstants.Offsets.Length; i++)
            {
                // Each blocked side neighbour gets one edge tested against the step segment. The
                // edge depends on its index in AdditionalConstants.Offsets.
                var currentMapCell = startPosMapCell + AdditionalConstants.Offsets[i];
                if (globalMap.GetFullMapCellValueByCellPos(currentMapCell) is var value and not GlobalMapCellFlags.None &&
                    !IsAllBitSet(value, GlobalMapCellFlags.Walkable))
                {
                    //Check if start pos inside cell
                    var cellPos = globalMap.GetPosFromFullMapCell(currentMapCell);
                    // The float4 packs a line segment: xy is the start point and zw is the end
                    // point, for both the step and the tested edge.
                    var segment = new float4(startPos.xz, endPos.xz);
                    var rect = new float4();
                    // Index 0 tests the edge at y equal to cellPos.y. Index 1 tests x equal to
                    // cellPos.x. Index 2 tests y equal to cellPos.y plus cellSize. Index 3 tests x
                    // equal to cellPos.x plus cellSize.
                    if (i == 0) //Left
                    {
                        rect.xy = new float2(cellPos.x, cellPos.y);
                        rect.zw = new float2(cellPos.x + cellSize, cellPos.y);
                    }
                    else if (i == 1) //Down
                    {
                        rect.xy = new float2(cellPos.x, cellPos.y);
                        rect.zw = new float2(cellPos.x, cellPos.y + cellSize);
                    }
                    else if (i == 2) //Right
                    {
                        rect.xy = new float2(cellPos.x, cellPos.y + cellSize);
                        rect.zw = new float2(cellPos.x + cellSize, cellPos.y + cellSize);
                    }
                    else if (i == 3) //Up
                    {
                        rect.xy = new float2(cellPos.x + cellSize, cellPos.y);
                        rect.zw = new float2(cellPos.x + cellSize, cellPos.y + cellSize);
                    }

                    // Reports whether the step segment meets the edge, and where.
                    FindLinesIntersection(segment, rect, out _, out var intersect, out var result);

                    if (intersect)
                    {
                        // Places the boid at the hit point, moved 0.001 back against the
                        // neighbour's offset so it stays on the starting side of the edge.
                        translation.Value.xz = result - 0.001f * (float2)AdditionalConstants.Offsets[i];
                        return true;
                    }
                }
            }

            //Try to find collisions sliding by wall, 
            
            for (int i = 0; i < AdditionalConstants.OffsetsCorners.Length; i++)
            {
                // Blocked diagonal neighbours get two edges tested each. This catches a step that
                // slides past a corner.
                var currentFullMapCell = startPosMapCell + AdditionalConstants.OffsetsCorners[i];
                if (globalMap.GetFullMapCellValueByCellPos(currentFullMapCell) is var value and not GlobalMapCellFlags.None &&
                    !IsAllBitSet(value, GlobalMapCellFlags.Walkable))
                {
                    //Check first segment
                    var cellPos = globalMap.GetPosFromFullMapCell(currentFullMapCell);
                    var segment = new float4(startPos.xz, endPos.xz);
                    var rect = new float4();
                    var rect2 = new float4();
#region Rects Corner
                    // Each branch picks two edges of the corner cell that meet at one of its
                    // corners: rect along a horizontal side and rect2 along a vertical side.
                    if (i == 0) //Left Bottom
                    {
                        rect.xy = new float2(cellPos.x, cellPos.y);
                        rect.zw = new float2(cellPos.x + cellSize, cellPos.y);
                        rect2.xy = new float2(cellPos.x + cellSize, cellPos.y);
                        rect2.zw = new float2(cellPos.x  + cellSize, cellPos.y + cellSize);
                    }
                    else if (i == 1) //Right Bottom
                    {
                        rect.xy = new float2(cellPos.x, cellPos.y);
                        rect.zw = new float2(cellPos.x + cellSize, cellPos.y);
                        rect2.xy = new float2(cellPos.x, cellPos.y);
                        rect2.zw = new float2(cellPos.x, cellPos.y + cellSize);
                    }
                    else if (i == 2) //Left Up
                    {
                        rect.xy = new float2(cellPos.x, cellPos.y + cellSize);
                        rect.zw = new float2(cellPos.x + cellSize, cellPos.y + cellSize);
                        rect2.xy = new float2(cellPos.x, cellPos.y);
                        rect2.zw = new float2(cellPos.x, cellPos.y + cellSize);
                    }
                    else if (i == 3) //Right Up
                    {
                        rect.xy = new float2(cellPos.x + cellSize, cellPos.y + cellSize);
                        rect.zw = new float2(cellPos.x, cellPos.y + cellSize);
                        rect2.xy = new float2(cellPos.x + cellSize, cellPos.y);
                        rect2.zw = new float2(cellPos.x  + cellSize, cellPos.y + cellSize);
                    }
#endregion
                    
                    // Both edges are always tested, so that when the step crosses both, the nearer
                    // crossing can be chosen.
                    FindLinesIntersection(segment, rect, out _, out var intersect, out var result);
                    FindLinesIntersection(segment, rect2, out _, out var intersect2, out var result2);

                    // When both edges are crossed, the hit nearer to the start is used. The boid
                    // stops at the first edge it would reach.
                    if (intersect && intersect2)
                    {
                        translation.Value.xz = (distancesq(startPos.xz, result) < distancesq(startPos.xz, result2) ? result : result2) - 
                                      0.001f * (float2)AdditionalConstants.OffsetsCorners[i];
                        return true;
                    }
                    if (intersect)
                    {
                        translation.Value.xz = result - 0.001f * (float2)AdditionalConstants.OffsetsCorners[i];
                        return true;
                    }
                    if (intersect2)
                    {
                        translation.Value.xz = result2 - 0.001f * (float2)AdditionalConstants.OffsetsCorners[i];
                        return true;
                    }
                }
            }

            // No blocking crossing was found, so the step stands as moved.
            return false;
        }
        
        /// <summary>
        /// Adds every fear affector's xz position to the affector spatial map in parallel. It runs
        /// only on fear ticks, after the map has been cleared and resized.
        /// </summary>
        [BurstCompile(FloatPrecision = FloatPrecision.Standard, FloatMode = FloatMode.Default, CompileSynchronously = false)]
        [NoAlias]
        internal struct Animals_Boid_Build_Fear_Affectors_Map_Job : IJobEntityBatch
        {
            public SpatialSearchMap mapFearAffectors;
            
            [ReadOnly]
            public EntityTypeHandle __eTypeHandle;

            [ReadOnly] public ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;


            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, [NoAlias] in Unity.Transforms.Translation translation)
            {
                // AddParallel writes into space reserved by ClearAndCheckCapacityAsync, which
                // sizes the map from _fearAffectorsQuery.
                this.mapFearAffectors.AddParallel(translation.Value.xz, e);
            }

            /// <summary>
            /// Goes over the chunk's entity and Translation arrays through raw pointers, calling
            /// the body once per entity in order.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var entityArrayPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(
                    chunk, __eTypeHandle);
                var translationArrayPtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(
                    chunk, __translationTypeHandle);
                
                var chunkEntityCount = chunk.Count;
                for (var i = 0; i != chunkEntityCount; i++)
                {
                    this.OriginalLambdaBody(
                        InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(entityArrayPtr, i),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Translation>(translationArrayPtr, i));
                }
            }
        }
        
        /// <summary>
        /// Refreshes the cached Translation handle before scheduling, so it is valid for the
        /// current frame.
        /// </summary>
        private JobHandle Animals_Boid_Build_Fear_Affectors_Map_Execute(
            SpatialSearchMap mapFearAffectors, JobHandle __inputDependency)
        {
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);

            return new Animals_Boid_Build_Fear_Affectors_Map_Job
               {
                   mapFearAffectors = mapFearAffectors,
                   __eTypeHandle = GetEntityTypeHandle(),
                   __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle,
               } .ScheduleParallel(Animals_Boid_Build_Fear_Affectors_Map_Query, __inputDependency);
        }

        /// <summary>
        /// Does two things per boid. It always adds the boid's LocalToWorld position to mapBoids.
        /// On fear ticks only, it also averages directions away from nearby affectors into a fear
        /// vector.
        /// </summary>
        [BurstCompile(FloatPrecision = FloatPrecision.Standard, FloatMode = FloatMode.Default, CompileSynchronously = false)]
        [NoAlias]
        internal struct Animals_Boid_Build_Map_Collect_Fear_Affectors_Job : IJobEntityBatchWithIndex
        {
            public float fearRange;
            public float fearRangeSq;
            public SpatialSearchMap mapBoids;
            public SpatialSearchMap mapFearAffectors;
            public NativeParallelHashMap<Entity, float2>.ParallelWriter fearVectorMapParallel;
            public bool fearUpdateTick;

            [ReadOnly]
            public EntityTypeHandle __eTypeHandle;

            [NativeSetThreadIndex]
            internal int __NativeThreadIndex;

            [ReadOnly] public ComponentTypeHandle<Unity.Transforms.LocalToWorld> __localToWorldTypeHandle;

            [ReadOnly] public ComponentDataFromEntity<DelayedDestroy> __Components_RawComponents_DelayedDestroy_FromEntity;

            [ReadOnly] public ComponentDataFromEntity<Unity.Transforms.Translation> __Unity_Transforms_Translation_FromEntity;


            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(
                Entity e, int entityInQueryIndex, int nativeThreadIndex, [NoAlias] in Unity.Transforms.LocalToWorld localToWorld)
            {
                // Runs before the tick check, so the boid map is rebuilt every frame. The position
                // comes from LocalToWorld, not Translation.
                this.mapBoids.AddParallel(localToWorld.Position.xz, e);

                // Off-tick frames stop here, and the previous fear vectors stay in the map.
                if (!fearUpdateTick)
                    return;

                // Uses the same skip rule as the simulation job: boids whose DelayedDestroy delay
                // has run out get no fear vector.
                if (__Components_RawComponents_DelayedDestroy_FromEntity.HasComponent(e) && 
                    __Components_RawComponents_DelayedDestroy_FromEntity[e].timeDelayBeforeMove <= 0f)
                    return;
                
                var fearVector = float2.zero;
                var fearVectorCount = 0;

                // The scan ends early at the third bucket change if some fear has already been
                // found. This bounds the search once a nearby affector has been seen.
                var stepCountdown = 2;
                mapFearAffectors.BeginIterateParallel(localToWorld.Position.xz, fearRange, 0f, nativeThreadIndex);
                while (mapFearAffectors.IterateParallel(out var skipEntry, out var isNewBucket, nativeThreadIndex))
                {
                    var iterEntity = mapFearAffectors.GetCurrentEntityParallel(nativeThreadIndex);
                    // On a bucket change the break check runs before the countdown is decreased.
                    // With a start value of 2, the first two changes only count down, and only the
                    // third can stop the scan.
                    if (isNewBucket && (stepCountdown == 0) && any(abs(fearVector) > 0))
                        break;
                    if (isNewBucket && stepCountdown > 0)
                        stepCountdown--;
                    if (skipEntry)
                        continue;
                    if (iterEntity == Entity.Null)
                        continue;
                    // The affector may be gone from the entity lookup since the last map build,
                    // because the affector map is only rebuilt on ticks.
                    if (!__Unity_Transforms_Translation_FromEntity.HasComponent(iterEntity))
                        continue;
                    var iterTranslation = __Unity_Transforms_Translation_FromEntity[iterEntity];
                    var dif = localToWorld.Position.xz - iterTranslation.Value.xz;
                    var lengthSq = lengthsq(dif);
                    if (lengthSq > fearRangeSq)
                        continue;
                    // Each affector in range adds a vector of length fearRange pointing from the
                    // affector to the boid. The strength does not depend on distance.
                    fearVector += normalizesafe(dif) * fearRange;
                    fearVectorCount++;
                }
                
                if (fearVectorCount > 0)
                {
                    // The average is multiplied by 5 and clamped to 5. For example, one affector
                    // due west with fearRange 4 gives (4,0), then (20,0), then (5,0). Affectors on
                    // opposite sides partly cancel.
                    fearVector /= fearVectorCount;
                    fearVector *= 5;
                    fearVector = fearVector.ClampMagnitude(5);
                    // TryAdd keeps the first value for a key. Each boid is visited once per tick,
                    // so each boid gets at most one entry.
                    fearVectorMapParallel.TryAdd(e, fearVector);
                }
            }

            /// <summary>
            /// The thread index is filled in by the job system through NativeSetThreadIndex. It
            /// picks this thread's iteration slot in mapFearAffectors.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entityArrayPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(
                    chunk, __eTypeHandle);
                var localToWorldArrayPtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(
                    chunk, __localToWorldTypeHandle);
                
                var chunkEntityCount = chunk.Count;
                for (var i = 0; i != chunkEntityCount; i++)
                {
                    var entityInQueryIndex = indexOfFirstEntityInQuery + i;
                    this.OriginalLambdaBody(
                        InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(entityArrayPtr, i),
                        entityInQueryIndex, __NativeThreadIndex,
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.LocalToWorld>(localToWorldArrayPtr, i));
                }
            }
        }
        
        /// <summary>
        /// Refreshes the LocalToWorld handle and takes fresh read-only entity lookups, then
        /// schedules over _boidsQuery.
        /// </summary>
        private JobHandle Animals_Boid_Build_Map_Collect_Fear_Affectors_Execute(
            float fearRange, float fearRangeSq, SpatialSearchMap mapBoids, SpatialSearchMap mapFearAffectors,
            NativeParallelHashMap<Entity, float2>.ParallelWriter fearVectorMapParallel, bool fearUpdateTick, JobHandle __inputDependency)
        {
            __Unity_Transforms_LocalToWorld_RO_ComponentTypeHandle.Update(this);

            // The thread index is set to 0 here only as a starting value, because the attribute
            // overwrites it when the job runs.
            return new Animals_Boid_Build_Map_Collect_Fear_Affectors_Job
               {
                   fearRange = fearRange,
                   fearRangeSq = fearRangeSq,
                   mapBoids = mapBoids,
                   mapFearAffectors = mapFearAffectors,
                   fearVectorMapParallel = fearVectorMapParallel,
                   fearUpdateTick = fearUpdateTick,
                   __eTypeHandle = GetEntityTypeHandle(),
                   __NativeThreadIndex = 0,
                   __localToWorldTypeHandle = __Unity_Transforms_LocalToWorld_RO_ComponentTypeHandle,
                   __Components_RawComponents_DelayedDestroy_FromEntity = GetComponentDataFromEntity<DelayedDestroy>(true),
                   __Unity_Transforms_Translation_FromEntity = GetComponentDataFromEntity<Unity.Transforms.Translation>(true)
               } .ScheduleParallel(Animals_Boid_Build_Map_Collect_Fear_Affectors_Query, __inputDependency);
        }

        /// <summary>
        /// Schedules the single-threaded clear and resize of the boid map. It must run before any
        /// parallel AddParallel on that map.
        /// </summary>
        private JobHandle AnimalsBoidsSimulationSystem_LambdaJob_2_Execute(
            SpatialSearchMap mapBoids, int boidsCount, JobHandle __inputDependency)
        {
            return new AnimalsBoidsSimulationSystem_LambdaJob_2_Job
               {
                   mapBoids = mapBoids,
                   boidsCount = boidsCount
               } .Schedule(__inputDependency);
        }

        /// <summary>
        /// Schedules the single-threaded clear and resize of the fear map. It is scheduled only on
        /// fear ticks, before the collect job writes to the map.
        /// </summary>
        private JobHandle AnimalsBoidsSimulationSystem_LambdaJob_3_Execute(
            NativeParallelHashMap<Entity, float2> fearVectorMap, int boidsCount, JobHandle __inputDependency)
        {
            return new AnimalsBoidsSimulationSystem_LambdaJob_3_Job
               {
                   fearVectorMap = fearVectorMap,
                   boidsCount = boidsCount
               } .Schedule(__inputDependency);
        }

        /// <summary>
        /// Builds the queries and cached type handles used by the scheduling helpers. Two of the
        /// queries are also stored in the fields used by OnUpdateSimulation.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            // Any one of BuildingBase, UnitBase or Citizen makes an entity a fear source. Dead
            // entities, entities with DelayedDestroy, and buildings under construction are left
            // out.
            _fearAffectorsQuery = Animals_Boid_Build_Fear_Affectors_Map_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {ComponentType.ReadOnly<Unity.Transforms.Translation>()},
                Any = new ComponentType[]
                {
                    ComponentType.ReadOnly<BuildingBase>(), ComponentType.ReadOnly<UnitBase>(),
                    ComponentType.ReadOnly<Citizen>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>()
                },
                Options = EntityQueryOptions.Default
            });
            // This one query serves both as the source of boid positions for mapBoids and as the
            // count for map capacities.
            _boidsQuery = Animals_Boid_Build_Map_Collect_Fear_Affectors_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Unity.Transforms.LocalToWorld>(), ComponentType.ReadOnly<BoidBase>(),
                    ComponentType.ReadOnly<Boid>()
                },
                None = new [] {ComponentType.ReadOnly<Exploded>()}
            });
            // The two singleton queries are only used for GetSingleton calls in
            // OnUpdateSimulation.
            __query_2 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {ComponentType.ReadOnly<ThreadRandomSingleton>()}
            });
            __query_3 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {ComponentType.ReadOnly<CurrentSessionTimeSingleton>()}
            });
            // Cached once and refreshed with Update before each schedule. This is cheaper than
            // getting a new handle every frame.
            __Unity_Transforms_Translation_RO_ComponentTypeHandle = GetComponentTypeHandle<Unity.Transforms.Translation>(true);
            __Unity_Transforms_LocalToWorld_RO_ComponentTypeHandle = GetComponentTypeHandle<Unity.Transforms.LocalToWorld>(true);
        }

        /// <summary>
        /// Empties the boid map and grows its capacity to at least the boid count. It never
        /// shrinks, so capacity stays at the largest count seen.
        /// </summary>
        [BurstCompile(FloatPrecision = FloatPrecision.Standard, FloatMode = FloatMode.Default, CompileSynchronously = false)]
        [NoAlias]
        private struct AnimalsBoidsSimulationSystem_LambdaJob_2_Job : IJob
        {
            public SpatialSearchMap mapBoids;
            public int boidsCount;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody()
            {
                mapBoids.Clear();

                // Growing before the parallel adds matters because AddParallel writes from many
                // threads and cannot resize the map.
                if (mapBoids.Capacity < boidsCount)
                    mapBoids.Capacity = boidsCount;
            }

            public void Execute()
            {
                OriginalLambdaBody();
            }
        }

        /// <summary>
        /// Empties the fear map and grows it to at least the boid count, so the parallel writer can
        /// take one entry per boid.
        /// </summary>
        [BurstCompile(FloatPrecision = FloatPrecision.Standard, FloatMode = FloatMode.Default, CompileSynchronously = false)]
        [NoAlias]
        private struct AnimalsBoidsSimulationSystem_LambdaJob_3_Job : IJob
        {
            public NativeParallelHashMap<Entity, float2> fearVectorMap;
            public int boidsCount;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody()
            {
                fearVectorMap.Clear();

                // Like the boid map, this capacity only grows. It keeps room for the largest boid
                // count seen so far.
                if (fearVectorMap.Capacity < boidsCount)
                    fearVectorMap.Capacity = boidsCount;
            }

            public void Execute()
            {
                OriginalLambdaBody();
            }
        }
    }
}
