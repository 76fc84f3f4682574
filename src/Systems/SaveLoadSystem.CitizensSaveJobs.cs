/*
 * These jobs walk ECS chunks and flatten citizens, corpses, resource sources and unit-training
 * queues into plain save records appended to native lists. Each Execute takes per-chunk arrays
 * through type handles and passes every entity to a per-entity body, which reads optional
 * components through ComponentDataFromEntity lookups. The shared mapping from Entity to
 * EntityMappingRef turns entities and their links to buildings, workplaces, targets and ghosts
 * into referenceIds. It must already hold the saved entities, because several lookups index it
 * without a ContainsKey check. Optional components that are absent are written as sentinels such
 * as -1 or -999, so a loader can tell them from real values.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Burst;
using Components;
using Components.RawComponents;
using UnityEngine;
using UI;
using Random = System.Random;
using Unity.Burst.Intrinsics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

namespace Systems
{
    public partial class SaveLoadSystem : SystemBase
    {
        internal partial struct Save_citizens_Job : IJobEntityBatch
        {
            /// <summary>
            /// The entity, Citizen, Translation and Rotation arrays come from the same chunk, so
            /// index i refers to the same entity in each. The loop runs exactly chunk.Count times.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var entityArray = chunk.GetNativeArray(__eTypeHandle);
                var list_Components_Citizen = chunk.GetNativeArray(__citizenTypeHandle);
                var list_Translation = chunk.GetNativeArray(__translationTypeHandle);
                var list_Rotation = chunk.GetNativeArray(__rotationTypeHandle);
                for (var i = 0; i != chunk.Count; i++)
                    OriginalLambdaBody(entityArray[i], list_Components_Citizen[i], list_Translation[i], list_Rotation[i]);
            }
            /// <summary>
            /// Builds one CitizenSaveData for a citizen from its chunk components plus about twenty
            /// component lookups, then appends it to citizenSaveData.
            /// </summary>
            void OriginalLambdaBody(Entity e, in Citizen citizen, in Translation translation, in Rotation rotation)
            {
                Utility.CitizenSaveData saveData = new Utility.CitizenSaveData();
                // Health is read without a HasComponent check, so every entity this job visits is
                // expected to carry Health.
                saveData.health = __Components_Health_FromEntity[e].currentHealth;
                // Only the type component is checked. The loop and time components are assumed to
                // exist whenever the type does.
                if (__Components_MmAnimationPropertyType_FromEntity.HasComponent(e))
                {
                    // The loop value is stored as a number and saved as a bool, true when it is
                    // greater than zero.
                    saveData.animationLoop = __Components_MmAnimationPropertyLoop_FromEntity[e].Value > 0;
                    saveData.animationState = __Components_MmAnimationPropertyType_FromEntity[e].Value;
                    saveData.animationTime = __Components_MmAnimationPropertyTime_FromEntity[e].Value;
                }
                else
                {
                    // With no animation, the state and time of -1 mark absence for the loader.
                    saveData.animationLoop = false;
                    saveData.animationState = -1;
                    saveData.animationTime = -1;
                }

                if (__Components_RawComponents_Exploded_FromEntity.HasComponent(e))
                {
                    // The whole Exploded component is copied. When it is missing, a Delay of -999
                    // marks that the citizen was never exploded.
                    saveData.explodedData = __Components_RawComponents_Exploded_FromEntity[e];
                }
                else
                {
                    saveData.explodedData = new Exploded() { Delay = -999f };
                }

                // ExplodedInFly, InTraining and GhostCitizen are saved only as presence flags.
                // Their contents are not stored.
                saveData.explodedInFly = __Components_RawComponents_ExplodedInFly_FromEntity.HasComponent(e);
                saveData.position = translation.Value;
                // The rotation quaternion is saved as its raw four-component value.
                saveData.rotation = rotation.Value.value;
                saveData.objectId = __Components_RawComponents_ObjectId_FromEntity[e].value;
                // This indexer has no ContainsKey guard, so the citizen itself must be in the
                // mapping.
                saveData.referenceId = mapping[e].referenceId;

                saveData.inTraining = __Components_RawComponents_InTraining_FromEntity.HasComponent(e);
                saveData.isGhostCitizen = __Components_RawComponents_GhostCitizen_FromEntity.HasComponent(e);

                // diseaseIndex -1 means no disease. diseaseEndTime is then left at its default and
                // is not a sentinel.
                if (__Components_RawComponents_Disease_FromEntity.HasComponent(e))
                {
                    saveData.diseaseIndex = __Components_RawComponents_Disease_FromEntity[e].Index;
                    saveData.diseaseEndTime = __Components_RawComponents_Disease_FromEntity[e].DiseaseEndTime;
                }
                else
                {
                    saveData.diseaseIndex = -1;
                }


                // parentReferenceId is written only when the parent building is itself mapped.
                // Otherwise it keeps its default value.
                if (__Components_SystemStateComponents_ParentBuildingState_FromEntity.HasComponent(e))
                {
                    Entity buildingId = __Components_SystemStateComponents_ParentBuildingState_FromEntity[e].value;
                    if (mapping.ContainsKey(buildingId))
                    {
                        saveData.parentReferenceId = mapping[buildingId].referenceId;
                    }
                }
                saveData.isInside = __Components_IsInside_FromEntity.HasComponent(e);
                saveData.toInside = __Components_ToInside_FromEntity.HasComponent(e);
                saveData.isMan = citizen.isMan;
                // The workplace is linked by referenceId, and only when that building is in the
                // mapping.
                if (__Components_Worker_FromEntity.HasComponent(e))
                {
                    Entity workPlace = __Components_Worker_FromEntity[e].workerBuilding;
                    if (mapping.ContainsKey(workPlace))
                    {
                        saveData.workerPlaceReference = mapping[workPlace].referenceId;
                    }
                }

                // The work start time is saved, or -1 when no work process is running.
                saveData.workProcess = __Components_WorkerProcess_FromEntity.HasComponent(e) ? __Components_WorkerProcess_FromEntity[e].workStartTime : -1f;
                if (__Components_WorkerCatchResource_FromEntity.HasComponent(e))
                {
                    WorkerCatchResource catchResourceType = __Components_WorkerCatchResource_FromEntity[e];
                    // The resource type enum is narrowed to a byte. -1 in both fields means the
                    // worker carries nothing.
                    saveData.catchResourceType = (byte)catchResourceType.type;
                    saveData.catchResourceCount = catchResourceType.count;
                }
                else
                {
                    saveData.catchResourceType = -1;
                    saveData.catchResourceCount = -1;
                }

                // There are three cases. A mapped target saves its reference and point. A non-null
                // but unmapped target saves -1 and (-999,-999). A null target saves -1 but keeps
                // the point. For example, target Null with point (5,7) gives reference -1 and
                // point (5,7), so a point-only target survives the save.
                if (__Components_WorkerTarget_FromEntity.HasComponent(e))
                {
                    WorkerTarget wt = __Components_WorkerTarget_FromEntity[e];
                    if (wt.target != Entity.Null)
                    {
                        if (mapping.ContainsKey(wt.target))
                        {
                            saveData.workerTargetReference = mapping[wt.target].referenceId;
                            saveData.workerTargetPoint = wt.point;
                        }
                        else
                        {
                            saveData.workerTargetReference = -1;
                            saveData.workerTargetPoint = new int2(-999, -999);
                        }
                    }
                    else
                    {
                        saveData.workerTargetReference = -1;
                        saveData.workerTargetPoint = wt.point;
                    }
                }
                else
                {
                    saveData.workerTargetReference = -1;
                    saveData.workerTargetPoint = new int2(-999, -999);
                }

                // allowedTime is saved when the delay component exists, and -1 otherwise.
                if (__Components_WorkerDistributionDelay_FromEntity.HasComponent(e))
                {
                    saveData.distributionDelay = __Components_WorkerDistributionDelay_FromEntity[e].allowedTime;
                }
                else
                {
                    saveData.distributionDelay = -1f;
                }

                if (__Components_CitizenLoiteringData_FromEntity.HasComponent(e))
                {
                    // Only the loitering cooldown is persisted from the loitering data.
                    saveData.loiteringData = __Components_CitizenLoiteringData_FromEntity[e].loiteringCooldown;
                }
                else
                {
                    saveData.loiteringData = -1f;
                }

                // hungryEndTime is saved, and -1 means the citizen is not hungry.
                if (__Components_RawComponents_Hungry_FromEntity.HasComponent(e))
                {
                    saveData.hungryTime = __Components_RawComponents_Hungry_FromEntity[e].hungryEndTime;
                }
                else
                {
                    saveData.hungryTime = -1f;
                }

                // The three Cold fields are packed into one vector: x is tick, y is startTime and
                // z is deathTime.
                if (__Components_Cold_FromEntity.HasComponent(e))
                {
                    var cold = __Components_Cold_FromEntity[e];
                    saveData.cold.x = cold.tick;
                    saveData.cold.y = cold.startTime;
                    saveData.cold.z = cold.deathTime;
                }
                else
                {
                    // Assigning the scalar -1 sets x, y and z all to -1.
                    saveData.cold = -1;
                }

                if (__Components_RawComponents_Homeless_FromEntity.HasComponent(e))
                {
                    // The remaining homeless time is saved, or -1 when the citizen is not
                    // homeless.
                    saveData.homelessTime = __Components_RawComponents_Homeless_FromEntity[e].timeLeft;
                }
                else
                {
                    saveData.homelessTime = -1f;
                }

                // The record is appended directly to the list, so the record order follows chunk
                // and entity iteration order.
                citizenSaveData.Add(saveData);
            }
        }

        /// <summary>
        /// Writes one CorpseSaveData per dead entity with position, rotation, object id and time of
        /// death.
        /// </summary>
        [BurstCompile]
        internal struct Save_corpses_Job : IJobEntityBatch
        {
            /// <summary>
            /// The corpse itself must be present in the mapping, because the body indexes it
            /// without a check.
            /// </summary>
            public NativeParallelHashMap<Entity, EntityMappingRef> mapping;
            public NativeList<Utility.CorpseSaveData> corpsesSaveData;

            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Translation> __translationTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Rotation> __rotationTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Dead> __deadDataTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<ObjectId> __Components_RawComponents_ObjectId_FromEntity;

            /// <summary>
            /// As in the citizen job, the four arrays are parallel, one element per entity in the
            /// chunk.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var entityArray = chunk.GetNativeArray(__eTypeHandle);
                var list_Translation = chunk.GetNativeArray(__translationTypeHandle);
                var list_Rotation = chunk.GetNativeArray(__rotationTypeHandle);
                var list_Components_Dead = chunk.GetNativeArray(__deadDataTypeHandle);
                for (var i = 0; i != chunk.Count; i++)
                    OriginalLambdaBody(entityArray[i], list_Translation[i], list_Rotation[i], list_Components_Dead[i]);
            }

            void OriginalLambdaBody(
               Entity e
            , in Translation translation
            , in Rotation rotation
            , in Dead deadData)
            {
                // NativeList is a struct holding a pointer to shared storage, so Add on this local
                // copy appends to the same list as the field.
                var dataList = corpsesSaveData;
                // deadTime comes from the chunk's Dead component. ObjectId comes from a per-entity
                // lookup.
                var saveData = new Utility.CorpseSaveData()
                {
                    referenceId = mapping[e].referenceId,
                    position = translation.Value,
                    rotation = rotation.Value.value,
                    objectId = __Components_RawComponents_ObjectId_FromEntity[e].value,
                    deadTime = deadData.deadTime
                };
                dataList.Add(saveData);
            }
        }

        /// <summary>
        /// Saves each resource source's object id, reference, maximum and current amounts, and
        /// ground position.
        /// </summary>
        [BurstCompile]
        internal struct Save_resource_sources_Job : IJobEntityBatch
        {
            public NativeParallelHashMap<Entity, EntityMappingRef> mapping;
            public NativeList<Utility.ResourceSourcesSaveData> resourcesSourcesSaveData;

            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<ResourceSource> __resourceSourceTypeHandle;
            [ReadOnly] public ComponentTypeHandle<ResourceSourceBase> __resourceSourceBaseTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Translation> __translationTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Rotation> __rotationTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<ObjectId> __Components_RawComponents_ObjectId_FromEntity;

            /// <summary>
            /// All five arrays are read from the same chunk and indexed together by i.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var entityArray = chunk.GetNativeArray(__eTypeHandle);
                var list_Components_ResourceSource = chunk.GetNativeArray(__resourceSourceTypeHandle);
                var list_Components_ResourceSourceBase = chunk.GetNativeArray(__resourceSourceBaseTypeHandle);
                var list_Translation = chunk.GetNativeArray(__translationTypeHandle);
                var list_Rotation = chunk.GetNativeArray(__rotationTypeHandle);
                for (var i = 0; i != chunk.Count; i++)
                    OriginalLambdaBody(entityArray[i], list_Components_ResourceSource[i], list_Components_ResourceSourceBase[i], list_Translation[i], list_Rotation[i]);
            }

            private void OriginalLambdaBody(
                Entity e
            , in ResourceSource resourceSource
            , in ResourceSourceBase resourceSourceBase
            , in Translation translation
            , in Rotation rotation)
            {
                Utility.ResourceSourcesSaveData saveData = new Utility.ResourceSourcesSaveData();
                // An unmapped source is logged and skipped. No record is written for it, so saved
                // records can be fewer than the entities in the query.
                if (!mapping.ContainsKey(e))
                {
                    Debug.LogError("Missing resource source in mapping while saving game");
                    return;
                }
                saveData.objectId = __Components_RawComponents_ObjectId_FromEntity[e].value;
                saveData.referenceId = mapping[e].referenceId;
                // The maximum comes from ResourceSourceBase and the current amount comes from
                // ResourceSource, two separate components.
                saveData.maxTotalAmount = resourceSourceBase.maxTotalAmount;
                saveData.currentAmount = resourceSource.currentAmount;
                // Only the x and z coordinates are saved, so the height is not stored.
                saveData.position = translation.Value.xz;
                saveData.rotation = rotation.Value.value;

                resourcesSourcesSaveData.Add(saveData);
            }
        }

        /// <summary>
        /// Writes one record per queued training process of each trainer, plus a separate record
        /// for every ghost citizen attached to a process.
        /// </summary>
        [BurstCompile]
        internal struct Save_army_training_Job : IJobEntityBatch
        {
            public NativeParallelHashMap<Entity, EntityMappingRef> mapping;
            public NativeList<Utility.GhostCitizenReferenceSaveData> ghostCitizenReferenceSaveData;
            public NativeList<Utility.ArmyTrainingSaveData> armyTrainingSaveData;
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            /// <summary>
            /// This handle is not marked ReadOnly, although the body only reads the buffers.
            /// </summary>
            public BufferTypeHandle<UnitTrainingProcess> __trainingProcessBufferTypeHandle;

            /// <summary>
            /// GetBufferAccessor returns one DynamicBuffer per entity, aligned with entityArray.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var entityArray = chunk.GetNativeArray(__eTypeHandle);
                var list_Buffer_Components_UnitTrainingProcess = chunk.GetBufferAccessor(__trainingProcessBufferTypeHandle);
                for (var i = 0; i != chunk.Count; i++)
                    OriginalLambdaBody(entityArray[i], list_Buffer_Components_UnitTrainingProcess[i]);
            }

            private void OriginalLambdaBody(Entity e, DynamicBuffer<UnitTrainingProcess> trainingProcessBuffer)
            {
                // A trainer missing from the mapping is logged and skipped entirely, together with
                // its whole queue.
                if (!mapping.ContainsKey(e))
                {
                    Debug.LogError("Unit trainer not in mapping while saving game");
                    return;
                }

                // The trainer's referenceId is shared by every training and ghost record written
                // below, which is how they are grouped on load.
                var referenceId = mapping[e].referenceId;

                // Records follow buffer order, so queue position is kept only through the order in
                // the list.
                for (var i = 0; i < trainingProcessBuffer.Length; i++)
                {
                    var dataList = armyTrainingSaveData;
                    var saveData = new Utility.ArmyTrainingSaveData();
                    saveData.ReferenceId = referenceId;
                    saveData.FullTime = trainingProcessBuffer[i].FullTime;
                    saveData.UnitId = trainingProcessBuffer[i].UnitId;
                    saveData.TimeToTrainingEnd = trainingProcessBuffer[i].TimeToTrainingEnd;
                    // An assigned citizen is resolved through the mapping without a ContainsKey
                    // check. Entity.Null becomes -1.
                    saveData.CitizenEntityReferenceId = trainingProcessBuffer[i].CitizenEntity != Entity.Null
                        ? mapping[trainingProcessBuffer[i].CitizenEntity].referenceId
                        : -1;
                    dataList.Add(saveData);

                    // Ghosts are linked back through HolderReferenceId, the trainer, and
                    // OptionalIndex, the buffer position i. For example, if trainer 12's second
                    // process (i = 1) holds 3 ghosts, it yields three records, each with holder 12
                    // and index 1.
                    if (trainingProcessBuffer[i].HasGhosts)
                    {
                        for (int j = 0; j < trainingProcessBuffer[i].GhostsLength; j++)
                        {
                            var dataList_reference = ghostCitizenReferenceSaveData;
                            var saveRefData = new Utility.GhostCitizenReferenceSaveData();
                            saveRefData.OptionalIndex = i;
                            // Each ghost entity must be in the mapping, because this lookup is not
                            // guarded.
                            saveRefData.CitizenReferenceId = mapping[trainingProcessBuffer[i].GetGhost(j)].referenceId;
                            saveRefData.HolderReferenceId = referenceId;
                            dataList_reference.Add(saveRefData);
                        }
                    }
                }
            }
        }
    }
}
