using System;
using System.Runtime.CompilerServices;
using Components;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using RawComponents = Components.RawComponents;
using SystemStateComponents = Components.SystemStateComponents;

namespace Systems
{
    public partial class SaveLoadSystem : SystemBase
    {
        partial struct Save_units_Job : IJobEntityBatch
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, [NoAlias] in Unit unit, [NoAlias] in Translation translation, [NoAlias] in Rotation rotation)
            {
                Utility.UnitSaveData u = default;
                if (__Components_MmAnimationPropertyType_FromEntity.HasComponent(e))
                {
                    u.animationLoop = __Components_MmAnimationPropertyLoop_FromEntity[e].Value > 0;
                    u.animationState = __Components_MmAnimationPropertyType_FromEntity[e].Value;
                    u.animationTime = __Components_MmAnimationPropertyTime_FromEntity[e].Value;
                }
                else
                {
                    u.animationLoop = false;
                    u.animationState = -1;
                    u.animationTime = -1;
                }
                
                u.explodedData = __Components_RawComponents_Exploded_FromEntity.HasComponent(e)
                    ? __Components_RawComponents_Exploded_FromEntity[e]
                    : new RawComponents.Exploded { Delay = -999f };
                u.explodedInFly = __Components_RawComponents_ExplodedInFly_FromEntity.HasComponent(e);
                            
                u.position = translation.Value;
                u.rotation = rotation.Value.value;          
                u.objectId = __Components_RawComponents_ObjectId_FromEntity[e].value;
                u.isEnemy = __Components_Enemy_FromEntity.HasComponent(e);
                u.waveUnitDisabled = __Components_RawComponents_WaveUnitDisabled_FromEntity.HasComponent(e) ? __Components_RawComponents_WaveUnitDisabled_FromEntity[e] : new RawComponents.WaveUnitDisabled();             
                u.referenceId = mapping[e].referenceId;
                
                if (__Components_EnemyLoiteringData_FromEntity.HasComponent(e))
                {
                    var loiteringData = __Components_EnemyLoiteringData_FromEntity[e];
                    u.enemyLoiteringData = new float3(loiteringData.loiteringAnchor, loiteringData.loiteringCooldown);
                }

                if (__Components_Health_FromEntity.HasComponent(e))
                {
                    u.health = __Components_Health_FromEntity[e].currentHealth;
                    u.maxHealthMultiplier = __Components_HealthBase_FromEntity[e].HasHealthMultiplier ? __Components_HealthBase_FromEntity[e].GetMaxHealthMultiplier() : 0f;
                }

                if (__Components_PinataComponent_FromEntity.HasComponent(e))
                {
                    var pinataComponent = __Components_PinataComponent_FromEntity[e];
                    u.gatheredDamageAmount = pinataComponent.gatheredDamageAmount;
                    u.pinataIncreaseValues = pinataComponent.increaseValues;
                    u.pinataSpawnSource = mapping[pinataComponent.spawnSource].referenceId;
                }

                if (__Components_RawComponents_EnemyPatrolData_FromEntity.HasComponent(e))
                {
                    var enemyPatrolData = __Components_RawComponents_EnemyPatrolData_FromEntity[e];
                    u.hasEnemyPatrol = true;
                    u.isCircleEnemyPatrol = enemyPatrolData.isCirclePass;
                    u.enemyPatrolWaypointId = enemyPatrolData.wayPointsId;
                    u.enemyPatrolCurrentIndex = enemyPatrolData.currentIndex;
                    u.enemyPatrolCooldown = enemyPatrolData.cooldown;
                }

                if (ghostsReferenceBuffer.HasComponent(e))
                {
                    var ghostsReferenceBufferData = ghostsReferenceBuffer[e];
                    for (int i = 0; i < ghostsReferenceBufferData.Length; i++)
                    {
                        var ghost = ghostsReferenceBufferData[i].ghost;
                        if (mapping.ContainsKey(ghost))
                        {
                            ghostCitizenReferenceSaveData.Add(new Utility.GhostCitizenReferenceSaveData
                            {
                                CitizenReferenceId = mapping[ghost].referenceId,
                                HolderReferenceId = u.referenceId
                            });
                        }
                    }
                }

                if (__Components_WaveHolderReference_FromEntity.HasComponent(e))
                {
                    u.waveReferenceId = mapping[__Components_WaveHolderReference_FromEntity[e].value].referenceId;
                    u.waveComponentId = __Components_WaveHolderReference_FromEntity[e].waveComponentId;
                }
                else
                {
                    u.waveReferenceId = -1;
                }

                u.withFinalWave = __Components_WithFinalWave_FromEntity.HasComponent(e);
                u.summoned = (float) (__Components_RawComponents_Summoned_FromEntity.HasComponent(e) ? __Components_RawComponents_Summoned_FromEntity[e] : RawComponents.Summoned.Null());

                if (__Components_InnerMissionEventObject_FromEntity.HasComponent(e))
                {
                    u.innerMissionEventObjectValue = __Components_InnerMissionEventObject_FromEntity[e].value;
                }
                else
                {
                    u.innerMissionEventObjectValue = -999f;
                }
                if (__Components_InnerMissionEventObjectAdditional_FromEntity.HasComponent(e))
                {
                    u.innerMissionEventObjectAdditionalValue = __Components_InnerMissionEventObjectAdditional_FromEntity[e].value;
                }
                else
                {
                    u.innerMissionEventObjectAdditionalValue = -999f;
                }

                if (__Components_SystemStateComponents_ParentBuildingState_FromEntity.HasComponent(e))
                {
                    var parentBuildingEntity = __Components_SystemStateComponents_ParentBuildingState_FromEntity[e].value;
                    if (mapping.ContainsKey(parentBuildingEntity))
                    {
                        u.parentReferenceId = mapping[parentBuildingEntity].referenceId;
                    }
                }

                if (__Components_RawComponents_UnitOnTower_FromEntity.HasComponent(e))
                {
                    var unitOnTower = __Components_RawComponents_UnitOnTower_FromEntity[e];
                    var place = __Components_PlaceTowerReference_FromEntity[unitOnTower.PlacesHolder].Value;
                    if (mapping.ContainsKey(place))
                    {
                        u.placeReferenceId = mapping[place].referenceId;
                        u.placeIndex = unitOnTower.PositionIndex;
                    }
                }
                
                if (__Components_RawComponents_HideUnitInFog_FromEntity.HasComponent(e))
                {
                    var hideUnitInFog = __Components_RawComponents_HideUnitInFog_FromEntity[e];
                    u.hideInFodData = hideUnitInFog.Value;
                }
                else
                {
                    u.hideInFodData = -1;
                }

                if (__Components_RawComponents_Hungry_FromEntity.HasComponent(e))
                {
                    u.hungryTime = __Components_RawComponents_Hungry_FromEntity[e].hungryEndTime;
                }
                else
                {
                    u.hungryTime = -1;
                }

                if (__Components_Cold_FromEntity.HasComponent(e))
                {
                    var cold = __Components_Cold_FromEntity[e];
                    u.cold.x = cold.tick;
                    u.cold.y = cold.startTime;
                    u.cold.z = cold.deathTime;
                }
                else
                {
                    u.cold = -1;
                }
                
                if (__Components_RawComponents_Homeless_FromEntity.HasComponent(e))
                {
                    u.homelessTime = __Components_RawComponents_Homeless_FromEntity[e].timeLeft;
                }
                else
                {
                    u.homelessTime = -1;
                }

                u.squadIndexesMask = __Components_RawComponents_SquadMarker_FromEntity.HasComponent(e) ? (int)__Components_RawComponents_SquadMarker_FromEntity[e].markerType : 0;

                u.unitSearchFilterState = -1;
                if (__Components_UnitSearchFilterState_FromEntity.HasComponent(e))
                {
                    u.unitSearchFilterState = (byte)__Components_UnitSearchFilterState_FromEntity[e].currentFilter;
                }

                u.unitStateTags = 0;
                if (__Components_RawComponents_InForceMove_FromEntity.HasComponent(e)) u.unitStateTags |= (1 << 0);
                if (__Components_RawComponents_InFight_FromEntity.HasComponent(e)) u.unitStateTags |= (1 << 1);
                if (__Components_RawComponents_InCast_FromEntity.HasComponent(e)) u.unitStateTags |= (1 << 2);
                if (__Components_RawComponents_InHold_FromEntity.HasComponent(e)) u.unitStateTags |= (1 << 3);

                if (__Components_Skills_SkillsData_FromEntity.HasComponent(e))
                {
                    var skillsData = __Components_Skills_SkillsData_FromEntity[e];
                    u.autoCastSkillType = skillsData.autoCastSkillsState;
                    u.blockedPerUnitSkills = skillsData.blockedPerUnitSkills;
                    u.castBetweenSkillsCooldown = skillsData.castBetweenSkillsCooldown;
                }

                u.inPatrol = -1;
                u.inPatrolIndex = -1;
                if (__Components_RawComponents_FightComponents_InPatrol_FromEntity.HasComponent(e))
                {
                    var inPatrol = __Components_RawComponents_FightComponents_InPatrol_FromEntity[e];
                    u.inPatrol = inPatrol.moveBackward ? 1 : 0;
                    u.inPatrolIndex = inPatrol.currentIndex;
                }

                u.targets = -1;
                if (__Components_RawComponents_CastSkillsComponents_InForceCast_FromEntity.HasComponent(e))
                {
                    var inForceCast = __Components_RawComponents_CastSkillsComponents_InForceCast_FromEntity[e];
                    u.targets.x = mapping.ContainsKey(inForceCast.target) ? mapping[inForceCast.target].referenceId : -2;
                    u.forceCastSkillType = inForceCast.skillType;
                }
                if (__Components_RawComponents_CastSkillsComponents_CastTarget_FromEntity.HasComponent(e))
                {
                    var inCast = __Components_RawComponents_CastSkillsComponents_CastTarget_FromEntity[e];
                    u.targets.y = mapping.ContainsKey(inCast.target) ? mapping[inCast.target].referenceId : -2;
                    u.castTargetSkillType = inCast.skillType;
                }
                if (__Components_RawComponents_InForceAttack_FromEntity.HasComponent(e))
                {
                    var target = __Components_RawComponents_InForceAttack_FromEntity[e].target;
                    u.targets.z = mapping.ContainsKey(target) ? mapping[target].referenceId : -2;
                }
                if (__Components_RawComponents_FightTarget_FromEntity.HasComponent(e))
                {
                    var target = __Components_RawComponents_FightTarget_FromEntity[e].Target;
                    u.targets.w = mapping.ContainsKey(target) ? mapping[target].referenceId : -2;
                }

                u.pointCommands = new float2x3(-999);
                if (__Components_RawComponents_InAttackInMove_FromEntity.HasComponent(e))
                {
                    u.pointCommands.c0 = __Components_RawComponents_InAttackInMove_FromEntity[e].targetPoint;
                }
                if (__Components_RawComponents_InAttackPoint_FromEntity.HasComponent(e))
                {
                    u.pointCommands.c1 = __Components_RawComponents_InAttackPoint_FromEntity[e].targetPoint;
                }
                if (__Components_RawComponents_InDefend_FromEntity.HasComponent(e))
                {
                    var inDefend = __Components_RawComponents_InDefend_FromEntity[e];
                    u.pointCommands.c2 = inDefend.defendAnchor;
                    u.inDefendDirection = inDefend.rotateAnchor;
                }
            
                u.attackCooldown = new AttackCooldown { value = -1 };
                if (__Components_AttackCooldown_FromEntity.HasComponent(e))
                {
                    u.attackCooldown = __Components_AttackCooldown_FromEntity[e];
                }
            
                u.castSkillData = -1;
                if (__Components_Skills_HealSkillData_FromEntity.HasComponent(e))
                {
                    u.castSkillData = __Components_Skills_HealSkillData_FromEntity[e].cooldownTimeLeft;
                }
                
                u.massHealSkillData = -1;
                if (__Components_Skills_MassHealSkillData_FromEntity.HasComponent(e))
                {
                    u.massHealSkillData = __Components_Skills_MassHealSkillData_FromEntity[e].cooldownTimeLeft;
                }
                
                u.berserkSkillData = -1;
                if (__Components_Skills_BerserkSkillData_FromEntity.HasComponent(e))
                {
                    var berserkSkillData = __Components_Skills_BerserkSkillData_FromEntity[e];
                    u.berserkSkillData = new float2 { x = berserkSkillData.activeTimeLeft, y = berserkSkillData.cooldownTimeLeft };
                }
                
                u.speedsSkillData = -1;
                if (__Components_Skills_SpeedsSkillData_FromEntity.HasComponent(e))
                {
                    var speedsSkillData = __Components_Skills_SpeedsSkillData_FromEntity[e];
                    u.speedsSkillData = new float2 { x = speedsSkillData.activeTimeLeft, y = speedsSkillData.cooldownTimeLeft };
                }
                
                if (__Components_Skills_HorseDoseSkillData_FromEntity.HasComponent(e))
                {
                    var horseDoseSkillData = __Components_Skills_HorseDoseSkillData_FromEntity[e];
                    u.horseDoseSkillData = new float2 { x = horseDoseSkillData.activeTimeLeft, y = horseDoseSkillData.cooldownTimeLeft };
                }
                
                u.branderExplodeSkillData = -1;
                if (__Components_Skills_BranderExplodeSkillData_FromEntity.HasComponent(e))
                {
                    u.branderExplodeSkillData = __Components_Skills_BranderExplodeSkillData_FromEntity[e].cooldownTimeLeft;
                }

                u.lastStandSkillData = -1;
                if (__Components_Skills_LastStandSkillData_FromEntity.HasComponent(e))
                {
                    u.lastStandSkillData = __Components_Skills_LastStandSkillData_FromEntity[e].cooldownTimeLeft;
                }
                
                u.rageSkillData = -1;
                if (__Components_Skills_RageSkillData_FromEntity.HasComponent(e))
                {
                    var rageSkillData = __Components_Skills_RageSkillData_FromEntity[e];
                    u.rageSkillData = new float2 { x = rageSkillData.activeTimeLeft, y = rageSkillData.cooldownTimeLeft };
                }
                
                u.enemyResurrectionSkillData = -1;
                if (__Components_Skills_EnemyResurrectionSkillData_FromEntity.HasComponent(e))
                {
                    u.enemyResurrectionSkillData = __Components_Skills_EnemyResurrectionSkillData_FromEntity[e].cooldownTimeLeft;
                }
                
                u.playerResurrectionSkillData = -1;
                if (__Components_Skills_PlayerResurrectionSkillData_FromEntity.HasComponent(e))
                {
                    u.playerResurrectionSkillData = __Components_Skills_PlayerResurrectionSkillData_FromEntity[e].cooldownTimeLeft;
                }
                
                if (__Components_Skills_PlayerResurrector_FromEntity.HasComponent(e))
                {
                    u.playerResurrectorSendToConvert = __Components_Skills_PlayerResurrector_FromEntity[e].sendToConvert;
                }
                
                u.summonSkillData = -1;
                if (__Components_Skills_SummonSkillData_FromEntity.HasComponent(e))
                {
                    var summonSkillData = __Components_Skills_SummonSkillData_FromEntity[e];
                    u.summonSkillData = new float3 { x = summonSkillData.summonPoint.x, y = summonSkillData.summonPoint.y, z = summonSkillData.cooldownTimeLeft };
                }
                u.meteorCastSkillData = -1;
                if (__Components_Skills_MeteorCastSkillData_FromEntity.HasComponent(e))
                {
                    var meteorCastSkillData = __Components_Skills_MeteorCastSkillData_FromEntity[e];
                    u.meteorCastSkillData = new float3 { x = meteorCastSkillData.castPoint.x, y = meteorCastSkillData.castPoint.y, z = meteorCastSkillData.cooldownTimeLeft };
                }
                
                u.cocoonSkillData = -1;
                if (__Components_Skills_CocoonSkillData_FromEntity.HasComponent(e))
                {
                    var cocoonSkillData = __Components_Skills_CocoonSkillData_FromEntity[e];
                    u.cocoonSkillData.x = cocoonSkillData.cooldownTimeLeft;
                    u.cocoonSkillData.y = (byte)cocoonSkillData.state;
                }

                u.explosiveArrowsSkillData = -1;
                if (__Components_Skills_ExplosiveArrowsSkillData_FromEntity.HasComponent(e))
                {
                    var explosiveArrowsSkillData = __Components_Skills_ExplosiveArrowsSkillData_FromEntity[e];
                    u.explosiveArrowsSkillData = new float2 { x = explosiveArrowsSkillData.activeTimeLeft, y = explosiveArrowsSkillData.cooldownTimeLeft };
                }
                
                if (__Components_RawComponents_Zombie_FromEntity.HasComponent(e))
                {
                    u.isZombie = true;
                }
                
                if (__Components_RawComponents_Detected_FromEntity.HasComponent(e))
                {
                    u.detected = true;
                }

                if (__Components_UndeadLoitering_FromEntity.HasComponent(e))
                {
                    var undeadLoitering = __Components_UndeadLoitering_FromEntity[e];
                    u.hasUndeadLoitering = true;
                    u.undeadLoiteringReferences = mapping.ContainsKey(undeadLoitering.loiteringReference) ? mapping[undeadLoitering.loiteringReference].referenceId : -1;
                    u.undeadLoiteringCooldown = undeadLoitering.loiteringCooldown;
                    u.undeadLoiteringRelativeAnchor = undeadLoitering.loiteringRelativeAnchor;
                }

                if (__Components_UndeadCitizen_FromEntity.HasComponent(e) && __Components_ToInside_FromEntity.HasComponent(e))
                {
                    var undeadCitizen = __Components_UndeadCitizen_FromEntity[e];
                    u.undeadCitizenConversionReferenceId = mapping.ContainsKey(undeadCitizen.converterReference) ? mapping[undeadCitizen.converterReference].referenceId : -1;
                    u.convertedThisFrame = undeadCitizen.convertedThisFrame;
                }
                else
                {
                    u.undeadCitizenConversionReferenceId = -1;
                }
                
                if (__Components_MagicRegeneration_FromEntity.HasComponent(e))
                {
                    var magicRegen = __Components_MagicRegeneration_FromEntity[e];
                    u.magicRegeneration = new float2(magicRegen.magicRegenerationEndTime, magicRegen.regenerationValue);
                }
                else
                {
                    u.magicRegeneration = -1f;
                }
                 
#if !UNITY_WEBGL
                if (integrationReady)
                {
                    if (__Components_RawComponents_TwitchUserNameComponent_FromEntity.HasComponent(e))
                    {
                        var twitchUserNameComponent = __Components_RawComponents_TwitchUserNameComponent_FromEntity[e];
                        u.twitchUserName = twitchUserNameComponent.value;
                        u.twitchStreamer = twitchUserNameComponent.streamer;
                    }

                    if (__Components_RawComponents_TwitchMainCrabTag_FromEntity.HasComponent(e))
                    {
                        u.twitchCrab = true;
                    }
                }
#endif

                unitSaveData.Add(u);
            }
            
            public void Execute(ArchetypeChunk chunk, int batchIndex) {
                var unsafePtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                var unsafePtr1 = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Translation>(chunk, __translationTypeHandle);
                var unsafePtr2 = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Rotation>(chunk, __rotationTypeHandle);
                int count = chunk.Count;
                for (int index = 0; index != count; ++index)
                {
                    Unit unit = default;
                    OriginalLambdaBody(
                        InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(unsafePtr, index),
                        in unit,
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Translation>(unsafePtr1, index),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Rotation>(unsafePtr2, index));
                }
            }

            [AOT.MonoPInvokeCallback(typeof(InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate))]
            [BurstCompile]
            public static void RunWithoutJobSystem(ref ArchetypeChunkIterator archetypeChunkIterator, IntPtr jobPtr)
            {
                JobEntityBatchExtensions.RunWithoutJobsInternal(ref InternalCompilerInterface.UnsafeAsRef<Save_units_Job>(jobPtr), ref archetypeChunkIterator);
            }
        }
        
        [BurstCompile]
        [NoAlias]
        partial struct Save_citizens_Job : IJobEntityBatch
        {
            internal static Unity.Entities.InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;
            internal static Unity.Entities.InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldBurst;
            public NativeParallelHashMap<Entity, RawComponents.EntityMappingRef> mapping;
            public NativeList<Utility.CitizenSaveData> citizenSaveData;
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Citizen> __citizenTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Translation> __translationTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Rotation> __rotationTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<Health> __Components_Health_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<MmAnimationPropertyType> __Components_MmAnimationPropertyType_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<MmAnimationPropertyLoop> __Components_MmAnimationPropertyLoop_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<MmAnimationPropertyTime> __Components_MmAnimationPropertyTime_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<RawComponents.Exploded> __Components_RawComponents_Exploded_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<RawComponents.ExplodedInFly> __Components_RawComponents_ExplodedInFly_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<RawComponents.ObjectId> __Components_RawComponents_ObjectId_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<RawComponents.InTraining> __Components_RawComponents_InTraining_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<RawComponents.GhostCitizen> __Components_RawComponents_GhostCitizen_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<RawComponents.Disease> __Components_RawComponents_Disease_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<SystemStateComponents.ParentBuildingState> __Components_SystemStateComponents_ParentBuildingState_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<IsInside> __Components_IsInside_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<ToInside> __Components_ToInside_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<Worker> __Components_Worker_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<WorkerProcess> __Components_WorkerProcess_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<WorkerCatchResource> __Components_WorkerCatchResource_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<WorkerTarget> __Components_WorkerTarget_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<WorkerDistributionDelay> __Components_WorkerDistributionDelay_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<CitizenLoiteringData> __Components_CitizenLoiteringData_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<RawComponents.Hungry> __Components_RawComponents_Hungry_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<Components.Cold> __Components_Cold_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<RawComponents.Homeless> __Components_RawComponents_Homeless_FromEntity;
        }
    }
}
