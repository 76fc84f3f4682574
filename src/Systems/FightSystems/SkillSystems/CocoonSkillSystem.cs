/*
 * Runs the cocoon skill for casters in a cocoon cast. A Burst job reads the skill countdown
 * (cooldownTimeLeft) and compares it with thresholds derived from the skill definition. As the
 * countdown passes each threshold, the job plays the enter and exit animations, spawns a ray area
 * effect, keeps a buffer of up to rayTargetsCount nearby units and buildings that take damage
 * about once a second, fires an explosion, and finally clears the cast flags. For each entity,
 * CurrentInfo copies components out of the chunk, the phase methods edit those copies, and
 * WriteEntityDataBack stores them again. New entities, events, damage requests and buffer
 * add/remove go through a parallel command buffer keyed by batch index, so they take effect only
 * on playback.
 */
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.RawComponents.FightComponents;
using Components.SingletonComponents;
using Components.Skills;
using Systems.ComponentSystemGroups;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Audio;
using Components;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.FightSystems.SkillSystems
{
    /// <summary>
    /// Runs inside FightGroup after AttackSearchSystem, and updates only while the three singletons
    /// below exist and the query has at least one match.
    /// </summary>
    [UpdateInGroup(typeof(FightGroup))]
    [UpdateAfter(typeof(AttackSearchSystem))]
    public class CocoonSkillSystem : SystemBaseSimulation
    {
        private EntityQuery _query;

        protected override void OnCreateSimulation()
        {
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();

            // CocoonCaster and InCast act only as filters here. CastTarget can hold another skill
            // type, so Execute checks the skill type again for each entity.
            _query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadWrite<UnitFightState>(),
                    ComponentType.ReadWrite<SkillsData>(),
                    ComponentType.ReadOnly<CocoonSkillData>(),
                    ComponentType.ReadOnly<CocoonCaster>(),
                    ComponentType.ReadOnly<CastTarget>(),
                    ComponentType.ReadOnly<InCast>()
                }
            });

            RequireForUpdate(_query);
        }

        protected override void OnDestroy()
        {
        }

        protected override void OnUpdateSimulation()
        {
            // The returned handle replaces Dependency, so later systems that touch the same data
            // wait for this job.
            Dependency = CocoonSkillJob.ScheduleParallel(this, _query, Dependency, ChangeCommandBuffer.AsParallelWriter());
        }

        /// <summary>
        /// Processes one batch of a chunk per Execute call. Every mutable per-entity value flows
        /// through a CurrentInfo copy, and every structural change goes through
        /// _changeBufferParallel.
        /// </summary>
        [BurstCompile]
        internal struct CocoonSkillJob : IJobEntityBatch
        {
            private BufferTypeHandle<CocoonSkillTargets> _cocoonSkillTargetsBufferHandleRW;

            private ComponentTypeHandle<MmAnimationPropertyTime> _mmAnimationPropertyTimeHandleRW;
            private ComponentTypeHandle<MmAnimationPropertyType> _mmAnimationPropertyTypeHandleRW;
            private ComponentTypeHandle<MmAnimationPropertyLoop> _mmAnimationPropertyLoopHandleRW;

            private ComponentTypeHandle<CocoonSkillData> _cocoonSkillDataHandleRW;
            private ComponentTypeHandle<SkillsData> _skillsDataHandleRW;

            [ReadOnly] private EntityTypeHandle _entityTypeHandleRO;

            [ReadOnly] private ComponentTypeHandle<DelayedDestroy> _delayedDestroyHandleRO;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
            [ReadOnly] private ComponentTypeHandle<CastTarget> _castTargetHandleRO;
            [ReadOnly] private ComponentTypeHandle<Dead> _deadHandleRO;

            [ReadOnly] private ComponentDataFromEntity<BuildingDestroyRequest> _buildingDestroyRequestDataRO;
            [ReadOnly] private ComponentDataFromEntity<DelayedDestroy> _delayedDestroyDataRO;
            [ReadOnly] private ComponentDataFromEntity<UnitSizeBase> _unitSizeBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
            [ReadOnly] private ComponentDataFromEntity<Dead> _deadDataRO;
            /// <summary>
            /// Maps the integer prefab ids stored in the skill definition to prefab entities.
            /// Callers skip ids of zero or less before indexing it.
            /// </summary>
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            /// <summary>
            /// Spatial maps of player units and buildings, searched around the caster. Iteration
            /// state is kept per thread through _nativeThreadIndex.
            /// </summary>
            [ReadOnly] private SpatialSearchMap _playerUnitsMap;
            [ReadOnly] private SpatialSearchMap _playerBuildingsMap;

            /// <summary>
            /// Every command uses the batch index as its sort key, which gives a deterministic
            /// playback order across parallel batches.
            /// </summary>
            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;

            private UnitFightState.Accessor _unitFightStateAccessor;
            private SkillsUtility _skillsUtility;

            /// <summary>
            /// Session time rather than world time. It stamps target inTime/outTime and animation
            /// start times.
            /// </summary>
            private float _elapsedTime;
            private float _deltaTime;

            /// <summary>
            /// Filled in by the job system with the worker's thread index, which the spatial maps
            /// need for parallel iteration.
            /// </summary>
            [NativeSetThreadIndex]
            private int _nativeThreadIndex;

 
             public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency, EntityCommandBuffer.ParallelWriter changeBufferParallel)
             {
                 // Gathers the singletons and the shared skills container on the main thread
                 // before the job is built.
                 var prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap;
                 var playerUnitsSpatialSingleton    = system.GetSingleton<PlayerUnitsSpatialMapSingleton>();
                 var playerBuildingsSpatialSingleton = system.GetSingleton<PlayerBuildingsSpatialMapSingleton>();
                 var skillsContainer = SharedNativeContainersUtility.GetContainer<SkillsContainer, SkillsContainerSingleton>(system);

                 // Chains in the pending writers of each shared container, so the job reads the
                 // maps only after they are finished.
                 dependency = SharedNativeContainersUtility.GetReadDependency<PlayerUnitsSpatialMapSingleton>(system, dependency);
                 dependency = SharedNativeContainersUtility.GetReadDependency<PlayerBuildingsSpatialMapSingleton>(system, dependency);
                 dependency = SharedNativeContainersUtility.GetReadDependency<SkillsContainerSingleton>(system, dependency);

                 dependency = new CocoonSkillJob()
                 {
                     _cocoonSkillTargetsBufferHandleRW = system.GetBufferTypeHandle<CocoonSkillTargets>(),
                     _mmAnimationPropertyTimeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyTime>(),
                     _mmAnimationPropertyTypeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyType>(),
                     _mmAnimationPropertyLoopHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyLoop>(),
                     _cocoonSkillDataHandleRW = system.GetComponentTypeHandle<CocoonSkillData>(),
                     _skillsDataHandleRW = system.GetComponentTypeHandle<SkillsData>(),
             
                     _entityTypeHandleRO = system.GetEntityTypeHandle(),
             
                     _delayedDestroyHandleRO = system.GetComponentTypeHandle<DelayedDestroy>(true),
                     _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                     _castTargetHandleRO = system.GetComponentTypeHandle<CastTarget>(true),
                     _deadHandleRO = system.GetComponentTypeHandle<Dead>(true),
             
                     _buildingDestroyRequestDataRO = system.GetComponentDataFromEntity<BuildingDestroyRequest>(true),
                     _delayedDestroyDataRO = system.GetComponentDataFromEntity<DelayedDestroy>(true),
                     _unitSizeBaseDataRO = system.GetComponentDataFromEntity<UnitSizeBase>(true),
                     _buildingBaseDataRO = system.GetComponentDataFromEntity<BuildingBase>(true),
                     _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                     _deadDataRO = system.GetComponentDataFromEntity<Dead>(true),
                     _prefabsMap = prefabsMap,
                     _playerUnitsMap = playerUnitsSpatialSingleton.Container,
                     _playerBuildingsMap = playerBuildingsSpatialSingleton.Container,

                     _changeBufferParallel = changeBufferParallel,
             
                     _skillsUtility = SkillsUtility.InitializeRead(system, skillsContainer),
                     _unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(system, false),
                     _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                     _deltaTime = system.Time.DeltaTime,
                 }.ScheduleParallel(query, dependency);

                 // Registers this job as a reader of the shared containers, so later writers must
                 // wait for it to complete.
                 SharedNativeContainersUtility.AddReadDependency<PlayerUnitsSpatialMapSingleton>(system, dependency);
                 SharedNativeContainersUtility.AddReadDependency<PlayerBuildingsSpatialMapSingleton>(system, dependency);
                 SharedNativeContainersUtility.AddReadDependency<SkillsContainerSingleton>(system, dependency);

                 return dependency;
             }
 
             public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
             {
                 // Caches the chunk arrays once per batch. The loop then only swaps in one
                 // entity's values at a time.
                 var currentInfo = new CurrentInfo(ref batchInChunk, ref this, batchIndex);

                 for (int i = 0; i < batchInChunk.Count; i++)
                 {
                     // Loads data for every entity, including non-cocoon casts, so each chunk must
                     // carry the animation, SkillsData and CocoonSkillData components that are
                     // indexed here.
                     currentInfo.InitPerEntityData(i, ref this);

                     if (currentInfo.CastTarget.skillType == EnumsStorage.UnitSkillType.Cocoon)
                     {
                         ProcessCast(ref currentInfo);
                         // Only cocoon casters get their copies written back. Edits to the targets
                         // buffer are already made in place on the chunk.
                         currentInfo.WriteEntityDataBack();
                     }
                 }
             }
             private void ProcessCast(ref CurrentInfo currentInfo)
             {
                 // Dead or delayed-destroy casters only let their rays fade out; no phase or
                 // EndCast logic runs for them.
                 if (currentInfo.IsDead)
                 {
                     EndAllRays(ref currentInfo);
                     return;
                 }

                 // While a fight-state switch is pending on this entity, the whole frame is
                 // skipped, including ray ticking.
                 var isSwitching = _unitFightStateAccessor.StateSwitchInProgress(currentInfo.Entity);
                 if (isSwitching)
                 {
                     return;
                 }

                 _skillsUtility.GetSkillData(currentInfo.Entity, out CocoonSkill cocoonSkill);

                 DoCast(ref currentInfo, cocoonSkill);
                 EndCast(ref currentInfo, cocoonSkill);
             }


             private void DoCast(ref CurrentInfo currentInfo, CocoonSkill cocoonSkill)
             {
                 // Each threshold is the countdown value at which a phase begins. Example:
                 // cooldown 10 and enterCocoonDelay 1.5 give cocoonEnterTime 8.5; exitCocoonDelay
                 // 6 gives cocoonExitTime 4.
                 var reducedCooldown = currentInfo.CocoonSkillData.cooldownTimeLeft - _deltaTime;
                 var cocoonEnterTime = cocoonSkill.cooldown - cocoonSkill.enterCocoonDelay;
                 var cocoonExitTime = cocoonSkill.cooldown - cocoonSkill.exitCocoonDelay;
                 var cocoonExplosionTime = cocoonSkill.cooldown - cocoonSkill.explosionDelay;

                 // State is reset every frame, so it reports only what happened this frame. When
                 // several phases fire together, the later call in this sequence wins.
                 currentInfo.CocoonSkillData.state = CocoonState.None;
                 ProcessCocoonCastStart(ref currentInfo, cocoonSkill);
                 ProcessCocoonEnter(ref currentInfo, cocoonSkill, reducedCooldown, cocoonEnterTime);
                 ProcessInsideCocoon(ref currentInfo, cocoonSkill, reducedCooldown, cocoonEnterTime, cocoonExitTime);
                 ProcessCocoonExit(ref currentInfo, cocoonSkill, reducedCooldown, cocoonExitTime);
                 ProcessCocoonExplosion(ref currentInfo, cocoonSkill, reducedCooldown, cocoonExplosionTime);

                 // Once the countdown is below the exit threshold, all remaining rays are wound
                 // down every frame.
                 if (currentInfo.CocoonSkillData.cooldownTimeLeft < cocoonExitTime)
                 {
                     EndAllRays(ref currentInfo);
                 }
             }

             private void ProcessCocoonCastStart(ref CurrentInfo currentInfo, CocoonSkill cocoonSkill)
             {
                 // Uses exact float equality, so the start fires only on a frame where
                 // cooldownTimeLeft equals cooldown exactly.
                 if (currentInfo.CocoonSkillData.cooldownTimeLeft != cocoonSkill.cooldown) return;

                 currentInfo.CocoonSkillData.state = CocoonState.Started;

                 SetAnimationStates(ref currentInfo, cocoonSkill.enterCocoonAnimationType, false);

                 // A bare entity carrying the one-shot event; playback creates it.
                 _changeBufferParallel.AddComponent(currentInfo.BatchIndex, _changeBufferParallel.CreateEntity(currentInfo.BatchIndex), new OneShotEventTask()
                 {
                     type = MapOneShotEventType.CocoonEnter
                 });
             }
             private void ProcessCocoonEnter(ref CurrentInfo currentInfo, CocoonSkill cocoonSkill, float reducedCooldown, float cocoonEnterTime)
             {
                 // Fires only on the frame whose step spans the threshold. Example:
                 // cooldownTimeLeft 8.51 and deltaTime 0.02 give reducedCooldown 8.49, which is at
                 // or below 8.5 while 8.51 is above it, so it fires.
                 if (reducedCooldown > cocoonEnterTime || currentInfo.CocoonSkillData.cooldownTimeLeft <= cocoonEnterTime) return;

                 currentInfo.CocoonSkillData.state = CocoonState.Enter;
                 ProcessRayAreaEffect(ref currentInfo, cocoonSkill);
             }

             private void ProcessRayAreaEffect(ref CurrentInfo currentInfo, CocoonSkill cocoonSkill)
             {
                 // A prefab id of zero or less means no area effect is spawned.
                 if (cocoonSkill.cocoonRayAreaEffect <= 0) return;

                 // The effect copies the caster's Translation and lives for castDuration seconds.
                 Entity cocoonSkillRayAreaEffectEntity = _changeBufferParallel.Instantiate(currentInfo.BatchIndex, _prefabsMap[cocoonSkill.cocoonRayAreaEffect]);
                 _changeBufferParallel.SetComponent(currentInfo.BatchIndex, cocoonSkillRayAreaEffectEntity, currentInfo.Translation);
                 _changeBufferParallel.AddComponent(currentInfo.BatchIndex, cocoonSkillRayAreaEffectEntity, new DelayedDestroy()
                 {
                     timeLeft = cocoonSkill.castDuration
                 });
             }

             private void ProcessInsideCocoon(ref CurrentInfo currentInfo, CocoonSkill cocoonSkill, float reducedCooldown, float cocoonEnterTime, float cocoonExitTime)
             {
                 // The window is inclusive on both ends (exitTime ≤ cooldownTimeLeft ≤ enterTime).
                 // It is empty when enterCocoonDelay is greater than exitCocoonDelay.
                 if (currentInfo.CocoonSkillData.cooldownTimeLeft > cocoonEnterTime || currentInfo.CocoonSkillData.cooldownTimeLeft < cocoonExitTime) return;

                 currentInfo.CocoonSkillData.state = CocoonState.Inside;
                 // Existing targets are ticked and pruned before the free slots are refilled.
                 // Targets added through a newly added buffer exist only after playback.
                 ProcessRayTargets(ref currentInfo, cocoonSkill);
                 FillRayTargets(ref currentInfo, cocoonSkill);
             }

             private void ProcessRayTargets(ref CurrentInfo currentInfo, CocoonSkill cocoonSkill)
             {
                 if (!currentInfo.HasTargetsBuffer) return;

                 // Squared radii let the ring test avoid square roots. Distances are measured on
                 // the xz plane only.
                 float minRaySearchRadiusSq = math.pow(cocoonSkill.raySearchRadiusMin, 2f);
                 float maxRaySearchRadiusSq = math.pow(cocoonSkill.raySearchRadiusMax, 2f);

                 // Walks backward because RemoveAtSwapBack moves the last entry into slot i, and
                 // that entry has already been visited.
                 for (int i = currentInfo.CocoonSkillTargets.Length - 1; i >= 0; i--)
                 {
                     var rayTargetData = currentInfo.CocoonSkillTargets[i];
                     var notExist = !_translationDataRO.HasComponent(rayTargetData.target);

                     // A target without Translation is treated as gone, as are targets marked
                     // dead, delayed-destroy or building-destroy.
                     bool isInvalid = (_deadDataRO.HasComponent(rayTargetData.target)
                         || _delayedDestroyDataRO.HasComponent(rayTargetData.target)
                         || _buildingDestroyRequestDataRO.HasComponent(rayTargetData.target))
                     || notExist;

                     float distanceSq;

                     // Buildings are never dropped for leaving the ring; only units get the
                     // distance test.
                     if (!isInvalid && !_buildingBaseDataRO.HasComponent(rayTargetData.target))
                     {
                         distanceSq = math.distancesq(_translationDataRO[rayTargetData.target].Value.xz, currentInfo.Translation.Value.xz);
                         isInvalid = distanceSq < minRaySearchRadiusSq || distanceSq > maxRaySearchRadiusSq;
                     }

                     if (isInvalid || rayTargetData.Invalid)
                     {
                         // outTime is stamped only on the first invalid frame, when the entry's
                         // own Invalid flag is still false.
                         if (!rayTargetData.Invalid) rayTargetData.outTime = _elapsedTime;

                         if (rayTargetData.tickCooldown > 0f) rayTargetData.tickCooldown = 0f; // give instant effect on invalid target
                         // Example: an invalid target with tickCooldown 0.3 is set to 0 and then
                         // loses 0.02 per frame at deltaTime 0.02. It reaches -1 after about 50
                         // frames, roughly one second after invalidation.
                         rayTargetData.tickCooldown -= _deltaTime;

                         if (rayTargetData.tickCooldown <= -1f) // remove after self invalidation tick timer
                         {
                             // Removal happens in place on the live buffer, so the entry is not
                             // written back.
                             currentInfo.CocoonSkillTargets.RemoveAtSwapBack(i);
                             continue;
                         }
                     }
                     else
                     {
                         bool isBuilding = _buildingBaseDataRO.HasComponent(rayTargetData.target);
                         // Buildings use a fixed height of 5; units use half of their base height.
                         float targetSize = isBuilding ? 5f : _unitSizeBaseDataRO[rayTargetData.target].value.Value.height / 2f;

                         // For a building, the ray aims at the point of its map bounds nearest the
                         // caster, raised to targetSize; for a unit, it aims at the unit's
                         // position lifted by targetSize.
                         var targetPosition = (isBuilding ? _buildingBaseDataRO[rayTargetData.target].currentMapWorldBounds.ClosestPointOnRect(currentInfo.Translation.Value.xz).ToF3(targetSize)
                             : _translationDataRO[rayTargetData.target].Value + new float3(0, targetSize, 0));

                         // Updated on every valid frame, so the stored position follows the moving
                         // target.
                         rayTargetData.lastTargetPosition = targetPosition;

                         rayTargetData.tickCooldown -= _deltaTime;

                         // Deals damage at most once per second. Resetting to 1 instead of adding
                         // 1 drops any overshoot from a long frame.
                         if (rayTargetData.tickCooldown <= 0f)
                         {
                             rayTargetData.tickCooldown = 1f;

                             var healthChangeEntity = _changeBufferParallel.CreateEntity(currentInfo.BatchIndex);
                             // The per-second value is negated into damage and attributed to the
                             // caster, with the caster's xz position truncated to int2.
                             _changeBufferParallel.AddComponent(currentInfo.BatchIndex, healthChangeEntity, HealthChangeRequest.ApplyFromSource(-(isBuilding ? cocoonSkill.rayBuildingDamagePerSecond : cocoonSkill.rayUnitDamagePerSecond), rayTargetData.target, default, (int2)currentInfo.Translation.Value.xz));

                             // Life steal heals the caster only for unit hits and uses unit
                             // damage. Example: rayUnitDamagePerSecond 20 and multiplier 0.5 heal
                             // 10 per tick.
                             if (cocoonSkill.rayLifeStealMultiplier > 0f && !isBuilding)
                             {
                                 var healthChangeEntity1 = _changeBufferParallel.CreateEntity(currentInfo.BatchIndex);
                                 _changeBufferParallel.AddComponent(currentInfo.BatchIndex, healthChangeEntity1, HealthChangeRequest.ApplyWithoutSource(cocoonSkill.rayUnitDamagePerSecond * cocoonSkill.rayLifeStealMultiplier, currentInfo.Entity));
                             }
                         }
                     }

                     // Stores the updated copy back, because DynamicBuffer indexing returns a
                     // value.
                     currentInfo.CocoonSkillTargets[i] = rayTargetData;
                 }
             }

             private void FillRayTargets(ref CurrentInfo currentInfo, CocoonSkill cocoonSkill)
             {
                 // Skips the search when the buffer is already full or both spatial maps are
                 // empty.
                 if ((currentInfo.HasTargetsBuffer && currentInfo.CocoonSkillTargets.Length == cocoonSkill.rayTargetsCount) || _playerUnitsMap.CurrentDetailCount + _playerBuildingsMap.CurrentDetailCount == 0) return;

                 // When the entity has no buffer yet, the command buffer adds one. Entries written
                 // into it now are applied only on playback.
                 DynamicBuffer<CocoonSkillTargets> targetsBuffer = currentInfo.HasTargetsBuffer ? currentInfo.CocoonSkillTargets
                     : _changeBufferParallel.AddBuffer<CocoonSkillTargets>(currentInfo.BatchIndex, currentInfo.Entity);

                 // Units are searched before buildings, and buildings are searched only if slots
                 // remain.
                 IterateMap(ref currentInfo, ref _playerUnitsMap, ref targetsBuffer, cocoonSkill);

                 if (targetsBuffer.Length == cocoonSkill.rayTargetsCount) return;

                 IterateMap(ref currentInfo, ref _playerBuildingsMap, ref targetsBuffer, cocoonSkill);
             }
             private void IterateMap(ref CurrentInfo currentInfo, ref SpatialSearchMap map, ref DynamicBuffer<CocoonSkillTargets> targetsBuffer, CocoonSkill cocoonSkill)
             {
                 if (map.CurrentDetailCount == 0) return;

                 // Uses the same ring as ProcessRayTargets, in squared xz distance.
                 float minRaySearchRadiusSq = math.pow(cocoonSkill.raySearchRadiusMin, 2f);
                 float maxRaySearchRadiusSq = math.pow(cocoonSkill.raySearchRadiusMax, 2f);

                 // Entries that existed before this pass are never replaced; only entries added
                 // during this pass can be swapped for closer ones.
                 int initialTargetsCount = targetsBuffer.Length;
                 map.BeginIterateParallel(currentInfo.Translation.Value.xz, cocoonSkill.raySearchRadiusMax, cocoonSkill.raySearchRadiusMin, _nativeThreadIndex);
                 bool isCell;
                 bool isValid;
                 // Keeps iterating while the map yields entries, stopping once the buffer holds
                 // rayTargetsCount and the iterator reports isValid.
                 while (map.IterateParallel(out isCell, out isValid, _nativeThreadIndex) && (!isValid || targetsBuffer.Length != cocoonSkill.rayTargetsCount))
                 {
                     var entity = map.GetCurrentEntityParallel(_nativeThreadIndex);

                     // Cell entries and empty slots carry no target entity.
                     if (isCell || entity == default) continue;
                     if (!_translationDataRO.HasComponent(entity)) continue;

                     float distanceSq = math.distancesq(_translationDataRO[entity].Value.xz, currentInfo.Translation.Value.xz);

                     // Any non-unit is read through BuildingBase, so it must have that component.
                     // Besides the center ring test, a building also qualifies when its bounds
                     // intersect the circle of either radius.
                     var isUnit = _unitSizeBaseDataRO.HasComponent(entity);

                     // valid only inside splash area
                     if (isUnit ? distanceSq >= minRaySearchRadiusSq && distanceSq <= maxRaySearchRadiusSq :
                     (distanceSq >= minRaySearchRadiusSq && distanceSq <= maxRaySearchRadiusSq ||
                      UtilityMethods.CircleBoundCollision(currentInfo.Translation.Value.xz, cocoonSkill.raySearchRadiusMax, _buildingBaseDataRO[entity].currentMapWorldBounds, out _) ||
                      UtilityMethods.CircleBoundCollision(currentInfo.Translation.Value.xz, cocoonSkill.raySearchRadiusMin, _buildingBaseDataRO[entity].currentMapWorldBounds, out _)))
                     {
                         AppendTargetToBuffer(ref currentInfo, ref targetsBuffer, entity, cocoonSkill, distanceSq, initialTargetsCount);
                     }
                 }
             }

             private void AppendTargetToBuffer(ref CurrentInfo currentInfo, ref DynamicBuffer<CocoonSkillTargets> targetsBuffer, Entity possibleNewTargetEntity, CocoonSkill cocoonSkill
                 , float distanceNewTargetSq, int fillStartIndex)
             {
                 // Uses the same height and aim-point rules as ProcessRayTargets, so a new ray
                 // starts at the same place it will be updated to.
                 var isUnit = _unitSizeBaseDataRO.HasComponent(possibleNewTargetEntity);
                 float targetSize = isUnit ? _unitSizeBaseDataRO[possibleNewTargetEntity].value.Value.height / 2f : 5f;

                 var targetPosition = (isUnit ? _translationDataRO[possibleNewTargetEntity].Value + new float3(0, targetSize, 0)
                     : _buildingBaseDataRO[possibleNewTargetEntity].currentMapWorldBounds.ClosestPointOnRect(currentInfo.Translation.Value.xz).ToF3(targetSize));

                 // tickCooldown 1 delays the first damage tick by about a second. outTime -1 is
                 // overwritten with elapsed time when the target becomes invalid.
                 var targetData = new CocoonSkillTargets
                 {
                     target = possibleNewTargetEntity,
                     inTime = _elapsedTime,
                     outTime = -1f,
                     tickCooldown = 1f,
                     lastTargetPosition = targetPosition
                 };

                 // Duplicates are checked against the whole buffer, including entries that existed
                 // before this pass.
                 for (int i = 0; i < targetsBuffer.Length; i++) // no duplicates
                 {
                     if (targetsBuffer[i].target == possibleNewTargetEntity) return;
                 }

                 // Appends while there is room, even if the new target is farther than the
                 // existing ones.
                 if (targetsBuffer.Length < cocoonSkill.rayTargetsCount)
                 {
                     targetsBuffer.Add(targetData);
                     return;
                 }

                 // When the buffer is full, replaces the first entry from fillStartIndex on that
                 // is farther than the newcomer. Example: with a full buffer and new entries at
                 // squared distances 9 and 4, a newcomer at 6 replaces the 9 entry. If none is
                 // farther, the newcomer is dropped.
                 for (int i = fillStartIndex; i < targetsBuffer.Length; i++) // no better suited place to insert was found
                 {
                     // Measures from the old target's Translation center, even for buildings.
                     float distanceOldTargetSq = math.distancesq(_translationDataRO[targetsBuffer[i].target].Value.xz, currentInfo.Translation.Value.xz);

                     if (distanceNewTargetSq < distanceOldTargetSq)
                     {
                         targetsBuffer[i] = targetData;
                         return;
                     }
                 }
             }

             private void ProcessCocoonExit(ref CurrentInfo currentInfo, CocoonSkill cocoonSkill, float reducedCooldown, float cocoonExitTime)
             {
                 // Uses the same threshold-crossing rule as the enter phase, at the exit
                 // threshold.
                 if (reducedCooldown > cocoonExitTime || currentInfo.CocoonSkillData.cooldownTimeLeft <= cocoonExitTime) return;

                 currentInfo.CocoonSkillData.state = CocoonState.Ended;
                 SetAnimationStates(ref currentInfo, cocoonSkill.exitCocoonAnimationType, false);
             }
             private void ProcessCocoonExplosion(ref CurrentInfo currentInfo, CocoonSkill cocoonSkill, float reducedCooldown, float cocoonExplosionTime)
             {
                 if (reducedCooldown > cocoonExplosionTime || currentInfo.CocoonSkillData.cooldownTimeLeft <= cocoonExplosionTime) return;

                 // Reuses the Meteorite spell effect. overrideValues packs radius, damage and
                 // attenuation into x, y and z, and the caster is the damage source.
                 currentInfo.CocoonSkillData.state = CocoonState.Explosion;

                 Entity explosionEntity = _changeBufferParallel.CreateEntity(currentInfo.BatchIndex);
                 _changeBufferParallel.AddComponent(currentInfo.BatchIndex, explosionEntity, new SpellEffect()
                 {
                     SpellType = EnumsStorage.SpellType.Meteorite,
                     targetPosition = currentInfo.Translation.Value,
                     overrideValues = new float3(cocoonSkill.explosionRadius, cocoonSkill.explosionDamage, cocoonSkill.explosionAttenuationCoefficient),
                     chainExplode = false,
                     sourceReference = currentInfo.Entity
                 });

                 // The visual prop is optional. It is placed at the caster and carries the explode
                 // one-shot event.
                 if (cocoonSkill.explosionEffect > 0)
                 {
                     Entity cocoonExplodePropEntity = _changeBufferParallel.Instantiate(currentInfo.BatchIndex, _prefabsMap[cocoonSkill.explosionEffect]);
                     _changeBufferParallel.SetComponent(currentInfo.BatchIndex, cocoonExplodePropEntity, new Translation { Value = currentInfo.Translation.Value });
                     _changeBufferParallel.AddComponent(currentInfo.BatchIndex, cocoonExplodePropEntity, new OneShotEventTask()
                     {
                         type = MapOneShotEventType.CocoonExplode
                     });
                 }
             }

             private void EndCast(ref CurrentInfo currentInfo, CocoonSkill cocoonSkill)
             {
                 // The cast ends once the countdown reaches cooldown minus castDuration. Example:
                 // cooldown 10 and castDuration 6 end it when cooldownTimeLeft ≤ 4.
                 if (currentInfo.CocoonSkillData.cooldownTimeLeft > cocoonSkill.cooldown - cocoonSkill.castDuration) return;

                 // Restarts the gap timer before another skill can be cast.
                 currentInfo.SkillsData.castBetweenSkillsCooldown = currentInfo.SkillsData.castBetweenSkillsCooldownBase;

                 // Removes both flags inside a begin/end switch. While the switch is pending,
                 // ProcessCast returns early on later frames.
                 var fightState = _unitFightStateAccessor.BeginStateSwitch(currentInfo.Entity);
                 fightState.RemoveState(EnumsStorage.UnitFightStates.InCast | EnumsStorage.UnitFightStates.WithCastTarget);
                 _unitFightStateAccessor.EndStateSwitch(currentInfo.Entity, ref fightState, false);

                 // Looping idle animation after the cast; SetAnimationStates ignores it if idle is
                 // already playing.
                 SetAnimationStates(ref currentInfo, EnumsStorage.AnimationType.Idle1, true);
             }

             private void EndAllRays(ref CurrentInfo currentInfo)
             {
                 // Nothing to wind down when the caster never had a targets buffer.
                 if (!currentInfo.HasTargetsBuffer) return;

                 // Uses RemoveAt, which keeps the order of the remaining rays. Walking backward
                 // keeps the shifted entries from being skipped.
                 for (int i = currentInfo.CocoonSkillTargets.Length - 1; i >= 0; i--)
                 {
                     var rayTargetData = currentInfo.CocoonSkillTargets[i];

                     // Applies the same fade-out as an invalid target in ProcessRayTargets: stamp
                     // outTime once, zero any positive tickCooldown, then count down to -1.
                     if (!rayTargetData.Invalid) rayTargetData.outTime = _elapsedTime;

                     if (rayTargetData.tickCooldown > 0f) rayTargetData.tickCooldown = 0f; // give instant effect on invalid target
                     rayTargetData.tickCooldown -= _deltaTime;

                     if (rayTargetData.tickCooldown <= -1f)
                     {
                         currentInfo.CocoonSkillTargets.RemoveAt(i);
                     }
                     else
                     {
                         currentInfo.CocoonSkillTargets[i] = rayTargetData;
                     }
                 }

                 // The component is removed through the command buffer, so the empty buffer stays
                 // on the entity until playback.
                 if (currentInfo.CocoonSkillTargets.Length == 0)
                 {
                     _changeBufferParallel.RemoveComponent<CocoonSkillTargets>(currentInfo.BatchIndex, currentInfo.Entity);
                 }
             }

             private void SetAnimationStates(ref CurrentInfo currentInfo, EnumsStorage.AnimationType type, bool loop)
             {
                 // Requesting the animation already playing keeps its original start time, so it
                 // does not restart.
                 if (currentInfo.MmAnimationPropertyType.Value == (int)type) return;

                 currentInfo.MmAnimationPropertyType.Value = (int)type;
                 currentInfo.MmAnimationPropertyTime.Value = _elapsedTime;
                 currentInfo.MmAnimationPropertyLoop.Value = loop ? 1 : 0;
             }

             /// <summary>
             /// Per-batch cache of chunk arrays plus per-entity copies of mutable components. The
             /// job edits the public copies, and WriteEntityDataBack stores them. Translation,
             /// CastTarget and Entity are read-only views.
             /// </summary>
             private struct CurrentInfo
             {
                 public DynamicBuffer<CocoonSkillTargets> CocoonSkillTargets;

                 public MmAnimationPropertyTime MmAnimationPropertyTime;
                 public MmAnimationPropertyType MmAnimationPropertyType;
                 public MmAnimationPropertyLoop MmAnimationPropertyLoop;

                 public CocoonSkillData CocoonSkillData;
                 public SkillsData SkillsData;

                 private Translation _translation;
                 private CastTarget _castTarget;
                 private Entity _entity;

                 private bool _hasTargetsBuffer;
                 private bool _isDead;

                 private int _entityIndex;
                 private int _batchIndex;

                 private BufferAccessor<CocoonSkillTargets> _cocoonSkillTargetsBuffers;

                 private NativeArray<MmAnimationPropertyTime> _mmAnimationPropertyTimes;
                 private NativeArray<MmAnimationPropertyType> _mmAnimationPropertyTypes;
                 private NativeArray<MmAnimationPropertyLoop> _mmAnimationPropertyLoops;

                 private NativeArray<SkillsData> _skillsDatas;

                 private NativeArray<Translation> _translations;
                 private NativeArray<CastTarget> _castTargets;
                 private NativeArray<CocoonSkillData> _cocoonSkillDatas;
                 private NativeArray<Entity> _entities;

                 public Translation Translation => _translation;
                 public CastTarget CastTarget => _castTarget;
                 public Entity Entity => _entity;
                 public bool HasTargetsBuffer => _hasTargetsBuffer;
                 public bool IsDead => _isDead;
                 public int BatchIndex => _batchIndex;


                 public CurrentInfo(ref ArchetypeChunk chunk, ref CocoonSkillJob job, int batchIndex)
                 {
                     _batchIndex = batchIndex;

                     _entities = chunk.GetNativeArray(job._entityTypeHandleRO);
                     _hasTargetsBuffer = chunk.Has(job._cocoonSkillTargetsBufferHandleRW);
                     // Dead and DelayedDestroy are checked per chunk, so every entity in the batch
                     // shares the same IsDead value.
                     _isDead = chunk.Has(job._deadHandleRO) || chunk.Has(job._delayedDestroyHandleRO);

                     // Fetched even when _hasTargetsBuffer is false; InitPerEntityData indexes it
                     // only when the buffer exists.
                     _cocoonSkillTargetsBuffers = chunk.GetBufferAccessor(job._cocoonSkillTargetsBufferHandleRW);
                     _mmAnimationPropertyTimes = chunk.GetNativeArray(job._mmAnimationPropertyTimeHandleRW);
                     _mmAnimationPropertyTypes = chunk.GetNativeArray(job._mmAnimationPropertyTypeHandleRW);
                     _mmAnimationPropertyLoops = chunk.GetNativeArray(job._mmAnimationPropertyLoopHandleRW);
                     _cocoonSkillDatas = chunk.GetNativeArray(job._cocoonSkillDataHandleRW);
                     _skillsDatas = chunk.GetNativeArray(job._skillsDataHandleRW);

                     _translations = chunk.GetNativeArray(job._translationHandleRO);
                     _castTargets = chunk.GetNativeArray(job._castTargetHandleRO);

                     // All fields must be assigned before a struct constructor returns; per-entity
                     // values are filled in by InitPerEntityData.
                     _translation = default; _castTarget = default; _entity = default; _entityIndex = -1;
                     CocoonSkillTargets = default; MmAnimationPropertyTime = default; MmAnimationPropertyType = default;
                     MmAnimationPropertyLoop = default; CocoonSkillData = default; SkillsData = default;
                 }

                 public void InitPerEntityData(int index, ref CocoonSkillJob job)
                 {
                     _entityIndex = index;

                     // Without a buffer, CocoonSkillTargets keeps its previous value, and callers
                     // guard on HasTargetsBuffer before using it.
                     if (_hasTargetsBuffer)
                     {
                         CocoonSkillTargets = _cocoonSkillTargetsBuffers[index];
                     }
                     MmAnimationPropertyTime = _mmAnimationPropertyTimes[index];
                     MmAnimationPropertyType = _mmAnimationPropertyTypes[index];
                     MmAnimationPropertyLoop = _mmAnimationPropertyLoops[index];
                     CocoonSkillData = _cocoonSkillDatas[index];
                     SkillsData = _skillsDatas[index];

                     _translation = _translations[index];
                     _castTarget = _castTargets[index];
                     _entity = _entities[index];
                 }

                 /// <summary>
                 /// Writes back only the mutable copies, at the index set by the last
                 /// InitPerEntityData call.
                 /// </summary>
                 public void WriteEntityDataBack()
                 {
                     _mmAnimationPropertyTimes[_entityIndex] = MmAnimationPropertyTime;
                     _mmAnimationPropertyTypes[_entityIndex] = MmAnimationPropertyType;
                     _mmAnimationPropertyLoops[_entityIndex] = MmAnimationPropertyLoop;
                     _cocoonSkillDatas[_entityIndex] = CocoonSkillData;
                     _skillsDatas[_entityIndex] = SkillsData;
                }
             }
        }
    }
}
