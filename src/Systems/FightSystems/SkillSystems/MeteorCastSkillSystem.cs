/*
 * Runs the meteor-cast skill for units that are in the middle of a meteor cast. Each frame a Burst
 * job turns the caster toward its cast point and plays the skill animation. At set points in the
 * skill's cooldown countdown it spawns a ground marker with a sound event, drops a meteorite aimed
 * at the cast point, and then clears the cast state. The skill's fixed numbers come from the
 * shared skills container, while each entity's MeteorCastSkillData supplies the cast point and
 * remaining cooldown, which this job only reads. All spawning goes through a parallel command
 * buffer, so new entities exist only after it is played back.
 */
using Attributes;
using Components;
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.ResearchComponents;
using Components.SingletonComponents;
using Components.Skills;
using Components.Structs;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.FightSystems.SkillSystems
{
    /// <summary>
    /// Scheduled inside the fight group after attack search, so casts chosen this frame are already
    /// tagged with InCast and CastTarget.
    /// </summary>
    [UpdateInGroup(typeof(FightGroup))]
    [UpdateAfter(typeof(AttackSearchSystem))]
    public class MeteorCastSkillSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Casting units that are in a cast, hold a meteor skill and are not dead, exploded or
        /// waiting for delayed destruction.
        /// </summary>
        private EntityQuery _query;
        /// <summary>
        /// Navigation helper refreshed every update before the job is scheduled.
        /// </summary>
        private Navigation _navigationUtility;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The job reads the current settings and session time singletons, so the system stays
            // idle until they exist and the game is running.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            // Skills and fight state are declared writable; the meteor data, cast target, caster
            // tag and agent base are only read.
            _query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadWrite<UnitFightState>(),
                    ComponentType.ReadWrite<SkillsData>(),

                    ComponentType.ReadOnly<Navigation.AgentBase>(),
                    ComponentType.ReadOnly<MeteorCastSkillData>(),
                    ComponentType.ReadOnly<MeteorCaster>(),
                    ComponentType.ReadOnly<CastTarget>(),
                    ComponentType.ReadOnly<InCast>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<Exploded>(),
                    ComponentType.ReadOnly<Dead>(),
                }
            });
            // Without this the system would update and schedule an empty job even when no unit is
            // casting.
            RequireForUpdate(_query);
            _navigationUtility = Navigation.Initialize(this);
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            _navigationUtility.Update(this);
            // The job replaces Dependency, so later systems wait for it; spawns and events are
            // recorded into the shared change buffer and take effect only when that buffer is
            // played back.
            Dependency = MeteorCastSkillJob.ScheduleParallel(this, _query, Dependency,
                ChangeCommandBuffer.AsParallelWriter(), _navigationUtility);
        }

        /// <summary>
        /// Per-batch job that advances one meteor cast per entity, copying each entity's components
        /// into a local CurrentInfo and writing the changed ones back.
        /// </summary>
        [BurstCompile]
        internal struct MeteorCastSkillJob : IJobEntityBatch
        {
            /// <summary>
            /// The four handles without ReadOnly back the components that WriteEntityDataBack
            /// stores again: animation time and type, skills data and rotation.
            /// </summary>
            private ComponentTypeHandle<MmAnimationPropertyTime> _mmAnimationPropertyTimeHandleRW;
            private ComponentTypeHandle<MmAnimationPropertyType> _mmAnimationPropertyTypeHandleRW;
            private ComponentTypeHandle<SkillsData> _skillsDataHandleRW;
            private ComponentTypeHandle<Rotation> _rotationHandleRW;

            [ReadOnly] private EntityTypeHandle _entityTypeHandleRO;
            [ReadOnly] private ComponentTypeHandle<MeteorCastSkillData> _meteorCastSkillDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
            [ReadOnly] private ComponentTypeHandle<CastTarget> _castTargetHandleRO;
            /// <summary>
            /// Maps integer prefab ids to prefab entities; used to look up the optional
            /// target-marker effect.
            /// </summary>
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            /// <summary>
            /// Supplies the agent base data used for rotation speed, read through the
            /// research-affect utility.
            /// </summary>
            [ReadOnly] private ResearchAffectUtility<ResearchNavigationAgentAffectData, Navigation.AgentBase, NavigationAgentBaseData> _navigationAffectUtilityRO;
            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;
            private UnitFightState.Accessor _unitFightStateAccessor;
            private SkillsUtility _skillsUtility;
            /// <summary>
            /// Session time used to stamp when an animation type starts.
            /// </summary>
            private float _elapsedTime;
            private float _deltaTime;
            /// <summary>
            /// Meteorite prefab resolved once on the main thread from the global meteorite spell
            /// settings.
            /// </summary>
            private Entity _meteoritePrefab;

            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query,
                JobHandle dependency, EntityCommandBuffer.ParallelWriter changeBufferParallel,
                Navigation navigationUtility)
            {
                // The prefab map and the meteorite prefab are read from singletons and global
                // state before scheduling, because the job cannot reach managed state.
                var prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap;
                var skillsContainer = SharedNativeContainersUtility
                    .GetContainer<SkillsContainer, SkillsContainerSingleton>(system);
                // Chains the job after every pending writer of the skills container, so skill data
                // is not read while it is being written.
                dependency = SharedNativeContainersUtility.GetReadDependency<SkillsContainerSingleton>(system,
                    dependency);
                dependency = new MeteorCastSkillJob
                {
                    _mmAnimationPropertyTimeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyTime>(false),
                    _mmAnimationPropertyTypeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyType>(false),
                    _skillsDataHandleRW = system.GetComponentTypeHandle<SkillsData>(false),
                    _rotationHandleRW = system.GetComponentTypeHandle<Rotation>(false),
                    _entityTypeHandleRO = system.GetEntityTypeHandle(),
                    _meteorCastSkillDataHandleRO = system.GetComponentTypeHandle<MeteorCastSkillData>(true),
                    _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                    _castTargetHandleRO = system.GetComponentTypeHandle<CastTarget>(true),
                    _prefabsMap = prefabsMap,
                    _navigationAffectUtilityRO = ResearchAffectUtility<ResearchNavigationAgentAffectData, Navigation.AgentBase, NavigationAgentBaseData>.Get(system),
                    _changeBufferParallel = changeBufferParallel,
                    _unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(system),
                    _skillsUtility = SkillsUtility.InitializeRead(system, skillsContainer),
                    _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                    _deltaTime = system.Time.DeltaTime,
                    _meteoritePrefab = GameState.PrefabsMap[GameState.Settings.globalSettings.data.meteoriteSpellData
                        .meteorite]
                }.ScheduleParallel(query, dependency);
                // Registers this job as a reader, so later writers of the skills container wait
                // for it to finish.
                SharedNativeContainersUtility.AddReadDependency<SkillsContainerSingleton>(system, dependency);
                return dependency;
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // Built once per batch; it fetches the chunk arrays once so each entity only
                // indexes into them.
                var currentInfo = new CurrentInfo(ref batchInChunk, ref this, batchIndex);
                var count = batchInChunk.Count;
                for (var entityInQueryIndex = 0; entityInQueryIndex < count; ++entityInQueryIndex)
                {
                    currentInfo.InitPerEntityData(entityInQueryIndex);
                    // The meteor query can also match units casting another skill type; those are
                    // skipped and nothing is written back for them.
                    if (currentInfo.CastTarget.skillType != EnumsStorage.UnitSkillType.MeteorCast) continue;

                    ProcessCast(ref currentInfo);
                    currentInfo.WriteEntityDataBack();
                }
            }

            private void ProcessCast(ref CurrentInfo currentInfo)
            {
                // While another system is switching this unit's fight state, the whole step is
                // skipped, including the animation, rotation and cooldown checks.
                if (_unitFightStateAccessor.StateSwitchInProgress(currentInfo.Entity)) return;
                _skillsUtility.GetSkillData(currentInfo.Entity, out MeteorCastSkill skillData);
                // The skill animation is set first; EndCast may overwrite it with Idle1 in the
                // same frame once the cast has finished.
                SetAnimationStates(ref currentInfo, skillData.animationType);
                RotateToTarget(ref currentInfo);
                DoCast(ref currentInfo, skillData);
                EndCast(ref currentInfo, skillData);
            }

            private void DoCast(ref CurrentInfo currentInfo, MeteorCastSkill meteorCastSkill)
            {
                // True only on the frame when the remaining cooldown still equals the full skill
                // cooldown exactly, meaning the cast has just started.
                var before = currentInfo.MeteorCastSkillData.cooldownTimeLeft == meteorCastSkill.cooldown;
                // True on the one frame where remaining time is above cooldown minus applyDelay
                // now and at or below it after this frame's delta. Example: cooldown 10,
                // applyDelay 1, delta 0.1: at 9.05 the value 8.95 ≤ 9 and 9.05 > 9, so it fires;
                // at 8.95 it does not. The "or before" term covers an applyDelay too small for the
                // strict check on the first frame.
                var during = currentInfo.MeteorCastSkillData.cooldownTimeLeft - _deltaTime <=
                             meteorCastSkill.cooldown - meteorCastSkill.applyDelay &&
                             (currentInfo.MeteorCastSkillData.cooldownTimeLeft >
                              meteorCastSkill.cooldown - meteorCastSkill.applyDelay || before);
                // On the first frame the marker is placed at the cast point and a one-shot sound
                // event is recorded at the caster's position.
                if (before)
                {
                    SpawnCastTargetEffect(ref currentInfo, currentInfo.MeteorCastSkillData.castPoint, meteorCastSkill);
                    // Each command uses the batch index as its sort key, so playback order stays
                    // deterministic across parallel batches.
                    var eventEntity = _changeBufferParallel.CreateEntity(currentInfo.BatchIndex);
                    _changeBufferParallel.AddComponent(currentInfo.BatchIndex, eventEntity, new OneShotEventTask
                    {
                        type = Audio.MapOneShotEventType.BossMeteorite,
                        translation = currentInfo.Translation.Value
                    });
                }

                if (!during) return;
                SpawnMeteorite(ref currentInfo, meteorCastSkill);
            }

            private void SpawnMeteorite(ref CurrentInfo currentInfo, MeteorCastSkill meteorCastSkill)
            {
                var castPoint = currentInfo.MeteorCastSkillData.castPoint;
                var meteorite = _changeBufferParallel.Instantiate(currentInfo.BatchIndex, _meteoritePrefab);

                // Finds how long the meteorite needs to fall spawnHeight along its velocity and
                // starts it that far back from the cast point. vertical is the cosine between the
                // flight direction and straight down. Example: speed (3,-4,0): length 5, vertical
                // 0.8, spawnHeight 20 gives 20/0.8/5 = 5, offset (15,-20,0), so it starts 20 above
                // and 15 back along x.
                var speedValue = math.length(meteorCastSkill.speed);
                var vertical = math.dot(math.normalizesafe(meteorCastSkill.speed), math.down());
                var allDistance = meteorCastSkill.spawnHeight / vertical / speedValue;
                var spawnPointOffset = meteorCastSkill.speed * allDistance;
                // SetComponent rather than AddComponent, so the meteorite prefab must already
                // carry Translation and Meteorite or playback will fail.
                _changeBufferParallel.SetComponent(currentInfo.BatchIndex, meteorite,
                    new Translation { Value = castPoint.ToF3() - spawnPointOffset });

                _changeBufferParallel.SetComponent(currentInfo.BatchIndex, meteorite,
                    new Meteorite
                    {
                        explosionPrefabOverride = meteorCastSkill.explosionPrefab,
                        overrideValues = new float3(meteorCastSkill.damageRadius,
                            meteorCastSkill.damage, meteorCastSkill.attenuationCoefficient),
                        speedOverride = meteorCastSkill.speed
                    });
            }

            private void SpawnCastTargetEffect(ref CurrentInfo currentInfo, float2 targetPosition,
                MeteorCastSkill meteorCastSkill)
            {
                // A targetEffect id of zero or below means the skill has no marker prefab.
                if (meteorCastSkill.targetEffect <= 0) return;
                var effect = _changeBufferParallel.Instantiate(currentInfo.BatchIndex,
                    _prefabsMap[meteorCastSkill.targetEffect]);
                _changeBufferParallel.AddComponent(currentInfo.BatchIndex, effect,
                    new Translation { Value = targetPosition.ToF3() });
            }

            private void EndCast(ref CurrentInfo currentInfo, MeteorCastSkill meteorCastSkill)
            {
                // The cast ends once castDuration has passed since the cooldown was full. Example:
                // cooldown 10, castDuration 2: it returns until the remaining time is 8 or less.
                if (currentInfo.MeteorCastSkillData.cooldownTimeLeft >
                    meteorCastSkill.cooldown - meteorCastSkill.castDuration) return;
                // Restarts the shared gap that must pass before the unit may cast another skill.
                currentInfo.SkillsData.castBetweenSkillsCooldown = currentInfo.SkillsData.castBetweenSkillsCooldownBase;
                // The state change is made between Begin and EndStateSwitch; dropping both InCast
                // and WithCastTarget takes the unit out of this query for later frames.
                var unitFightState = _unitFightStateAccessor.BeginStateSwitch(currentInfo.Entity);
                unitFightState.RemoveState(EnumsStorage.UnitFightStates.InCast |
                                           EnumsStorage.UnitFightStates.WithCastTarget);
                _unitFightStateAccessor.EndStateSwitch(currentInfo.Entity, ref unitFightState);
                SetAnimationStates(ref currentInfo, EnumsStorage.AnimationType.Idle1);
            }

            private void RotateToTarget(ref CurrentInfo currentInfo)
            {
                // Agent data supplies rotationSpeed, the turn rate used below.
                var agent = _navigationAffectUtilityRO.GetData(currentInfo.Entity);
                var targetPosition = currentInfo.MeteorCastSkillData.castPoint;
                var position = currentInfo.Translation.Value.xz;
                // Direction is taken on the xz plane, with float2.y standing for world z, so the
                // caster only yaws and never pitches.
                var direction = targetPosition - position;
                var rotation = quaternion.LookRotationSafe(new float3(direction.x, 0, direction.y), math.up());
                var angleDifference = currentInfo.Rotation.Value.Angle(rotation);
                // Differences of one degree or less are left alone, so a caster that is almost
                // facing the point is not turned.
                if (math.degrees(angleDifference) > 1)
                {
                    // The step is delta time times rotationSpeed; the current angle difference is
                    // also passed to the rotation helper.
                    currentInfo.Rotation.Value = currentInfo.Rotation.Value.RotateTowards(rotation,
                        _deltaTime * agent.rotationSpeed, angleDifference);
                }
            }

            private void SetAnimationStates(ref CurrentInfo currentInfo, EnumsStorage.AnimationType type)
            {
                // The start time is stamped only when the type changes, so calling this every
                // frame does not keep restarting the animation.
                if (currentInfo.MmAnimationPropertyType.Value == (int)type) return;
                currentInfo.MmAnimationPropertyType.Value = (int)type;
                currentInfo.MmAnimationPropertyTime.Value = _elapsedTime;
            }

            /// <summary>
            /// Per-entity working copy of a chunk row. Read-only components are exposed through
            /// getters; writable ones are public fields that WriteEntityDataBack stores back.
            /// </summary>
            private struct CurrentInfo
            {
                public MeteorCastSkillData MeteorCastSkillData => _meteorCastSkillData;
                public Translation Translation => _translation;
                public MmAnimationPropertyTime MmAnimationPropertyTime;
                public MmAnimationPropertyType MmAnimationPropertyType;
                public SkillsData SkillsData;
                public Rotation Rotation;
                public CastTarget CastTarget => _castTarget;

                private MeteorCastSkillData _meteorCastSkillData;
                private Translation _translation;
                private CastTarget _castTarget;
                private Entity _entity;
                private int _entityIndex;
                private int _batchIndex;
                private NativeArray<MmAnimationPropertyTime> _mmAnimationPropertyTimes;
                private NativeArray<MmAnimationPropertyType> _mmAnimationPropertyTypes;
                private NativeArray<SkillsData> _skillsDatas;
                private NativeArray<Rotation> _rotations;
                private NativeArray<Translation> _translations;
                private NativeArray<CastTarget> _castTargets;
                private NativeArray<MeteorCastSkillData> _meteorCastSkillDatas;
                public int BatchIndex => _batchIndex;

                public Entity Entity => _entity;
                private NativeArray<Entity> _entities;

                /// <summary>
                /// Fetches the chunk arrays once; per-entity fields stay default and _entityIndex
                /// stays -1 until InitPerEntityData selects a row.
                /// </summary>
                public CurrentInfo(ref ArchetypeChunk chunk, ref MeteorCastSkillJob job, int batchIndex)
                {
                    _batchIndex = batchIndex;
                    _entities = chunk.GetNativeArray(job._entityTypeHandleRO);
                    _mmAnimationPropertyTimes = chunk.GetNativeArray(job._mmAnimationPropertyTimeHandleRW);
                    _mmAnimationPropertyTypes = chunk.GetNativeArray(job._mmAnimationPropertyTypeHandleRW);
                    _skillsDatas = chunk.GetNativeArray(job._skillsDataHandleRW);
                    _rotations = chunk.GetNativeArray(job._rotationHandleRW);
                    _translations = chunk.GetNativeArray(job._translationHandleRO);
                    _castTargets = chunk.GetNativeArray(job._castTargetHandleRO);
                    _meteorCastSkillDatas = chunk.GetNativeArray(job._meteorCastSkillDataHandleRO);

                    _meteorCastSkillData = default;
                    _translation = default;
                    _castTarget = default;
                    _entity = Entity.Null;
                    _entityIndex = -1;

                    MmAnimationPropertyTime = default;
                    MmAnimationPropertyType = default;
                    SkillsData = default;
                    Rotation = default;
                }

                /// <summary>
                /// Must be called before any per-entity access or WriteEntityDataBack, since it
                /// sets the row those use.
                /// </summary>
                public void InitPerEntityData(int index)
                {
                    _entityIndex = index;
                    MmAnimationPropertyTime = _mmAnimationPropertyTimes[index];
                    MmAnimationPropertyType = _mmAnimationPropertyTypes[index];
                    SkillsData = _skillsDatas[index];
                    Rotation = _rotations[index];
                    _meteorCastSkillData = _meteorCastSkillDatas[index];
                    _translation = _translations[index];
                    _castTarget = _castTargets[index];
                    _entity = _entities[index];
                }

                /// <summary>
                /// Writes back only the four writable components; the read-only arrays come from
                /// ReadOnly handles and are never stored.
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
