/*
 * Drives the healer's cast for every unit that is casting a Heal skill, with one Burst-compiled
 * parallel ForEach over casting healers that are not dead, exploded or queued for destruction.
 * Each frame it turns the healer toward its target and sets the cast animation. On the one frame
 * where the cooldown crosses the apply point it emits a heal request and a visual effect parented
 * to the target, and it ends the cast once the cast duration has elapsed. Fight-state flags change
 * only through the UnitFightState accessor's Begin/End switch pair, and all entity creation goes
 * through the parallel change command buffer. The shared skills container is read under its
 * registered read dependency.
 */
using Attributes;
using Components;
using static Components.Navigation;
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.ResearchComponents;
using Components.Skills;
using Components.SingletonComponents;
using Systems.ComponentSystemGroups;
using Unity.Burst;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Audio;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.FightSystems.SkillSystems
{
    [UpdateInGroup(typeof(FightGroup)), UpdateAfter(typeof(AttackSearchSystem))]
    public class HealSkillApplySystem : SystemBaseSimulation
    {
        private EntityQuery _query;
        private EntityArchetype _changeRequestArchetype;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // Archetype holding only HealthChangeRequest, so each heal becomes its own request
            // entity that this job creates and fills.
            _changeRequestArchetype = EntityManager.CreateArchetype(typeof(HealthChangeRequest));

            // Each of these singletons is fetched with GetSingleton in the update, so the system
            // must not run without them.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            // The query is filled by WithStoreEntityQueryInField from the ForEach filters, so the
            // system sleeps when no healer is casting.
            RequireForUpdate(_query);
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Copied into a local because the ForEach lambda can capture locals but not fields of
            // the system.
            var changeRequestArchetype = _changeRequestArchetype;
            var buffer = ChangeCommandBuffer.AsParallelWriter();
            var prefabsMap = GetSingleton<PrefabsMapSingleton>().prefabsMap;
            var elapsedTime = GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
            var rotationData = GetComponentDataFromEntity<Rotation>();
            var translationData = GetComponentDataFromEntity<Translation>();
            var dt = Time.DeltaTime;
            var citizenEffectPoint = GetSingleton<CurrentSettingsSingleton>().globalSettings.data.citizenEffectPoint;
            UnitFightState.Accessor unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(this,false);
            var container = SharedNativeContainersUtility.GetContainer<SkillsContainer,SkillsContainerSingleton>(this);
            // Waits for jobs writing the shared skills container before this job reads it;
            // AddReadDependency at the end registers this job as a reader in turn.
            Dependency = SharedNativeContainersUtility.GetReadDependency<SkillsContainerSingleton>(this, Dependency);
            var skillsUtility = SkillsUtility.InitializeRead(this, container);
            
            Entities
                .WithName("HealSkillApplySystem_LambdaJob")
                .WithStoreEntityQueryInField(ref _query)
                .WithNativeDisableParallelForRestriction(rotationData)
                .WithNativeDisableParallelForRestriction(translationData)
                .WithNativeDisableParallelForRestriction(unitFightStateAccessor)
                .WithReadOnly(prefabsMap)
                .WithReadOnly(skillsUtility)
                .WithAll<HealSkillData, Healer, AgentBase, InCast, UnitFightState>()
                .WithNone<DelayedDestroy, Exploded, Dead>()
                .ForEach( (Entity e, int entityInQueryIndex, ref MmAnimationPropertyTime animationTime, ref MmAnimationPropertyType animationType, ref SkillsData skillsData,
                    in CastTarget castTarget, in HealSkillData skillData, in AgentBase agentBase) =>
                {
                    // A fight-state switch already in progress for this unit means another change
                    // owns its flags this frame, so the unit is left alone.
                    if (unitFightStateAccessor.StateSwitchInProgress(e))
                    {
                        return;
                    }
                    
                    if (castTarget.skillType != EnumsStorage.UnitSkillType.Heal)
                    {
                        return;
                    }

                    var target = castTarget.target;
                    
                    var agentData = agentBase.value.Value;
                    skillsUtility.GetSkillData(e, out HealerSkill healerSkillData);

                    // Without HealthBase on the target the cast is aborted: InCast, InForceCast
                    // and WithCastTarget are all cleared and the animation falls back to type 1.
                    if (!HasComponent<HealthBase>(target))
                    {
                        var fightState = unitFightStateAccessor.BeginStateSwitch(e);
                        fightState.RemoveState(EnumsStorage.UnitFightStates.InCast | 
                                              EnumsStorage.UnitFightStates.InForceCast | 
                                              EnumsStorage.UnitFightStates.WithCastTarget);
                        unitFightStateAccessor.EndStateSwitch(e, ref fightState);
                        
                        // Animation time is reset only when the type actually changes, so an
                        // animation already playing is not restarted every frame.
                        if (animationType.Value != 1)
                        {
                            animationType.Value = 1;
                            animationTime.Value = elapsedTime;
                        }
                        return;
                    }
                    
                    var affectEntity = e;
                    // A research-affected unit takes its navigation data, including rotationSpeed,
                    // from its affect entity when that entity carries
                    // ResearchNavigationAgentAffectData.
                    if (HasComponent<ResearchAffectedData>(affectEntity))
                    {
                        affectEntity = GetComponentDataFromEntity<ResearchAffectedData>(true)[affectEntity].affect;
                        if (HasComponent<ResearchNavigationAgentAffectData>(affectEntity))
                        {
                            agentData = GetComponentDataFromEntity<ResearchNavigationAgentAffectData>(true)[affectEntity].value;
                        }
                    }

                    if (animationType.Value != (int) healerSkillData.animationType)
                    {
                        animationType.Value = (int) healerSkillData.animationType;
                        animationTime.Value = elapsedTime;
                    }

                    // True only on the frame where cooldownTimeLeft is above the apply point and
                    // subtracting dt would reach it. With cooldown 5 and applyDelay 0.5 the point
                    // is 4.5; cooldownTimeLeft 4.52 and dt 0.033 give 4.487 <= 4.5, so the heal
                    // fires once.
                    var isTickForHealthChange = skillData.cooldownTimeLeft - dt <=
                                       healerSkillData.cooldown - healerSkillData.applyDelay &&
                                       skillData.cooldownTimeLeft >
                                       healerSkillData.cooldown - healerSkillData.applyDelay;

                    var targetPosition = translationData[target].Value.xz;
                    var sourcePosition = translationData[e].Value.xz;
                    var dir = targetPosition - sourcePosition;
                    // Direction is flattened to the XZ plane so the healer only yaws toward the
                    // target; the Safe variant tolerates a zero direction when both stand on the
                    // same spot.
                    var targetRotation = quaternion.LookRotationSafe(new float3(dir.x, 0, dir.y), math.up());
                    var currentRotation = rotationData[e];
                    var angle = currentRotation.Value.Angle(targetRotation);

                    // A one-degree dead zone avoids rotating on tiny residual angles; otherwise
                    // the turn uses dt * rotationSpeed as the step.
                    if (math.degrees(angle) > 1f)
                    {
                        currentRotation.Value = currentRotation.Value.RotateTowards(targetRotation, dt * agentData.rotationSpeed, angle);
                        rotationData[e] = currentRotation;
                    }

                    if (isTickForHealthChange)
                    {
                        var healValue = healerSkillData.healValue;

                        // The heal is sent as a sourceless HealthChangeRequest entity rather than
                        // changing health directly, so whatever consumes these requests applies
                        // it.
                        buffer.SetComponent(entityInQueryIndex, buffer.CreateEntity(entityInQueryIndex, changeRequestArchetype), 
                            HealthChangeRequest.ApplyWithoutSource(healValue, target, HealthRequestFlags.None));

                        var effect = buffer.Instantiate(entityInQueryIndex, prefabsMap[healerSkillData.effect]);
                        buffer.AddComponent<LocalToParent>(entityInQueryIndex, effect);
                        buffer.AddComponent(entityInQueryIndex, effect, new Parent {Value = target});
                        // The effect sits at the target's own effectPoint when it has UnitBase,
                        // and otherwise at the global citizen effect height above the target's
                        // origin.
                        buffer.AddComponent(entityInQueryIndex, effect, new Translation
                        {
                            Value = !HasComponent<UnitBase>(target)
                                ? new float3(0, citizenEffectPoint, 0)
                                : GetComponentDataFromEntity<UnitBase>(true)[target].value.Value.effectPoint
                        });
                        buffer.AddComponent(entityInQueryIndex, effect, new ShaderStartTime(elapsedTime));
                        // DelayedDestroy with the skill's effectLifetime removes the effect once
                        // it has played.
                        buffer.AddComponent(entityInQueryIndex, effect,
                            new DelayedDestroy {timeLeft = healerSkillData.effectLifetime});

                        // Marks the target for the HealSkill one-shot event.
                        buffer.AddComponent(entityInQueryIndex, target, new OneShotEventTask() { type = MapOneShotEventType.HealSkill });
                    }

                    // The cast ends once castDuration has passed since the cooldown started: with
                    // cooldown 5 and castDuration 1 that is when cooldownTimeLeft <= 4. Unlike the
                    // abort path, InForceCast is not cleared here, and the between-skills cooldown
                    // is re-armed from its base.
                    if (skillData.cooldownTimeLeft <=
                        healerSkillData.cooldown - healerSkillData.castDuration)
                    {
                        skillsData.castBetweenSkillsCooldown = skillsData.castBetweenSkillsCooldownBase;
                        
                        var fightState = unitFightStateAccessor.BeginStateSwitch(e);
                        fightState.RemoveState(EnumsStorage.UnitFightStates.InCast | 
                                               EnumsStorage.UnitFightStates.WithCastTarget);
                        unitFightStateAccessor.EndStateSwitch(e, ref fightState);

                        if (animationType.Value != 1)
                        {
                            animationType.Value = 1;
                            animationTime.Value = elapsedTime;
                        }
                    }
                }).ScheduleParallel();

            SharedNativeContainersUtility.AddReadDependency<SkillsContainerSingleton>(this, Dependency);
        }
    }
}
