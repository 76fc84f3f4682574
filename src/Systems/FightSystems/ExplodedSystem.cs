/*
 * Moves entities thrown by explosions, lands them, and decides what happens to each body
 * afterwards. The system keeps a spatial map of projectile obstacles and rebuilds its bounds
 * whenever the friendly or enemy global map reports updates. It then schedules one parallel chunk
 * job over every entity carrying Exploded. For each entity the job first sets the death animation,
 * then either advances the flight (gravity, spin, deflection off obstacles) or settles the body.
 * Settling means standing it up, killing it in open water, or queuing delayed destruction.
 * Structural changes go through a parallel command buffer, and drowned enemies are tallied in a
 * shared counter that a later update adds to the killed-enemies singleton.
 */
using System.Runtime.CompilerServices;
using Attributes;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using DefaultNamespace;
using ScriptableObjectDefinitions;
using Systems.ComponentSystemGroups;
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
using Utility.EnumsStorage;
using Utility.NativeContainers;
using static Unity.Mathematics.math;

namespace Systems.FightSystems
{
    /// <summary>
    /// Runs in the fight group and updates only while the session time, settings and game-running
    /// singletons all exist.
    /// </summary>
    [UpdateInGroup(typeof(FightGroup))]
    public class ExplodedSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Grid resolution handed to the obstacle spatial map when it is set up on start.
        /// </summary>
        private const int SEARCH_RESOLUTION = 10;

        /// <summary>
        /// Bodies currently being thrown. The job writes translation, rotation and Exploded in
        /// place through chunk accessors, so all three are requested read-write.
        /// </summary>
        EntityQuery _explodedQuery;
        /// <summary>
        /// Entities still tagged ExplodedInFly after Exploded is gone. Each update strips the tag
        /// from them, so the flag never outlives the flight.
        /// </summary>
        EntityQuery _explodedInFlyStuckQuery;
        /// <summary>
        /// Obstacles a flying body can hit. Entities already queued for building destruction or
        /// delayed destruction are kept out of the map.
        /// </summary>
        EntityQuery _queryProjectileObstacles;
        /// <summary>
        /// Spatial grid of obstacle entities that the job walks along each flight segment;
        /// OnDestroy releases it.
        /// </summary>
        SpatialSearchMap _projectileObstaclesMap;
        /// <summary>
        /// Helper built from the obstacle query and passed in whenever the map's bounds are
        /// repopulated.
        /// </summary>
        SpatialMapUtilityData _projectileObstaclesMapUtility;
        /// <summary>
        /// Counts enemies killed by landing in open water. The job increments it in parallel, and a
        /// later update reads it on the main thread and resets it.
        /// </summary>
        NativeCounter _enemyDeathsCounter;
        
        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            _explodedQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<LocalToWorld>(),
                    ComponentType.ReadWrite<Translation>(),
                    ComponentType.ReadWrite<Rotation>(),
                    ComponentType.ReadWrite<Exploded>(),
                }
            });
            
            _explodedInFlyStuckQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<ExplodedInFly>(),
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<Exploded>(),
                }
            });

            _queryProjectileObstacles = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<LocalToWorld>(),
                    ComponentType.ReadOnly<ProjectileObstacleBase>(),
                    ComponentType.ReadOnly<Parent>(),
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>(), 
                },
            });
            
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<GameRunningSingleton>();
            
            // Persistent allocation, because the count must survive between the job that
            // increments it and the update that folds it into the singleton.
            _enemyDeathsCounter = new NativeCounter(Allocator.Persistent);

            _projectileObstaclesMapUtility = SpatialMapUtilityData.Initialize(_queryProjectileObstacles);
        }
        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            // The obstacle map is created on start rather than in OnCreateSimulation; OnDestroy
            // releases it through SafeDispose.
            _projectileObstaclesMap.LazyInitialize(this, SEARCH_RESOLUTION, true, false);
        }
        
        /// <summary>
        /// Burst-compiled per-batch job holding every handle, lookup and per-frame value the flight
        /// and landing logic need. ScheduleParallel fills it from the system and schedules it over
        /// the exploded query.
        /// </summary>
        [BurstCompile]
        internal struct ExplodedTrackJob : IJobEntityBatch
        {
            /// <summary>
            /// Animation, translation, rotation and Exploded are written in place; adding and
            /// removing components goes through _changeBuffer instead.
            /// </summary>
            private ComponentTypeHandle<MmAnimationPropertyType> _mmAnimationPropertyTypeHandleRW;
            private ComponentTypeHandle<Translation> _translationHandleRW;
            private ComponentTypeHandle<Rotation> _rotationHandleRW;
            private ComponentTypeHandle<Exploded> _explodedHandleRW;

            /// <summary>
            /// Random-access lookups, mostly used on obstacle entities found in the spatial map and
            /// on their parents rather than on the iterated bodies.
            /// </summary>
            [ReadOnly] private ComponentDataFromEntity<ProjectileObstacleBase> _projectileObstacleBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<InConstruction> _inConstructionDataRO;
            [ReadOnly] private ComponentDataFromEntity<LocalToWorld> _localToWorldDataRO;
            [ReadOnly] private ComponentDataFromEntity<Parent> _parentDataRO;
            
            [ReadOnly] private EntityTypeHandle _entityTypeHandleRO;
            /// <summary>
            /// Tag and data handles that are only probed with Has per chunk or read through
            /// optional chunk accessors.
            /// </summary>
            [ReadOnly] private ComponentTypeHandle<ExplodedInFly> _explodedInFlyHandleRO;
            [ReadOnly] private ComponentTypeHandle<LocalToWorld> _localToWorldHandleRO;
            [ReadOnly] private ComponentTypeHandle<Unemployed> _unemployedHandleRO;
            [ReadOnly] private ComponentTypeHandle<Health> _healthHandleRO;
            [ReadOnly] private ComponentTypeHandle<Static> _staticHandleRO;
            [ReadOnly] private ComponentTypeHandle<Enemy> _enemyHandleRO;
            [ReadOnly] private ComponentTypeHandle<Tree> _treeHandleRO;
            [ReadOnly] private ComponentTypeHandle<Boid> _boidHandleRO;
            [ReadOnly] private ComponentTypeHandle<Unit> _unitHandleRO;
            [ReadOnly] private ComponentTypeHandle<EnemyCitizen> _enemyCitizenHandleRO;
            [ReadOnly] private ComponentTypeHandle<Dead> _deadHandleRO;

            /// <summary>
            /// Queried at the landing position for water and walkable flags and for the region id.
            /// It also supplies the playable half-size used to clamp flight.
            /// </summary>
            [ReadOnly] private GlobalMap _globalMapRO;
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorageRO;

            /// <summary>
            /// Frame step used both to integrate flight and to count down Exploded.Delay.
            /// </summary>
            [ReadOnly] private float _deltaTime;
            /// <summary>
            /// Session time stamped into Dead when a body drowns.
            /// </summary>
            [ReadOnly] private float _elapsedTime;
            
            /// <summary>
            /// Both come from the global settings. The multiplier scales the flight displacement
            /// and the gravity step, but not the spin.
            /// </summary>
            [ReadOnly] private float _gravityValue;
            [ReadOnly] private float _flySpeedMultiplierValue;
            [ReadOnly] private SpatialSearchMap _projectileObstaclesMapRO;

            private LayersConstantsUtility _layersConstantsUtility;
            private NativeCounter.ParallelWriter _enemyDeathsCounterParallel;
            private EntityCommandBuffer.ParallelWriter _changeBuffer;
            /// <summary>
            /// Filled in by the job system with the worker thread index, which keys the spatial
            /// map's per-thread traversal state.
            /// </summary>
            [NativeSetThreadIndex] private int _nativeThreadIndex;
            /// <summary>
            /// Per-thread random source; each batch takes a reference to its generator for the
            /// random landing roll.
            /// </summary>
            private ThreadRandom _random;
            
            /// <summary>
            /// Builds the job from the system's current handles, settings and singletons, then
            /// schedules it in parallel after the given dependency. Handles are fetched anew on
            /// every call.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency, EntityCommandBuffer.ParallelWriter changeBuffer, NativeCounter.ParallelWriter enemyDeathsCounterParallel, SpatialSearchMap projectileObstaclesMap)
            {
                var layersConstantsUtility = LayersConstantsUtility.Init();
                GameWorldSettings settings = system.GetSingleton<CurrentSettingsSingleton>().globalSettings.data;
                var job = new ExplodedTrackJob
                {
                    _mmAnimationPropertyTypeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyType>(false),
                    _translationHandleRW = system.GetComponentTypeHandle<Translation>(false),
                    _rotationHandleRW = system.GetComponentTypeHandle<Rotation>(false),
                    _explodedHandleRW = system.GetComponentTypeHandle<Exploded>(false),
                    _projectileObstacleBaseDataRO = system.GetComponentDataFromEntity<ProjectileObstacleBase>(true),
                    _inConstructionDataRO = system.GetComponentDataFromEntity<InConstruction>(true),
                    _localToWorldDataRO = system.GetComponentDataFromEntity<LocalToWorld>(true),
                    _parentDataRO = system.GetComponentDataFromEntity<Parent>(true),
                    _entityTypeHandleRO = system.GetEntityTypeHandle(),
                    _explodedInFlyHandleRO = system.GetComponentTypeHandle<ExplodedInFly>(true),
                    _localToWorldHandleRO = system.GetComponentTypeHandle<LocalToWorld>(true),
                    _unemployedHandleRO = system.GetComponentTypeHandle<Unemployed>(true),
                    _healthHandleRO = system.GetComponentTypeHandle<Health>(true),
                    _staticHandleRO = system.GetComponentTypeHandle<Static>(true),
                    _enemyHandleRO = system.GetComponentTypeHandle<Enemy>(true),
                    _treeHandleRO = system.GetComponentTypeHandle<Tree>(true),
                    _boidHandleRO = system.GetComponentTypeHandle<Boid>(true),
                    _unitHandleRO = system.GetComponentTypeHandle<Unit>(true),
                    _enemyCitizenHandleRO = system.GetComponentTypeHandle<EnemyCitizen>(true),
                    _deadHandleRO = system.GetComponentTypeHandle<Dead>(true),
                    
                    _globalMapRO = system.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(),
                    _gameStateArchetypesStorageRO = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _deltaTime = system.Time.DeltaTime,
                    _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                    _gravityValue = settings.gravity,
                    _flySpeedMultiplierValue = settings.flySpeedMultiplierValue,
                    _projectileObstaclesMapRO = projectileObstaclesMap,
                    _layersConstantsUtility = layersConstantsUtility,
                    _enemyDeathsCounterParallel = enemyDeathsCounterParallel,
                    _changeBuffer = changeBuffer,
                    _random = system.GetSingleton<ThreadRandomSingleton>().Random,
                };
                return job.ScheduleParallel(query, dependency);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // The iterator reads the chunk's tags once, so every entity in the batch shares
                // the same flags and fall limit.
                BatchIterator iterator = new BatchIterator(ref this, batchInChunk, batchIndex);

                // Held by reference, so each roll advances the thread's own generator and
                // successive entities get different values.
                ref var rnd = ref _random.GetRandomRef();
                
                while (iterator.Next())
                {
                    ProcessExploded(ref iterator, ref rnd);
                }
            }

            private void ProcessExploded(ref BatchIterator iterator, ref Unity.Mathematics.Random rnd)
            {
                // The removal is deferred until playback, so IsStatic stays true for the rest of
                // this pass.
                if (iterator.IsStatic)
                {
                    _changeBuffer.RemoveComponent<Static>(iterator.BatchIndex, iterator.Entity);
                }
                
                // Runs before the landing handlers, so a handler that sets Idle1 later in the same
                // pass replaces the death animation.
                ProcessDeadAnimation(ref iterator);
                
                // Landing and flight are exclusive: ProcessFallen returns false exactly when
                // ProcessFly's guard lets it proceed.
                if (!ProcessFallen(ref iterator, ref rnd))
                {
                    ProcessFly(ref iterator);
                }
            }

            private void ProcessDeadAnimation(ref BatchIterator iterator)
            {
                // Entities already tagged Dead keep whatever animation they have.
                if (iterator.IsDead)
                {
                    return;
                }
                
                // Units get AnimationType.Death and every other body gets Death_static.
                // SetAnimation skips the write when that value is already set.
                SetAnimation(ref iterator, iterator.IsUnit ? AnimationType.Death : AnimationType.Death_static);
            }

            private bool ProcessFallen(ref BatchIterator iterator,ref Unity.Mathematics.Random rnd)
            {
                var translation = iterator.TranslationRW.Value;
                
                // Only a body still flagged in flight and above its limit keeps flying. Example: a
                // non-tree at y = -0.05 with ExplodedInFly has -0.05 > -0.1, so it flies on. At y
                // = -0.2, or with no ExplodedInFly at all, it is treated as landed every frame
                // until Exploded is removed.
                if (translation.Value.y > iterator.FallLimit && iterator.IsExplodedInFly)
                {
                    return false;
                }
                
                // The tree, boid and citizen handlers act only on bodies with their own tag, and
                // HandleRegularFall acts on bodies with none of those tags.
                HandleExplodedInFly(ref iterator,ref rnd);
                HandleTreeFall(ref iterator);
                HandleBoidFall(ref iterator);
                HandleEnemyCitizensFall(ref iterator);
                HandleRegularFall(ref iterator);
                return true;
            }

            private void HandleExplodedInFly(ref BatchIterator iterator,ref Unity.Mathematics.Random rnd)
            {
                if (!iterator.IsExplodedInFly)
                {
                    return;
                }
                
                // Snaps the body to its fall limit, so a large final step cannot leave it deeper
                // than the limit.
                var translation = iterator.TranslationRW.Value;
                translation.Value.y = iterator.FallLimit;
                iterator.TranslationRW.Value = translation;
                // Deferred like every buffer change, so IsExplodedInFly stays true for the rest of
                // this pass.
                _changeBuffer.RemoveComponent<ExplodedInFly>(iterator.BatchIndex, iterator.Entity);
                
                // These three kinds are posed by their own handlers.
                if (iterator.IsTree || iterator.IsBoid || iterator.IsEnemyCitizen)
                {
                    return;
                }
                
                var rotation = iterator.RotationRW.Value;
                // Still the same local copy, so this lying height of 0.3 overrides the snap to the
                // fall limit.
                translation.Value.y = 0.3f;
                // Lays the body flat. It pitches +90° if its forward pointed level or up and -90°
                // if down, then rolls a random 0–360° about Z. Example: forward (0, 0.2, 0.98)
                // gives a dot of 0.2 ≥ 0, so +90°. HandleRegularFall runs next, and its stand-up
                // branches overwrite this pose.
                rotation.Value = quaternion.Euler(radians(math.dot(iterator.LocalToWorldRO.Value.Forward, math.up()) >= 0 ? 90 : -90), 0, radians(rnd.NextFloat(0,360)), RotationOrder.ZXY);
                iterator.TranslationRW.Value = translation;
                iterator.RotationRW.Value = rotation;
            }

            private void HandleTreeFall(ref BatchIterator iterator)
            {
                if (!iterator.IsTree)
                {
                    return;
                }
                
                // A landed tree stops being simulated here; DelayedDestroy with timeLeft 2 and
                // undergroundMoveVelocity 3 takes over.
                _changeBuffer.RemoveComponent<Exploded>(iterator.BatchIndex, iterator.Entity);
                _changeBuffer.AddComponent(iterator.BatchIndex, iterator.Entity, new DelayedDestroy {timeLeft = 2, undergroundMoveVelocity = 3});
            }

            private void HandleEnemyCitizensFall(ref BatchIterator iterator)
            {
                if (!iterator.IsEnemyCitizen)
                {
                    return;
                }
                
                // Takes the citizen out of the exploded query once the buffer plays back.
                _changeBuffer.RemoveComponent<Exploded>(iterator.BatchIndex, iterator.Entity);

                if (_localToWorldDataRO.HasComponent(iterator.Entity))
                {
                    var localToWorld = _localToWorldDataRO[iterator.Entity];
                    // Lays the body on its back: forward points straight up, and up follows the
                    // horizontal part of its previous world up axis. Example: an up of (0.6, 0.8,
                    // 0) flattens to (1, 0, 0).
                    var up = localToWorld.Up;
                    up.y = 0;
                    up = normalizesafe(up);
                    var lookRotation = quaternion.LookRotation(math.up(), up);
                    
                    // Set through the buffer, so at playback it replaces any rotation written
                    // directly this frame.
                    _changeBuffer.SetComponent(iterator.BatchIndex, iterator.Entity, new Rotation{Value = lookRotation});
                }
                
                var translation = iterator.TranslationRW.Value;
                // Same resting height that HandleExplodedInFly gives lying regular bodies.
                translation.Value.y = 0.3f;
                iterator.TranslationRW.Value = translation;
                _changeBuffer.AddComponent(iterator.BatchIndex, iterator.Entity, new DelayedDestroy {timeLeft = 2, undergroundMoveVelocity = 3});
                
                // Switches the citizen's enemy layer with the flag false, using the cached layer
                // constants.
                LayerSwitchRequest.SwitchEnemyLayer(_changeBuffer, iterator.BatchIndex, iterator.Entity,false,_layersConstantsUtility);
            }

            private void HandleBoidFall(ref BatchIterator iterator)
            {
                if (!iterator.IsBoid)
                {
                    return;
                }
                
                ref var globalMap = ref _globalMapRO;
                var translation = iterator.TranslationRW.Value;

                // Landing in water outside any region (region id below zero) sinks the boid
                // instead of letting it stand.
                if (globalMap.GetFullMapCellValueByPos(translation.Value.xz).IsAllBitSet(GlobalMapCellFlags.Water)
                    && globalMap.GetRegionIdByPosition(translation.Value.xz) < 0)
                {
                    _changeBuffer.RemoveComponent<Exploded>(iterator.BatchIndex, iterator.Entity);
                    _changeBuffer.AddComponent(iterator.BatchIndex, iterator.Entity, new DelayedDestroy {timeLeft = 2, undergroundMoveVelocity = 3});
                    return;
                }
                
                
                // On any other ground the boid returns to Idle1 and is stood upright, which also
                // removes Exploded.
                SetAnimation(ref iterator, AnimationType.Idle1);
                DoStandUp(ref iterator);
            }

            private void HandleRegularFall(ref BatchIterator iterator)
            {
                if (iterator.IsBoid || iterator.IsTree || iterator.IsEnemyCitizen)
                {
                    return;
                }
                
                ref var globalMap = ref _globalMapRO;
                
                // Flags and region are read at the current position, which HandleExplodedInFly may
                // have changed earlier in this pass.
                GlobalMapCellFlags cell = globalMap.GetFullMapCellValueByPos(iterator.TranslationRW.Value.Value.xz);
                var noRegion = globalMap.GetRegionIdByPosition(iterator.TranslationRW.Value.Value.xz) < 0;
                
                // Drowning: the body lands in water outside any region. It gets Dead stamped with
                // the session time plus delayed destruction, and enemies also increment the death
                // counter for a later update.
                if (cell.IsAllBitSet(GlobalMapCellFlags.Water) && noRegion)
                {
                    _changeBuffer.RemoveComponent<Exploded>(iterator.BatchIndex, iterator.Entity);
                    _changeBuffer.AddComponent(iterator.BatchIndex, iterator.Entity,new Dead(_elapsedTime, false));
                    _changeBuffer.AddComponent(iterator.BatchIndex, iterator.Entity, new DelayedDestroy {timeLeft = 2, undergroundMoveVelocity = 3});

                    if (iterator.IsEnemy)
                    {
                        _enemyDeathsCounterParallel.Increment();
                    }
                }
                else if (iterator.IsDead || (iterator.HealthRO.Has && iterator.HealthRO.Value.currentHealth <= 0))
                {
                    DoStandUp(ref iterator);
                }
                else if ((!cell.IsAllBitSet(GlobalMapCellFlags.Water) && !cell.IsAllBitSet(GlobalMapCellFlags.Walkable)) && noRegion
                         || iterator.ExplodedRW.Value.Delay <= 0)
                {
                    SetAnimation(ref iterator, AnimationType.Idle1);
                    DoStandUp(ref iterator);

                    if (iterator.IsUnemployed)
                    {
                        _gameStateArchetypesStorageRO.UpdateGameState(iterator.BatchIndex, _changeBuffer, GameStateUpdateTaskType.Population);
                    }
                }
                
                // Counted down every frame whichever branch ran, even when Exploded is about to be
                // removed. Example: Delay 0.5 with 0.02 s frames reaches zero after about 25
                // frames, and the next frame takes the stand-up branch unless an earlier branch
                // already has.
                var exploded = iterator.ExplodedRW.Value;
                exploded.Delay -= _deltaTime;
                iterator.ExplodedRW.Value = exploded;
            }

            private void ProcessFly(ref BatchIterator iterator)
            {
                // Exact inverse of the flight test in ProcessFallen.
                if (iterator.TranslationRW.Value.Value.y <= iterator.FallLimit || !iterator.IsExplodedInFly)
                {
                    return;
                }
                
                var translation = iterator.TranslationRW.Value;
                var exploded = iterator.ExplodedRW.Value;
                var rotation = iterator.RotationRW.Value;
                
                // Displacement is scaled by the fly-speed multiplier, then clamped to 0.01 inside
                // the playable half-size so the body stays on the map.
                var position = translation.Value + exploded.Velocity * _deltaTime * _flySpeedMultiplierValue;
                position = clamp(position, -_globalMapRO.PlayableMapRealSizeHalf+0.01f, _globalMapRO.PlayableMapRealSizeHalf-0.01f);
                // Exploded.Rotation is a spin rate in degrees per second applied in local ZXY
                // order; trees spin at 30 per cent of it.
                var quat = math.mul(rotation.Value, quaternion.Euler(radians(exploded.Rotation * _deltaTime*(iterator.IsTree ? 0.3f : 1)), RotationOrder.ZXY));
                
                // Computed from the velocity before any collision and written last, so it replaces
                // the y of a deflected velocity. Example: vy 5, gravity -10, dt 0.02 and
                // multiplier 1 give 4.8.
                float velocityY = exploded.Velocity.y + _gravityValue * _deltaTime * _flySpeedMultiplierValue;
                // Only regular bodies collide, swept from the previous position to the clamped new
                // one.
                if (!iterator.IsEnemyCitizen && !iterator.IsBoid && !iterator.IsTree &&
                    HitProjectileObstacle(_projectileObstaclesMapRO, translation.Value, position, out var intersection, out var normal))
                {
                    // Placed 0.2 along the surface normal from the hit point.
                    position = intersection+normal*0.2f;
                    var length = math.length(exploded.Velocity);
                    // Turns the speed along the surface, within the plane of up and the normal.
                    // Example: for a wall with normal (1,0,0), cross(up,n) = (0,0,-1), and
                    // crossing that with n gives (0,-1,0), straight down the wall. A normal equal
                    // to up gives zero, which stops horizontal motion.
                    exploded.Velocity = math.normalizesafe(math.cross(math.cross(math.up(),normal),normal))*length;
                }
                translation.Value = position;
                rotation.Value = quat;
                exploded.Velocity.y = velocityY;
                iterator.TranslationRW.Value = translation;
                iterator.ExplodedRW.Value = exploded;
                iterator.RotationRW.Value = rotation;
            }
            
            private void SetAnimation(ref BatchIterator iterator, AnimationType type)
            {
                // Taken by reference so the write lands in the chunk through the iterator's
                // accessor.
                ref var mmAnimationPropertyType = ref iterator.MmAnimationPropertyTypeRW;

                // Bodies without the animation component are skipped, and an unchanged value is
                // not rewritten.
                if (!mmAnimationPropertyType.Has || mmAnimationPropertyType.Value.Value == (int)type)
                {
                    return;
                }
                var animationType = mmAnimationPropertyType.Value;
                animationType.Value = (int)type;
                mmAnimationPropertyType.Value = animationType;
            }

            private void DoStandUp(ref BatchIterator iterator)
            {
                // Previous frame's world forward with its height removed. LookRotationSafe is used
                // because the flattened vector is zero when forward was vertical.
                var forward = iterator.LocalToWorldRO.Value.Forward;
                forward.y = 0;
                forward = normalizesafe(forward);
                var translation = iterator.TranslationRW.Value;
                var rotation = iterator.RotationRW.Value;
                rotation.Value = quaternion.LookRotationSafe(forward, math.up());
                // Stands the body on y = 0; at playback it leaves the exploded query.
                translation.Value.y = 0;
                iterator.TranslationRW.Value = translation;
                iterator.RotationRW.Value = rotation;
                _changeBuffer.RemoveComponent<Exploded>(iterator.BatchIndex, iterator.Entity);
            }

            private bool HitProjectileObstacle(SpatialSearchMap projectileObstaclesMapRO, float3 previousFramePosition, float3 currentFramePosition, out float3 intersection, out float3 normal)
            {
                // NaN outputs stand for "no hit"; ProcessFly reads them only when true is
                // returned.
                normal = float.NaN;
                intersection = float.NaN;
                // Walks the grid cells that the segment crosses on the XZ plane. Traversal state
                // is per worker thread, so parallel batches do not share it.
                projectileObstaclesMapRO.BeginTraversLineParallel(previousFramePosition.xz, currentFramePosition.xz, _nativeThreadIndex);
                while (projectileObstaclesMapRO.TraversLineParallel(out var isPartialLine, _nativeThreadIndex))
                {
                    Entity nextEntity = projectileObstaclesMapRO.GetCurrentEntityTraversParallel(_nativeThreadIndex);
                    // Cells the traversal reports as partial are skipped.
                    if (isPartialLine)
                    {
                        continue;
                    }
                    // Empty slots, and entities lacking obstacle data or a world matrix, are
                    // ignored.
                    if (nextEntity == default)
                    {
                        continue;
                    }
                    if (!_projectileObstacleBaseDataRO.HasComponent(nextEntity))
                    {
                        continue;
                    }
                    if (!_localToWorldDataRO.HasComponent(nextEntity))
                    {
                        continue;
                    }
                    
                    ProjectileObstacleBase currentBase = _projectileObstacleBaseDataRO[nextEntity];
                    LocalToWorld currentPosition = _localToWorldDataRO[nextEntity];
                    // Disabled obstacles let the body pass through.
                    if (!currentBase.enabled)
                    {
                        continue;
                    }
                    
                    // Tests the swept 3D segment against this obstacle. It writes intersection and
                    // normal even when the next check rejects the hit.
                    if (currentBase.IntersectFrustum(currentPosition, previousFramePosition, 
                            currentFramePosition, out intersection, out normal, true))
                    {
                        // Obstacles whose parent is still under construction do not stop the body;
                        // the search continues with later entries.
                        if (_parentDataRO.HasComponent(nextEntity) && _inConstructionDataRO.HasComponent(_parentDataRO[nextEntity].Value))
                        {
                            continue;
                        }
                        
                        // The first accepted hit in traversal order wins.
                        return true;
                    }
                }
                return false;
            }
            
            /// <summary>
            /// Per-batch cursor. Tag flags are read once from the chunk, and the entity and
            /// component accessors follow the batch position as Next advances.
            /// </summary>
            private struct BatchIterator
            {
                private ChunkBatch _batch;

                public readonly bool IsTree;
                public readonly bool IsBoid;
                public readonly bool IsEnemyCitizen;
                public readonly bool IsUnit;
                public readonly bool IsDead;
                public readonly bool IsEnemy;
                public readonly bool IsStatic;
                public readonly bool IsExplodedInFly;
                public readonly bool IsUnemployed;
                /// <summary>
                /// Height at or below which a body counts as landed.
                /// </summary>
                public readonly float FallLimit;

                public readonly ChunkEntity Entity;
                public ChunkComponent<LocalToWorld> LocalToWorldRO;
                /// <summary>
                /// Optional accessors: Has is false when the chunk lacks the component, and the
                /// code checks it before reading Health or the animation.
                /// </summary>
                public ChunkComponent<Health> HealthRO;
                public ChunkComponent<MmAnimationPropertyType> MmAnimationPropertyTypeRW;
                public ChunkComponent<Translation> TranslationRW;
                public ChunkComponent<Rotation> RotationRW;
                public ChunkComponent<Exploded> ExplodedRW;

                public int BatchIndex => _batch.BatchIndex;

                public BatchIterator(ref ExplodedTrackJob job, ArchetypeChunk batchInChunk, int batchIndex)
                {
                    _batch = new ChunkBatch(batchInChunk, batchIndex);
                    
                    IsTree = batchInChunk.Has(job._treeHandleRO);
                    IsEnemyCitizen = batchInChunk.Has(job._enemyCitizenHandleRO);
                    IsBoid = batchInChunk.Has(job._boidHandleRO);
                    IsDead = batchInChunk.Has(job._deadHandleRO);
                    IsEnemy = batchInChunk.Has(job._enemyHandleRO);
                    IsStatic = batchInChunk.Has(job._staticHandleRO);
                    IsUnit = batchInChunk.Has(job._unitHandleRO);
                    IsExplodedInFly = batchInChunk.Has(job._explodedInFlyHandleRO);
                    IsUnemployed = batchInChunk.Has(job._unemployedHandleRO);
                    Entity = new ChunkEntity(_batch, job._entityTypeHandleRO);
                    LocalToWorldRO = new ChunkComponent<LocalToWorld>(_batch, job._localToWorldHandleRO);
                    HealthRO = new ChunkComponent<Health>(_batch, job._healthHandleRO);
                    MmAnimationPropertyTypeRW = new ChunkComponent<MmAnimationPropertyType>(_batch, job._mmAnimationPropertyTypeHandleRW);
                    TranslationRW = new ChunkComponent<Translation>(_batch, job._translationHandleRW);
                    RotationRW = new ChunkComponent<Rotation>(_batch, job._rotationHandleRW);
                    ExplodedRW = new ChunkComponent<Exploded>(_batch, job._explodedHandleRW);
                    
                    // Trees may sink to -3 before they count as landed; other bodies only to -0.1.
                    FallLimit = IsTree ? -3f : -0.1f;
                }
                
                /// <summary>
                /// Advances to the batch's next entity and returns false once the batch is
                /// exhausted.
                /// </summary>
                public bool Next()
                {
                    return _batch.Next();
                }
            }
        }
        
        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var projectileObstaclesMap = _projectileObstaclesMap;
            // Waits for writers of the friendly global map before it is read here and in the job.
            // AddReadDependency on both exit paths registers this system's reads.
            Dependency = this.GetReadDependency<GlobalMapFriendlySingleton>(Dependency);
            
            var globalMapFriendly = this.GetContainer<GlobalMap, GlobalMapFriendlySingleton>();
            var globalMapEnemy = this.GetContainer<GlobalMap, GlobalMapEnemySingleton>();
            
            // Obstacle bounds are repopulated only when either global map reports updates;
            // otherwise the existing map is reused.
            bool importantMapUpdate = globalMapFriendly.HasUpdates || globalMapEnemy.HasUpdates;
            if (importantMapUpdate)
            {
                Dependency = projectileObstaclesMap.PopulateSpatialMapBounds(this, Dependency, LastSystemVersion, _projectileObstaclesMapUtility);
            }

            // Stuck-tag cleanup is queued even when no exploded entities exist.
            if (!_explodedInFlyStuckQuery.IsEmptyIgnoreFilter)
            {
                ChangeCommandBuffer.RemoveComponentForEntityQuery<ExplodedInFly>(_explodedInFlyStuckQuery);
            }
            
            // Nothing to simulate, but the read dependency is still registered before returning.
            if(_explodedQuery.IsEmptyIgnoreFilter)
            {
                this.AddReadDependency<GlobalMapFriendlySingleton>(Dependency);
                return;
            }

            // Adds the drowned-enemy count from jobs of earlier updates, then resets the counter.
            // Example: a singleton at 5 and a count of 3 become 8. While no exploded entities
            // exist this step is skipped and the count waits.
            if (_enemyDeathsCounter.Count > 0)
            {
                var prevCount = GetSingleton<KilledEnemiesCounterSingleton>().value;
                SetSingleton(new KilledEnemiesCounterSingleton{value = prevCount+_enemyDeathsCounter.Count});
                _enemyDeathsCounter.Count = 0;
            }
            
            // Scheduled after map population, so the job walks the freshly populated map.
            Dependency = ExplodedTrackJob.ScheduleParallel(this, _explodedQuery, Dependency, ChangeCommandBuffer.AsParallelWriter(), _enemyDeathsCounter.AsParallelWriter(), projectileObstaclesMap);
            
            this.AddReadDependency<GlobalMapFriendlySingleton>(Dependency);
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // The counter is freed only if it was allocated; the map and its utility use their own
            // SafeDispose.
            if (_enemyDeathsCounter.IsCreated)
            {
                _enemyDeathsCounter.Dispose();
            }

            _projectileObstaclesMap.SafeDispose();
            _projectileObstaclesMapUtility.SafeDispose();
        }
    }
}
