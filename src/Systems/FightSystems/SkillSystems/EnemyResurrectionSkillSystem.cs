/*
 * Each frame, casters whose current cast target is the enemy resurrection skill turn nearby
 * corpses into new units. OnUpdateSimulation chains three jobs: it clears the set of corpses
 * claimed this frame, rebuilds a spatial map from the corpse query, and then runs
 * EnemyResurrectionSkillJob over the casters. When a caster's cooldown crosses its apply moment,
 * the job destroys every unclaimed corpse within range and spawns a unit plus an optional effect
 * at each corpse's position, all through command buffers. Units raised by wave casters are also
 * sent toward the wave target point. Once the cast duration has passed, the caster drops its cast
 * states and returns to idle.
 */
using Components;
using Components.Skills;
using Components.SingletonComponents;
using Systems.ComponentSystemGroups;
using Systems.IndicatorsSystems;
using UI;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EntityCommands;
using Audio;
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.RawComponents.FightComponents;
using EnumsStorage = Utility.EnumsStorage;
using HelpersStorage = UI.HelpersStorage;

namespace Systems.FightSystems.SkillSystems
{
    [UpdateInGroup(typeof(FightGroup))]
    [UpdateAfter(typeof(AttackSearchSystem))]
    public partial class EnemyResurrectionSkillSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Grid resolution passed to the corpse spatial map when it is set up in OnStartRunning.
        /// </summary>
        private const int SEARCH_RESOLUTION = 20;
        
        /// <summary>
        /// Casters that are in a cast and own the resurrection skill data. Destroyed, exploded or
        /// dead casters are excluded so they cannot raise anything.
        /// </summary>
        private EntityQuery _query;
        /// <summary>
        /// Corpses that can be raised: entities with a position and DeadProcessed that carry none
        /// of the listed markers, so corpses whose death handling is still running are left out.
        /// </summary>
        private EntityQuery _corpsesQuery;
        
        /// <summary>
        /// Rebuilt every frame from _corpsesQuery and searched by position inside the job.
        /// </summary>
        private SpatialSearchMap _corpsesMap;
        private SpatialMapUtilityData _corpsesMapUtility;
        
        /// <summary>
        /// Fallback unit prefabs, resolved from settings ids to entities. A random one is used when
        /// a corpse names no resurrected prefab of its own.
        /// </summary>
        private NativeArray<Entity> _cadaverPrefabs;
        /// <summary>
        /// Corpses claimed during the current frame. Destruction goes through a command buffer, so
        /// a claimed corpse stays in the map until playback. This set keeps later casters from
        /// raising it a second time.
        /// </summary>
        private NativeParallelHashSet<Entity> _processedCorpses;

        private Navigation _navigationUtility;

        protected override void OnCreateSimulation()
        {
            // The job and OnStartRunning read these singletons directly, so the system must not
            // run until all of them exist.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            
            _query = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadWrite<UnitFightState>(),
                    ComponentType.ReadWrite<SkillsData>(),
                    
                    ComponentType.ReadOnly<Navigation.AgentBase>(),
                    ComponentType.ReadOnly<EnemyResurrectionSkillData>(),
                    ComponentType.ReadOnly<EnemyResurrector>(),
                    ComponentType.ReadOnly<CastTarget>(),
                    ComponentType.ReadOnly<InCast>(),
                },
                None = new[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<Exploded>(),
                    ComponentType.ReadOnly<Dead>(),
                }
            });
            // Without matching casters the system skips its update, so the corpse map is not
            // rebuilt when no one can use it.
            RequireForUpdate(_query);
            
            _corpsesQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<Translation>(),
                    ComponentType.ReadOnly<DeadProcessed>(),
                },
                None = new[]
                {
                    ComponentType.ReadOnly<Enemy>(),
                    ComponentType.ReadOnly<Parent>(),
                    ComponentType.ReadOnly<Reserved>(),
                    ComponentType.ReadOnly<Exploded>(),
                    ComponentType.ReadOnly<Summoned>(),
                    ComponentType.ReadOnly<Caravan>(),
                    ComponentType.ReadOnly<OnStorage>(),
                    ComponentType.ReadOnly<DeadInProgress>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<SourceResourceEmpty>(),
                }
            });

            // Persistent helpers built from the corpse query; they are disposed in OnDestroy
            // together with the map.
            _corpsesMapUtility = SpatialMapUtilityData.Initialize(_corpsesQuery);
            _navigationUtility = Navigation.Initialize(this);
            // The initial capacity of 100 is only a starting size for the per-frame claim set.
            _processedCorpses = new NativeParallelHashSet<Entity>(100, Allocator.Persistent);
        }

        protected override void OnStartRunning()
        {
            // Runs every time the system starts running, while the prefab array below is built
            // only once.
            _corpsesMap.LazyInitialize(this, SEARCH_RESOLUTION);
            
            // Settings are read only on the first start. Later starts reuse the same array, so
            // changes to the cadaver prefab list after that are not picked up.
            if (_cadaverPrefabs.IsCreated)
                return;

            // Each configured id is mapped to its prefab entity. For example, ids [7, 9] give the
            // entities that prefabsMap holds under 7 and 9, in the same order.
            int[] cadaverPrefabs = GetSingleton<CurrentSettingsSingleton>().globalSettings.data.cadaverPrefabs;
            var prefabsMap = GetSingleton<PrefabsMapSingleton>().prefabsMap;
            _cadaverPrefabs = new NativeArray<Entity>(cadaverPrefabs.Length, Allocator.Persistent);
            
            for (int i = 0; i < cadaverPrefabs.Length; i++)
                _cadaverPrefabs[i] = prefabsMap[cadaverPrefabs[i]];
        }
        
        /// <summary>
        /// Frees the persistent containers. The IsCreated checks cover a system that never started
        /// running, where _cadaverPrefabs was never allocated.
        /// </summary>
        protected override void OnDestroy()
        {
            _corpsesMap.SafeDispose();
            _corpsesMapUtility.SafeDispose();
            
            if (_cadaverPrefabs.IsCreated)
                _cadaverPrefabs.Dispose();
            if (_processedCorpses.IsCreated)
                _processedCorpses.Dispose();
        }

        /// <summary>
        /// Order matters here: the clear, the map rebuild and the resurrection job each run on the
        /// previous one's Dependency. This way the job sees an empty claim set and a current map.
        /// </summary>
        protected override void OnUpdateSimulation()
        {
            _navigationUtility.Update(this);
            // Entities lambdas cannot capture the system's fields, so the set is copied to a local
            // first. The copy refers to the same native container.
            var processedCorpses = _processedCorpses;

            // Job.WithCode(...).Schedule() chains onto and updates the system's Dependency, so the
            // clear finishes before the map rebuild scheduled below.
            Job.WithCode(() =>     
            {
            processedCorpses.Clear();
            }).Schedule();
            
            // Rebuilds the corpse map from _corpsesQuery after the clear job, using
            // LastSystemVersion.
            Dependency = _corpsesMap.PopulateSpatialMapDeferredPointParallel(this, Dependency, LastSystemVersion, _corpsesMapUtility);
            
            // Creature spawns and the effect go to ChangeCommandBuffer, while corpse removal goes
            // to DestroyCommandBuffer.
            Dependency = EnemyResurrectionSkillJob.Schedule(
                this, _query, Dependency, ChangeCommandBuffer, DestroyCommandBuffer,
                _corpsesMap, _cadaverPrefabs, _processedCorpses, _navigationUtility);
        }
        
        /// <summary>
        /// Per-batch job over the caster query. It reads caster chunks through type handles, looks
        /// up corpses and prefabs by entity, and records every structural change in command
        /// buffers. It is scheduled with Schedule rather than ScheduleParallel, so batches run one
        /// after another, and the claim set and the random state are never touched from two threads
        /// at once.
        /// </summary>
        [BurstCompile]
        internal struct EnemyResurrectionSkillJob  : IJobEntityBatch
        {
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            [ReadOnly] private UnitSpawnUtility.JobThread _unitSpawnUtility;
            
            [ReadOnly] private SpatialSearchMap _corpsesMap;
            [ReadOnly] private NativeArray<Entity> _cadaverPrefabs;
            /// <summary>
            /// Written by the job. It is shared with the clear job and relies on the dependency
            /// chain set up in OnUpdateSimulation.
            /// </summary>
            private NativeParallelHashSet<Entity> _processedCorpses;
            
            /// <summary>
            /// Receives spawned units, effects, the added components and the UI indicator removal.
            /// </summary>
            private EntityCommandBuffer _changeBuffer;
            /// <summary>
            /// Corpses are destroyed only here, separately from the spawns.
            /// </summary>
            private EntityCommandBuffer _destroyBuffer;
            
            private UnitFightState.Accessor _unitFightStateAccessor;
            private SkillsUtility _skillsUtility;
            
            [ReadOnly] private EntityTypeHandle _entityTypeHandleRO;
            
            private ComponentTypeHandle<MmAnimationPropertyTime> _mmAnimationPropertyTimeHandleRW;
            private ComponentTypeHandle<MmAnimationPropertyType> _mmAnimationPropertyTypeHandleRW;
    
            private ComponentTypeHandle<SkillsData> _skillsDataHandleRW;
            private ComponentTypeHandle<Rotation> _rotationHandleRW;
            
            [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
            [ReadOnly] private ComponentDataFromEntity<ObjectId> _objectIdeDataRO;
            [ReadOnly] private ComponentDataFromEntity<UnitBase> _unitBaseDataRO;

            
            [ReadOnly] private ComponentTypeHandle<EnemyResurrectionSkillData> _enemyResurrectionSkillDataHandleRO;

            [ReadOnly] private ComponentTypeHandle<WaveHolderReference> _waveHolderReferenceHandleRO;
            
            [ReadOnly] private ComponentTypeHandle<InAttackInMove> _inAttackInMoveHandleRO;
            [ReadOnly] private ComponentTypeHandle<WithFinalWave> _withFinalWaveHandleRO;

            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
            [ReadOnly] private ComponentTypeHandle<UnitSizeBase> _unitSizeBaseHandleRO;
            [ReadOnly] private ComponentTypeHandle<CastTarget> _castTargetHandleRO;
            
            /// <summary>
            /// Taken from the session time singleton. Used as the start time for animations and for
            /// spawned effects.
            /// </summary>
            private float _elapsedTime;
            private float _deltaTime;
            
            private Navigation _navigationUtility;
            private WavesTargetUtility _wavesTargetUtility;
            
            /// <summary>
            /// Rnd in Execute is a reference into this generator, so every draw moves its state
            /// forward for the rest of the job.
            /// </summary>
            private ThreadRandom _random;

            /// <summary>
            /// Gathers handles, lookups and singletons, schedules the job on the given dependency
            /// and returns the new handle. The caller assigns that handle to Dependency.
            /// </summary>
            public static JobHandle Schedule(SystemBase system, EntityQuery query, JobHandle dependency, EntityCommandBuffer changeBuffer, EntityCommandBuffer destroyBuffer,
                SpatialSearchMap corpsesMap, NativeArray<Entity> cadaverPrefabs, NativeParallelHashSet<Entity> processedCorpses, Navigation navigationUtility)
            {
                var prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap;
                var generalSettings = system.GetSingleton<CurrentSettingsSingleton>();
                
                // The skills container is shared with other systems. Waiting on its read
                // dependency makes sure any writer has finished before this job reads skill
                // definitions.
                var skillsContainer = SharedNativeContainersUtility.GetContainer<SkillsContainer, SkillsContainerSingleton>(system);
                dependency = SharedNativeContainersUtility.GetReadDependency<SkillsContainerSingleton>(system, dependency);
                
                // Handles marked false are writable: animation, skills data and rotation. These
                // are the only components CurrentInfo writes back.
                dependency = new EnemyResurrectionSkillJob
                {
                    _entityTypeHandleRO = system.GetEntityTypeHandle(),
                    
                    _mmAnimationPropertyTimeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyTime>(false),
                    _mmAnimationPropertyTypeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyType>(false),
            
                    _skillsDataHandleRW = system.GetComponentTypeHandle<SkillsData>(false),
                    _rotationHandleRW = system.GetComponentTypeHandle<Rotation>(false),

                    _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                    _objectIdeDataRO = system.GetComponentDataFromEntity<ObjectId>(true),
                    _unitBaseDataRO = system.GetComponentDataFromEntity<UnitBase>(true),
            
                    _enemyResurrectionSkillDataHandleRO = system.GetComponentTypeHandle<EnemyResurrectionSkillData>(true),

                    _waveHolderReferenceHandleRO = system.GetComponentTypeHandle<WaveHolderReference>(true),
                    
                    _inAttackInMoveHandleRO = system.GetComponentTypeHandle<InAttackInMove>(true),
                    _withFinalWaveHandleRO = system.GetComponentTypeHandle<WithFinalWave>(true),

                    _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                    _unitSizeBaseHandleRO = system.GetComponentTypeHandle<UnitSizeBase>(true),
            
                    _castTargetHandleRO = system.GetComponentTypeHandle<CastTarget>(true),
            
                    _prefabsMap = prefabsMap,
                    _unitSpawnUtility = UnitSpawnUtility.JobThread.Init(system, prefabsMap, generalSettings),

                    _corpsesMap = corpsesMap,

                    _cadaverPrefabs = cadaverPrefabs,
                    _processedCorpses = processedCorpses,
            
                    _changeBuffer = changeBuffer,
                    _destroyBuffer = destroyBuffer,
                    
                    _unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(system, false),
                    _skillsUtility = SkillsUtility.InitializeRead(system, skillsContainer),
                    
                    _navigationUtility = navigationUtility,
                    
                    _wavesTargetUtility = WavesTargetUtility.Initialize(system),
                    _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                    _deltaTime = system.Time.DeltaTime,
                    
                    _random = system.GetSingleton<ThreadRandomSingleton>().Random,
                }.Schedule(query, dependency);
                
                // Registers the job handle as a reader of the shared skills container, so later
                // writers wait for this job.
                SharedNativeContainersUtility.AddReadDependency<SkillsContainerSingleton>(system, dependency);
                return dependency;
            }

            /// <summary>
            /// CurrentInfo fetches the chunk arrays once per batch; then each entity's values are
            /// copied in, processed and written back.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var currentInfo = new CurrentInfo(ref batchInChunk, ref this, batchIndex);
                
                // Obtained once per batch and passed down by reference to corpse choice and unit
                // spawning.
                ref Unity.Mathematics.Random rnd = ref _random.GetRandomRef();

                for (int entityIndexInChunk = 0; entityIndexInChunk < batchInChunk.Count; entityIndexInChunk++)
                {
                    currentInfo.InitPerEntityData(entityIndexInChunk, ref this);
                    // A caster in a cast may be casting a different skill. Only the resurrection
                    // skill is handled, and skipped entities get no write-back.
                    if (currentInfo.CastTarget.skillType != EnumsStorage.UnitSkillType.EnemyResurrection)
                        continue;
                    
                    ProcessCast(ref currentInfo, ref rnd);
                    // Copies the changed animation and skills data back into the chunk. Without
                    // this the edits made through CurrentInfo are lost.
                    currentInfo.WriteEntityDataBack();
                }
            }
            
            /// <summary>
            /// While a fight state switch is running, the caster is left alone entirely: no
            /// animation change, no resurrection and no cast end.
            /// </summary>
            private void ProcessCast(ref CurrentInfo currentInfo, ref Unity.Mathematics.Random rnd)
            {
                if (_unitFightStateAccessor.StateSwitchInProgress(currentInfo.Entity))
                    return;
                
                _skillsUtility.GetSkillData(currentInfo.Entity, out EnemyResurrectionSkill enemyResurrectionSkill);
                // Plays the skill animation for the whole cast. SetAnimationStates ignores repeat
                // calls, so the animation is not restarted every frame.
                SetAnimationStates(ref currentInfo, enemyResurrectionSkill.animationType);
                
                DoCast(ref currentInfo, ref rnd, enemyResurrectionSkill);
                // Runs after DoCast in every frame, so a cast whose apply moment and end fall in
                // the same frame still raises corpses first.
                EndCast(ref currentInfo, enemyResurrectionSkill);
            }

            /// <summary>
            /// Fires at most once per cast: only in the frame when the cooldown crosses the apply
            /// moment. In that frame it raises every eligible corpse in range.
            /// </summary>
            private void DoCast(ref CurrentInfo currentInfo, ref Unity.Mathematics.Random rnd, EnemyResurrectionSkill enemyResurrectionSkill)
            {
                // The threshold is cooldown − applyDelay, and the cast applies only when
                // cooldownTimeLeft lies in (threshold, threshold + deltaTime]. Example: cooldown
                // 10, applyDelay 0.5 gives threshold 9.5. With deltaTime 0.033, a value of 9.52
                // fires (9.52 > 9.5 and 9.487 ≤ 9.5), while 9.6 (9.567 > 9.5) and 9.49 (≤ 9.5) do
                // not.
                if (currentInfo.EnemyResurrectionSkillData.cooldownTimeLeft - _deltaTime > enemyResurrectionSkill.cooldown - enemyResurrectionSkill.applyDelay ||
                    currentInfo.EnemyResurrectionSkillData.cooldownTimeLeft <= enemyResurrectionSkill.cooldown - enemyResurrectionSkill.applyDelay)
                    return;

                // An empty map means no corpse exists, so the search is skipped.
                if (_corpsesMap.CurrentDetailCount == 0)
                    return;

                // The search uses ground-plane coordinates (xz) around the caster with the range
                // that already includes the caster's radius.
                _corpsesMap.BeginIterate(currentInfo.Translation.Value.xz, currentInfo.CastRangeMax);
            
                while (_corpsesMap.Iterate(out bool isDone, out _))
                {
                    var entity = _corpsesMap.GetCurrentEntitySingle();
                    // Skips the end marker, empty slots and corpses whose Translation is gone,
                    // because the position is read below.
                    if (isDone || entity == default(Entity) || !_translationDataRO.HasComponent(entity))
                        continue;

                    // A corpse already claimed this frame by an earlier caster or batch is still
                    // in the map, since its destruction is deferred.
                    if (_processedCorpses.Contains(entity))
                        continue;
                    
                    // The map search works by grid cells and can return corpses outside the
                    // circle, so the exact squared distance is checked here.
                    if (math.distancesq(_translationDataRO[entity].Value.xz, currentInfo.Translation.Value.xz) > currentInfo.CastRangeMaxSq)
                        continue;
                    
                    // This claims and destroys the corpse before anything is spawned, so it cannot
                    // be claimed again in this frame.
                    Entity prefabToSpawn = ProcessCorpseBeforeResurrection(ref rnd, out float2 targetPosition, entity);
                    
                    SpawnCastEffect(targetPosition, enemyResurrectionSkill);
                    SpawnUnitPrefabs(ref currentInfo, ref rnd, prefabToSpawn, targetPosition);
                }
            }

            /// <summary>
            /// Spawns one unit at the corpse position. If the caster belongs to a wave, the unit is
            /// also sent toward the wave target.
            /// </summary>
            private void SpawnUnitPrefabs(ref CurrentInfo currentInfo, ref Unity.Mathematics.Random rnd, 
                Entity prefabToSpawn, float2 targetPosition)
            {
                // The two wave-dependent flags are passed inverted: true for casters outside a
                // wave and false for wave casters.
                var unit = _unitSpawnUtility.Spawn(currentInfo.Entity, prefabToSpawn, targetPosition.ToF3(),
                    quaternion.identity, !currentInfo.IsWaveEnemy, !currentInfo.IsWaveEnemy, false, _changeBuffer, ref rnd);

                // Units from casters outside a wave keep whatever state the spawn utility gives
                // them.
                if (!currentInfo.IsWaveEnemy)
                    return;

                // The wave target is computed here again and not taken from the caster, so the new
                // unit heads to the current wave point.
                float2 waveTargetPoint = _wavesTargetUtility.GetTargetPoint(_translationDataRO);

                _navigationUtility.ForceRequestDeferred(waveTargetPoint, unit, _changeBuffer);
                
                // The unit gets both a move-attack and a defend state toward the same point, and
                // its fight state flags are set to match.
                _changeBuffer.AddComponent(unit, new InAttackInMove(waveTargetPoint));
                _changeBuffer.AddComponent(unit, new InDefend(waveTargetPoint, float2.zero));
                _changeBuffer.AddComponent(unit, new UnitFightState(EnumsStorage.UnitFightStates.InDefend | EnumsStorage.UnitFightStates.InAttackInMove));
                
                // This tag makes the new unit count as a wave enemy in CurrentInfo if it ever
                // casts this skill itself.
                _changeBuffer.AddComponent<WithFinalWave>(unit);
            }

            /// <summary>
            /// Claims the corpse and chooses what rises from it. It returns the prefab and, through
            /// targetPosition, the corpse's xz position.
            /// </summary>
            private Entity ProcessCorpseBeforeResurrection(ref Unity.Mathematics.Random rnd, out float2 targetPosition, Entity corpseEntity)
            {
                targetPosition = float2.zero;
                Entity prefabToSpawn = Entity.Null;
                
                // The corpse's UI indicator is removed through the change buffer, because the
                // entity itself is destroyed in a separate buffer.
                IndicatorsUtility.RemoveUiIndicator<CommandBufferCommands>(new CommandBufferCommands(_changeBuffer), HelpersStorage.UIIndicatorType.Corpses, corpseEntity);
                
                _destroyBuffer.DestroyEntity(corpseEntity);
                // Marks the corpse as claimed straight away, which DoCast checks before handling
                // any later corpse this frame.
                _processedCorpses.Add(corpseEntity);

                // The preferred prefab comes from the corpse's original prefab: ObjectId → prefab
                // entity → UnitBase.resurrectedPrefab. An id of 0 or below means none is set.
                if (_objectIdeDataRO.HasComponent(corpseEntity))
                {
                    var corpsesPrefab = _prefabsMap[_objectIdeDataRO[corpseEntity].value];
                    if (_unitBaseDataRO.HasComponent(corpsesPrefab))
                    {
                        UnitBase unitBase = _unitBaseDataRO[corpsesPrefab];
                        int resurrectedPrefabId = unitBase.value.Value.resurrectedPrefab;
                        if (resurrectedPrefabId > 0)
                            prefabToSpawn = _prefabsMap[resurrectedPrefabId];
                    }
                }

                // Corpses without an ObjectId, without UnitBase on their prefab, or with no
                // resurrected prefab id get a random cadaver prefab. NextInt's upper bound is
                // exclusive, so every index in the array can be picked.
                if (prefabToSpawn == Entity.Null)
                    prefabToSpawn = _cadaverPrefabs[rnd.NextInt(0, _cadaverPrefabs.Length)];
                
                // The Translation lookup still works here because the destroy command only runs
                // when the buffer is played back.
                Translation corpsesTranslation = _translationDataRO[corpseEntity];
                targetPosition = corpsesTranslation.Value.xz;

                return prefabToSpawn;
            }

            /// <summary>
            /// Places a visual effect on the corpse. It removes itself after effectLifetime through
            /// DelayedDestroy.
            /// </summary>
            private void SpawnCastEffect(float2 targetPosition, EnemyResurrectionSkill enemyResurrectionSkill)
            {
                // An effect id of 0 or less disables the effect, and so does a negative lifetime.
                // A lifetime of exactly 0 still spawns it.
                if (enemyResurrectionSkill.effect <= 0 || enemyResurrectionSkill.effectLifetime < 0)
                    return;
                
                Entity effectInstance = _changeBuffer.Instantiate(_prefabsMap[enemyResurrectionSkill.effect]);
                
                // The shader start time is the current session time, so the effect's animation
                // begins at spawn.
                _changeBuffer.AddComponent(effectInstance, new ShaderStartTime(_elapsedTime));
                _changeBuffer.AddComponent(effectInstance, new Translation { Value = targetPosition.ToF3() });
                _changeBuffer.AddComponent(effectInstance, new DelayedDestroy { timeLeft = enemyResurrectionSkill.effectLifetime});
                _changeBuffer.AddComponent(effectInstance, new OneShotEventTask { type = MapOneShotEventType.ResurrectFromSkill });
            }

            /// <summary>
            /// Ends the cast once castDuration has passed since the cooldown started. Example:
            /// cooldown 10, castDuration 2 ends the cast when cooldownTimeLeft ≤ 8.
            /// </summary>
            private void EndCast(ref CurrentInfo currentInfo, EnemyResurrectionSkill enemyResurrectionSkill)
            {
                if (currentInfo.EnemyResurrectionSkillData.cooldownTimeLeft > 
                    enemyResurrectionSkill.cooldown - enemyResurrectionSkill.castDuration)
                    return;
                
                // Resets the shared delay between casts, so no other skill starts at once.
                currentInfo.SkillsData.castBetweenSkillsCooldown = currentInfo.SkillsData.castBetweenSkillsCooldownBase;
                
                // The flag change goes through BeginStateSwitch/EndStateSwitch. ProcessCast's
                // StateSwitchInProgress guard depends on switches being made this way.
                UnitFightState fightStateNew = _unitFightStateAccessor.BeginStateSwitch(currentInfo.Entity);
                fightStateNew.RemoveState(EnumsStorage.UnitFightStates.InCast | EnumsStorage.UnitFightStates.WithCastTarget);
                _unitFightStateAccessor.EndStateSwitch(currentInfo.Entity, ref fightStateNew);
                
                // Overrides the skill animation that ProcessCast set earlier in this frame.
                SetAnimationStates(ref currentInfo, EnumsStorage.AnimationType.Idle1);
            }

            /// <summary>
            /// Restarts an animation only when its type changes. The time is stamped with
            /// _elapsedTime, so calling it again with the same type keeps the original start time.
            /// </summary>
            private void SetAnimationStates(ref CurrentInfo currentInfo, EnumsStorage.AnimationType type)
            {
                if (currentInfo.MmAnimationPropertyType.Value == (int)type)
                    return;

                currentInfo.MmAnimationPropertyType.Value = (int)type;
                currentInfo.MmAnimationPropertyTime.Value = _elapsedTime;
            }

            /// <summary>
            /// Per-batch cursor that holds the chunk arrays and a copy of one entity's values at a
            /// time. Public fields are editable and written back by WriteEntityDataBack; the rest
            /// are read-only through properties.
            /// </summary>
            private struct CurrentInfo
            {
                /// <summary>
                /// Writable copies that are saved back to the chunk. Changing them only has an
                /// effect if WriteEntityDataBack is called afterwards.
                /// </summary>
                public MmAnimationPropertyTime MmAnimationPropertyTime;
                public MmAnimationPropertyType MmAnimationPropertyType;
                public SkillsData SkillsData;
                public Rotation Rotation;

                /// <summary>
                /// Chunk arrays are fetched once in the constructor and then indexed per entity.
                /// </summary>
                private NativeArray<EnemyResurrectionSkillData> _enemyResurrectionSkillDatas;
                private NativeArray<MmAnimationPropertyTime> _mmAnimationPropertyTimes;
                private NativeArray<MmAnimationPropertyType> _mmAnimationPropertyTypes;
        
                private NativeArray<SkillsData> _skillsDatas;
                private NativeArray<Rotation> _rotations;
                private NativeArray<CastTarget> _castTargets;
                private NativeArray<Translation> _translations;
                private NativeArray<UnitSizeBase> _unitSizeBases;
                private NativeArray<InAttackInMove> _inAttackInMoves;
            
                private NativeArray<Entity> _entities;
            
                public EnemyResurrectionSkillData EnemyResurrectionSkillData => _enemyResurrectionSkillData;
                public Translation Translation => _translation;
                public float CastRangeMaxSq => _castRangeMaxSq;
                public float CastRangeMax => _castRangeMax;
                public CastTarget CastTarget => _castTarget;
                public Entity Entity => _entity;
                public int BatchIndex => _batchIndex;
                public bool IsWaveEnemy => _isWaveEnemy;
                private EnemyResurrectionSkillData _enemyResurrectionSkillData;
                private Translation _translation;
                private float _castRangeMaxSq;
                private float _castRangeMax;
                private CastTarget _castTarget;
                private Entity _entity;
                private int _entityIndex;

                private int _batchIndex;

                private bool _isWaveEnemy;
                /// <summary>
                /// The chunk-wide wave status. _isWaveEnemy is reset to it for every entity,
                /// because the InAttackInMove check below is per entity.
                /// </summary>
                private bool _isChunkWaveEnemy;
                private bool _hasInAttackInMove;
                
                /// <summary>
                /// Every field must be assigned in a struct constructor, which is why the
                /// per-entity values start as defaults and _entityIndex starts at −1 until
                /// InitPerEntityData is called.
                /// </summary>
                public CurrentInfo(ref ArchetypeChunk chunk, ref EnemyResurrectionSkillJob job, int batchIndex)
                {
                    _batchIndex = batchIndex;
                    
                    _entities = chunk.GetNativeArray(job._entityTypeHandleRO);
                    _mmAnimationPropertyTimes = chunk.GetNativeArray(job._mmAnimationPropertyTimeHandleRW);
                    _mmAnimationPropertyTypes = chunk.GetNativeArray(job._mmAnimationPropertyTypeHandleRW);
                    _skillsDatas = chunk.GetNativeArray(job._skillsDataHandleRW);
                    _rotations = chunk.GetNativeArray(job._rotationHandleRW);

                    // InAttackInMove is optional on casters, so its array is read only when the
                    // chunk has the component.
                    _hasInAttackInMove = chunk.Has(job._inAttackInMoveHandleRO);
                    if (_hasInAttackInMove)
                        _inAttackInMoves = chunk.GetNativeArray(job._inAttackInMoveHandleRO);
                    else
                        _inAttackInMoves = default;

                    _castTargets = chunk.GetNativeArray(job._castTargetHandleRO);
                    _translations = chunk.GetNativeArray(job._translationHandleRO);
                    _unitSizeBases = chunk.GetNativeArray(job._unitSizeBaseHandleRO);
            
                    _enemyResurrectionSkillDatas = chunk.GetNativeArray(job._enemyResurrectionSkillDataHandleRO);

                    // A chunk counts as wave enemies if it carries a wave holder reference or the
                    // WithFinalWave tag that SpawnUnitPrefabs adds.
                    _isChunkWaveEnemy = chunk.Has(job._waveHolderReferenceHandleRO) ||
                                        chunk.Has(job._withFinalWaveHandleRO);
                    _isWaveEnemy = _isChunkWaveEnemy;

                    _enemyResurrectionSkillData = default;
                    _translation = default;
                    _castRangeMaxSq = 0;
                    _castRangeMax = 0;
                    _castTarget = default;
                    _entity = Entity.Null;
                    _entityIndex = -1;

                    MmAnimationPropertyTime = default;
                    MmAnimationPropertyType = default;
                    SkillsData = default;
                    Rotation = default;
                }

                /// <summary>
                /// Must run before the entity's values are read. It also computes the cast range
                /// and the final wave status for this entity.
                /// </summary>
                public void InitPerEntityData(int index, ref EnemyResurrectionSkillJob job)
                {
                    _entityIndex = index;
                    _isWaveEnemy = _isChunkWaveEnemy;
                    
                    MmAnimationPropertyTime = _mmAnimationPropertyTimes[index];
                    MmAnimationPropertyType = _mmAnimationPropertyTypes[index];
                    SkillsData = _skillsDatas[index];
                    Rotation = _rotations[index];
            
                    _enemyResurrectionSkillData = _enemyResurrectionSkillDatas[index];
                    _translation = _translations[index];
                    _castTarget = _castTargets[index];
                    _entity = _entities[index];
                    var unitSizeBase = _unitSizeBases[index];

                    // The skill definition is looked up again here and again in ProcessCast. This
                    // one supplies only the range.
                    job._skillsUtility.GetSkillData(_entity, out EnemyResurrectionSkill enemyResurrectionSkill);
                    // The range is measured from the caster's centre, so its radius is added.
                    // Example: castRangeMax 6 and radius 1 give 7, and the squared value 49 is
                    // used in DoCast.
                    _castRangeMax = enemyResurrectionSkill.castRangeMax + unitSizeBase.value.Value.radius;
                    _castRangeMaxSq = math.pow(_castRangeMax, 2);

                    // Without InAttackInMove, wave status depends on the chunk alone.
                    if (!_hasInAttackInMove)
                        return;
                
                    InAttackInMove inAttackInMove = _inAttackInMoves[index];

                    float2 waveTargetPoint = job._wavesTargetUtility.GetTargetPoint(job._translationDataRO);
                    // A caster moving to within 2 units of the wave target is treated as a wave
                    // enemy (squared distance < 4). Example: target (10, 0) and wave point (11, 1)
                    // give 2 < 4, so it counts.
                    _isWaveEnemy = _isWaveEnemy || math.distancesq(inAttackInMove.targetPoint, waveTargetPoint) < 4f;
                }
                
                /// <summary>
                /// Writes the entity last set by InitPerEntityData back to the chunk. Calling it
                /// before InitPerEntityData would use index −1.
                /// </summary>
                public void WriteEntityDataBack()
                {
                    _mmAnimationPropertyTimes[_entityIndex] = MmAnimationPropertyTime;
                    _mmAnimationPropertyTypes[_entityIndex] = MmAnimationPropertyType;
                    _skillsDatas[_entityIndex] = SkillsData;
                    _rotations[_entityIndex] = Rotation;
                }
            }
        }
    }
}
