using UnityEngine;
using System.Runtime.CompilerServices;
using Components;
using Components.RawComponents;
using Systems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Services.Core;
using Unity.Transforms;
using Utility;
#if UNITY_EDITOR
 using UnityEditor;
#endif

namespace Systems
{
    public partial class SaveLoadSystem : SystemBase
    {
        [BurstCompile]
        internal struct Save_buildings_Job : IJobEntityBatch
        {
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;

            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldBurst;

            public NativeParallelHashMap<Entity, EntityMappingRef> mapping;

            public NativeList<BuildingSaveData> buildingSaveData;

            public BufferFromEntity<WorkerPlace> workerPlaceBufferRO;

            [ReadOnly]
            public TowerPlacesUtility.MetadataRO towerPlacesUtility; 

            [ReadOnly]
            public EntityTypeHandle __eTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<BuildingBase> __buildingTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<Translation> __translationTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<Rotation> __rotationTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<Orientation> __orientationTypeHandle;
            [ReadOnly]
            public ComponentDataFromEntity<ObjectId> __Components_RawComponents_ObjectId_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<InConstruction> __Components_RawComponents_InConstruction_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<InUpgrade> __Components_RawComponents_InUpgrade_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<InRepair> __Components_RawComponents_InRepair_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<AutoRepair> __Components_RawComponents_AutoRepair_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<ConstructionOnPause> __Components_RawComponents_ConstructionOnPause_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<WoodRestriction> __Components_RawComponents_WoodRestriction_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<StoneRestriction> __Components_RawComponents_StoneRestriction_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<IronRestriction> __Components_RawComponents_IronRestriction_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<Health> __Components_Health_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<WorkersEmployment> __Components_RawComponents_WorkersEmployment_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<ConstructionWorkCollector> __Components_RawComponents_ConstructionWorkCollector_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.Progress> __Components_RawComponents_Progress_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<WorkRadius> __Components_WorkRadius_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<OverrideNextLevel> __Components_RawComponents_OverrideNextLevel_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<EnemyCitizenInterestPoint> __Components_EnemyCitizenInterestPoint_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<BuildingProcessVisualState> __Components_BuildingProcessVisualState_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<RepairPersistentCollector> __Components_RawComponents_RepairPersistentCollector_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<GateState> __Components_GateState_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<StorageBase> __Components_StorageBase_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<FoodStorage> __Components_FoodStorage_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<BonesStorage> __Components_BonesStorage_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<CorpseStorage> __Components_CorpseStorage_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<WoodStorage> __Components_WoodStorage_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<StoneStorage> __Components_StoneStorage_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<IronStorage> __Components_IronStorage_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<SelfProducer> __Components_SelfProducer_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<WorkTargetLink> __Components_RawComponents_WorkTargetLink_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<UnitTrainer> __Components_UnitTrainer_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<ResourceSourceReference> __Components_RawComponents_ResourceSourceReference_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<OilTrapBase> __Components_RawComponents_OilTrapBase_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<TowerPlace> __Components_TowerPlace_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<SquadMarker> __Components_RawComponents_SquadMarker_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<ConstructionTime> __Components_RawComponents_ConstructionTime_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<InnerMissionEventObject> __Components_InnerMissionEventObject_FromEntity;
            [ReadOnly] 
            public ComponentDataFromEntity<InnerMissionEventObjectAdditional> __Components_InnerMissionEventObjectAdditional_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<EnemySpawner> __Components_EnemySpawner_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<EnemyTriggerSpawner> __Components_EnemyTriggerSpawner_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<UndeadDisabled> __Components_RawComponents_UndeadDisabled_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<BurialGroundBase> __Components_BurialGroundBase_FromEntity;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody(Entity e,[NoAlias] in BuildingBase building, [NoAlias] in Translation translation, [NoAlias] in Rotation rotation, [NoAlias] in Orientation orientation)
            {
                var data = new BuildingSaveData();

                data.orientation = (byte)orientation.value;
                data.position = translation.Value.xz;
                
                data.objectId = __Components_RawComponents_ObjectId_FromEntity[e].value;
                
                data.referenceId = mapping[e].referenceId;

                data.inBuild = __Components_RawComponents_InConstruction_FromEntity.HasComponent(e);
                data.inUpgrade = __Components_RawComponents_InUpgrade_FromEntity.HasComponent(e);
                data.inRepair = __Components_RawComponents_InRepair_FromEntity.HasComponent(e);
                data.hasAutoRepair = __Components_RawComponents_AutoRepair_FromEntity.HasComponent(e);

                data.inBuildPause = __Components_RawComponents_ConstructionOnPause_FromEntity.HasComponent(e);

                data.woodRestriction = __Components_RawComponents_WoodRestriction_FromEntity.HasComponent(e);
                data.stoneRestriction = __Components_RawComponents_StoneRestriction_FromEntity.HasComponent(e);
                data.ironRestriction = __Components_RawComponents_IronRestriction_FromEntity.HasComponent(e);

                if (__Components_Health_FromEntity.HasComponent(e))
                {
                    data.health = __Components_Health_FromEntity[e].currentHealth;
                }

                data.isPaused = __Components_RawComponents_WorkersEmployment_FromEntity.HasComponent(e) && 
                    (!workerPlaceBufferRO.HasComponent(e) || workerPlaceBufferRO[e].Length == 0);

                data.constructionWorkCollector = __Components_RawComponents_ConstructionWorkCollector_FromEntity.HasComponent(e) 
                    ? __Components_RawComponents_ConstructionWorkCollector_FromEntity[e] 
                    : new ConstructionWorkCollector();

                data.progress = __Components_RawComponents_Progress_FromEntity.HasComponent(e) 
                    ? __Components_RawComponents_Progress_FromEntity[e].Value 
                    : -1f;

                data.workRadius = __Components_WorkRadius_FromEntity.HasComponent(e)
                            ? __Components_WorkRadius_FromEntity[e].Value
                            : -1;

                data.nextLevelOverride = __Components_RawComponents_OverrideNextLevel_FromEntity.HasComponent(e)
                            ? __Components_RawComponents_OverrideNextLevel_FromEntity[e].objectId
                            : -1;

                data.spawnGroup = __Components_EnemyCitizenInterestPoint_FromEntity.HasComponent(e)
                            ? __Components_EnemyCitizenInterestPoint_FromEntity[e].spawnGroup
                            : 0;
                if (__Components_BuildingProcessVisualState_FromEntity.HasComponent(e))
                {
                    data.visualState = __Components_BuildingProcessVisualState_FromEntity[e].enabled;

                }

                if (__Components_RawComponents_RepairPersistentCollector_FromEntity.HasComponent(e))
                {
                    data.repairCollector = __Components_RawComponents_RepairPersistentCollector_FromEntity[e];
                }
                else
                {
                    data.repairCollector = new RepairPersistentCollector()
                    {
                        MoneyPriceCollected = -1f
                    };
                }

                if (__Components_GateState_FromEntity.HasComponent(e))
                {
                    data.gateState = __Components_GateState_FromEntity[e].opened;
                }

                if (__Components_StorageBase_FromEntity.HasComponent(e))
                {
                    data.storage = new StorageCollectorSaveData
                    {
                        foodStored = __Components_FoodStorage_FromEntity.HasComponent(e)
                            ? __Components_FoodStorage_FromEntity[e].stored
                            : -1,

                        boneStored = __Components_BonesStorage_FromEntity.HasComponent(e)
                            ? __Components_BonesStorage_FromEntity[e].stored
                            : -1,

                        corpsesStored = __Components_CorpseStorage_FromEntity.HasComponent(e)
                            ? __Components_CorpseStorage_FromEntity[e].stored
                            : -1,

                        woodStored = __Components_WoodStorage_FromEntity.HasComponent(e)
                            ? __Components_WoodStorage_FromEntity[e].stored
                            : -1,

                        stoneStored = __Components_StoneStorage_FromEntity.HasComponent(e)
                            ? __Components_StoneStorage_FromEntity[e].stored
                            : -1,

                        ironStored = __Components_IronStorage_FromEntity.HasComponent(e)
                            ? __Components_IronStorage_FromEntity[e].stored
                            : -1
                    };
                }

                if (__Components_SelfProducer_FromEntity.HasComponent(e))
                {
                    data.selfProduceTick = __Components_SelfProducer_FromEntity[e].nextProduceTick;
                    data.selfProducePaused = __Components_SelfProducer_FromEntity[e].paused;
                }

                if (__Components_RawComponents_WorkTargetLink_FromEntity.HasComponent(e))
                {
                    var workLink = __Components_RawComponents_WorkTargetLink_FromEntity[e];
                    if (mapping.ContainsKey(workLink.Value))
                    {
                        data.workTargetLink = mapping[workLink.Value].referenceId;
                    }
                    else
                    {
                        data.workTargetLink = -1;
                    }

                    data.workTargetLinkPoint = float.IsNaN(workLink.Point.x) ? new float2(-9999) : workLink.Point;
                }
                else
                {
                    data.workTargetLink = -1;
                    data.workTargetLinkPoint = new float2(-9999);
                }

                if (__Components_UnitTrainer_FromEntity.HasComponent(e))
                {
                    var unitTrainer = __Components_UnitTrainer_FromEntity[e];
                    if (!float.IsNaN(unitTrainer.FlagPoint.x))
                    {
                        data.armyAssemblyPoint = unitTrainer.FlagPoint;
                    }
                    else
                    {
                        data.armyAssemblyPoint = new float2(-9999);
                    }
                }
                else
                {
                    data.armyAssemblyPoint = new float2(-9999);
                }

                if (__Components_RawComponents_ResourceSourceReference_FromEntity.HasComponent(e))
                {
                    var sourceReference = __Components_RawComponents_ResourceSourceReference_FromEntity[e];
                    data.sourceReference =
                        mapping.ContainsKey(sourceReference.sourceReference)
                            ? mapping[sourceReference.sourceReference].referenceId
                            : -1;
                }

                if (__Components_RawComponents_OilTrapBase_FromEntity.HasComponent(e))
                {
                    data.oilTrapCooldown = __Components_RawComponents_OilTrapBase_FromEntity[e].cooldownEndTime;
                }

                if (__Components_TowerPlace_FromEntity.HasComponent(e) && towerPlacesUtility.HasPlaces(e))
                {
                    var placeMetadata = towerPlacesUtility.GetPlacesMetadata(e);
                    data.towerPlace = new TowerPlaceSaveData
                    {
                        unitTowerSize = placeMetadata.UnitTowerSize,
                        unitOnTowerCount = placeMetadata.UnitOnTowerCount
                    };
                }

                data.employment = __Components_RawComponents_WorkersEmployment_FromEntity.HasComponent(e)
                    ? __Components_RawComponents_WorkersEmployment_FromEntity[e].currentLimit
                    : -1;

                data.squadIndexesMask = __Components_RawComponents_SquadMarker_FromEntity.HasComponent(e)
                    ? (int) __Components_RawComponents_SquadMarker_FromEntity[e].markerType : 0;

                data.constructionTime = __Components_RawComponents_ConstructionTime_FromEntity.HasComponent(e)
                    ? __Components_RawComponents_ConstructionTime_FromEntity[e].elapsed
                    : 0f;

                if (__Components_InnerMissionEventObject_FromEntity.HasComponent(e))
                {
                    data.innerMissionEventObjectValue = __Components_InnerMissionEventObject_FromEntity[e].value;
                }
                else
                {
                    data.innerMissionEventObjectValue = -999f;
                }

                if (__Components_InnerMissionEventObjectAdditional_FromEntity.HasComponent(e))
                {
                    data.innerMissionEventObjectAdditionalValue =
                        __Components_InnerMissionEventObjectAdditional_FromEntity[e].value;
                }
                else
                {
                    data.innerMissionEventObjectAdditionalValue = -999f;
                }

                data.spawnedCount = -1;

                if (__Components_EnemySpawner_FromEntity.HasComponent(e))
                {
                    var enemySpawner = __Components_EnemySpawner_FromEntity[e];
                    data.spawnedCount = enemySpawner.spawnedCount;
                    data.nextSpawnTime = enemySpawner.nextSpawnTime;
                }
                else if (__Components_EnemyTriggerSpawner_FromEntity.HasComponent(e))
                {
                    var enemyTriggerSpawner = __Components_EnemyTriggerSpawner_FromEntity[e];
                    data.spawnedCount = enemyTriggerSpawner.spawnedCount;
                    data.nextSpawnTime = enemyTriggerSpawner.spawnCooldownTime;
                }

                data.undeadDisabled = __Components_RawComponents_UndeadDisabled_FromEntity.HasComponent(e);
                
                data.burialAutoConvert = __Components_BurialGroundBase_FromEntity.HasComponent(e) && __Components_BurialGroundBase_FromEntity[e].sentToConvert;
                
                buildingSaveData.Add(data);
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var entityArray = chunk.GetNativeArray(__eTypeHandle);
                var buildingArray = chunk.GetNativeArray(__buildingTypeHandle);
                var translationArray = chunk.GetNativeArray(__translationTypeHandle);
                var rotationArray = chunk.GetNativeArray(__rotationTypeHandle);
                var orientationArray = chunk.GetNativeArray(__orientationTypeHandle);
                var count = chunk.Count;
                for (int index = 0; index != count; index++)
                {
                    OriginalLambdaBody(entityArray[index], buildingArray[index], translationArray[index], rotationArray[index], orientationArray[index]);
                }
            }
        }

        [BurstCompile]
        partial struct Save_wall_merge_Job : IJobEntityBatch
        {
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;

            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldBurst;

            public NativeParallelHashMap<Entity, EntityMappingRef> mapping;

            public NativeList<WallMergeSaveData> wallMergeSaveData;

            [ReadOnly]
            public EntityTypeHandle __eTypeHandle;
            public BufferTypeHandle<WallMergeGroup> __wallMergeGroupsTypeHandle;
            [ReadOnly]
            public ComponentDataFromEntity<Translation> __Unity_Transforms_Translation_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<DelayedDestroy> __Components_RawComponents_DelayedDestroy_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<Rotation> __Unity_Transforms_Rotation_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<Orientation> __Components_RawComponents_Orientation_FromEntity;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody(Entity e, DynamicBuffer<WallMergeGroup> wallMergeGroups)
            {
                for (int i = 0; i < wallMergeGroups.Length; i++)
                {
                    var mergeData = wallMergeGroups[i];

                    if (mergeData.AdditionalMergeEntity != Entity.Null && e.Index > mergeData.TargetEntity.Index)
                    {
                        continue;
                    }
                    
                    if (mapping.ContainsKey(e) && mapping.ContainsKey(mergeData.TargetEntity) && __Unity_Transforms_Translation_FromEntity.HasComponent(mergeData.MergeEntity) && !__Components_RawComponents_DelayedDestroy_FromEntity.HasComponent(mergeData.MergeEntity))
                    {
                        wallMergeSaveData.Add(new WallMergeSaveData()
                        {
                            buildingReferenceId = mapping[e].referenceId,
                            wallReferenceId = mapping[mergeData.TargetEntity].referenceId,
                            position = __Unity_Transforms_Translation_FromEntity[mergeData.MergeEntity].Value.xz,
                            rotation = __Unity_Transforms_Rotation_FromEntity[mergeData.MergeEntity].Value.value,
                            orientation = (byte)__Components_RawComponents_Orientation_FromEntity[mergeData.MergeEntity].value,
                            additionalPosition = mergeData.AdditionalMergeEntity == Entity.Null
                                ? float2.zero
                                : __Unity_Transforms_Translation_FromEntity[mergeData.AdditionalMergeEntity].Value.xz,
                            additionalRotation = mergeData.AdditionalMergeEntity == Entity.Null ? float4.zero : __Unity_Transforms_Rotation_FromEntity[mergeData.AdditionalMergeEntity].Value.value,
                            additionalOrientation = mergeData.AdditionalMergeEntity == Entity.Null
                                ? -1
                                : (byte)__Components_RawComponents_Orientation_FromEntity[mergeData.AdditionalMergeEntity].value
                        });
                    }
                }
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var entityArray = chunk.GetNativeArray(__eTypeHandle);
                var wallMergeGroups = chunk.GetBufferAccessor(__wallMergeGroupsTypeHandle);
                var count = chunk.Count;
                for (int index = 0; index != count; index++)
                {
                    OriginalLambdaBody(entityArray[index],wallMergeGroups[index]);
                }
            }
        }
    }
}
