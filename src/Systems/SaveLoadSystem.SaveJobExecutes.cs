/*
 * Each method here saves one kind of world entity into a native save-data list. It refreshes the
 * cached component type handles it reads, fills a job struct with the output containers and
 * read-only lookups, and completes the system's pending job dependency. It then runs the job at
 * once over that kind's entity query. Most methods also receive the shared
 * Entity-to-EntityMappingRef map, so one map is threaded through several save steps. Containers
 * arrive by ref, are copied into the job and are copied back afterwards, so the caller ends up
 * holding the job's copies.
 */
using Components;
using Components.RawComponents;
using Unity;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;

namespace Systems {
    public partial class SaveLoadSystem : SystemBase
    {
        /// <summary>
        /// Saves simple animals into simpleAnimalsSaveData. Unlike most methods here, it takes no
        /// entity mapping.
        /// </summary>
        private void Save_simple_animals_Execute(ref NativeList<SimpleAnimalsSaveData> simpleAnimalsSaveData)
        {
            // Each cached read-only handle must be refreshed with Update before it is copied into
            // the job, so that it matches the system's current state rather than the state at its
            // last update. Only the four handles this job reads are refreshed.
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Rotation_RO_ComponentTypeHandle.Update(this);
            __Components_RawComponents_ObjectId_RO_ComponentTypeHandle.Update(this);
            __Components_AnimalTarget_RO_ComponentTypeHandle.Update(this);
            
            // The job holds copies of the list and the handles. The entity handle is fetched fresh
            // with GetEntityTypeHandle rather than cached, so it needs no Update.
            var job = new Save_simple_animals_Job()
            {
                simpleAnimalsSaveData = simpleAnimalsSaveData,
                __eTypeHandle = GetEntityTypeHandle(),
                __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle,
                __rotationTypeHandle = __Unity_Transforms_Rotation_RO_ComponentTypeHandle,
                __objectIdTypeHandle = __Components_RawComponents_ObjectId_RO_ComponentTypeHandle,
                __animalTargetTypeHandle = __Components_AnimalTarget_RO_ComponentTypeHandle,
            };
            
            // Finishes the scheduled jobs this system depends on, so no job is still writing the
            // components or containers that this job reads when it runs synchronously below.
            CompleteDependency();
            // Picks the Burst-compiled entry point when Burst job compilation is enabled and the
            // non-Burst one otherwise; the job's work is the same either way.
            var parameters = JobsUtility.JobCompilerEnabled
                ? Save_simple_animals_Job.FunctionPtrFieldBurst
                : Save_simple_animals_Job.FunctionPtrFieldNoBurst
            ;
            
            unsafe
            {
                // Runs the job immediately on this thread over the chunks matched by
                // Save_simple_animals_Query. The job is passed by reference, so the state of its
                // fields after the run is visible here.
                InternalCompilerInterface.UnsafeRunJobEntityBatch<Save_simple_animals_Job>(
                    ref job, Save_simple_animals_Query,
                    parameters
                );
            }

            // Hands the job's copy of the list back through the ref parameter, so the caller keeps
            // the list the job wrote to.
            simpleAnimalsSaveData = job.simpleAnimalsSaveData;
        }
        
        /// <summary>
        /// Saves enemy citizens into enemyCitizensSaveData. It also carries the shared mapping in
        /// and back out again.
        /// </summary>
        private void Save_enemy_citizens_Execute(
            ref NativeParallelHashMap<Entity, EntityMappingRef> mapping,
            ref NativeList<EnemyCitizensSaveData> enemyCitizensSaveData
        )
        {
            // Refreshed as for simple animals. EnemyCitizen takes the place of AnimalTarget as the
            // fourth chunk component.
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Rotation_RO_ComponentTypeHandle.Update(this);
            __Components_RawComponents_ObjectId_RO_ComponentTypeHandle.Update(this);
            __Components_EnemyCitizen_RO_ComponentTypeHandle.Update(this);

            // IsInside and Health are given as read-only lookups rather than chunk handles. The
            // job therefore reads them per entity and can test whether an entity has them.
            var job = new Save_enemy_citizens_Job()
            {
                mapping = mapping,
                enemyCitizensSaveData = enemyCitizensSaveData,
                __eTypeHandle = GetEntityTypeHandle(),
                __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle,
                __rotationTypeHandle = __Unity_Transforms_Rotation_RO_ComponentTypeHandle,
                __objectIdTypeHandle = __Components_RawComponents_ObjectId_RO_ComponentTypeHandle,
                __enemyCitizenTypeHandle = __Components_EnemyCitizen_RO_ComponentTypeHandle,
                __Components_IsInside_FromEntity = GetComponentDataFromEntity<Components.IsInside>(true),
                __Components_Health_FromEntity = GetComponentDataFromEntity<Components.Health>(true),
            };
            
            // Completed before the run so that both the chunk handles and the lookups see data no
            // scheduled job is still changing.
            CompleteDependency();
            var parameters = JobsUtility.JobCompilerEnabled
                ? Save_enemy_citizens_Job.FunctionPtrFieldBurst
                : Save_enemy_citizens_Job.FunctionPtrFieldNoBurst
            ;

            unsafe
            {
                // Same immediate batch run as above, over the enemy citizen query.
                InternalCompilerInterface.UnsafeRunJobEntityBatch<Save_enemy_citizens_Job>(
                    ref job, Save_enemy_citizens_Query,
                    parameters
                );
            }

            // Both containers are written back. The map copy matters because the same map is
            // passed on to other save steps.
            mapping = job.mapping;
            enemyCitizensSaveData = job.enemyCitizensSaveData;
        }


        
        /// <summary>
        /// Caravans, boid animals, trees and berry bushes use a lighter path. Their jobs get only
        /// containers and lookups, with no cached type handles, so nothing has to be updated first.
        /// </summary>
        private void Save_caravans_Execute(ref NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref NativeList<CaravansSaveData> caravansSaveDataSaveData)
        {

            var job = new Save_caravans_Job()
            {
                mapping = mapping,
                caravansSaveDataSaveData = caravansSaveDataSaveData,
            };
            
            // Still required here, because Run executes on this thread right away and must not
            // overlap jobs that are writing the queried data.
            CompleteDependency();
            // Run executes the job synchronously over Save_caravans_Query through the job's own
            // Run method. The Burst or non-Burst choice is therefore not made in this method.
            job.Run(Save_caravans_Query);

            // Copied back so the caller's map and list are the ones the job used.
            mapping = job.mapping;
            caravansSaveDataSaveData = job.caravansSaveDataSaveData;
        }
        
        /// <summary>
        /// Boid animals take no mapping. The job gets a read-only DelayedDestroy lookup, so it can
        /// test each entity for that component.
        /// </summary>
        private void Save_boid_animals_Execute(ref NativeList<BoidAnimalsSaveData> boidAnimalsSaveData)
        {
 
            var job = new Save_boid_animals_Job()
            {
                boidAnimalsSaveData = boidAnimalsSaveData,
                _delayedDestroy = GetComponentDataFromEntity<Components.RawComponents.DelayedDestroy>(true),
            };
            
            // Completes pending work before the synchronous Run, as for caravans.
            CompleteDependency();
            job.Run(Save_boid_animals_Query);

            boidAnimalsSaveData = job.boidAnimalsSaveData;
        }
        
        /// <summary>
        /// Trees pass only the shared map and the output list into the job.
        /// </summary>
        private void Save_trees_Execute(ref NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref NativeList<TreeSaveData> treeSaveData)
        {
           
            var job = new Save_trees_Job()
            {
                mapping = mapping,
                treeSaveData = treeSaveData,
            };
            
            CompleteDependency();
            // Runs immediately over Save_trees_Query on this thread.
            job.Run(Save_trees_Query);

            // Both by-ref containers are written back so the caller sees the job's copies.
            mapping = job.mapping;
            treeSaveData = job.treeSaveData;
        }
        
        /// <summary>
        /// Berry bushes add a read-only EmptyingTime lookup, which is read per entity rather than
        /// per chunk.
        /// </summary>
        private void Save_berry_bushes_Execute(ref NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref NativeList<BerryBushSaveData> berryBushSaveData)
        {
            
            var job = new Save_berry_bushes_Job()
            {
                mapping = mapping,
                berryBushSaveData = berryBushSaveData,
                _emptyingTimes = GetComponentDataFromEntity<Components.EmptyingTime>(true),
            };
            
            CompleteDependency();
            // Same synchronous Run pattern, over the berry bush query.
            job.Run(Save_berry_bushes_Query);

            mapping = job.mapping;
            berryBushSaveData = job.berryBushSaveData;
        }
        
        /// <summary>
        /// This step carries the most state. Besides the map and the list, it takes a WorkerPlace
        /// buffer lookup and a TowerPlacesUtility.MetadataRO. Both are passed by ref and copied
        /// back after the run, like the containers.
        /// </summary>
        private void Save_buildings_Execute(
            ref NativeParallelHashMap<Entity, EntityMappingRef> mapping,
            ref NativeList<BuildingSaveData> buildingSaveData,
            ref BufferFromEntity<WorkerPlace> workerPlaceBufferRO,
            ref TowerPlacesUtility.MetadataRO towerPlacesUtility
        ) {
            // Refreshes the four chunk handles that the job reads directly: BuildingBase,
            // Translation, Rotation and Orientation.
            __Components_BuildingBase_RO_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Rotation_RO_ComponentTypeHandle.Update(this);
            __Components_RawComponents_Orientation_RO_ComponentTypeHandle.Update(this);
            
            // Every other building component is passed as a read-only lookup, including
            // construction state, restrictions, storages, spawners and mission objects. This lets
            // the job test for and read each one per entity.
            var job = new Save_buildings_Job()
            {
                mapping = mapping,
                buildingSaveData = buildingSaveData,
                workerPlaceBufferRO =  workerPlaceBufferRO,
                towerPlacesUtility = towerPlacesUtility,
                __eTypeHandle = GetEntityTypeHandle(),
                __buildingTypeHandle = __Components_BuildingBase_RO_ComponentTypeHandle,
                __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle,
                __rotationTypeHandle = __Unity_Transforms_Rotation_RO_ComponentTypeHandle,
                __orientationTypeHandle = __Components_RawComponents_Orientation_RO_ComponentTypeHandle,
                __Components_RawComponents_ObjectId_FromEntity = GetComponentDataFromEntity<Components.RawComponents.ObjectId>(true),
                __Components_RawComponents_InConstruction_FromEntity = GetComponentDataFromEntity<Components.RawComponents.InConstruction>(true),
                __Components_RawComponents_InUpgrade_FromEntity = GetComponentDataFromEntity<Components.RawComponents.InUpgrade>(true),
                __Components_RawComponents_InRepair_FromEntity = GetComponentDataFromEntity<Components.RawComponents.InRepair>(true),
                __Components_RawComponents_AutoRepair_FromEntity = GetComponentDataFromEntity<Components.RawComponents.AutoRepair>(true),
                __Components_RawComponents_ConstructionOnPause_FromEntity = GetComponentDataFromEntity<Components.RawComponents.ConstructionOnPause>(true),
                __Components_RawComponents_WoodRestriction_FromEntity = GetComponentDataFromEntity<Components.RawComponents.WoodRestriction>(true),
                __Components_RawComponents_StoneRestriction_FromEntity = GetComponentDataFromEntity<Components.RawComponents.StoneRestriction>(true),
                __Components_RawComponents_IronRestriction_FromEntity = GetComponentDataFromEntity<Components.RawComponents.IronRestriction>(true),
                __Components_Health_FromEntity = GetComponentDataFromEntity<Components.Health>(true),
                __Components_RawComponents_WorkersEmployment_FromEntity = GetComponentDataFromEntity<Components.RawComponents.WorkersEmployment>(true),
                __Components_RawComponents_ConstructionWorkCollector_FromEntity = GetComponentDataFromEntity<Components.RawComponents.ConstructionWorkCollector>(true),
                __Components_RawComponents_Progress_FromEntity = GetComponentDataFromEntity<Components.RawComponents.Progress>(true),
                __Components_WorkRadius_FromEntity = GetComponentDataFromEntity<Components.WorkRadius>(true),
                __Components_RawComponents_OverrideNextLevel_FromEntity = GetComponentDataFromEntity<Components.RawComponents.OverrideNextLevel>(true),
                __Components_EnemyCitizenInterestPoint_FromEntity = GetComponentDataFromEntity<Components.EnemyCitizenInterestPoint>(true),
                __Components_BuildingProcessVisualState_FromEntity = GetComponentDataFromEntity<Components.BuildingProcessVisualState>(true),
                __Components_RawComponents_RepairPersistentCollector_FromEntity = GetComponentDataFromEntity<Components.RawComponents.RepairPersistentCollector>(true),
                __Components_GateState_FromEntity = GetComponentDataFromEntity<Components.GateState>(true),
                __Components_StorageBase_FromEntity = GetComponentDataFromEntity<Components.StorageBase>(true),
                __Components_FoodStorage_FromEntity = GetComponentDataFromEntity<Components.FoodStorage>(true),
                __Components_BonesStorage_FromEntity = GetComponentDataFromEntity<Components.BonesStorage>(true),
                __Components_CorpseStorage_FromEntity = GetComponentDataFromEntity<Components.CorpseStorage>(true),
                __Components_WoodStorage_FromEntity = GetComponentDataFromEntity<Components.WoodStorage>(true),
                __Components_StoneStorage_FromEntity = GetComponentDataFromEntity<Components.StoneStorage>(true),
                __Components_IronStorage_FromEntity = GetComponentDataFromEntity<Components.IronStorage>(true),
                __Components_SelfProducer_FromEntity = GetComponentDataFromEntity<Components.SelfProducer>(true),
                __Components_RawComponents_WorkTargetLink_FromEntity = GetComponentDataFromEntity<Components.RawComponents.WorkTargetLink>(true),
                __Components_UnitTrainer_FromEntity = GetComponentDataFromEntity<Components.UnitTrainer>(true),
                __Components_RawComponents_ResourceSourceReference_FromEntity = GetComponentDataFromEntity<Components.RawComponents.ResourceSourceReference>(true),
                __Components_RawComponents_OilTrapBase_FromEntity = GetComponentDataFromEntity<Components.RawComponents.OilTrapBase>(true),
                __Components_TowerPlace_FromEntity = GetComponentDataFromEntity<Components.TowerPlace>(true),
                __Components_RawComponents_SquadMarker_FromEntity = GetComponentDataFromEntity<Components.RawComponents.SquadMarker>(true),
                __Components_RawComponents_ConstructionTime_FromEntity = GetComponentDataFromEntity<Components.RawComponents.ConstructionTime>(true),
                __Components_InnerMissionEventObject_FromEntity = GetComponentDataFromEntity<Components.InnerMissionEventObject>(true),
                __Components_InnerMissionEventObjectAdditional_FromEntity = GetComponentDataFromEntity<Components.InnerMissionEventObjectAdditional>(true),
                __Components_EnemySpawner_FromEntity = GetComponentDataFromEntity<Components.EnemySpawner>(true),
                __Components_EnemyTriggerSpawner_FromEntity = GetComponentDataFromEntity<Components.EnemyTriggerSpawner>(true),
                __Components_RawComponents_UndeadDisabled_FromEntity = GetComponentDataFromEntity<Components.RawComponents.UndeadDisabled>(true),
                __Components_BurialGroundBase_FromEntity = GetComponentDataFromEntity<Components.BurialGroundBase>(true),
            };
            
            // Must run before the job so that no scheduled writer of any of these components is
            // still active while the buildings are read.
            CompleteDependency();
            // Chooses the Burst or non-Burst entry point in the same way as the other batch runs.
            var parameters = JobsUtility.JobCompilerEnabled
                ? Save_buildings_Job.FunctionPtrFieldBurst
                : Save_buildings_Job.FunctionPtrFieldNoBurst
            ;

            unsafe
            {
                // Runs the buildings job immediately over Save_buildings_Query.
                InternalCompilerInterface.UnsafeRunJobEntityBatch<Save_buildings_Job>(
                    ref job, Save_buildings_Query,
                    parameters
                );
            }

            // All four by-ref inputs are written back, including the buffer lookup and the tower
            // metadata, so the caller's copies match the job's.
            mapping = job.mapping;
            buildingSaveData = job.buildingSaveData;
            workerPlaceBufferRO = job.workerPlaceBufferRO;
            towerPlacesUtility = job.towerPlacesUtility;
        }
        
        
        /// <summary>
        /// Wall merge groups are read through a buffer handle built fresh with
        /// GetBufferTypeHandle(true) instead of a cached handle, so no Update call precedes this
        /// job.
        /// </summary>
        private void Save_wall_merge_Execute(ref NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref NativeList<WallMergeSaveData> wallMergeSaveData)
        {
            // Translation, Rotation, Orientation and DelayedDestroy come through lookups rather
            // than chunk handles. The job reads them by entity instead of from the chunk being
            // iterated.
            var job = new Save_wall_merge_Job()
            {
                mapping = mapping,
                wallMergeSaveData = wallMergeSaveData,
                __eTypeHandle = GetEntityTypeHandle(),
                __wallMergeGroupsTypeHandle = GetBufferTypeHandle<WallMergeGroup>(true),
                __Unity_Transforms_Translation_FromEntity = GetComponentDataFromEntity<Translation>(true),
                __Components_RawComponents_DelayedDestroy_FromEntity = GetComponentDataFromEntity<Components.RawComponents.DelayedDestroy>(true),
                __Unity_Transforms_Rotation_FromEntity = GetComponentDataFromEntity<Rotation>(true),
                __Components_RawComponents_Orientation_FromEntity = GetComponentDataFromEntity<Components.RawComponents.Orientation>(true),   
            };
            
            // Completes pending jobs before the synchronous run so the lookups read settled data.
            CompleteDependency();
            var parameters = JobsUtility.JobCompilerEnabled
                ? Save_wall_merge_Job.FunctionPtrFieldBurst
                : Save_wall_merge_Job.FunctionPtrFieldNoBurst
            ;
            
            unsafe
            {
                // Runs the wall merge job immediately over Save_wall_merge_Query.
                InternalCompilerInterface.UnsafeRunJobEntityBatch<Save_wall_merge_Job>(
                    ref job, Save_wall_merge_Query,
                    parameters
                );
            }

            // Map and list are copied back for the caller.
            mapping = job.mapping;
            wallMergeSaveData = job.wallMergeSaveData;
        }
        
        /// <summary>
        /// Farm fields read FarmField, Translation and Rotation per chunk, and these handles are
        /// refreshed first. ObjectId comes through a read-only lookup instead.
        /// </summary>
        private void Save_farm_fields_Execute(ref NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref NativeList<FarmSaveData> farmSaveData)
        {
            __Components_FarmField_RO_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Rotation_RO_ComponentTypeHandle.Update(this);
            
            var job = new Save_farm_fields_Job()
            {
                mapping = mapping,
                farmSaveData = farmSaveData,
                __eTypeHandle = GetEntityTypeHandle(),
                __fieldTypeHandle = __Components_FarmField_RO_ComponentTypeHandle,
                __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle,
                __rotationTypeHandle = __Unity_Transforms_Rotation_RO_ComponentTypeHandle,
                __Components_RawComponents_ObjectId_FromEntity = GetComponentDataFromEntity<Components.RawComponents.ObjectId>(true),
            };
            
            // Completes pending dependencies before the immediate run.
            CompleteDependency();
            var parameters = JobsUtility.JobCompilerEnabled
                ? Save_farm_fields_Job.FunctionPtrFieldBurst
                : Save_farm_fields_Job.FunctionPtrFieldNoBurst
            ;
            
            unsafe
            {
                // Runs the farm fields job over Save_farm_fields_Query with the chosen function
                // pointer.
                InternalCompilerInterface.UnsafeRunJobEntityBatch<Save_farm_fields_Job>(
                    ref job, Save_farm_fields_Query,
                    parameters
                );
            }

            // Writes back the map and the farm list.
            mapping = job.mapping;
            farmSaveData = job.farmSaveData;
        }
        
        /// <summary>
        /// Wave holders need only the WaveHolder chunk handle and the entity handle, plus the
        /// shared map.
        /// </summary>
        private void Save_wave_data_Execute(ref NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref NativeList<WaveHolderSaveData> waveSaveData)
        {
            // Only this handle is refreshed, because it is the only cached handle the job
            // receives.
            __Components_WaveHolder_RO_ComponentTypeHandle.Update(this);
            
            var job = new Save_wave_data_Job()
            {
                mapping = mapping,
                waveSaveData = waveSaveData,
                __eTypeHandle = GetEntityTypeHandle(),
                __waveHolderTypeHandle = __Components_WaveHolder_RO_ComponentTypeHandle,
            };
            
            // Completes pending dependencies so that no job is writing WaveHolder data during the
            // synchronous run.
            CompleteDependency();
            var parameters = JobsUtility.JobCompilerEnabled
                ? Save_wave_data_Job.FunctionPtrFieldBurst
                : Save_wave_data_Job.FunctionPtrFieldNoBurst
            ;
            
            unsafe
            {
                // Runs the wave data job immediately over Save_wave_data_Query.
                InternalCompilerInterface.UnsafeRunJobEntityBatch<Save_wave_data_Job>(
                    ref job, Save_wave_data_Query,
                    parameters
                );
            }

            // Writes the map and the wave list back through the ref parameters, so the caller
            // holds the job's copies.
            mapping = job.mapping;
            waveSaveData = job.waveSaveData;
        }
    }
}
