/*
 * Runs the mass heal skill for player units as two jobs each frame. While any UnitMassHealCommand
 * entity exists, MassHealCommandJob visits selected, living, non-enemy healers that are not
 * already casting. For each one whose MassHeal skill is enabled, it starts a cast: it adds
 * MassHealSkillData, CastTarget and InCast, switches the fight state, halts navigation and spawns
 * a cast effect. Units already casting are handled by MassHealSkillJob. It compares the remaining
 * cooldown against the skill's applyDelay to heal player units in radius, and against castDuration
 * to end the cast. Both jobs record their structural changes into ChangeCommandBuffer, and the
 * skill job is scheduled first, so a cast started this frame is not processed until its components
 * exist after playback.
 */
using Attributes;
using Components;
using Components.Commands.UnitCommands;
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.RawComponents.FightComponents;
using Components.Skills;
using Components.SingletonComponents;
using static ScriptableObjectDefinitions.MissionConfiguration;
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

namespace Systems.FightSystems.SkillSystems
{
    /// <summary>
    /// Updates only while the game-running, settings and session-time singletons exist and at least
    /// one caster or command entity matches the combined query built in OnCreateSimulation.
    /// </summary>
    [FactionSystem(GameFaction.Default)]
    [UpdateInGroup(typeof(FightGroup))]
    [UpdateAfter(typeof(AttackSearchSystem))]
    public class MassHealSkillSystem : SystemBaseSimulation
    {
        private const int SEARCH_RESOLUTION = 20;

        /// <summary>
        /// Healers in the middle of a mass heal cast; MassHealSkillJob iterates this query.
        /// </summary>
        private EntityQuery _query;
        /// <summary>
        /// Selected player healers that may start a cast; excluding MassHealSkillData stops a unit
        /// that is already casting from being restarted.
        /// </summary>
        private EntityQuery _selectedMassHealerQuery;
        /// <summary>
        /// Only tested for emptiness: any UnitMassHealCommand entity is the trigger, and its
        /// contents are not read here.
        /// </summary>
        private EntityQuery _massHealCommandQuery;

        /// <summary>
        /// Created once in OnCreateSimulation and refreshed at the start of every update before
        /// MassHealCommandJob copies it.
        /// </summary>
        private Navigation _navigationUtility;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();

            // Selected is required so that only the current selection reacts to the command, and
            // Enemy is excluded so that only player-side units qualify.
            EntityQueryDesc massHealSearchDesc = new()
            {
                All = new[]
                {
                    ComponentType.ReadOnly<MassHealer>(),
                    ComponentType.ReadOnly<SkillsData>(),
                    ComponentType.ReadOnly<ObjectId>(),
                    ComponentType.ReadOnly<Selected>(),
                    ComponentType.ReadOnly<Unit>()
                },
                None = new[]
                {
                    ComponentType.ReadWrite<MassHealSkillData>(),
                    ComponentType.ReadWrite<DelayedDestroy>(),
                    ComponentType.ReadWrite<Enemy>(),
                    ComponentType.ReadWrite<Dead>()
                }
            };

            // Casters are picked by their components; units that are dead, exploded or pending
            // destruction drop out even if the cast components remain.
            EntityQueryDesc querySkillDesc = new()
            {
                All = new[]
                {
                    ComponentType.ReadWrite<UnitFightState>(),
                    ComponentType.ReadWrite<SkillsData>(),
                    ComponentType.ReadOnly<MassHealSkillData>(),
                    ComponentType.ReadOnly<MassHealer>(),
                    ComponentType.ReadOnly<CastTarget>(),
                    ComponentType.ReadOnly<InCast>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<Exploded>(),
                    ComponentType.ReadOnly<Dead>()
                }
            };
            
            EntityQueryDesc massHealCommand = new()
            {
                All = new []
                {
                    ComponentType.ReadOnly<UnitMassHealCommand>()
                }
            };

            _query = GetEntityQuery(querySkillDesc);
            _massHealCommandQuery = GetEntityQuery(massHealCommand);
            _selectedMassHealerQuery = GetEntityQuery(massHealSearchDesc);

            // Several descs passed to GetEntityQuery form a union, so the system updates when
            // either casters or a command entity exist.
            RequireForUpdate(GetEntityQuery(querySkillDesc, massHealCommand));
            _navigationUtility = Navigation.Initialize(this);
        }

        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Must run before the jobs are built, because MassHealCommandJob takes a copy of this
            // struct.
            _navigationUtility.Update(this);
            
            GameStateArchetypesStorage gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();

            SkillsContainer skillsNativeContainerRO =
                SharedNativeContainersUtility.GetContainer<SkillsContainer, SkillsContainerSingleton>(this);
            // One read-only view of the shared skills container serves both jobs for skill
            // enablement and per-skill data.
            SkillsUtility skillsUtility = SkillsUtility.InitializeRead(this, skillsNativeContainerRO);

            PlayerUnitsSpatialMapSingleton playerUnitsMap =
                GetSingleton<PlayerUnitsSpatialMapSingleton>();

            NativeParallelHashMap<int, Entity> prefabsMap =
                GetSingleton<PrefabsMapSingleton>().prefabsMap;
            // One timestamp per frame, reused as the shader start time, the animation start time
            // and the base of the regeneration end time.
            float elapsedTime = GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;

            // Both shared containers are only read here; their recorded dependencies are merged
            // into Dependency before either job is scheduled.
            Dependency = SharedNativeContainersUtility.GetReadDependency<SkillsContainerSingleton>(this, Dependency);
            Dependency = SharedNativeContainersUtility.GetReadDependency<PlayerUnitsSpatialMapSingleton>(this, Dependency);
            // Scheduled before the command job on the same Dependency chain; units whose cast the
            // command job starts are not in _query until the buffer plays back.
            ProcessMassHealSkill(skillsUtility, playerUnitsMap, prefabsMap, elapsedTime);

            ProcessMassHealCommand(
                gameStateArchetypesStorage, 
                ChangeCommandBuffer, 
                skillsUtility,
                _navigationUtility, 
                prefabsMap,
                elapsedTime);

            // Registers the final handle as a reader of both containers, so later users of the
            // containers can wait for these jobs.
            SharedNativeContainersUtility.AddReadDependency<SkillsContainerSingleton>(this, Dependency);
            SharedNativeContainersUtility.AddReadDependency<PlayerUnitsSpatialMapSingleton>(this, Dependency);
        }

        private void ProcessMassHealSkill(SkillsUtility skillsUtility, 
            PlayerUnitsSpatialMapSingleton playerUnitsMap, 
            NativeParallelHashMap<int, Entity> prefabsMap, float elapsedTime)
        {
            // Skips scheduling entirely when no unit is casting.
            if (_query.IsEmptyIgnoreFilter)
                return;
            
            Dependency = MassHealSkillJob.Schedule(
                this, 
                _query, 
                Dependency,
                ChangeCommandBuffer, 
                skillsUtility,
                prefabsMap,
                playerUnitsMap.Container,
                elapsedTime);
        }

        private void ProcessMassHealCommand(GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer changeBuffer,
            SkillsUtility skillsUtility,
            Navigation navigationUtility,
            NativeParallelHashMap<int, Entity> prefabsMap,
            float elapsedTime)
        {
            // Both a command and at least one eligible healer are needed; otherwise there is
            // nothing to start.
            if (_massHealCommandQuery.IsEmptyIgnoreFilter 
                || _selectedMassHealerQuery.IsEmptyIgnoreFilter)
                return;

            Dependency = MassHealCommandJob.Schedule(
                this,
                _selectedMassHealerQuery,
                Dependency,
                gameStateArchetypesStorage, 
                changeBuffer,
                skillsUtility, 
                navigationUtility, 
                prefabsMap,
                elapsedTime);
        }

        /// <summary>
        /// Starts a mass heal cast on each eligible selected healer, writing navigation results
        /// straight into the chunk and deferring every structural change to the change buffer.
        /// </summary>
        [BurstCompile]
        internal struct MassHealCommandJob : IJobEntityBatch
        {
            /// <summary>
            /// AgentStatus and AgentTarget are written in place with the values ForceStop returns.
            /// </summary>
            private ComponentTypeHandle<Navigation.AgentStatus> _agentStatusHandleRW;
            private ComponentTypeHandle<Navigation.AgentTarget> _agentTargetHandleRW;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
            [ReadOnly] private EntityTypeHandle _entityTypeHandleRO;
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMapRO;

            /// <summary>
            /// Brackets fight-state edits with BeginStateSwitch and EndStateSwitch so that state
            /// flags are changed consistently.
            /// </summary>
            private UnitFightState.Accessor _unitFightStateAccessor;

            /// <summary>
            /// Notified once per batch after the loop, so the Units game state is refreshed
            /// whenever a batch was processed.
            /// </summary>
            private GameStateArchetypesStorage _gameStateArchetypesStorage;
            private EntityCommandBuffer _changeBuffer;
            private SkillsUtility _skillsUtility;
            private Navigation _navigationUtility;
            private float _elapsedTime;

            /// <summary>
            /// IJobEntityBatch.Schedule runs the batches on one worker at a time, which lets the
            /// plain EntityCommandBuffer be written without a parallel writer.
            /// </summary>
            public static JobHandle Schedule(
                SystemBase system,
                EntityQuery query,
                JobHandle dependency,
                GameStateArchetypesStorage gameStateArchetypesStorage,
                EntityCommandBuffer changeBuffer,
                SkillsUtility skillsUtility,
                Navigation navigationUtility,
                NativeParallelHashMap<int, Entity> prefabsMap,
                float elapsedTime)
            {
                MassHealCommandJob job = new()
                {
                    _agentStatusHandleRW = system.GetComponentTypeHandle<Navigation.AgentStatus>(),
                    _agentTargetHandleRW = system.GetComponentTypeHandle<Navigation.AgentTarget>(),
                    _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                    _entityTypeHandleRO = system.GetEntityTypeHandle(),
                    _prefabsMapRO = prefabsMap,
                    
                    _unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(system, false),
                    
                    _navigationUtility = navigationUtility,
                    _gameStateArchetypesStorage = gameStateArchetypesStorage,
                    _skillsUtility = skillsUtility,
                    _changeBuffer = changeBuffer,
                    _elapsedTime = elapsedTime
                };

                dependency = job.Schedule(query, dependency);

                return dependency;
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // AgentStatus and AgentTarget are fetched read-write because ForceStop results
                // overwrite them; Translation is only used to place the cast effect.
                NativeArray<Entity> entities = batchInChunk.GetNativeArray(_entityTypeHandleRO);
                NativeArray<Navigation.AgentStatus> agentStatuses =
                    batchInChunk.GetNativeArray(_agentStatusHandleRW);
                NativeArray<Navigation.AgentTarget> agentTargets =
                    batchInChunk.GetNativeArray(_agentTargetHandleRW);
                NativeArray<Translation> translations =
                    batchInChunk.GetNativeArray(_translationHandleRO);

                for (int i = 0; i < entities.Length; i++)
                {
                    Entity entity = entities[i];

                    // Units are skipped when the MassHeal skill is disabled, and also while
                    // another fight-state switch on the same entity is still open.
                    bool isActive = _skillsUtility.HasEnabledSkill(entity, UnitSkillType.MassHeal);
                    
                    if (!isActive || _unitFightStateAccessor.StateSwitchInProgress(entity))
                        continue;
                    
                    // MassHealSkill supplies the cooldown, the effect prefab id and the effect
                    // lifetime used below.
                    _skillsUtility.GetSkillData(entity, out MassHealSkill massHealSkill);
                    StartCast(entity, massHealSkill, out Navigation.AgentTarget agentTarget, out Navigation.AgentStatus agentStatus);
                    SpawnCastEffect(massHealSkill, translations[i].Value);
                    
                    // The stopped navigation state takes effect immediately, whereas the cast
                    // components only appear at buffer playback.
                    agentStatuses[i] = agentStatus;
                    agentTargets[i] = agentTarget;
                }

                // Runs even when every unit in the batch was skipped.
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Units);
            }

            private void StartCast(Entity e, MassHealSkill massHealSkill,
                out Navigation.AgentTarget agentTarget, out Navigation.AgentStatus agentStatus)
            {
                // The cooldown seeded here is the reference point that MassHealSkillJob compares
                // cooldownTimeLeft against to time the heal and the end of the cast.
                MassHealSkillData massHealSkillData = new(massHealSkill.cooldown);
                
                // Once MassHealSkillData is added, the unit leaves _selectedMassHealerQuery and
                // joins _query, so a cast is started only once per unit.
                _changeBuffer.AddComponent(e, massHealSkillData);
                _changeBuffer.AddComponent(e, new Unit2dVoiceAudioTask()
                {
                    type = Unit2dVoiceEventType.SkillMassHeal
                });
                // The unit casts on itself; MassHealSkillJob only acts on entities whose
                // CastTarget skill type is MassHeal.
                _changeBuffer.AddComponent(e, new CastTarget(e, UnitSkillType.MassHeal));
                _changeBuffer.AddComponent<InCast>(e);
                _changeBuffer.AddComponent(e, InDefend.Null);

                UnitFightState unitFightState = _unitFightStateAccessor.BeginStateSwitch(e);
                // Combat, patrol, forced movement and forced actions are dropped along with the
                // fight target and the command queue, so the cast is not interrupted by queued
                // orders.
                unitFightState.AddState(UnitFightStates.InCast | UnitFightStates.InDefend | UnitFightStates.WithCastTarget);
                unitFightState.RemoveState(
                    UnitFightStates.InFight 
                    | UnitFightStates.InPatrol 
                    | UnitFightStates.InForceMove
                    | UnitFightStates.InForceCast 
                    | UnitFightStates.InForceAttack 
                    | UnitFightStates.InAttackPoint
                    | UnitFightStates.InAttackInMove
                    | UnitFightStates.WithFightTarget
                    | UnitFightStates.WithCommandQueue);
                _unitFightStateAccessor.EndStateSwitch(e, ref unitFightState, false);
                
                // ForceStop produces a halted target and status instead of writing them, so the
                // caller stores them in the chunk arrays.
                _navigationUtility.ForceStop(out agentTarget, out agentStatus);
            }
            
            private void SpawnCastEffect(MassHealSkill massHealSkill, float3 position)
            {
                // An effect id of zero or less means the skill has no cast effect.
                if (massHealSkill.effect <= 0)
                    return;
                
                Entity effectPrefab =
                    _prefabsMapRO[massHealSkill.effect];
                Entity effectCopy =
                    _changeBuffer.Instantiate(effectPrefab);
                
                // The effect copy is placed at the caster's world position and is not parented, so
                // it does not follow the unit.
                _changeBuffer.SetComponent(effectCopy, new Translation
                {
                    Value = position
                });
                _changeBuffer.AddComponent(effectCopy, new ShaderStartTime()
                {
                    Value = _elapsedTime
                });
                // DelayedDestroy removes the copy after effectLifetime seconds, and
                // ShaderStartTime lets its shader animate from the spawn moment.
                _changeBuffer.AddComponent(effectCopy, new DelayedDestroy
                {
                    timeLeft = massHealSkill.effectLifetime
                });
            }
        }

        /// <summary>
        /// Advances active mass heal casts: it applies the heal once at the applyDelay mark, keeps
        /// the skill's animation playing, and ends the cast once castDuration has passed.
        /// </summary>
        [BurstCompile]
        internal struct MassHealSkillJob : IJobEntityBatch
        {
            private ComponentTypeHandle<MmAnimationPropertyType> _mmAnimationPropertyTypeHandleRW;
            private ComponentTypeHandle<MmAnimationPropertyTime> _mmAnimationPropertyTimeHandleRW;
            private ComponentTypeHandle<SkillsData> _skillsDataHandleRW;
            [ReadOnly] private ComponentTypeHandle<CastTarget> _castTargetHandleRO;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
            [ReadOnly] private ComponentTypeHandle<MassHealSkillData> _massHealSkillDataHandleRO;
            [ReadOnly] private EntityTypeHandle _entityTypeHandleRO;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
            [ReadOnly] private ComponentDataFromEntity<UnitBase> _unitBaseDataRO;
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMapRO;

            /// <summary>
            /// Spatial map of player units, used to find heal targets around the caster.
            /// </summary>
            private SpatialSearchMap _playerUnitsMap;

            private UnitFightState.Accessor _unitFightStateAccessor;

            private EntityCommandBuffer _changeBuffer;
            private SkillsUtility _skillsUtility;

            /// <summary>
            /// Vertical offset used to place per-unit effects on targets that lack UnitBase.
            /// </summary>
            private float _citizenEffectPoint;
            private float _elapsedTime;
            /// <summary>
            /// Frame delta, used to find the single frame in which the applyDelay mark is crossed.
            /// </summary>
            private float _deltaTime;

            public static JobHandle Schedule(
                SystemBase system, 
                EntityQuery query,
                JobHandle dependency,
                EntityCommandBuffer changeBuffer,
                SkillsUtility skillsUtility,
                NativeParallelHashMap<int, Entity> prefabsMap,
                SpatialSearchMap playerUnitsMap,
                float elapsedTime)
            {
                // Read on the main thread during scheduling, because jobs cannot read singletons.
                float citizenEffectPoint =system
                    .GetSingleton<CurrentSettingsSingleton>().globalSettings.data.citizenEffectPoint;
                
                MassHealSkillJob job = new()
                {
                    _mmAnimationPropertyTypeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyType>(),
                    _mmAnimationPropertyTimeHandleRW =
                        system.GetComponentTypeHandle<MmAnimationPropertyTime>(),

                    _skillsDataHandleRW = system.GetComponentTypeHandle<SkillsData>(),

                    _castTargetHandleRO = system.GetComponentTypeHandle<CastTarget>(true),
                    _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                    _massHealSkillDataHandleRO = system.GetComponentTypeHandle<MassHealSkillData>(true),

                    _entityTypeHandleRO = system.GetEntityTypeHandle(),

                    _unitBaseDataRO = system.GetComponentDataFromEntity<UnitBase>(true),
                    _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                    _prefabsMapRO = prefabsMap,

                    _playerUnitsMap = playerUnitsMap,
                    _unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(system, false),
                    _skillsUtility = skillsUtility,
                    _changeBuffer = changeBuffer,
                    _elapsedTime = elapsedTime,
                    _citizenEffectPoint = citizenEffectPoint,
                    _deltaTime = system.Time.DeltaTime
                };

                // Runs single-threaded like the command job, since both write to the same
                // non-parallel change buffer.
                dependency = job.Schedule(query, dependency);

                return dependency;
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // CurrentInfo fetches the chunk arrays once and then holds per-entity copies that
                // are loaded, edited and written back for each index.
                CurrentInfo currentInfo = new(ref batchInChunk, ref this);
                
                for (int i = 0; i < batchInChunk.Count; i++)
                {
                    currentInfo.InitPerEntityData(i, ref this);

                    // Entities casting another skill are left untouched and are not written back.
                    if (currentInfo.CastTarget.skillType != UnitSkillType.MassHeal)
                        continue;
                    
                    ProcessCast(ref currentInfo);

                    // Writes back the animation and SkillsData copies that ProcessCast may have
                    // changed.
                    currentInfo.WriteEntityDataBack();
                }
            }

            private void ProcessCast(ref CurrentInfo currentInfo)
            {
                // Waits for a pending fight-state switch on this entity to finish before doing
                // anything this frame.
                if (_unitFightStateAccessor.StateSwitchInProgress(currentInfo.Entity))
                    return;
                
                _skillsUtility.GetSkillData(currentInfo.Entity, out MassHealSkill massHealSkill);
                
                // DoCast and SetAnimationStates run first, and EndCast runs last, so on the frame
                // the cast ends Idle1 overrides the skill animation before write-back.
                DoCast(ref currentInfo, massHealSkill);

                SetAnimationStates(ref currentInfo, massHealSkill.animationType);

                EndCast(ref currentInfo, massHealSkill);
            }

            private void DoCast(ref CurrentInfo currentInfo, MassHealSkill massHealSkill)
            {
                // Fires only while the mark cooldown − applyDelay lies in [left − deltaTime,
                // left). With cooldown 10, applyDelay 0.5 (mark 9.5), left 9.52 and deltaTime
                // 0.033, the test is 9.487 ≤ 9.5 and 9.52 > 9.5, so the heal fires. If left has
                // dropped to 9.487 by the next frame, 9.487 > 9.5 fails.
                bool timeToCast = (currentInfo.MassHealSkillData.cooldownTimeLeft - _deltaTime <= massHealSkill.cooldown - massHealSkill.applyDelay) 
                                  & currentInfo.MassHealSkillData.cooldownTimeLeft > massHealSkill.cooldown - massHealSkill.applyDelay;
                
                if (!timeToCast)
                    return;
                
                // The search is centred on the caster's ground-plane position (xz) with the skill
                // radius as range.
                _playerUnitsMap.BeginIterate(currentInfo.Translation.Value.xz, currentInfo.CastRangeMax);
                while (_playerUnitsMap.Iterate(out bool skipped, out bool _))
                {
                    Entity targetEntity = _playerUnitsMap.GetCurrentEntitySingle();
                    
                    // Skipped entries, null entities, the caster itself and entities without
                    // Translation are ignored, so the caster never heals itself here.
                    if(skipped || targetEntity == default || targetEntity == currentInfo.Entity || !_translationDataRO.HasComponent(targetEntity))
                        continue;
                    
                    float2 targetPosition = _translationDataRO[targetEntity].Value.xz;
                    // The spatial map can return units outside the radius, so an exact squared
                    // check follows. With radius 5 (squared 25), an offset of (3,4) gives 25 and
                    // is healed, while (4,4) gives 32 and is skipped.
                    if (math.distancesq(targetPosition, currentInfo.Translation.Value.xz) > currentInfo.CastRangeMaxSq)
                        continue;
                    
                    // The heal is sent as a standalone request entity with no source, for some
                    // other system to apply.
                    _changeBuffer.AddComponent(_changeBuffer.CreateEntity(), HealthChangeRequest.ApplyWithoutSource(massHealSkill.healValue, 
                        targetEntity));
                    // Regeneration ends at an absolute session time, elapsedTime +
                    // regenerationDuration.
                    _changeBuffer.AddComponent(targetEntity, new MagicRegeneration()
                                                                {
                                                                    regenerationValue = massHealSkill.regenerationValue,
                                                                    magicRegenerationEndTime = _elapsedTime + massHealSkill.regenerationDuration
                                                                });
                    
                    SpawnEffect(massHealSkill, targetEntity);
                }
            }
            
            private void SetAnimationStates(ref CurrentInfo currentInfo, AnimationType type)
            {
                // Writes only when the animation type changes, so the start time marks the moment
                // of change instead of being reset every frame.
                if ((int)type == currentInfo.MmAnimationPropertyType.Value)
                    return;
                
                currentInfo.MmAnimationPropertyType.Value = (int) type;
                currentInfo.MmAnimationPropertyTime.Value = _elapsedTime;
            }

            private void EndCast(ref CurrentInfo currentInfo, MassHealSkill massHealSkill)
            {
                // The cast ends once left ≤ cooldown − castDuration; with cooldown 10 and
                // castDuration 1.5, that happens when left reaches 8.5 or less.
                if (currentInfo.MassHealSkillData.cooldownTimeLeft > massHealSkill.cooldown - massHealSkill.castDuration)
                    return;

                if (_unitFightStateAccessor.StateSwitchInProgress(currentInfo.Entity))
                    return;
                
                // Restarts the shared gap that must pass before the unit can cast another skill.
                currentInfo.SkillsData.castBetweenSkillsCooldown = currentInfo.SkillsData.castBetweenSkillsCooldownBase;
                
                UnitFightState unitFightState = _unitFightStateAccessor.BeginStateSwitch(currentInfo.Entity);
                // Only the cast flags are cleared; InDefend and the flags removed when the cast
                // started are left as they are.
                unitFightState.RemoveState(UnitFightStates.InCast | UnitFightStates.WithCastTarget);
                _unitFightStateAccessor.EndStateSwitch(currentInfo.Entity, ref unitFightState, false);
                
                SetAnimationStates(ref currentInfo, AnimationType.Idle1);
            }
            
            private void SpawnEffect(MassHealSkill massHealSkill, Entity unitEntity)
            {
                // A per-unit effect id of zero or less means there is no effect on targets.
                if (massHealSkill.perUnitEffect <= 0)
                    return;
                
                Entity effectPrefab =
                    _prefabsMapRO[massHealSkill.perUnitEffect];
                Entity effectCopy =
                    _changeBuffer.Instantiate(effectPrefab);

                _changeBuffer.AddComponent(effectCopy, new ShaderStartTime()
                {
                    Value = _elapsedTime
                });
                _changeBuffer.AddComponent(effectCopy, new DelayedDestroy
                {
                    timeLeft = massHealSkill.perUnitEffectLifetime
                });
                // Parent and LocalToParent attach the effect to the healed unit, so its
                // Translation below is a local offset that follows the unit.
                _changeBuffer.AddComponent(effectCopy, new LocalToParent());
                _changeBuffer.AddComponent(effectCopy, new Parent()
                                                       {
                                                           Value = unitEntity
                                                       });
                // Units with UnitBase use their own effect point; any other target falls back to a
                // height of citizenEffectPoint straight above its origin.
                _changeBuffer.AddComponent(effectCopy, new Translation()
                                                       {
                                                           Value = _unitBaseDataRO.HasComponent(unitEntity) 
                                                               ? _unitBaseDataRO[unitEntity].value.Value.effectPoint 
                                                               : new float3(0, _citizenEffectPoint, 0)
                                                       });
            }
            
            /// <summary>
            /// Per-chunk cache for MassHealSkillJob. The public fields are editable copies of the
            /// read-write components, and the read-only data is exposed only through getters, so
            /// WriteEntityDataBack has just three arrays to store.
            /// </summary>
            private struct CurrentInfo
            {
                public MmAnimationPropertyTime MmAnimationPropertyTime;
                public MmAnimationPropertyType MmAnimationPropertyType;
                public SkillsData SkillsData;
                private MassHealSkillData _massHealSkillData;
                private Translation _translation;
                private float _castRangeMaxSq;
                private float _castRangeMax;
                private CastTarget _castTarget;
                private Entity _entity;
                private int _entityIndex;
                private NativeArray<MmAnimationPropertyTime> _mmAnimationPropertyTimes;
                private NativeArray<MmAnimationPropertyType> _mmAnimationPropertyTypes;
                private NativeArray<SkillsData> _skillsDatas;
                private NativeArray<CastTarget> _castTargets;
                private NativeArray<Translation> _translations;
                private NativeArray<MassHealSkillData> _massHealSkillDatas;
                private NativeArray<Entity> _entities;

                public MassHealSkillData MassHealSkillData => _massHealSkillData;
                public Translation Translation => _translation;
                public float CastRangeMaxSq => _castRangeMaxSq;
                public float CastRangeMax => _castRangeMax;
                public CastTarget CastTarget => _castTarget;
                public Entity Entity => _entity;

                /// <summary>
                /// A struct constructor must assign every field, so the per-entity values start
                /// zeroed until InitPerEntityData loads an index.
                /// </summary>
                public CurrentInfo(ref ArchetypeChunk chunk, ref MassHealSkillJob job)
                {
                    _entities = chunk.GetNativeArray(job._entityTypeHandleRO);
                    _mmAnimationPropertyTimes = chunk.GetNativeArray(job._mmAnimationPropertyTimeHandleRW);
                    _mmAnimationPropertyTypes = chunk.GetNativeArray(job._mmAnimationPropertyTypeHandleRW);
                    _skillsDatas = chunk.GetNativeArray(job._skillsDataHandleRW);
                    _castTargets = chunk.GetNativeArray(job._castTargetHandleRO);
                    _translations = chunk.GetNativeArray(job._translationHandleRO);
                    _massHealSkillDatas = chunk.GetNativeArray(job._massHealSkillDataHandleRO);

                    _massHealSkillData = default;
                    _translation = default;
                    _castRangeMaxSq = 0;
                    _castRangeMax = 0;
                    _castTarget = default;
                    _entityIndex = 0;
                    _entity = Entity.Null;
                    MmAnimationPropertyTime = default;
                    MmAnimationPropertyType = default;
                    SkillsData = default;
                }
                
                /// <summary>
                /// Loads every per-entity copy for index, plus the skill radius and its square, so
                /// that DoCast can compare squared distances without a square root.
                /// </summary>
                public void InitPerEntityData(int index, ref MassHealSkillJob job)
                {
                    _entityIndex = index;
                    MmAnimationPropertyTime = _mmAnimationPropertyTimes[index];
                    MmAnimationPropertyType = _mmAnimationPropertyTypes[index];
                    SkillsData = _skillsDatas[index];
                    _massHealSkillData = _massHealSkillDatas[index];
                    _translation = _translations[index];
                    _castTarget = _castTargets[index];
                    _entity = _entities[index];
                    
                    job._skillsUtility.GetSkillData(_entity, out MassHealSkill skillData);
                    _castRangeMax = skillData.radius;
                    // math.pow(r, 2) equals r * r; for example, a radius of 5 gives 25.
                    _castRangeMaxSq = math.pow(_castRangeMax, 2);
                }
                
                /// <summary>
                /// Only the read-write arrays are stored; MassHealSkillData, CastTarget and
                /// Translation come from read-only handles and are never written.
                /// </summary>
                public void WriteEntityDataBack()
                {
                    _mmAnimationPropertyTimes[_entityIndex] = MmAnimationPropertyTime;
                    _mmAnimationPropertyTypes[_entityIndex] = MmAnimationPropertyType;
                    _skillsDatas[_entityIndex] = SkillsData;
                }
            }
        }
    }
}
