/*
 * Picks up resource, mission and heal pickables that friendly units touch, and spawns new
 * pickables from drop requests. Each update first schedules PickableSpawnJob, which turns
 * ManaDropRequest entities into instantiated pickables, then PickupResourceJob, which tests every
 * live pickable against nearby units from the unit cache. Pickups add resources to a shared change
 * tracker between the begin-update and end-update resource steps, and record position anchors in a
 * persistent list. ProcessPickableViewCommandJob then matches those anchors against the applied
 * change result and emits PickableViewEvent entities. All structural changes go through command
 * buffers taken from the Context.
 */
using Attributes;
using Audio;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using ScriptableObjectDefinitions.Structs;
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using static Components.SingletonComponents.PrefabsMapSingleton;

using Utility;
using Utility.NativeContainers;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;
using Random = Unity.Mathematics.Random;
using Systems.ComponentSystemGroups;
using static Components.RawComponents.PickableResourceType;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems
{
    /// <summary>
    /// Updates after the path-finding group in frame order. It owns three persistent native
    /// containers that carry pickup data from the pickup job to the view-event job within one
    /// update.
    /// </summary>
    [UpdateAfter(typeof(PathFindingGroup))]
    public class PickableResourceSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Pickables still in play: Translation and PickableResource are required, at least one of
        /// MissionPickable, PriceBase or PickableResourceCustomValue must be present, and
        /// DelayedDestroy must be absent, so a pickable that has been collected drops out once its
        /// DelayedDestroy is played back.
        /// </summary>
        private EntityQuery _pickableResourceQuery;
        /// <summary>
        /// Matches pending ManaDropRequest entities; they are destroyed after each spawn pass.
        /// </summary>
        private EntityQuery _manaDropRequestQuery;

        /// <summary>
        /// Archetype with only PickableViewEvent, created once so the view job can create event
        /// entities in a single command.
        /// </summary>
        private EntityArchetype _viewEventArchetype;

        /// <summary>
        /// One anchor for each resource pickup in the current update; filled by PickupResourceJob,
        /// read and cleared by ProcessPickableViewCommandJob.
        /// </summary>
        private NativeList<PickableAnchor> _resourceAnchors;
        /// <summary>
        /// Applied change per resource type, passed to the end-update resource step and then split
        /// across the anchors by the view job.
        /// </summary>
        private NativeReference<ResourceChangeResult> _resourcesChangeResult;
        /// <summary>
        /// Running total of resources collected in this update; reset before each pickup pass.
        /// </summary>
        private NativeReference<ResourcesChangeTracker> _resourcesContainer;

        /// <summary>
        /// Carries the system and its change and destroy command buffers to the static Schedule
        /// methods of the three jobs.
        /// </summary>
        internal class Context : SystemJobContext<PickableResourceSystem>
        {
            public Context(PickableResourceSystem system) : base(system, system.ChangeCommandBuffer, system.DestroyCommandBuffer)
            {
            }
        }

        /// <summary>
        /// Builds both queries, makes the system wait until its required singletons exist, and
        /// allocates the persistent containers that OnDestroy releases.
        /// </summary>
        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            base.OnCreateSimulation();

            _manaDropRequestQuery = GetEntityQuery(typeof(ManaDropRequest));
            var groupQueryBuilder = new QueryBuilder();
            // Every component in the query is read-only, so the job declares no write access to
            // pickable chunks; all changes go through the command buffer.
            _pickableResourceQuery = GetEntityQuery(groupQueryBuilder.
                                                    All<Translation, PickableResource>(true).
                                                    Any<MissionPickable, PriceBase, PickableResourceCustomValue>(true).
                                                    None<DelayedDestroy>(true).
                                                    GetDesc());

            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<GlobalMapFriendlySingleton>();
            RequireSingletonForUpdate<PrefabsMapSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSouls>();

            // Created here rather than per update because the archetype is reused for every view
            // event.
            _viewEventArchetype = EntityManager.CreateArchetype(typeof(PickableViewEvent));

            _resourceAnchors = new NativeList<PickableAnchor>(Allocator.Persistent);
            _resourcesChangeResult = new NativeReference<ResourceChangeResult>(Allocator.Persistent);
            _resourcesContainer = new NativeReference<ResourcesChangeTracker>(Allocator.Persistent);
        }

        /// <summary>
        /// The IsCreated checks keep disposal from failing if creation never ran.
        /// </summary>
        protected override void OnDestroy()
        {
            if (_resourceAnchors.IsCreated)
                _resourceAnchors.Dispose();
            if (_resourcesChangeResult.IsCreated)
                _resourcesChangeResult.Dispose();
            if (_resourcesContainer.IsCreated)
                _resourcesContainer.Dispose();
        }

        /// <summary>
        /// The order matters: spawns are scheduled first and the pickup job is chained on their
        /// handle. Spawned pickables exist only as commands until the buffer plays back, so they
        /// can be collected no earlier than a later update.
        /// </summary>
        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var context = new Context(this);

            Dependency = PickableSpawnJob.Schedule(context, Dependency);
            Dependency = PickupResourceJob.Schedule(context, Dependency);
        }

        /// <summary>
        /// Runs single-threaded through Schedule, so batches are processed one after another and
        /// the shared tracker and anchor list are not written concurrently.
        /// </summary>
        [BurstCompile]
        internal struct PickupResourceJob : IJobEntityBatch
        {
            /// <summary>
            /// Session time copied in at schedule time; stamped into ShaderStartTime and the
            /// animation time component of collected pickables.
            /// </summary>
            [ReadOnly] private float _elapsed;
            [ReadOnly] private UniformSpace _space;
            /// <summary>
            /// The unit cache as three views: a uniform grid space, cell buckets of cache indices,
            /// and the cache that maps an index to a unit entity.
            /// </summary>
            [ReadOnly] private NativeIndexedList<Entity> _unitCache;
            [ReadOnly] private NativeUniformMultiBoundLayout _unitBound;
            /// <summary>
            /// Maps prefab id to prefab entity; used to look up the post-pickup effect prefab.
            /// </summary>
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabMap;
            /// <summary>
            /// Used to queue a resources game-state update each time resources are collected.
            /// </summary>
            [ReadOnly] private GameStateSystems.GameStateArchetypesStorage _gameStateArchetypesStorage;
            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [ReadOnly] private BufferTypeHandle<LinkedEntityGroup> _linkedEntityGroupHandle;
            [ReadOnly] private ComponentTypeHandle<ObjectId> _objectIdHandle;
            [ReadOnly] private ComponentTypeHandle<PriceBase> _priceBaseHandle;
            [ReadOnly] private ComponentTypeHandle<HealPickable> _healPickableHandle;
            [ReadOnly] private ComponentTypeHandle<PickableResourceCustomValue> _pickableResourceCustomValueHandle;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandle;
            [ReadOnly] private ComponentTypeHandle<MissionPickable> _missionPickableHandle;
            [ReadOnly] private ComponentTypeHandle<PickableResource> _pickableResourceHandle;
            [ReadOnly] private ComponentTypeHandle<MmAnimationPropertyTime> _mmAnimationPropertyTimeHandle;
            [ReadOnly] private ComponentTypeHandle<MmAnimationPropertyType> _mmAnimationPropertyTypeHandle;
            /// <summary>
            /// Lookups on arbitrary entities: unit state for eligibility checks, linked groups of
            /// effect prefabs, and obstacle markers on linked children.
            /// </summary>
            [ReadOnly] private BufferFromEntity<LinkedEntityGroup> _linkedEntityGroupData;
            [ReadOnly] private ComponentDataFromEntity<Enemy> _enemy;
            [ReadOnly] private ComponentDataFromEntity<UnitBase> _unitBase;
            [ReadOnly] private ComponentDataFromEntity<PickupTarget> _pickupTarget;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translation;
            [ReadOnly] private ComponentDataFromEntity<Exploded> _exploded;
            [ReadOnly] private ComponentDataFromEntity<Dead> _dead;
            [ReadOnly] private ComponentDataFromEntity<DelayedDestroy> _delayedDestroy;
            [ReadOnly] private ComponentDataFromEntity<Health> _health;
            [ReadOnly] private ComponentDataFromEntity<UnitSizeBase> _unitSizeBase;
            [ReadOnly] private ComponentDataFromEntity<CollisionObstacleBase> _collisionObstacleBase;
            /// <summary>
            /// Computed on the main thread at schedule time, so the job only sees a flag and queues
            /// a trigger entity.
            /// </summary>
            [ReadOnly] private bool _doGoldPickupAchievement;
            [ReadOnly] private bool _doBasaltPickupAchievement;

            /// <summary>
            /// Shared containers written from inside the job; the parallel-for restriction is
            /// lifted on them.
            /// </summary>
            [NativeDisableParallelForRestriction] private NativeList<PickableAnchor> _resourceAnchors;
            [NativeDisableParallelForRestriction] private NativeReference<ResourcesChangeTracker> _resourcesContainer;

            /// <summary>
            /// The system's change buffer; every pickup effect, destroy timer and event entity is
            /// recorded here.
            /// </summary>
            [WriteOnly] private EntityCommandBuffer _ecb;

            /// <summary>
            /// Chains the whole pickup pipeline: begin resource update, this job, end resource
            /// update, then the view-event job. It returns the input handle untouched when there
            /// are no pickables, so none of those steps run.
            /// </summary>
            public static JobHandle Schedule(Context context, JobHandle jobHandle)
            {
                var system = context.System;

                if (system._pickableResourceQuery.IsEmptyIgnoreFilter)
                    return jobHandle;

                // Cleared on the main thread before scheduling so anchors from an earlier update
                // cannot reach this update's view events.
                context.System._resourceAnchors.Clear();
                context.System._resourcesChangeResult.Value = default;

                var resourcesContainer = system._resourcesContainer;
                // The unit cache singleton supplies the grid and bucket data used for the
                // proximity search.
                var unitContainer = system.GetSingleton<UnitCacheSingleton>().Container;

                var settings = system.GetSingleton<CurrentSettingsSingleton>();

                // Each achievement flag is true only when achievements are allowed, the mission id
                // equals one of two fixed values, the store integration reports ready, and the
                // named achievement is not already unlocked.
                var job = new PickupResourceJob
                {
                    _elapsed = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,

                    _space = unitContainer.UnitSpace,
                    _unitCache = unitContainer.Cache,
                    _unitBound = unitContainer.MultiBoundLayout,

                    _prefabMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap,

                    _gameStateArchetypesStorage = GameStateSystems.GameStateUpdateTasksUtility.GetArchetypeStorage(),

                    _entityTypeHandle = system.GetEntityTypeHandle(),
                    _linkedEntityGroupHandle = system.GetBufferTypeHandle<LinkedEntityGroup>(true),
                    _objectIdHandle = system.GetComponentTypeHandle<ObjectId>(true),
                    _priceBaseHandle = system.GetComponentTypeHandle<PriceBase>(true),
                    _healPickableHandle = system.GetComponentTypeHandle<HealPickable>(true),
                    _pickableResourceCustomValueHandle = system.GetComponentTypeHandle<PickableResourceCustomValue>(true),
                    _translationHandle = system.GetComponentTypeHandle<Translation>(true),
                    _missionPickableHandle = system.GetComponentTypeHandle<MissionPickable>(true),
                    _pickableResourceHandle = system.GetComponentTypeHandle<PickableResource>(true),
                    _mmAnimationPropertyTimeHandle = system.GetComponentTypeHandle<MmAnimationPropertyTime>(true),
                    _mmAnimationPropertyTypeHandle = system.GetComponentTypeHandle<MmAnimationPropertyType>(true),

                    _linkedEntityGroupData = system.GetBufferFromEntity<LinkedEntityGroup>(true),
                    _enemy = system.GetComponentDataFromEntity<Enemy>(true),
                    _unitBase = system.GetComponentDataFromEntity<UnitBase>(true),
                    _pickupTarget = system.GetComponentDataFromEntity<PickupTarget>(true),
                    _translation = system.GetComponentDataFromEntity<Translation>(true),
                    _exploded = system.GetComponentDataFromEntity<Exploded>(true),
                    _dead = system.GetComponentDataFromEntity<Dead>(true),
                    _delayedDestroy = system.GetComponentDataFromEntity<DelayedDestroy>(true),
                    _health = system.GetComponentDataFromEntity<Health>(true),
                    _unitSizeBase = system.GetComponentDataFromEntity<UnitSizeBase>(true),
                    _collisionObstacleBase = system.GetComponentDataFromEntity<CollisionObstacleBase>(true),

                    _resourceAnchors = system._resourceAnchors,

                    _doGoldPickupAchievement = settings.missionConfiguration.AchievementsAllowed &&
                                               (settings.missionConfiguration.missionId == 57808652 ||
                                                settings.missionConfiguration.missionId == 1740925034) &&
                                               Door407.Integrations.Runtime.StoreAPI.IntegrationEnabledAndReady &&
                                               !Door407.Integrations.Runtime.StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_GOLD_PICKED"),

                    _doBasaltPickupAchievement = settings.missionConfiguration.AchievementsAllowed &&
                                                 (settings.missionConfiguration.missionId == -683937258 ||
                                                  settings.missionConfiguration.missionId == -554986417) &&
                                                 Door407.Integrations.Runtime.StoreAPI.IntegrationEnabledAndReady &&
                                                 !Door407.Integrations.Runtime.StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_BASALT_PICKED"),

                    _resourcesContainer = resourcesContainer,

                    _ecb = context.ChangeEcb
                };

                // The tracker starts each update empty, so it holds only what this update
                // collects.
                resourcesContainer.Value = default;

                // Waits for earlier writers of the unit cache before the job reads it.
                jobHandle = system.GetReadDependency<UnitCacheSingleton>(jobHandle);

                // The begin step is scheduled with the same tracker reference the job writes to,
                // so it runs before any pickup adds to it.
                jobHandle = ResourceUtility.ScheduleBeginUpdateResource(system, resourcesContainer, jobHandle);
                jobHandle = job.Schedule(system._pickableResourceQuery, jobHandle);
                // Registers this job as a reader, so later writers of the unit cache wait for it.
                system.AddReadDependency<UnitCacheSingleton>(jobHandle);
                // Runs after the job so the tracker holds every pickup of this update; it receives
                // the change-result reference that the view job reads next.
                jobHandle = ResourceUtility.ScheduleEndUpdateResource(system, resourcesContainer, context.System._resourcesChangeResult, context.ChangeEcb, jobHandle);

                // Chained last because it needs both the anchors from the job and the change
                // result from the end step.
                jobHandle = ProcessPickableViewCommandJob.Schedule(context, jobHandle);

                return jobHandle;
            }

            /// <summary>
            /// Copies the tracker out of the NativeReference, lets every pickable in the batch add
            /// to it, then writes it back once.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var resourcesContainer = _resourcesContainer.Value;
                var iterator = new BatchIterator(this, batchInChunk, batchIndex);
                while (iterator.Next())
                {
                    ProcessPickable(ref iterator, ref resourcesContainer);
                }
                // Without this write-back, everything collected in the batch would be lost,
                // because the loop only changes the local copy.
                _resourcesContainer.Value = resourcesContainer;
            }

            private bool VerifyPickable(ref BatchIterator iterator)
            {
                var pickableEntity = iterator.Entity.Value;

                var result = true;
                if (!iterator.Translation.Has)
                {
                    Debug.LogError($"Missing 'Translation' component for pickable '{pickableEntity.Index}:{pickableEntity.Version}'.");
                    result = false;
                }
                if (!iterator.PickableResource.Has)
                {
                    Debug.LogError($"Missing 'PickableResource' component for pickable '{pickableEntity.Index}:{pickableEntity.Version}'.");
                    result = false;
                }
                return result;
            }

            /// <summary>
            /// A unit may collect only when it is not an Enemy, has UnitBase, Translation and
            /// UnitSizeBase, and is not exploded, dead, pending destruction or at zero or less
            /// health. Pickables flagged allowOnlyForcePickup also require the unit's PickupTarget
            /// to name this pickable.
            /// </summary>
            private bool CheckUnit(Entity unit, Entity pickableEntity, PickableResourceBase pickable)
            {
                if (_enemy.HasComponent(unit))
                    return false;
                if (!_unitBase.HasComponent(unit))
                    return false;
                if (!_translation.HasComponent(unit) ||
                    !_unitSizeBase.HasComponent(unit))
                    return false;
                // A unit without Health passes this check; only a present Health with
                // currentHealth at or below zero rejects it.
                if (_exploded.HasComponent(unit) ||
                    _dead.HasComponent(unit) ||
                    _delayedDestroy.HasComponent(unit) ||
                    (_health.HasComponent(unit) && _health[unit].currentHealth <= 0))
                    return false;

                // Force-only pickables ignore units that merely touch them.
                if (pickable.allowOnlyForcePickup)
                    if (!_pickupTarget.HasComponent(unit) || _pickupTarget[unit].target != pickableEntity)
                        return false;

                return true;
            }

            /// <summary>
            /// Searches the grid cells under the pickable's collision circle for the first eligible
            /// unit whose circle overlaps it, applies the matching pickup, finalizes, and returns.
            /// Each pickable is therefore collected by at most one unit per update.
            /// </summary>
            private void ProcessPickable(ref BatchIterator iterator, ref ResourcesChangeTracker resourcesContainer)
            {
                var pickable = iterator.PickableResource.Value;
                var blob = pickable.Blob.Value;

                var translation = iterator.Translation.Value;
                // The search is 2D on the ground plane, so only x and z are used.
                float2 position = translation.Value.xz;
                var range = blob.CollisionRadius;
                // Turns the world circle into a range of grid cells to visit; cells outside the
                // grid are skipped below.
                var bound = _space.WorldToLocalBound(position, range);
                var unitIterator = new UniformSpaceIterator(bound);

                while (unitIterator.Next(out int2 local))
                {
                    if (!_space.IsInSpace(local))
                        continue;

                    var index = _space.LocalToIndex(local);
                    // Each bucket holds unit cache indices for one cell; an uncreated or empty
                    // bucket has no units to test.
                    var currentBucket = _unitBound.AsNativeArray(index);
                    if (!currentBucket.IsCreated || currentBucket.Length <= 0)
                        continue;

                    for (var i = 0; i < currentBucket.Length; i++)
                    {
                        var unitEntity = _unitCache[currentBucket[i]];

                        // translation is reused for the unit's position below; the pickable's
                        // position was already copied into position.
                        if (!CheckUnit(unitEntity, iterator.Entity, blob))
                            continue;

                        translation = _translation[unitEntity];
                        float2 unitPosition = translation.Value.xz;
                        var unitSizeBase = _unitSizeBase[unitEntity];
                        var unitRadius = unitSizeBase.value.Value.radius;
                        // Overlap uses the pickable's collision radius and the unit's radius, so
                        // large units collect from farther away. For example, a radius of 1 and a
                        // unit radius of 0.5 give a contact distance of about 1.5.
                        if (UtilityMethods.CircleCircleCollision(position, unitPosition, range, unitRadius, out _, out _))
                        {
                            // Only one handler runs, by priority: mission, then heal, then custom
                            // value, then PriceBase. A pickable with both a custom value and a
                            // PriceBase therefore uses the custom value.
                            if (iterator.MissionPickable.Has)
                                PickupMission(ref iterator);
                            else if (iterator.HealPickable.Has)
                                PickupHeal(ref iterator, unitEntity);
                            else if (iterator.PickableResourceCustomValue.Has)
                                PickupResourceCustom(ref iterator, ref resourcesContainer);
                            else if (iterator.PriceBase.Has)
                                PickupResourceDefault(ref iterator, ref resourcesContainer);
                            else
                                Debug.LogError($"Missing process for pickable '{iterator.Entity.Value.Index}:{iterator.Entity.Value.Version}'.");

                            // Runs even when no handler matched, so the pickable is still marked
                            // for destruction after the error is logged.
                            FinalizePickable(ref iterator);
                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// Emits a MissionPickableEvent with the pickable's object id and a count: the custom
            /// value's count if present, otherwise 1. It returns early with no event or destroy
            /// timer set by this method when ObjectId is absent.
            /// </summary>
            private void PickupMission(ref BatchIterator iterator)
            {
                if (!iterator.ObjectId.Has)
                {
                    var entity = iterator.Entity.Value;
                    Debug.LogError($"Mission object id for mission pickable '{entity.Index}:{entity.Version}'.");
                    return;
                }

                // Queues a trigger entity for the basalt achievement whenever this flag was set at
                // schedule time.
                if (_doBasaltPickupAchievement)
                {
                    var achievementTriggerEntity = _ecb.CreateEntity();
                    _ecb.AddComponent<BasaltPickedAchievementTrigger>(achievementTriggerEntity);
                }

                var entityEvent = _ecb.CreateEntity();
                if (iterator.PickableResourceCustomValue.Has)
                {
                    _ecb.AddComponent<MissionPickableEvent>(entityEvent, new MissionPickableEvent
                    {
                        objectId = iterator.ObjectId.Value.value,
                        count = iterator.PickableResourceCustomValue.Value.count
                    });
                }
                else
                {
                    _ecb.AddComponent<MissionPickableEvent>(entityEvent, new MissionPickableEvent
                    {
                        objectId = iterator.ObjectId.Value.value,
                        count = 1
                    });
                }

                // Plays the crystal pick-up one-shot on the pickable entity itself.
                _ecb.AddComponent(iterator.Entity, new OneShotEventTask
                {
                    type = MapOneShotEventType.CrystalPickUp
                });
            }

            /// <summary>
            /// Heals the collecting unit instead of adding resources, so no anchor or view event is
            /// produced.
            /// </summary>
            private void PickupHeal(ref BatchIterator iterator, Entity healTarget)
            {
                _ecb.AddComponent(iterator.Entity, new OneShotEventTask
                {
                    type = MapOneShotEventType.CrystalPickUp
                });

                var request = _ecb.CreateEntity();
                // A source-less health change of 999999 on the collecting unit.
                _ecb.AddComponent(request, HealthChangeRequest.ApplyWithoutSource(999999, healTarget, HealthRequestFlags.None));
            }

            /// <summary>
            /// Reads the price through PriceBase.Value(false) and hands it to the shared resource
            /// path.
            /// </summary>
            private void PickupResourceDefault(ref BatchIterator iterator, ref ResourcesChangeTracker resourcesContainer)
            {
                var resource = iterator.PriceBase.Value.Value(false);
                PickupResource(ref iterator, ref resourcesContainer, resource);
            }

            private void PickupResourceCustom(ref BatchIterator iterator, ref ResourcesChangeTracker resourcesContainer)
            {
                // The custom value is converted to PriceBaseData so both resource paths share one
                // code path.
                var resource = (PriceBaseData) iterator.PickableResourceCustomValue.Value;
                PickupResource(ref iterator, ref resourcesContainer, resource);
            }

            /// <summary>
            /// Adds the price to this update's tracker, chooses the pickup sound, queues a
            /// resources game-state update, and records an anchor for the view event if any priced
            /// resource is positive.
            /// </summary>
            private void PickupResource(ref BatchIterator iterator, ref ResourcesChangeTracker resourcesContainer, PriceBaseData resource)
            {
                // Only prices with money trigger the gold achievement.
                if (_doGoldPickupAchievement && resource.moneyPrice > 0)
                {
                    var achievementTriggerEntity = _ecb.CreateEntity();
                    _ecb.AddComponent<GoldPickedAchievementTrigger>(achievementTriggerEntity);
                }

                resourcesContainer.AddToCurrent(resource);

                // A positive soulsPrice plays the crystal sound; any other price plays the
                // resource sound.
                var oneShotAudioType = resource.soulsPrice > 0 ? MapOneShotEventType.CrystalPickUp : MapOneShotEventType.ResourcePickUp;

                _ecb.AddComponent(iterator.Entity, new OneShotEventTask
                {
                    type = oneShotAudioType
                });

                _gameStateArchetypesStorage.UpdateGameState(_ecb, GameStateSystems.GameStateUpdateTaskType.Resources);

                // Prices whose food, wood, stone, iron and money are all zero yield no anchor, so
                // they produce no view event.
                if (PickableAnchor.Create(iterator.Translation.Value, resource, out var anchor))
                    _resourceAnchors.Add(anchor);
            }

            /// <summary>
            /// Disables obstacles and stamps effect start times on linked children, sets the
            /// animation time once, starts the destroy timer, and spawns the post-pickup effect
            /// prefab if its id is in the prefab map.
            /// </summary>
            private void FinalizePickable(ref BatchIterator iterator)
            {
                var pickable = iterator.PickableResource.Value;
                var blob = pickable.Blob.Value;
                var prefabId = blob.postEffectPrefabId;

                // The loop starts at 1 because element 0 of a LinkedEntityGroup is the root entity
                // itself.
                if (iterator.LinkedEntityGroup.Has)
                {
                    var linkedEntityGroup = iterator.LinkedEntityGroup.Buffer;
                    for (var i = 1; i < linkedEntityGroup.Length; i++)
                    {
                        var lnk = linkedEntityGroup[i];

                        // A child with CollisionObstacleBase is disabled and never gets a shader
                        // time, even when the blob requests spawn times.
                        if (_collisionObstacleBase.HasComponent(lnk.Value))
                            _ecb.AddComponent<InternalDisable>(lnk.Value);
                        else if (blob.sendPickupEffectSpawnTime)
                            _ecb.AddComponent(lnk.Value, new ShaderStartTime
                            {
                                Value = _elapsed
                            });
                    }
                }

                if (iterator.MmAnimationPropertyTime.Has && iterator.MmAnimationPropertyType.Has)
                {
                    var propertyTime = iterator.MmAnimationPropertyTime.Value;
                    var propertyType = iterator.MmAnimationPropertyType.Value;
                    // Time and type are only replaced when the time is not 9, so later calls keep
                    // the first stamp; both components are written back either way.
                    if (propertyTime.Value != 9f)
                    {
                        propertyTime.Value = _elapsed;
                        propertyType.Value = 9f;
                    }
                    _ecb.SetComponent(iterator.Entity, propertyTime);
                    _ecb.SetComponent(iterator.Entity, propertyType);
                }

                // Adding DelayedDestroy also removes the pickable from _pickableResourceQuery on
                // playback, which stops it from being collected again while it waits out
                // pickupTime.
                _ecb.AddComponent(iterator.Entity, new DelayedDestroy
                {
                    timeLeft = blob.pickupTime
                });

                // An id missing from the prefab map means no post effect, and this is not treated
                // as an error.
                if (_prefabMap.ContainsKey(prefabId))
                {
                    var prefab = _prefabMap[prefabId];

                    // These commands change the prefab's own linked entities. Because they are
                    // recorded before Instantiate, the new instance is copied from the already
                    // stamped prefab.
                    if (blob.sendPickupEffectSpawnTime && _linkedEntityGroupData.HasComponent(prefab))
                    {
                        var lnks = _linkedEntityGroupData[prefab];
                        for (var i = 0; i < lnks.Length; i++)
                            _ecb.AddComponent(lnks[i].Value, new ShaderStartTime
                            {
                                Value = _elapsed
                            });
                    }

                    // The effect is placed at the pickable's x and z with the blob's
                    // postEffectYOffset as height, and removed after postEffectTime.
                    var instanceEntity = _ecb.Instantiate(prefab);
                    _ecb.SetComponent(instanceEntity, new Translation
                    {
                        Value = iterator.Translation.Value.Value.xz.ToF3(blob.postEffectYOffset)
                    });
                    _ecb.AddComponent(instanceEntity, new DelayedDestroy
                    {
                        timeLeft = blob.postEffectTime
                    });
                }
            }

            /// <summary>
            /// Bundles per-entity accessors built from the job's type handles; after each Next()
            /// they read the current entity, with Has reporting whether the chunk carries that
            /// component.
            /// </summary>
            private struct BatchIterator
            {
                private ChunkBatch _batch;
                public readonly ChunkEntity Entity;
                public readonly ChunkTag<MissionPickable> MissionPickable;
                public readonly ChunkTag<HealPickable> HealPickable;
                public ChunkBuffer<LinkedEntityGroup> LinkedEntityGroup;
                public ChunkComponent<ObjectId> ObjectId;
                public ChunkComponent<PriceBase> PriceBase;
                public ChunkComponent<PickableResourceCustomValue> PickableResourceCustomValue;
                public ChunkComponent<Translation> Translation;
                public ChunkComponent<PickableResource> PickableResource;
                public ChunkComponent<MmAnimationPropertyTime> MmAnimationPropertyTime;
                public ChunkComponent<MmAnimationPropertyType> MmAnimationPropertyType;

                public BatchIterator(PickupResourceJob job, ArchetypeChunk batchInChunk, int batchIndex)
                {
                    _batch = new ChunkBatch(batchInChunk, batchIndex);

                    Entity = new ChunkEntity(_batch, job._entityTypeHandle);
                    MissionPickable = new ChunkTag<MissionPickable>(_batch, job._missionPickableHandle);
                    HealPickable = new ChunkTag<HealPickable>(_batch, job._healPickableHandle);
                    LinkedEntityGroup = new ChunkBuffer<LinkedEntityGroup>(_batch, job._linkedEntityGroupHandle);
                    ObjectId = new ChunkComponent<ObjectId>(_batch, job._objectIdHandle);
                    PriceBase = new ChunkComponent<PriceBase>(_batch, job._priceBaseHandle);
                    PickableResourceCustomValue = new ChunkComponent<PickableResourceCustomValue>(_batch, job._pickableResourceCustomValueHandle);
                    Translation = new ChunkComponent<Translation>(_batch, job._translationHandle);
                    PickableResource = new ChunkComponent<PickableResource>(_batch, job._pickableResourceHandle);
                    MmAnimationPropertyTime = new ChunkComponent<MmAnimationPropertyTime>(_batch, job._mmAnimationPropertyTimeHandle);
                    MmAnimationPropertyType = new ChunkComponent<MmAnimationPropertyType>(_batch, job._mmAnimationPropertyTypeHandle);
                }

                /// <summary>
                /// Returns false once every entity in the batch has been visited.
                /// </summary>
                public bool Next()
                {
                    return _batch.Next();
                }
            }
        }

        /// <summary>
        /// Turns each ManaDropRequest into zero or more pickable instances using the research spawn
        /// data for the request's object id. Group state persists in the mana counter container
        /// across updates.
        /// </summary>
        [BurstCompile]
        internal struct PickableSpawnJob : IJobEntityBatch
        {
            [ReadOnly] private GlobalMap _globalMap;

            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabMap;

            /// <summary>
            /// Keyed by the requesting object's id; one key can hold several entries, each naming a
            /// different pickable objectId to spawn.
            /// </summary>
            [ReadOnly] private NativeParallelMultiHashMap<int, PickableSpawnData> _spawnMap;

            [ReadOnly] private ComponentTypeHandle<ManaDropRequest> _manaDropRequestTypeHandle;

            /// <summary>
            /// Writable group state keyed by requesting object id, with one entry per spawned
            /// objectId; it carries group progress from one request to the next.
            /// </summary>
            private NativeParallelMultiHashMap<int, ManaDropData> _groupSpawnData;

            /// <summary>
            /// Random source from ThreadRandomSingleton; Execute takes a reference so draws advance
            /// its state.
            /// </summary>
            private ThreadRandom _random;

            [WriteOnly] private EntityCommandBuffer _ecb;

            /// <summary>
            /// Returns without scheduling if no requests exist. Otherwise it takes write access to
            /// the mana counter and read access to the global map and research containers, then
            /// queues destruction of the requests.
            /// </summary>
            public static JobHandle Schedule(Context context, JobHandle jobHandle)
            {
                var query = context.System._manaDropRequestQuery;

                if (query.IsEmptyIgnoreFilter)
                    return jobHandle;

                var job = new PickableSpawnJob
                {
                    _globalMap = context.System.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(),

                    _prefabMap = context.System.GetSingleton<PrefabsMapSingleton>().prefabsMap,

                    _spawnMap = context.System.GetSingleton<ResearchContainerSingleton>().Container.PickableSpawnDataMap,

                    _manaDropRequestTypeHandle = context.System.GetComponentTypeHandle<ManaDropRequest>(true),

                    _groupSpawnData = context.System.GetSingleton<ManaCounterSingleton>().Container.ManaDropMap,

                    _ecb = context.ChangeEcb,

                    _random = context.System.GetSingleton<ThreadRandomSingleton>().Random
                };

                // The group map is mutated in the job, so it takes a write dependency rather than
                // a read dependency.
                jobHandle = context.System.GetWriteDependency<ManaCounterSingleton>(jobHandle);
                jobHandle = context.System.GetReadDependency<GlobalMapFriendlySingleton>(jobHandle);
                jobHandle = context.System.GetReadDependency<ResearchContainerSingleton>(jobHandle);

                jobHandle = job.Schedule(query, jobHandle);

                context.System.AddWriteDependency<ManaCounterSingleton>(jobHandle);
                context.System.AddReadDependency<GlobalMapFriendlySingleton>(jobHandle);
                context.System.AddReadDependency<ResearchContainerSingleton>(jobHandle);

                // Requests are consumed: destruction is queued through the destroy buffer whether
                // or not they produced any pickables.
                context.DestroyEcb.DestroyEntitiesForEntityQuery(query);

                return jobHandle;
            }

            /// <summary>
            /// For each request it walks every spawn entry under its object id, computes a count by
            /// spawn type, and spawns that many instances of the entry's pickable inside the
            /// request's drop bound.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                ref var rnd = ref _random.GetRandomRef();

                var requests = batchInChunk.GetNativeArray(_manaDropRequestTypeHandle);
                for (int i = 0; i < requests.Length; i++)
                {
                    var request = requests[i];

                    // A request with no spawn data is logged and skipped; other requests in the
                    // batch still run.
                    if (!_spawnMap.ContainsKey(request.objectId))
                    {
                        Debug.LogError($"Missing pickable spawn data for object if '{request.objectId}'.");
                        continue;
                    }

                    var success = _spawnMap.TryGetFirstValue(request.objectId, out var spawnData, out var iterator);
                    while (success)
                    {
                        int count = 0;

                        switch (spawnData.spawnType)
                        {
                            case EnumsStorage.PickableSpawnType.Random:
                                count = RandomProcess(spawnData, ref rnd);
                                break;

                            case EnumsStorage.PickableSpawnType.GroupRandom:
                                count = RandomGroupProcess(request.objectId, spawnData, ref rnd);
                                break;

                            // The iterator is advanced before continue, otherwise the loop would
                            // revisit the same unsupported entry forever.
                            default:
                                Debug.LogError($"Spawn type '{(int)spawnData.spawnType}' is not supported.");
                                success = _spawnMap.TryGetNextValue(out spawnData, ref iterator);
                                continue;
                        }

                        // A count of 0 spawns nothing.
                        SpawnPickable(count, spawnData.objectId, request.dropBound, ref rnd);

                        success = _spawnMap.TryGetNextValue(out spawnData, ref iterator);
                    }
                }
            }

            /// <summary>
            /// Instantiates count copies of the prefab. Each copy gets a random point inside the
            /// bound, moved to the first free position on the global map.
            /// </summary>
            private void SpawnPickable(int count, int objectId, float4 bound, ref Random rnd)
            {
                var prefab = _prefabMap[objectId];
                while (count > 0)
                {
                    var entity = _ecb.Instantiate(prefab);
                    // x is drawn between bound.x and bound.z and y between bound.y and bound.w.
                    // For example, bound (0, 10, 4, 12) gives x in [0, 4) and y in [10, 12).
                    var position = new float2
                    {
                        x = rnd.NextFloat(bound.x, bound.z),
                        y = rnd.NextFloat(bound.y, bound.w)
                    };
                    if (!_globalMap.GetFirstFreePosition(position, out var freePosition))
                    {
                        Debug.LogError($"Can't find free position for spawn mana. Initialize position: {position}");
                    }
                    _ecb.SetComponent(entity, new Translation { Value = freePosition.ToF3() });
                    count--;
                }
            }

            /// <summary>
            /// An independent roll per request: no drop unless the chance roll succeeds, then a
            /// random count.
            /// </summary>
            private int RandomProcess(PickableSpawnData spawnData, ref Random rnd)
            {
                // With randomChance 0.25, a roll of 0.3 returns 0 and a roll of 0.1 goes on to
                // pick a count.
                if (rnd.NextFloat(0f, 1f) >= spawnData.randomChance)
                    return 0;

                // The upper bound of NextInt is exclusive, so randomMaxCount 4 gives 1 to 3.
                return rnd.NextInt(1, spawnData.randomMaxCount);
            }

            /// <summary>
            /// Spreads perGroupCount drops over a group of requests whose size is random. Each
            /// request yields 0 or 1 pickable, and a fresh group starts when the current one is
            /// full or missing.
            /// </summary>
            private int RandomGroupProcess(int objectId, PickableSpawnData spawnData, ref Random rnd)
            {
                bool isGroupInit = false;

                // Looks for the entry belonging to this spawn's objectId among all entries of the
                // requesting object. When it is found, iterator still points at it for SetValue
                // below.
                var success = _groupSpawnData.TryGetFirstValue(objectId, out var groupSpawnData, out var iterator);
                while (success)
                {
                    isGroupInit = spawnData.objectId == groupSpawnData.objectId;

                    if (isGroupInit)
                        break;

                    success = _groupSpawnData.TryGetNextValue(out groupSpawnData, ref iterator);
                }

                // Resets when no entry exists or when this request would exceed capacity. For
                // example, with requestCapacity 4 and requestCount 4, the fifth request starts a
                // new group and counts as its first.
                if (!isGroupInit || groupSpawnData.requestCount + 1 > groupSpawnData.requestCapacity)
                {
                    groupSpawnData.objectId = spawnData.objectId;
                    groupSpawnData.dropCount = 0;
                    groupSpawnData.dropCapacity = spawnData.perGroupCount;

                    groupSpawnData.requestCount = 0;
                    // The maximum is exclusive here as well: minGroupCount 3 and maxGroupCount 6
                    // give a capacity of 3 to 5.
                    groupSpawnData.requestCapacity = rnd.NextInt(spawnData.minGroupCount, spawnData.maxGroupCount);
                }

                var isDrop = false;

                // A drop is forced when DropAwait is at least RequestAwait. Otherwise it is rolled
                // against DropChance while DropAwait is positive, and there is no drop when
                // DropAwait is zero or less.
                if (groupSpawnData.DropAwait >= groupSpawnData.RequestAwait)
                    isDrop = true;
                else if (groupSpawnData.DropAwait > 0)
                    isDrop = rnd.NextFloat(0f, 1f) < groupSpawnData.DropChance;

                int count = isDrop ? 1 : 0;

                if (isDrop)
                    groupSpawnData.dropCount++;

                groupSpawnData.requestCount++;

                // An existing entry is overwritten in place; a new group is added under the
                // requesting object's id.
                if (isGroupInit)
                    _groupSpawnData.SetValue(groupSpawnData, iterator);
                else
                    _groupSpawnData.Add(objectId, groupSpawnData);

                return count;
            }
        }

        /// <summary>
        /// Runs after the end-update resource step. It turns each recorded anchor into a
        /// PickableViewEvent whose count is limited to what was actually applied for that resource
        /// type, then empties the anchors and the change result for the next update.
        /// </summary>
        [BurstCompile]
        private struct ProcessPickableViewCommandJob : IJob
        {
            [ReadOnly] private EntityArchetype _viewEventArchetype;

            private NativeList<PickableAnchor> _resourceAnchors;
            private NativeReference<ResourceChangeResult> _resourcesChangeResult;

            [WriteOnly] private EntityCommandBuffer _ecb;

            public static JobHandle Schedule(Context context, JobHandle jobHandle)
            {
                var job = new ProcessPickableViewCommandJob
                {
                    _viewEventArchetype = context.System._viewEventArchetype,
                    _resourceAnchors = context.System._resourceAnchors,
                    _resourcesChangeResult = context.System._resourcesChangeResult,
                    _ecb = context.ChangeEcb,
                };

                return job.Schedule(jobHandle);
            }

            /// <summary>
            /// Anchors consume the applied change in recording order. For example, two wood anchors
            /// of 5 against an applied wood change of 7 show 5 and then 2, and a third would show
            /// 0.
            /// </summary>
            public void Execute()
            {
                // A local copy, so draining it here leaves the shared result untouched until it is
                // reset at the end.
                ResourceChangeResult change = _resourcesChangeResult.Value;

                for (int i = 0; i < _resourceAnchors.Length; i++)
                {
                    var anchor = _resourceAnchors[i];

                    // Only the five types that PickableAnchor.Create produces are handled; any
                    // other type would keep a count of 0.
                    int count = 0;
                    switch (anchor.type)
                    {
                        case PickableResourceType.Food:
                            count = GetCurrentChange(anchor.value, ref change.Food);
                            break;
                        case PickableResourceType.Wood:
                            count = GetCurrentChange(anchor.value, ref change.Wood);
                            break;
                        case PickableResourceType.Stone:
                            count = GetCurrentChange(anchor.value, ref change.Stone);
                            break;
                        case PickableResourceType.Iron:
                            count = GetCurrentChange(anchor.value, ref change.Iron);
                            break;
                        case Money:
                            count = GetCurrentChange(anchor.value, ref change.Money);
                            break;
                    }

                    // One event per anchor, even when its count ends up 0.
                    var viewEventEntity = _ecb.CreateEntity(_viewEventArchetype);
                    _ecb.SetComponent(viewEventEntity, new PickableViewEvent(anchor.position, count, anchor.type));
                }

                // Clearing here as well as in Schedule keeps anchors from being shown twice.
                _resourceAnchors.Clear();
                _resourcesChangeResult.Value = default;
            }

            /// <summary>
            /// Returns the smaller of the requested value and what is left, and reduces what is
            /// left by the same amount.
            /// </summary>
            private int GetCurrentChange(int value, ref int currentValue)
            {
                var result = math.min(value, currentValue);
                // With value 10 and currentValue 6 the result is 6 and currentValue becomes 0;
                // with value 3 it is 3 and currentValue becomes 3.
                currentValue = math.clamp(currentValue - value, 0, currentValue);
                return result;
            }
        }

        /// <summary>
        /// A pickup's ground position with one resource type and amount, used to place the view
        /// event.
        /// </summary>
        [Serializable]
        private struct PickableAnchor
        {
            public float2 position;
            public int value;
            public PickableResourceType type;

            /// <summary>
            /// Takes the first positive price in the order food, wood, stone, iron, money, so one
            /// anchor shows a single type. For example, wood 5 with money 20 gives Wood 5.
            /// </summary>
            public static bool Create(Translation translation, PriceBaseData priceBaseData, out PickableAnchor anchor)
            {
                anchor = new PickableAnchor
                {
                    position = translation.Value.xz
                };

                if (priceBaseData.foodPrice > 0)
                {
                    anchor.value = priceBaseData.foodPrice;
                    anchor.type = PickableResourceType.Food;
                }
                else if (priceBaseData.woodPrice > 0)
                {
                    anchor.value = priceBaseData.woodPrice;
                    anchor.type = PickableResourceType.Wood;
                }
                else if (priceBaseData.stonePrice > 0)
                {
                    anchor.value = priceBaseData.stonePrice;
                    anchor.type = PickableResourceType.Stone;
                }
                else if (priceBaseData.ironPrice > 0)
                {
                    anchor.value = priceBaseData.ironPrice;
                    anchor.type = PickableResourceType.Iron;
                }
                else if (priceBaseData.moneyPrice > 0)
                {
                    anchor.value = priceBaseData.moneyPrice;
                    anchor.type = Money;
                }
                else
                {
                    // Returns false for prices with no positive food, wood, stone, iron or money,
                    // such as souls-only prices, so the caller records no anchor.
                    return false;
                }

                return true;
            }
        }
    }
}
