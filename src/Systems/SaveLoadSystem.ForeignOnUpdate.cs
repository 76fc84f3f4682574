/*
 * Gathers save records on frames where SaveManager.shouldSave is set and gives each record a
 * culture. An entity mapping is filled first, then one job per record kind fills its own
 * NativeList; all jobs start from one input dependency and finish before the main thread reads
 * their lists. Each culture-bound list then gets a prefab array, four per-record culture arrays
 * (buildings, enemy spawners, heroes, misc prefabs) and a shared prefab-to-PrefabData map. Each
 * record takes its prefab culture, overridden by any of the four arrays that does not hold
 * CountryCulture, and is replaced by the result of FindBindingByDataTypeAndCulture. Temporary
 * containers are disposed at the end.
 */
using Components;
using Components.RawComponents;
using Config;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.Config;

namespace Systems
{
    [UpdateInGroup(typeof(InitializationSystemGroup), OrderLast = true)]
    [UpdateAfter(typeof(EndInitializationEntityCommandBufferSystem))]
    public partial class SaveLoadSystem : SystemBase
    {
        /// <summary>
        /// The class attributes place this update last in InitializationSystemGroup and after
        /// EndInitializationEntityCommandBufferSystem, so commands recorded into that buffer
        /// earlier in the group have already been played back when the save reads entities. The
        /// method runs four phases that must stay in this order: schedule and complete the save
        /// jobs, build the prefab and culture lookups, bind each record to a culture, then dispose
        /// every temporary container.
        /// </summary>
        [BurstCompile]
        protected override void OnUpdate()
        {
            // The whole pass runs only on frames where a save was requested. Otherwise no native
            // containers are allocated.
            if(!SaveManager.shouldSave)
            {
                // Returning here leaves Dependency, m_refIdTmp and every save list untouched, so a
                // frame without a save request does no work beyond reading the flag.
                return;
            }

            // The reference id counter restarts at zero on each save, so ids assigned during
            // mapping are numbered from 0 within one save.
            m_refIdTmp = 0;

            // An initial capacity of 0 is allowed; the mapping fill grows the map as entries are
            // added.
            NativeParallelHashMap<Entity, EntityMappingRef> mapping = new NativeParallelHashMap<Entity, EntityMappingRef>(0, Allocator.TempJob);

            // The mapping must be filled before any of the save jobs below are scheduled, because
            // most of them take it as input.
            Save_mapping_ToArray(mapping);

            // Every save job is scheduled against the same input dependency and not chained to the
            // others, so they may run side by side.
            JobHandle inputDeps = Dependency;

            using NativeList<DecorationsSaveData> decorationsSaveData = new NativeList<DecorationsSaveData>(Allocator.Persistent);
            // Each Save_* call fills its own list, and the returned handle must be completed
            // before the containers it uses are disposed.
            JobHandle job_decorations_handle = Save_decorations(mapping, decorationsSaveData, inputDeps);

            using NativeList<SimpleAnimalsSaveData> simpleAnimalsSaveData = new NativeList<SimpleAnimalsSaveData>(Allocator.Persistent);
            // Simple animals, like boid animals, trees, berry bushes, wall merge and wave data,
            // are scheduled without the mapping. Their lists are Persistent, so the TempJob frame
            // limit does not apply to them, and the using declaration frees them when OnUpdate
            // returns.
            JobHandle job_simple_animals_handle = Save_simple_animals(simpleAnimalsSaveData, inputDeps);

            using NativeList<EnemyCitizensSaveData> enemyCitizensSaveData = new NativeList<EnemyCitizensSaveData>(Allocator.Persistent);
            // The mapping passed here has to stay alive until this handle completes, which holds
            // because it is disposed only after every Complete call below.
            JobHandle job_enemy_citizens_handle = Save_enemy_citizens(mapping, enemyCitizensSaveData, inputDeps);

            using NativeList<CaravansSaveData> caravansSaveDataSaveData = new NativeList<CaravansSaveData>(Allocator.Persistent);
            // The caravan list carries the name caravansSaveDataSaveData, and its records later
            // take their building culture from GetCultureFromBuilding rather than
            // GetCultureFromDifferentBuildings.
            JobHandle job_caravans_handle = Save_caravans(mapping, caravansSaveDataSaveData, inputDeps);

            using NativeList<BoidAnimalsSaveData> boidAnimalsSaveData = new NativeList<BoidAnimalsSaveData>(Allocator.Persistent);
            // Boid animal records are keyed later by their prefab field, not objectId, when their
            // prefab array and culture lookups are built.
            JobHandle job_boid_animals_handle = Save_boid_animals(boidAnimalsSaveData, inputDeps);

            using NativeList<TreesSaveData> treesSaveData = new NativeList<TreesSaveData>(Allocator.Persistent);
            // Trees, like berry bushes, are keyed by their prefab field, and a missing culture for
            // one of them also logs the prefab's name through EntityManager.GetName.
            JobHandle job_trees_handle = Save_trees(treesSaveData, inputDeps);

            using NativeList<BerryBushesSaveData> berryBushesSaveData = new NativeList<BerryBushesSaveData>(Allocator.Persistent);
            // Berry bush jobs take no mapping; once complete, their records go through the same
            // five-source culture pass as trees.
            JobHandle job_berry_bushes_handle = Save_berry_bushes(berryBushesSaveData, inputDeps);

            using NativeList<BuildingsSaveData> buildingsSaveData = new NativeList<BuildingsSaveData>(Allocator.Persistent);
            // Building records receive the mapping and are keyed by objectId, and their
            // missing-culture warning also prints the prefab's name.
            JobHandle job_buildings_handle = Save_buildings(mapping, buildingsSaveData, inputDeps);

            using NativeList<WallMergeSaveData> wallMergeSaveData = new NativeList<WallMergeSaveData>(Allocator.Persistent);
            // Wall merge records are gathered here but get no prefab array, no culture arrays and
            // no binding pass in this method, so their list keeps what the job wrote.
            JobHandle job_wall_merge_handle = Save_wall_merge(wallMergeSaveData, inputDeps);

            using NativeList<FarmFieldsSaveData> farmFieldSaveData = new NativeList<FarmFieldsSaveData>(Allocator.Persistent);
            // Farm field records later use GetCultureFromBuilding for their building culture, as
            // caravans, boid animals, resource sources and navigation do.
            JobHandle job_farm_fields_handle = Save_farm_fields(mapping, farmFieldSaveData, inputDeps);

            using NativeList<WaveDataSaveData> waveDataSaveData = new NativeList<WaveDataSaveData>(Allocator.Persistent);
            // Wave data, like wall merge, is not bound to a culture in this method, yet its job
            // still has to finish before its list is disposed at method exit.
            JobHandle job_wave_data_handle = Save_wave_data(waveDataSaveData, inputDeps);

            using NativeList<UnitsSaveData> unitsSaveData = new NativeList<UnitsSaveData>(Allocator.Persistent);
            // Unit records receive the mapping and are keyed by objectId in every later lookup.
            JobHandle job_units_handle = Save_units(mapping, unitsSaveData, inputDeps);

            using NativeList<CitizensSaveData> citizensSaveData = new NativeList<CitizensSaveData>(Allocator.Persistent);
            // Citizen records follow the same path as units: the mapping goes in, objectId is the
            // prefab key, and GetCultureFromDifferentBuildings supplies the building culture.
            JobHandle job_citizens_handle = Save_citizens(mapping, citizensSaveData, inputDeps);

            using NativeList<CorpsesSaveData> corpsesSaveData = new NativeList<CorpsesSaveData>(Allocator.Persistent);
            // Corpse records are keyed by objectId; their culture arrays carry the short names
            // buildingCulture_cor and spawnerCulture_corpes further down.
            JobHandle job_corpses_handle = Save_corpses(mapping, corpsesSaveData, inputDeps);

            using NativeList<ResourceSourcesSaveData> resourceSourceSaveData = new NativeList<ResourceSourcesSaveData>(Allocator.Persistent);
            // Resource source records take their building culture from GetCultureFromBuilding
            // rather than the variant most categories use.
            JobHandle job_resource_sources_handle = Save_resource_sources(mapping, resourceSourceSaveData, inputDeps);

            using NativeList<ArmyTrainingSaveData> armyTrainingSaveData = new NativeList<ArmyTrainingSaveData>(Allocator.Persistent);
            // Army training records receive the mapping and later go through
            // GetCultureFromDifferentBuildings.
            JobHandle job_army_training_handle = Save_army_training(mapping, armyTrainingSaveData, inputDeps);

            using NativeList<NavigationSaveData> navigationSaveData = new NativeList<NavigationSaveData>(Allocator.Persistent);
            // Navigation records receive the mapping and take their building culture from
            // GetCultureFromBuilding.
            JobHandle job_navigation_handle = Save_navigation(mapping, navigationSaveData, inputDeps);

            using NativeList<PickableResourcesSaveData> pickableResourcesSaveData = new NativeList<PickableResourcesSaveData>(Allocator.Persistent);
            // Pickable resource records are keyed by objectId, unlike drop requests, whose key
            // field is spelled objectID.
            JobHandle job_pickable_resources_handle = Save_pickable_resources(mapping, pickableResourcesSaveData, inputDeps);

            using NativeList<PickableDropRequestsSaveData> pickableDropRequestsSaveData = new NativeList<PickableDropRequestsSaveData>(Allocator.Persistent);
            // Drop request records are the only ones keyed through a field named objectID, and
            // every lookup for them below uses that spelling.
            JobHandle job_pickable_drop_requests_handle = Save_pickable_drop_requests(mapping, pickableDropRequestsSaveData, inputDeps);

            using NativeList<EnemySpawnersNotOnBuildingSaveData> enemySpawnersNotOnBuildingSaveData = new NativeList<EnemySpawnersNotOnBuildingSaveData>(Allocator.Persistent);
            // Enemy spawners that are not on a building are keyed by objectId and get the full
            // culture pass like the other mapping-based categories.
            JobHandle job_enemy_spawners_not_on_building_handle = Save_enemy_spawners_not_on_building(mapping, enemySpawnersNotOnBuildingSaveData, inputDeps);

            using NativeList<EnemyInterestPointsNotOnBuildingSaveData> enemyInterestPointsNotOnBuildingSaveData = new NativeList<EnemyInterestPointsNotOnBuildingSaveData>(Allocator.Persistent);
            // Interest points that are not on a building follow the same path as the spawners
            // above.
            JobHandle job_enemy_interest_points_not_on_building_handle = Save_enemy_interest_points_not_on_building(mapping, enemyInterestPointsNotOnBuildingSaveData, inputDeps);
            
            using NativeList<ModifierObjectives_Culture_Default_SaveData> modifierObjectives_Culture_Default_SaveData_List = new NativeList<ModifierObjectives_Culture_Default_SaveData>(Allocator.Persistent);
            // Modifier objective records come from Save_modifierObjectives_Default and are bound
            // to a culture like every other record list that has a prefab array.
            JobHandle job_modifierObjectives_handle = Save_modifierObjectives_Default(mapping, modifierObjectives_Culture_Default_SaveData_List, inputDeps);

            using NativeList<FinaleObjective_Culture_Default_SaveData> finaleObjective_Culture_Default_SaveData_List = new NativeList<FinaleObjective_Culture_Default_SaveData>(Allocator.Persistent);
            // Finale objective records come from Save_finaleObjective_Default and are keyed by
            // objectId.
            JobHandle job_finaleObjective_handle = Save_finaleObjective_Default(mapping, finaleObjective_Culture_Default_SaveData_List, inputDeps);

            using NativeList<A22_TentacleSaveData> a22_TentacleSaveData_List = new NativeList<A22_TentacleSaveData>(Allocator.Persistent);
            // A22 tentacle records are the only ones whose binding loop compares objectId against
            // Entity.Null before the map lookup.
            JobHandle job_A22_Tentacle_handle = Save_A22_Tentacles(mapping, a22_TentacleSaveData_List, inputDeps);

            // Every job is completed here, before the lists they fill are read and rewritten below
            // and before the mapping and the other containers they use are disposed.
            job_decorations_handle.Complete();
            // The order of these calls does not change the result, because no handle depends on
            // another. What matters is that all of them finish before any list is read or any
            // shared container is freed.
            job_simple_animals_handle.Complete();
            // Completing a handle also ends the job's claim on its list, so the main-thread
            // indexing further down does not trip the safety checks.
            job_enemy_citizens_handle.Complete();
            job_caravans_handle.Complete();
            job_boid_animals_handle.Complete();
            // Trees are completed here even though their job never used the mapping, because their
            // list is read by the main thread right after.
            job_trees_handle.Complete();
            job_berry_bushes_handle.Complete();
            job_buildings_handle.Complete();
            // The wall merge and wave data jobs have to complete as well, even though this method
            // does not read their lists again, because the using declarations dispose those lists
            // when the method returns.
            job_wall_merge_handle.Complete();
            job_farm_fields_handle.Complete();
            job_wave_data_handle.Complete();
            job_units_handle.Complete();
            job_citizens_handle.Complete();
            job_corpses_handle.Complete();
            job_resource_sources_handle.Complete();
            job_army_training_handle.Complete();
            // None of these handles is combined into Dependency; every job is finished here
            // instead.
            job_navigation_handle.Complete();
            job_pickable_resources_handle.Complete();
            job_pickable_drop_requests_handle.Complete();
            job_enemy_spawners_not_on_building_handle.Complete();
            job_enemy_interest_points_not_on_building_handle.Complete();
            job_modifierObjectives_handle.Complete();
            job_finaleObjective_handle.Complete();
            // The A22 handle is the last to complete, and from here on the method runs entirely on
            // the main thread.
            job_A22_Tentacle_handle.Complete();

            // Create native arrays
            NativeArray<Entity> prefabEntities_dec = decorationsSaveData.Select(d => d.objectId).ToArray(Allocator.TempJob);
            // For simple animals the prefab is taken from animalTarget.prefabEntity, and the
            // binding loop looks up that same field, so the keys line up with this array.
            NativeArray<Entity> prefabEntities_sa = simpleAnimalsSaveData.Select(d => d.animalTarget.prefabEntity).ToArray(Allocator.TempJob);
            // Element k of each array is the prefab of record k. That lets the culture helpers and
            // the binding loops use one index for the list, the prefab array and the four culture
            // arrays.
            NativeArray<Entity> prefabEntities_ec = enemyCitizensSaveData.Select(d => d.objectId).ToArray(Allocator.TempJob);
            // Caravan prefabs come from objectId. For example, three caravan records sharing one
            // prefab put that prefab into this array three times, and the map below fetches its
            // PrefabData once.
            NativeArray<Entity> prefabEntities_car = caravansSaveDataSaveData.Select(d => d.objectId).ToArray(Allocator.TempJob);
            // Boid animals use the prefab field here, matching the key used in their binding loop.
            NativeArray<Entity> prefabEntities_ba = boidAnimalsSaveData.Select(d => d.prefab).ToArray(Allocator.TempJob);
            // Tree prefabs come from the prefab field. An empty tree list gives an empty array,
            // and every later loop over it runs zero times.
            NativeArray<Entity> prefabEntities_tree = treesSaveData.Select(d => d.prefab).ToArray(Allocator.TempJob);
            // Berry bushes use the prefab field as well.
            NativeArray<Entity> prefabEntities_berry = berryBushesSaveData.Select(d => d.prefab).ToArray(Allocator.TempJob);
            // Building prefabs come from objectId, and the same entity is passed to GetName when
            // its culture is missing.
            NativeArray<Entity> prefabEntities_build = buildingsSaveData.Select(d => d.objectId).ToArray(Allocator.TempJob);
            // The farm field array later feeds GetCultureFromBuilding.
            NativeArray<Entity> prefabEntities_farm = farmFieldSaveData.Select(d => d.objectId).ToArray(Allocator.TempJob);
            // These arrays are TempJob allocations, so they have to be released within a few
            // frames. All of them are freed in this same frame, after the binding loops.
            NativeArray<Entity> prefabEntities_units = unitsSaveData.Select(d => d.objectId).ToArray(Allocator.TempJob);
            NativeArray<Entity> prefabEntities_cit = citizensSaveData.Select(d => d.objectId).ToArray(Allocator.TempJob);
            NativeArray<Entity> prefabEntities_corp = corpsesSaveData.Select(d => d.objectId).ToArray(Allocator.TempJob);
            // The array is built even when the list is empty, so each one still gets its own
            // Dispose call at the end.
            NativeArray<Entity> prefabEntities_resource_sources = resourceSourceSaveData.Select(d => d.objectId).ToArray(Allocator.TempJob);
            NativeArray<Entity> prefabEntities_army_training = armyTrainingSaveData.Select(d => d.objectId).ToArray(Allocator.TempJob);
            NativeArray<Entity> prefabEntities_navigation = navigationSaveData.Select(d => d.objectId).ToArray(Allocator.TempJob);
            NativeArray<Entity> prefabEntities_pickable_resources = pickableResourcesSaveData.Select(d => d.objectId).ToArray(Allocator.TempJob);
            // Drop requests read objectID here, and their binding loop uses the same field.
            NativeArray<Entity> prefabEntities_pickable_drop_requests = pickableDropRequestsSaveData.Select(d => d.objectID).ToArray(Allocator.TempJob);
            NativeArray<Entity> prefabEntities_enemy_spawners_not_on_building = enemySpawnersNotOnBuildingSaveData.Select(d => d.objectId).ToArray(Allocator.TempJob);
            NativeArray<Entity> prefabEntities_enemy_interest_points_not_on_building = enemyInterestPointsNotOnBuildingSaveData.Select(d => d.objectId).ToArray(Allocator.TempJob);
            NativeArray<Entity> prefabEntities_modifierObjectives = modifierObjectives_Culture_Default_SaveData_List.Select(d => d.objectId).ToArray(Allocator.TempJob);
            NativeArray<Entity> prefabEntities_finaleObjective = finaleObjective_Culture_Default_SaveData_List.Select(d => d.objectId).ToArray(Allocator.TempJob);
            // If an A22 record has Entity.Null as objectId, that null is copied into this array at
            // the same index.
            NativeArray<Entity> prefabEntities_A22_Tentacle = a22_TentacleSaveData_List.Select(d => d.objectId).ToArray(Allocator.TempJob);
            
            #region Map prefabs!
            
            #region Building to Culture!

            using NativeArray<BuildingReference> cultureBuildings = GameDataManager.Buildings();
            
            // cultureBuildings comes from GameDataManager.Buildings() and is freed at method exit
            // by its using declaration. Every building culture array is read at index i in a
            // binding loop, so it is used as if it holds one value per prefab entry.
            NativeArray<CultureCareer.ECultureCareer> buildingsCulture_dec =
                GetCultureFromDifferentBuildings(cultureBuildings, prefabEntities_dec);
            
            // Simple animals pass their animalTarget prefabs to GetCultureFromDifferentBuildings,
            // and a non-CountryCulture result overrides their prefab culture.
            NativeArray<CultureCareer.ECultureCareer> buildingsCulture_sa =
                GetCultureFromDifferentBuildings(cultureBuildings, prefabEntities_sa);
            
            // An enemy citizen's building value overrides its prefab culture but can itself be
            // replaced by a non-CountryCulture spawner, hero or misc value.
            NativeArray<CultureCareer.ECultureCareer> buildingsCulture_ec =
                GetCultureFromDifferentBuildings(cultureBuildings, prefabEntities_ec);
            
            // Caravans call GetCultureFromBuilding, one of five categories that use this helper
            // instead of GetCultureFromDifferentBuildings.
            NativeArray<CultureCareer.ECultureCareer> buildingsCulture_car =
                GetCultureFromBuilding(cultureBuildings, prefabEntities_car);

            // Boid animals also use GetCultureFromBuilding, with entities taken from their prefab
            // field.
            NativeArray<CultureCareer.ECultureCareer> buildingsCulture_ba =
                GetCultureFromBuilding(cultureBuildings, prefabEntities_ba);
            
            // The tree result is the second source in their precedence chain, checked right after
            // the prefab culture.
            NativeArray<CultureCareer.ECultureCareer> buildingsCulture_tree =
                GetCultureFromDifferentBuildings(cultureBuildings, prefabEntities_tree);
            
            // Berry bushes use the same helper as trees, with entities from their prefab field.
            NativeArray<CultureCareer.ECultureCareer> buildingsCulture_berry =
                GetCultureFromDifferentBuildings(cultureBuildings, prefabEntities_berry);
            
            // Buildings get a building culture of their own here, and a CountryCulture entry
            // leaves the prefab culture in place.
            NativeArray<CultureCareer.ECultureCareer> buildingsCulture_build =
                GetCultureFromDifferentBuildings(cultureBuildings, prefabEntities_build);
            
            // Farm fields use GetCultureFromBuilding.
            NativeArray<CultureCareer.ECultureCareer> buildingsCulture_farm =
                GetCultureFromBuilding(cultureBuildings, prefabEntities_farm);

            // Worked case: a unit whose prefab culture is X and whose entry here is Y holds Y
            // after the building check, provided Y is not CountryCulture.
            NativeArray<CultureCareer.ECultureCareer> buildingsCulture_units =
                GetCultureFromDifferentBuildings(cultureBuildings,prefabEntities_units);
            
            // The citizen array is named buildingCulture_cit, without the s used by the earlier
            // arrays, and the binding and dispose code refer to that same name.
            NativeArray<CultureCareer.ECultureCareer> buildingCulture_cit =
                GetCultureFromDifferentBuildings(cultureBuildings, prefabEntities_cit);
            
            // The corpse array is named buildingCulture_cor and is paired with
            // prefabEntities_corp.
            NativeArray<CultureCareer.ECultureCareer> buildingCulture_cor =
                GetCultureFromDifferentBuildings(cultureBuildings, prefabEntities_corp);
            
            // Resource sources use GetCultureFromBuilding.
            NativeArray<CultureCareer.ECultureCareer> buildingCulture_resource_sources =
                GetCultureFromBuilding(cultureBuildings, prefabEntities_resource_sources);
            
            // Army training uses the GetCultureFromDifferentBuildings variant.
            NativeArray<CultureCareer.ECultureCareer> buildingCulture_army_training =
                GetCultureFromDifferentBuildings(cultureBuildings, prefabEntities_army_training);
            
            // Navigation uses GetCultureFromBuilding, the last of the five categories that call
            // it.
            NativeArray<CultureCareer.ECultureCareer> buildingCulture_navig =
                GetCultureFromBuilding(cultureBuildings, prefabEntities_navigation);
            
            // Pickable resources use GetCultureFromDifferentBuildings with objectId entities.
            NativeArray<CultureCareer.ECultureCareer> buildingCulture_pickable_res =
                GetCultureFromDifferentBuildings(cultureBuildings, prefabEntities_pickable_resources);
            
            // Drop requests pass entities read from objectID.
            NativeArray<CultureCareer.ECultureCareer> buildingCulture_drop_reques =
                GetCultureFromDifferentBuildings(cultureBuildings, prefabEntities_pickable_drop_requests);
            
            // Spawners that are not on a building still get a building culture lookup like every
            // other category.
            NativeArray<CultureCareer.ECultureCareer> buildingCulture_enemy_spawners_not_on_building =
                GetCultureFromDifferentBuildings(cultureBuildings, prefabEntities_enemy_spawners_not_on_building);
            
            // Interest points that are not on a building also go through the building lookup.
            NativeArray<CultureCareer.ECultureCareer> buildingCulture_enemy_interest_points_not_on_building =
                GetCultureFromDifferentBuildings(cultureBuildings, prefabEntities_enemy_interest_points_not_on_building);
            
            // Modifier objectives use GetCultureFromDifferentBuildings.
            NativeArray<CultureCareer.ECultureCareer> buildingCulture_modifier_objs =
                GetCultureFromDifferentBuildings(cultureBuildings, prefabEntities_modifierObjectives);
            
            // Finale objectives use GetCultureFromDifferentBuildings.
            NativeArray<CultureCareer.ECultureCareer> buildingCulture_finale_objs =
                GetCultureFromDifferentBuildings(cultureBuildings, prefabEntities_finaleObjective);
            
            // The A22 array is passed in unchanged, so any Entity.Null entries reach this helper
            // as well.
            NativeArray<CultureCareer.ECultureCareer> buildingCulture_A22_Tentacles =
                GetCultureFromDifferentBuildings(cultureBuildings, prefabEntities_A22_Tentacle);
            
            #endregion

            #region Enemy Spawner to Culture

            using NativeArray<EnemySpawnerReference> enemySpawners = GameDataManager.EnemySpawners();

            // enemySpawners comes from GameDataManager.EnemySpawners() and is freed at method
            // exit. Each spawner culture array is the third source checked, so a
            // non-CountryCulture entry replaces the building culture at the same index.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_decorations =
                GetCultureFromDifferentEnemySpawners(enemySpawners, prefabEntities_dec);

            // Simple animals are checked against spawners using their animalTarget prefabs.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_simpleAnimals =
                GetCultureFromDifferentEnemySpawners(enemySpawners, prefabEntities_sa);

            // An enemy citizen's spawner value beats its building value when both are set. For
            // example, building Y and spawner Z give Z unless hero or misc have a value.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_enemy_citizens =
                GetCultureFromDifferentEnemySpawners(enemySpawners, prefabEntities_ec);

            // Every category uses GetCultureFromDifferentEnemySpawners here; none has a
            // single-spawner variant.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_caravans =
                GetCultureFromDifferentEnemySpawners(enemySpawners,prefabEntities_car);

            // Boid animal prefabs come from the prefab field.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_ba =
                GetCultureFromDifferentEnemySpawners(enemySpawners, prefabEntities_ba);

            // Tree prefabs come from the prefab field.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_trees =
                GetCultureFromDifferentEnemySpawners(enemySpawners, prefabEntities_tree);

            // Berry bush prefabs come from the prefab field.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_berry_b =
                GetCultureFromDifferentEnemySpawners(enemySpawners, prefabEntities_berry);

            // Buildings get a spawner lookup as well, which can override their building culture.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_building =
                GetCultureFromDifferentEnemySpawners(enemySpawners,prefabEntities_build);

            // Farm fields get a spawner lookup even though their building lookup used the
            // single-building helper.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_farm_fields =
                GetCultureFromDifferentEnemySpawners(enemySpawners,prefabEntities_farm);
            
            // Unit spawner values take precedence over the unit building values.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_units =
                GetCultureFromDifferentEnemySpawners(enemySpawners,prefabEntities_units);

            // Citizens are checked against spawners with their objectId prefabs.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_citizens =
                GetCultureFromDifferentEnemySpawners(enemySpawners, prefabEntities_cit);

            // The corpse spawner array is named spawnerCulture_corpes.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_corpes =
                GetCultureFromDifferentEnemySpawners(enemySpawners, prefabEntities_corp);

            // Resource sources are checked against spawners after the building lookup.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_resource_sources =
                GetCultureFromDifferentEnemySpawners(enemySpawners, prefabEntities_resource_sources);

            // Army training records are checked against spawners.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_army_training =
                GetCultureFromDifferentEnemySpawners(enemySpawners, prefabEntities_army_training);

            // Navigation records are checked against spawners.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_navig =
                GetCultureFromDifferentEnemySpawners(enemySpawners, prefabEntities_navigation);

            // Pickable resources are checked against spawners.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_pickable_res =
                GetCultureFromDifferentEnemySpawners(enemySpawners, prefabEntities_pickable_resources);

            // Drop requests pass their objectID entities.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_drop_reques =
                GetCultureFromDifferentEnemySpawners(enemySpawners, prefabEntities_pickable_drop_requests);

            // Spawners that are not on a building are themselves matched against the spawner
            // table.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_enemy_spawners_not_on_building =
                GetCultureFromDifferentEnemySpawners(enemySpawners,prefabEntities_enemy_spawners_not_on_building);

            // Interest points that are not on a building are matched against spawners.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_enemy_interest_points_not_on_building =
                GetCultureFromDifferentEnemySpawners(enemySpawners, prefabEntities_enemy_interest_points_not_on_building);

            // Modifier objectives are matched against spawners.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_modifier_objs =
                GetCultureFromDifferentEnemySpawners(enemySpawners, prefabEntities_modifierObjectives);

            // Finale objectives are matched against spawners.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_finale_objs =
                GetCultureFromDifferentEnemySpawners(enemySpawners, prefabEntities_finaleObjective);

            // A22 tentacles are matched against spawners with the same index-aligned array.
            NativeArray<CultureCareer.ECultureCareer> spawnerCulture_A22_Tentacle =
                GetCultureFromDifferentEnemySpawners(enemySpawners, prefabEntities_A22_Tentacle);

            #endregion

            #region Hero to Culture

            using NativeArray<HeroReference> heroes = GameDataManager.Heroes();
            
            // heroes comes from GameDataManager.Heroes() and is freed at method exit. Hero results
            // are the fourth source, so only a non-CountryCulture misc value can override them.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_decorations =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_dec);

            // Simple animals are matched against heroes with their animalTarget prefabs.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_simpleAnimals =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_sa);

            // For an enemy citizen with spawner Z and hero H, the loop ends with H unless misc
            // supplies a value.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_enemy_citizens =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_ec);
            
            // Caravans are matched against heroes even though their building lookup used the
            // single-building helper.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_caravans =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_car);

            // Boid animals are matched against heroes using the prefab field.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_ba =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_ba);
            
            // Trees are matched against heroes.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_trees =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_tree);
            
            // Berry bushes are matched against heroes.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_berry_b =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_berry);
            
            // Buildings are matched against heroes.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_building =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_build);

            // Farm fields are matched against heroes.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_farm_fields =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_farm);
            
            // Units are matched against heroes.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_units =
                GetCultureFromDifferentHeroes(heroes,prefabEntities_units);
            
            // Citizens are matched against heroes.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_citizens =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_cit);
            
            // Corpses are matched against heroes.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_corpes =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_corp);
            
            // Resource sources are matched against heroes.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_resource_sources =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_resource_sources);
            
            // Army training records are matched against heroes.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_army_training =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_army_training);
            
            // Navigation records are matched against heroes.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_navig =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_navigation);
            
            // Pickable resources are matched against heroes.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_pickable_res =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_pickable_resources);
            
            // Drop requests are matched against heroes through objectID.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_drop_reques =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_pickable_drop_requests);
            
            // Spawners that are not on a building are matched against heroes.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_enemy_spawners_not_on_building =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_enemy_spawners_not_on_building);
            
            // Interest points that are not on a building are matched against heroes.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_enemy_interest_points_not_on_building =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_enemy_interest_points_not_on_building);
            
            // Modifier objectives are matched against heroes.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_modifier_objs =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_modifierObjectives);
            
            // Finale objectives are matched against heroes.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_finale_objs =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_finaleObjective);
            
            // A22 tentacles are matched against heroes.
            NativeArray<CultureCareer.ECultureCareer> heroesCulture_A22_Tentacles =
                GetCultureFromDifferentHeroes(heroes, prefabEntities_A22_Tentacle);
            
            #endregion

            #region miscellaneous to Culture

            // GetCultureFromMiscPrefabs receives only the prefab entities and no reference table.
            // Its results are checked last, so a non-CountryCulture value here always decides the
            // final culture.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_decorations =
                GetCultureFromMiscPrefabs(prefabEntities_dec);
            
            // For a simple animal with prefab X, building Y and misc M, the final culture is M,
            // whatever the spawner and hero values are.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_simpleAnimals =
                GetCultureFromMiscPrefabs(prefabEntities_sa);
            
            // The enemy citizen misc array is the last override for that category.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_enemy_citizens =
                GetCultureFromMiscPrefabs(prefabEntities_ec);
            
            // Caravans get a misc lookup with their objectId prefabs.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_caravans =
                GetCultureFromMiscPrefabs(prefabEntities_car);
            
            // Boid animals get a misc lookup with their prefab-field entities.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_ba =
                GetCultureFromMiscPrefabs(prefabEntities_ba);
            
            // Trees get a misc lookup.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_trees =
                GetCultureFromMiscPrefabs(prefabEntities_tree);
            
            // Berry bushes get a misc lookup.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_berry_b =
                GetCultureFromMiscPrefabs(prefabEntities_berry);
            
            // Buildings get a misc lookup, which can overrule their own building culture.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_building =
                GetCultureFromMiscPrefabs(prefabEntities_build);
            
            // Farm fields get a misc lookup.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_farm_fields =
                GetCultureFromMiscPrefabs(prefabEntities_farm);
            
            // Units get a misc lookup.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_units =
                GetCultureFromMiscPrefabs(prefabEntities_units);
            
            // Citizens get a misc lookup.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_citizens =
                GetCultureFromMiscPrefabs(prefabEntities_cit);
            
            // Corpses get a misc lookup.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_corpes =
                GetCultureFromMiscPrefabs(prefabEntities_corp);
            
            // Resource sources get a misc lookup.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_resource_sources =
                GetCultureFromMiscPrefabs(prefabEntities_resource_sources);
            
            // Army training records get a misc lookup.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_army_training =
                GetCultureFromMiscPrefabs(prefabEntities_army_training);
            
            // Navigation records get a misc lookup.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_navig =
                GetCultureFromMiscPrefabs(prefabEntities_navigation);
            
            // Pickable resources get a misc lookup.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_pickable_res =
                GetCultureFromMiscPrefabs(prefabEntities_pickable_resources);
            
            // Drop requests get a misc lookup through objectID entities.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_drop_reques =
                GetCultureFromMiscPrefabs(prefabEntities_pickable_drop_requests);
            
            // Spawners that are not on a building get a misc lookup.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_enemy_spawners_not_on_building =
                GetCultureFromMiscPrefabs(prefabEntities_enemy_spawners_not_on_building);
            
            // Interest points that are not on a building get a misc lookup.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_enemy_interest_points_not_on_building =
                GetCultureFromMiscPrefabs(prefabEntities_enemy_interest_points_not_on_building);
            
            // Modifier objectives get a misc lookup.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_modifier_objs =
                GetCultureFromMiscPrefabs(prefabEntities_modifierObjectives);
            
            // Finale objectives get a misc lookup.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_finale_objs =
                GetCultureFromMiscPrefabs(prefabEntities_finaleObjective);
            
            // A22 tentacles get a misc lookup, which is the last culture array built before the
            // prefab map.
            NativeArray<CultureCareer.ECultureCareer> miscPrefabCulture_A22_Tentacles =
                GetCultureFromMiscPrefabs(prefabEntities_A22_Tentacle);

            #endregion


            #region Entity Managers To Use When Getting Culture From Prefab Entities

            // EntityManager is copied into a local so the managed GetComponentObject lookups below
            // run on the main thread.
            EntityManager entityManager = EntityManager;
            // This one map is shared by every record category, keyed by prefab entity. The
            // capacity is only a starting size and the map grows when more distinct prefabs arrive
            // from the other categories.
            NativeParallelHashMap<Entity,Prefabs.PrefabData> prefabToCulture = new NativeParallelHashMap<Entity, Prefabs.PrefabData>(prefabEntities_dec.Length, Allocator.TempJob);

            #region Map Prefabs To Culture for Decorations

            // The same pattern repeats for each category: entities that no longer exist are logged
            // and skipped, and a prefab already mapped, even by an earlier category, keeps its
            // first PrefabData.
            for (int i = 0; i < prefabEntities_dec.Length; i++)
            {
                // Calling GetComponentObject on an entity that no longer exists would throw, so
                // this check has to come before the lookup.
                if (!entityManager.Exists(prefabEntities_dec[i]))
                {
                    // Entity.ToString prints the entity's index and version, which identifies the
                    // stale prefab in the log.
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_dec[i].ToString());
                    // Records that use this prefab get no map entry, so their binding loop logs a
                    // second warning and keeps the fallback or override culture.
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                // Duplicates are common because many records share one prefab, and skipping them
                // avoids a second managed component fetch.
                if (prefabToCulture.ContainsKey(prefabEntities_dec[i]))
                {
                    // The first PrefabData stored for a prefab is kept. A prefab shared by a
                    // decoration and a building, for example, is fetched once, during the
                    // decoration loop.
                    continue;
                }
                // PrefabData is a managed component, so this step cannot run inside a Burst job
                // and stays on the main thread.
                prefabToCulture[prefabEntities_dec[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_dec[i]);
            }

            #endregion
            

            #region Map Prefabs To Culture for Simple Animal
            // Simple animal prefabs are added under animalTarget.prefabEntity, the same key their
            // binding loop looks up.
            for (int i = 0; i < prefabEntities_sa.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_sa[i]))
                {
                    // Two records with the same missing prefab log this warning twice. A missing
                    // prefab is never added to the map, so the duplicate check never catches it.
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_sa[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                // A simple animal prefab already added by the decoration loop is skipped here.
                if (prefabToCulture.ContainsKey(prefabEntities_sa[i]))
                {
                    continue;
                }
                // Assigning through the indexer adds the key. Because of the ContainsKey check
                // above, it never replaces an existing entry.
                prefabToCulture[prefabEntities_sa[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_sa[i]);
            }

            #endregion
            #region Map Prefabs To Culture for Enemy Citizen
            // Enemy citizen prefabs already added by decorations or simple animals are skipped by
            // the ContainsKey check.
            for (int i = 0; i < prefabEntities_ec.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_ec[i]))
                {
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_ec[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                // The duplicate check uses the whole Entity value, so two entities with the same
                // index but different versions count as separate keys.
                if (prefabToCulture.ContainsKey(prefabEntities_ec[i]))
                {
                    continue;
                }
                prefabToCulture[prefabEntities_ec[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_ec[i]);
            }

            #endregion
            #region Map Prefabs To Culture for Caravans
            // Caravan prefabs are added under objectId.
            for (int i = 0; i < prefabEntities_car.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_car[i]))
                {
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_car[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                if (prefabToCulture.ContainsKey(prefabEntities_car[i]))
                {
                    continue;
                }
                prefabToCulture[prefabEntities_car[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_car[i]);
            }

            #endregion
            #region Map Prefabs To Culture for Boid Animals
            // Boid animal prefabs are added under the prefab field, matching their binding lookup.
            for (int i = 0; i < prefabEntities_ba.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_ba[i]))
                {
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_ba[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                if (prefabToCulture.ContainsKey(prefabEntities_ba[i]))
                {
                    continue;
                }
                prefabToCulture[prefabEntities_ba[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_ba[i]);
            }

            #endregion
            #region Map Prefabs To Culture for Trees
            // Tree prefabs are added under the prefab field.
            for (int i = 0; i < prefabEntities_tree.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_tree[i]))
                {
                    // A stale tree prefab is reported here and again in the binding loop, where
                    // GetName is also called for it.
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_tree[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                if (prefabToCulture.ContainsKey(prefabEntities_tree[i]))
                {
                    continue;
                }
                prefabToCulture[prefabEntities_tree[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_tree[i]);
            }

            #endregion
            #region Map Prefabs To Culture for Berry Bushes
            // Berry bush prefabs are added under the prefab field.
            for (int i = 0; i < prefabEntities_berry.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_berry[i]))
                {
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_berry[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                if (prefabToCulture.ContainsKey(prefabEntities_berry[i]))
                {
                    continue;
                }
                prefabToCulture[prefabEntities_berry[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_berry[i]);
            }

            #endregion
            #region Map Prefabs To Culture for Buildings
            // Building prefabs are added under objectId; many building records tend to share a
            // prefab, so most iterations here stop at the duplicate check.
            for (int i = 0; i < prefabEntities_build.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_build[i]))
                {
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_build[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                if (prefabToCulture.ContainsKey(prefabEntities_build[i]))
                {
                    continue;
                }
                prefabToCulture[prefabEntities_build[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_build[i]);
            }

            #endregion
            #region Map Prefabs To Culture for Farm Plots
            // Farm field prefabs are added under objectId.
            for (int i = 0; i < prefabEntities_farm.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_farm[i]))
                {
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_farm[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                if (prefabToCulture.ContainsKey(prefabEntities_farm[i]))
                {
                    continue;
                }
                prefabToCulture[prefabEntities_farm[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_farm[i]);
            }

            #endregion
            #region Map Prefabs To Culture for Units
            // Unit prefabs are added under objectId.
            for (int i = 0; i < prefabEntities_units.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_units[i]))
                {
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_units[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                if (prefabToCulture.ContainsKey(prefabEntities_units[i]))
                {
                    continue;
                }
                prefabToCulture[prefabEntities_units[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_units[i]);
            }

            #endregion
            #region Map Prefabs To Culture for Citizens
            // Citizen prefabs are added under objectId.
            for (int i = 0; i < prefabEntities_cit.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_cit[i]))
                {
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_cit[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                if (prefabToCulture.ContainsKey(prefabEntities_cit[i]))
                {
                    continue;
                }
                prefabToCulture[prefabEntities_cit[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_cit[i]);
            }

            #endregion
            #region Map Prefabs To Culture for Corpes
            // Corpse prefabs are added under objectId.
            for (int i = 0; i < prefabEntities_corp.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_corp[i]))
                {
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_corp[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                if (prefabToCulture.ContainsKey(prefabEntities_corp[i]))
                {
                    continue;
                }
                prefabToCulture[prefabEntities_corp[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_corp[i]);
            }

            #endregion
            #region Map Prefabs To Culture for ResourceSources
            // Resource source prefabs are added under objectId.
            for (int i = 0; i < prefabEntities_resource_sources.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_resource_sources[i]))
                {
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_resource_sources[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                if (prefabToCulture.ContainsKey(prefabEntities_resource_sources[i]))
                {
                    continue;
                }
                prefabToCulture[prefabEntities_resource_sources[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_resource_sources[i]);
            }

            #endregion
            #region Map Prefabs To Culture for Army Training
            // Army training prefabs are added under objectId.
            for (int i = 0; i < prefabEntities_army_training.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_army_training[i]))
                {
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_army_training[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                if (prefabToCulture.ContainsKey(prefabEntities_army_training[i]))
                {
                    continue;
                }
                prefabToCulture[prefabEntities_army_training[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_army_training[i]);
            }

            #endregion
            #region Map Prefabs To Culture for Navig
            // Navigation prefabs are added under objectId.
            for (int i = 0; i < prefabEntities_navigation.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_navigation[i]))
                {
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_navigation[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                if (prefabToCulture.ContainsKey(prefabEntities_navigation[i]))
                {
                    continue;
                }
                prefabToCulture[prefabEntities_navigation[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_navigation[i]);
            }

            #endregion
            #region Map Prefabs To Culture for Pickable Resources
            // Pickable resource prefabs are added under objectId.
            for (int i = 0; i < prefabEntities_pickable_resources.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_pickable_resources[i]))
                {
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_pickable_resources[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                if (prefabToCulture.ContainsKey(prefabEntities_pickable_resources[i]))
                {
                    continue;
                }
                prefabToCulture[prefabEntities_pickable_resources[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_pickable_resources[i]);
            }

            #endregion
            #region Map Prefabs To Culture for Drop Requests
            // Drop request prefabs are added under their objectID entities, matching the binding
            // loop.
            for (int i = 0; i < prefabEntities_pickable_drop_requests.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_pickable_drop_requests[i]))
                {
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_pickable_drop_requests[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                if (prefabToCulture.ContainsKey(prefabEntities_pickable_drop_requests[i]))
                {
                    continue;
                }
                prefabToCulture[prefabEntities_pickable_drop_requests[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_pickable_drop_requests[i]);
            }

            #endregion
            #region Enemy Spawners Not On Building
            // Spawner prefabs that are not on a building are added under objectId.
            for (int i = 0; i < prefabEntities_enemy_spawners_not_on_building.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_enemy_spawners_not_on_building[i]))
                {
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_enemy_spawners_not_on_building[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                if (prefabToCulture.ContainsKey(prefabEntities_enemy_spawners_not_on_building[i]))
                {
                    continue;
                }
                prefabToCulture[prefabEntities_enemy_spawners_not_on_building[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_enemy_spawners_not_on_building[i]);
            }

            #endregion
            #region Map Prefabs To Culture for Interest Point Not On Buildings
            // Interest point prefabs that are not on a building are added under objectId.
            for (int i = 0; i < prefabEntities_enemy_interest_points_not_on_building.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_enemy_interest_points_not_on_building[i]))
                {
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_enemy_interest_points_not_on_building[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                if (prefabToCulture.ContainsKey(prefabEntities_enemy_interest_points_not_on_building[i]))
                {
                    continue;
                }
                prefabToCulture[prefabEntities_enemy_interest_points_not_on_building[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_enemy_interest_points_not_on_building[i]);
            }

            #endregion
            #region Map Prefabs To Culture for Modifer Objectives
            // Modifier objective prefabs are added under objectId.
            for (int i = 0; i < prefabEntities_modifierObjectives.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_modifierObjectives[i]))
                {
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_modifierObjectives[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                if (prefabToCulture.ContainsKey(prefabEntities_modifierObjectives[i]))
                {
                    continue;
                }
                prefabToCulture[prefabEntities_modifierObjectives[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_modifierObjectives[i]);
            }

            #endregion
            #region Map Prefabs To Culture for Finale Objective
            // Finale objective prefabs are added under objectId, and this is the last loop that
            // fills prefabToCulture.
            for (int i = 0; i < prefabEntities_finaleObjective.Length; i++)
            {
                if (!entityManager.Exists(prefabEntities_finaleObjective[i]))
                {
                    Debug.LogWarning("Prefab Entity Detected with Invalid Entity: "+ prefabEntities_finaleObjective[i].ToString());
                    continue; //Skip This Prefab Because they aren't being converted.
                }
                if (prefabToCulture.ContainsKey(prefabEntities_finaleObjective[i]))
                {
                    continue;
                }
                // Every category that has a mapping loop must finish it before any binding loop
                // runs, because a binding loop may look up a prefab added by another category.
                prefabToCulture[prefabEntities_finaleObjective[i]] = entityManager.GetComponentObject<Prefabs.PrefabData>(prefabEntities_finaleObjective[i]);
            }

            #endregion
            #endregion
            
            #endregion
            
            
            // Reorder Here
            for (int i = 0; i < decorationsSaveData.Length; i++)
            {
                // Indexing a NativeList returns a copy of the struct, so changes reach the list
                // only through the write-back at the end of this iteration.
                DecorationsSaveData tmp = decorationsSaveData[i];

                // CountryCulture is the fallback when the prefab was skipped or not mapped and
                // none of the four per-record sources below has a culture.
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;

                // The lookup misses when the prefab entity no longer existed during mapping. The
                // record is still saved, just with the fallback culture.
                if (prefabToCulture.TryGetValue(tmp.objectId, out Prefabs.PrefabData prefabData))
                {
                    // The prefab's own culture is the base value, and it survives only if all four
                    // override arrays hold CountryCulture at this index.
                    clt = prefabData.culture;
                }
                else
                {
                    // IndexOf returns the first position of this prefab in the array, so for
                    // records sharing a prefab the logged index is not necessarily i.
                    Debug.LogWarning("Did not find Culture for Decoration Entity with Index: " + prefabEntities_dec.IndexOf(tmp.objectId));
                }


                // Each non-CountryCulture source below overrides the one before, so the order is
                // prefab, then building, spawner, hero and misc prefab, and the last source with
                // an opinion wins. For example, a prefab culture X, a building result of
                // CountryCulture and a spawner result Y give Y, unless the hero or misc array also
                // holds a non-CountryCulture value. CountryCulture works as "no opinion" here and
                // can never override anything.
                if (buildingsCulture_dec[i] != CultureCareer.ECultureCareer.CountryCulture)
                {
                    // Worked case: prefab culture X with a building value Y sets clt to Y here,
                    // and the spawner, hero and misc checks may still replace it.
                    clt = buildingsCulture_dec[i];
                }

                if (spawnerCulture_decorations[i] != CultureCareer.ECultureCareer.CountryCulture)
                {
                    // A spawner value replaces the building value even when both are set and
                    // differ.
                    clt = spawnerCulture_decorations[i];
                }

                if (heroesCulture_decorations[i] != CultureCareer.ECultureCareer.CountryCulture)
                {
                    // Only the misc check can change clt after a hero value has been applied.
                    clt = heroesCulture_decorations[i];
                }

                if (miscPrefabCulture_decorations[i] != CultureCareer.ECultureCareer.CountryCulture)
                {
                    // Because this check comes last, a non-CountryCulture misc value decides the
                    // culture regardless of every earlier source.
                    clt = miscPrefabCulture_decorations[i];
                }
                
                // This writes the record back to index i. The four culture arrays are indexed by i
                // as well, so the list must not be reordered or resized between building the
                // prefab arrays and this loop.
                decorationsSaveData[i] = FindBindingByDataTypeAndCulture<DecorationsSaveData>(tmp, clt);
            }

            // The simple animal pass uses the same five-source order as decorations, with
            // animalTarget.prefabEntity as the key.
            for (int i = 0; i < simpleAnimalsSaveData.Length; i++)
            {
                SimpleAnimalsSaveData tmp = simpleAnimalsSaveData[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;
                

                // The lookup key has to match the field used for prefabEntities_sa, or every
                // simple animal would fall to the warning branch.
                if (prefabToCulture.TryGetValue(tmp.animalTarget.prefabEntity, out Prefabs.PrefabData prefabData))
                {
                    clt = prefabData.culture;
                }
                else
                {
                    // The logged value is the first position of this prefab in the array, so it
                    // may differ from i when records share a prefab.
                    Debug.LogWarning("Did not find Culture for Simple Animal Entity with index: " + prefabEntities_sa.IndexOf(tmp.animalTarget.prefabEntity));
                }
                

                if (buildingsCulture_sa[i] != CultureCareer.ECultureCareer.CountryCulture)
                {
                    // For example, a simple animal with no prefab entry and a building value Y
                    // ends with Y, unless a later source has a value.
                    clt = buildingsCulture_sa[i];
                }

                if (spawnerCulture_simpleAnimals[i] != CultureCareer.ECultureCareer.CountryCulture)
                {
                    clt = spawnerCulture_simpleAnimals[i];
                }

                if (heroesCulture_simpleAnimals[i] != CultureCareer.ECultureCareer.CountryCulture)
                {
                    clt = heroesCulture_simpleAnimals[i];
                }

                if (miscPrefabCulture_simpleAnimals[i] != CultureCareer.ECultureCareer.CountryCulture)
                {
                    // A misc value of CountryCulture here leaves the hero, spawner, building or
                    // prefab culture in place, in that order of preference.
                    clt =miscPrefabCulture_simpleAnimals[i];
                }
                
                
                // Simple animals are keyed by animalTarget.prefabEntity rather than objectId,
                // matching the way their prefab array was built.
                simpleAnimalsSaveData[i] = FindBindingByDataTypeAndCulture<SimpleAnimalsSaveData>(tmp, clt);
            }

            // The enemy citizen pass keys on objectId, the same field used to build
            // prefabEntities_ec.
            for (int i = 0; i < enemyCitizensSaveData.Length; i++)
            {
                EnemyCitizensSaveData tmp = enemyCitizensSaveData[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;
                
                // A miss here happens when the prefab did not exist during mapping; the record is
                // still bound, with the fallback or an override.
                if (prefabToCulture.TryGetValue(tmp.objectId, out Prefabs.PrefabData prefabData))
                {
                    clt = prefabData.culture;
                }
                else
                {
                    Debug.LogWarning("Did not find Culture for Enemy Citizen Entity: " + prefabEntities_ec.IndexOf(tmp.objectId));
                }
                
                if (buildingsCulture_ec[i] != CultureCareer.ECultureCareer.CountryCulture)
                {
                    // Enemy citizen building values come from GetCultureFromDifferentBuildings.
                    clt = buildingsCulture_ec[i];
                }

                if (spawnerCulture_enemy_citizens[i] != CultureCareer.ECultureCareer.CountryCulture)
                {
                    clt = spawnerCulture_enemy_citizens[i];
                }

                if (heroesCulture_enemy_citizens[i] != CultureCareer.ECultureCareer.CountryCulture)
                {
                    clt = heroesCulture_enemy_citizens[i];
                }

                if (miscPrefabCulture_enemy_citizens[i] != CultureCareer.ECultureCareer.CountryCulture)
                {
                    clt = miscPrefabCulture_enemy_citizens[i];
                }
                
                
                // The record returned for culture clt replaces the copy at index i, so the list
                // keeps its order and length.
                enemyCitizensSaveData[i] = FindBindingByDataTypeAndCulture<EnemyCitizensSaveData>(tmp, clt);
            }

            // The caravan pass keys on objectId, and its building values came from
            // GetCultureFromBuilding.
            for (int i = 0; i < caravansSaveDataSaveData.Length; i++)
            {
                CaravansSaveData tmp = caravansSaveDataSaveData[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;

                // With three caravans sharing one mapped prefab, each lookup returns the same
                // PrefabData, and the records can still end with different cultures through their
                // per-index override arrays.
                if (prefabToCulture.TryGetValue(tmp.objectId, out Prefabs.PrefabData prefabData))
                {
                    clt = prefabData.culture;
                }
                else
                {
                    Debug.LogWarning("Did not find Culture for Caravan Entity: "+ prefabEntities_car.IndexOf(tmp.objectId));
                }
                
                if (buildingsCulture_car[i] != CultureCareer.ECultureCareer.CountryCulture)
                {               
                    // Caravan building values come from GetCultureFromBuilding, unlike most
                    // categories.
                    clt = buildingsCulture_car[i];                   
                }

                if (spawnerCulture_caravans[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = spawnerCulture_caravans[i];
                }

                if (heroesCulture_caravans[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = heroesCulture_caravans[i];
                }

                if (miscPrefabCulture_caravans[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = miscPrefabCulture_caravans[i];
                }
                
                
                // The write-back goes to the oddly named caravansSaveDataSaveData list, which is
                // the list whose job was completed above.
                caravansSaveDataSaveData[i] = FindBindingByDataTypeAndCulture<CaravansSaveData>(tmp, clt);
            }

            // The boid animal pass keys on the prefab field, matching prefabEntities_ba.
            for (int i = 0; i < boidAnimalsSaveData.Length; i++)
            {
                BoidAnimalsSaveData tmp = boidAnimalsSaveData[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;

                // Boid animals, trees and berry bushes are keyed by their prefab field, matching
                // their prefab arrays.
                if (prefabToCulture.TryGetValue(tmp.prefab, out Prefabs.PrefabData prefabData))
                {
                    // The boid animal base culture is overridden by any of the four arrays that
                    // does not hold CountryCulture.
                    clt = prefabData.culture;
                }
                else
                {
                    Debug.LogWarning("Did not find Culture for Boid Entity with Index: " + prefabEntities_ba.IndexOf(tmp.prefab));
                }
                
                
                if (buildingsCulture_ba[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    // Boid animal building values come from GetCultureFromBuilding.
                    clt = buildingsCulture_ba[i];
                }

                if (spawnerCulture_ba[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = spawnerCulture_ba[i];
                }

                if (heroesCulture_ba[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = heroesCulture_ba[i];
                }

                if (miscPrefabCulture_ba[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = miscPrefabCulture_ba[i];
                }
                
                
                // Each boid record is bound with the last non-CountryCulture value found, or with
                // the prefab culture, or with CountryCulture when there is neither.
                boidAnimalsSaveData[i] = FindBindingByDataTypeAndCulture<BoidAnimalsSaveData>(tmp, clt);
            }

            // The tree pass keys on the prefab field.
            for (int i = 0; i < treesSaveData.Length; i++)
            {
                TreesSaveData tmp = treesSaveData[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;

                // A tree whose prefab was skipped during mapping lands in the else branch, which
                // also calls GetName on that prefab.
                if (prefabToCulture.TryGetValue(tmp.prefab, out Prefabs.PrefabData prefabData))
                {
                    clt = prefabData.culture;
                }
                else
                {
                    // GetName is used here only to make the warning readable and has no effect on
                    // the culture that is chosen.
                    Debug.LogWarning("Did not find Culture for a Tree with prefab: " + prefabEntities_tree.IndexOf(tmp.prefab) + "Prefab: " + entityManager.GetName(tmp.prefab));
                }
                
                
                if (buildingsCulture_tree[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    // A non-CountryCulture tree building value replaces the prefab culture.
                    clt = buildingsCulture_tree[i];
                }

                if (spawnerCulture_trees[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = spawnerCulture_trees[i];
                }

                if (heroesCulture_trees[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = heroesCulture_trees[i];
                }

                if (miscPrefabCulture_trees[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = miscPrefabCulture_trees[i];
                }
                
                
                // The bound tree record replaces the copy at the same index.
                treesSaveData[i] = FindBindingByDataTypeAndCulture<TreesSaveData>(tmp, clt);
            }

            // The berry bush pass keys on the prefab field, like trees.
            for (int i = 0; i < berryBushesSaveData.Length; i++)
            {
                BerryBushesSaveData tmp = berryBushesSaveData[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;

                if (prefabToCulture.TryGetValue(tmp.prefab, out Prefabs.PrefabData prefabData))
                {
                    clt = prefabData.culture;
                }
                else
                {
                    // GetName on the prefab only feeds the warning text and does not affect which
                    // culture is used.
                    Debug.LogWarning("Did not find culture for a Berry Bush with prefab: " +prefabEntities_berry.IndexOf(tmp.prefab) +" Prefab:  " +entityManager.GetName(tmp.prefab));
                }
                
                
                if (buildingsCulture_berry[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    // A non-CountryCulture berry bush building value replaces the prefab culture.
                    clt = buildingsCulture_berry[i];
                }

                if (spawnerCulture_berry_b[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = spawnerCulture_berry_b[i];
                }

                if (heroesCulture_berry_b[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = heroesCulture_berry_b[i];
                }

                if (miscPrefabCulture_berry_b[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = miscPrefabCulture_berry_b[i];
                }
                
                
                // The bound berry bush record replaces the copy at the same index.
                berryBushesSaveData[i] = FindBindingByDataTypeAndCulture<BerryBushesSaveData>(tmp, clt);
            }

            // The building pass keys on objectId, and its warning includes the prefab's name.
            for (int i = 0; i < buildingsSaveData.Length; i++)
            {
                BuildingsSaveData tmp = buildingsSaveData[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;
                
                // A building whose prefab is mapped starts from that prefab's culture.
                if (prefabToCulture.TryGetValue(tmp.objectId, out Prefabs.PrefabData prefabData))
                {
                    clt = prefabData.culture;
                }
                else
                {
                    Debug.LogWarning("Did not find Culture for a building with prefab: " + prefabEntities_build.IndexOf(tmp.objectId) + "Prefab: " + entityManager.GetName(tmp.objectId));
                }
                
                
                if (buildingsCulture_build[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    // Buildings can receive a building culture from
                    // GetCultureFromDifferentBuildings, which overrides the prefab culture.
                    clt = buildingsCulture_build[i];
                }

                if (spawnerCulture_building[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = spawnerCulture_building[i];
                }

                if (heroesCulture_building[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = heroesCulture_building[i];
                }

                if (miscPrefabCulture_building[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = miscPrefabCulture_building[i];
                }
                
                
                // The bound building record replaces the copy at the same index.
                buildingsSaveData[i] = FindBindingByDataTypeAndCulture<BuildingsSaveData>(tmp, clt);
            }

            // The farm field pass keys on objectId, and its building values came from
            // GetCultureFromBuilding.
            for (int i = 0; i < farmFieldSaveData.Length; i++)
            {
                FarmFieldsSaveData tmp = farmFieldSaveData[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;
                
                if (prefabToCulture.TryGetValue(tmp.objectId, out Prefabs.PrefabData prefabData))
                {
                    clt = prefabData.culture;
                }
                else
                {
                    // The warning prints the first index of the prefab in prefabEntities_farm, not
                    // necessarily i.
                    Debug.LogWarning("Did not find Culture for a Farm Field with Prefab: " + prefabEntities_farm.IndexOf(tmp.objectId));
                }
                
                
                if (buildingsCulture_farm[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    // A non-CountryCulture farm building value replaces the prefab culture.
                    clt = buildingsCulture_farm[i];
                }

                if (spawnerCulture_farm_fields[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = spawnerCulture_farm_fields[i];
                }

                if (heroesCulture_farm_fields[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = heroesCulture_farm_fields[i];
                }

                if (miscPrefabCulture_farm_fields[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = miscPrefabCulture_farm_fields[i];
                }
                
                
                // The bound farm field record replaces the copy at the same index.
                farmFieldSaveData[i] = FindBindingByDataTypeAndCulture<FarmFieldsSaveData>(tmp, clt);
            }

            // The unit pass keys on objectId.
            for (int i = 0; i < unitsSaveData.Length; i++)
            {
                UnitsSaveData tmp = unitsSaveData[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;

                // Worked case: a unit with mapped prefab culture X and CountryCulture in all four
                // arrays is bound with X.
                if (prefabToCulture.TryGetValue(tmp.objectId, out Prefabs.PrefabData prefabData))
                {
                    clt = prefabData.culture;
                }
                else
                {
                    Debug.LogWarning("Did not find Culture for a Unit with Prefab: "+ prefabEntities_units.IndexOf(tmp.objectId));
                }
                
                
                if (buildingsCulture_units[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    // A non-CountryCulture unit building value replaces X from the prefab.
                    clt = buildingsCulture_units[i];
                }

                if (spawnerCulture_units[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = spawnerCulture_units[i];
                }

                if (heroesCulture_units[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = heroesCulture_units[i];
                }

                if (miscPrefabCulture_units[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = miscPrefabCulture_units[i];
                }
                
                // The bound unit record replaces the copy at the same index.
                unitsSaveData[i] = FindBindingByDataTypeAndCulture<UnitsSaveData>(tmp, clt);
            }

            // The citizen pass keys on objectId and reads the buildingCulture_cit array.
            for (int i = 0; i < citizensSaveData.Length; i++)
            {
                CitizensSaveData tmp = citizensSaveData[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;

                // A citizen without a mapped prefab starts from CountryCulture.
                if (prefabToCulture.TryGetValue(tmp.objectId, out Prefabs.PrefabData prefabData))
                {
                    clt = prefabData.culture;
                }
                else
                {
                    Debug.LogWarning("Did not find Culture for a Citizen with Prefab"+ prefabEntities_cit.IndexOf(tmp.objectId));
                }
                
                
                if (buildingCulture_cit[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    // A citizen building value overrides the prefab culture only when it is not
                    // CountryCulture.
                    clt = buildingCulture_cit[i];
                }

                if (spawnerCulture_citizens[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = spawnerCulture_citizens[i];
                }

                if (heroesCulture_citizens[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = heroesCulture_citizens[i];
                }

                if (miscPrefabCulture_citizens[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = miscPrefabCulture_citizens[i];
                }
                
                
                // The bound citizen record replaces the copy at the same index.
                citizensSaveData[i] = FindBindingByDataTypeAndCulture<CitizensSaveData>(tmp, clt);
            }

            // The corpse pass keys on objectId and reads buildingCulture_cor and
            // spawnerCulture_corpes.
            for (int i = 0; i < corpsesSaveData.Length; i++)
            {
                CorpsesSaveData tmp = corpsesSaveData[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;

                // A corpse with a mapped prefab starts from that prefab's culture.
                if (prefabToCulture.TryGetValue(tmp.objectId, out Prefabs.PrefabData prefabData))
                {
                    clt = prefabData.culture;
                }
                else
                {
                    Debug.LogWarning("Did not find Culture for a Corpes with Prefab" + prefabEntities_corp.IndexOf(tmp.objectId));
                }
                
                
                if (buildingCulture_cor[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    // A corpse building value overrides the prefab culture only when it is not
                    // CountryCulture.
                    clt = buildingCulture_cor[i];
                }

                if (spawnerCulture_corpes[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = spawnerCulture_corpes[i];
                }

                if (heroesCulture_corpes[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = heroesCulture_corpes[i];
                }

                if (miscPrefabCulture_corpes[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = miscPrefabCulture_corpes[i];
                }
                
                
                // The bound corpse record replaces the copy at the same index.
                corpsesSaveData[i] = FindBindingByDataTypeAndCulture<CorpsesSaveData>(tmp, clt);
            }

            // The resource source pass keys on objectId, and its building values came from
            // GetCultureFromBuilding.
            for (int i = 0; i < resourceSourceSaveData.Length; i++)
            {
                ResourceSourcesSaveData tmp = resourceSourceSaveData[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;

                if (prefabToCulture.TryGetValue(tmp.objectId, out Prefabs.PrefabData prefabData))
                {
                    clt = prefabData.culture;
                }
                else
                {
                    Debug.LogWarning("Did not find Culture for a Resource Source with Prefab: " + prefabEntities_resource_sources.IndexOf(tmp.objectId));
                }
                
                
                if (buildingCulture_resource_sources[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    // A non-CountryCulture resource source building value replaces the prefab
                    // culture.
                    clt = buildingCulture_resource_sources[i];
                }

                if (spawnerCulture_resource_sources[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = spawnerCulture_resource_sources[i];
                }

                if (heroesCulture_resource_sources[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = heroesCulture_resource_sources[i];
                }

                if (miscPrefabCulture_resource_sources[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = miscPrefabCulture_resource_sources[i];
                }
                
                
                // The bound resource source record replaces the copy at the same index.
                resourceSourceSaveData[i] = FindBindingByDataTypeAndCulture<ResourceSourcesSaveData>(tmp, clt);
            }

            // The army training pass keys on objectId.
            for (int i = 0; i < armyTrainingSaveData.Length; i++)
            {
                ArmyTrainingSaveData tmp = armyTrainingSaveData[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;

                if (prefabToCulture.TryGetValue(tmp.objectId, out Prefabs.PrefabData prefabData))
                {
                    clt = prefabData.culture;
                }
                else
                {
                    Debug.LogWarning("Did not find Culture for a Army Training with prefab: " + prefabEntities_army_training.IndexOf(tmp.objectId));
                }
                
                
                if (buildingCulture_army_training[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    // A non-CountryCulture army training building value replaces the prefab
                    // culture.
                    clt = buildingCulture_army_training[i];
                }

                if (spawnerCulture_army_training[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = spawnerCulture_army_training[i];
                }

                if (heroesCulture_army_training[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = heroesCulture_army_training[i];
                }

                if (miscPrefabCulture_army_training[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = miscPrefabCulture_army_training[i];
                }
                
                
                // The bound army training record replaces the copy at the same index.
                armyTrainingSaveData[i] = FindBindingByDataTypeAndCulture<ArmyTrainingSaveData>(tmp, clt);
            }

            // The navigation pass keys on objectId, and its building values came from
            // GetCultureFromBuilding.
            for (int i = 0; i < navigationSaveData.Length; i++)
            {
                NavigationSaveData tmp = navigationSaveData[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;

                if (prefabToCulture.TryGetValue(tmp.objectId, out Prefabs.PrefabData prefabData))
                {
                    clt = prefabData.culture;
                }
                else
                {
                    Debug.LogWarning("Did not find Culture for a Navigation with Prefab: " + prefabEntities_navigation.IndexOf(tmp.objectId));
                }
                
                
                if (buildingCulture_navig[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    // A non-CountryCulture navigation building value replaces the prefab culture.
                    clt = buildingCulture_navig[i];
                }

                if (spawnerCulture_navig[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = spawnerCulture_navig[i];
                }

                if (heroesCulture_navig[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = heroesCulture_navig[i];
                }

                if (miscPrefabCulture_navig[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = miscPrefabCulture_navig[i];
                }
                
                
                // The bound navigation record replaces the copy at the same index.
                navigationSaveData[i] = FindBindingByDataTypeAndCulture<NavigationSaveData>(tmp, clt);
            }

            // The pickable resource pass keys on objectId.
            for (int i = 0; i < pickableResourcesSaveData.Length; i++)
            {
                PickableResourcesSaveData tmp = pickableResourcesSaveData[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;

                if (prefabToCulture.TryGetValue(tmp.objectId, out Prefabs.PrefabData prefabData))
                {
                    clt = prefabData.culture;
                }
                else
                {
                    Debug.LogWarning("Did not find Culture for a Pickable Resource with Prefab: " + prefabEntities_pickable_resources.IndexOf(tmp.objectId));
                }
                
                
                if (buildingCulture_pickable_res[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    // A non-CountryCulture pickable resource building value replaces the prefab
                    // culture.
                    clt = buildingCulture_pickable_res[i];
                }

                if (spawnerCulture_pickable_res[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = spawnerCulture_pickable_res[i];
                }

                if (heroesCulture_pickable_res[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = heroesCulture_pickable_res[i];
                }

                if (miscPrefabCulture_pickable_res[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = miscPrefabCulture_pickable_res[i];
                }
                
                
                // The bound pickable resource record replaces the copy at the same index.
                pickableResourcesSaveData[i] = FindBindingByDataTypeAndCulture<PickableResourcesSaveData>(tmp, clt);
            }

            // The drop request pass reads objectID both for the map lookup and for the warning's
            // IndexOf.
            for (int i = 0; i < pickableDropRequestsSaveData.Length; i++)
            {
                PickableDropRequestsSaveData tmp = pickableDropRequestsSaveData[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;

                // Drop requests use the objectID field, matching their prefab array.
                if (prefabToCulture.TryGetValue(tmp.objectID, out Prefabs.PrefabData prefabData))
                {
                    clt = prefabData.culture;
                }
                else
                {
                    Debug.LogWarning("Did not find Culture for a Pickable Drop Request with Prefab: " + prefabEntities_pickable_drop_requests.IndexOf(tmp.objectID));
                }
                
                
                if (buildingCulture_drop_reques[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    // A non-CountryCulture drop request building value replaces the prefab
                    // culture.
                    clt = buildingCulture_drop_reques[i];
                }

                if (spawnerCulture_drop_reques[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = spawnerCulture_drop_reques[i];
                }

                if (heroesCulture_drop_reques[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = heroesCulture_drop_reques[i];
                }

                if (miscPrefabCulture_drop_reques[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = miscPrefabCulture_drop_reques[i];
                }
                
                
                // The bound drop request record replaces the copy at the same index.
                pickableDropRequestsSaveData[i] = FindBindingByDataTypeAndCulture<PickableDropRequestsSaveData>(tmp, clt);
            }

            // The pass for spawners that are not on a building keys on objectId.
            for (int i = 0; i < enemySpawnersNotOnBuildingSaveData.Length; i++)
            {
                EnemySpawnersNotOnBuildingSaveData tmp = enemySpawnersNotOnBuildingSaveData[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;

                if (prefabToCulture.TryGetValue(tmp.objectId, out Prefabs.PrefabData prefabData))
                {
                    clt = prefabData.culture;
                }
                else
                {
                    Debug.LogWarning("Did not find Culture for a Enemy Spawner Not on Building with Prefab: " + prefabEntities_enemy_spawners_not_on_building.IndexOf(tmp.objectId));
                }
                
                
                if (buildingCulture_enemy_spawners_not_on_building[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    // A non-CountryCulture building value replaces the spawner record's prefab
                    // culture.
                    clt = buildingCulture_enemy_spawners_not_on_building[i];
                }

                if (spawnerCulture_enemy_spawners_not_on_building[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = spawnerCulture_enemy_spawners_not_on_building[i];
                }

                if (heroesCulture_enemy_spawners_not_on_building[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = heroesCulture_enemy_spawners_not_on_building[i];
                }

                if (miscPrefabCulture_enemy_spawners_not_on_building[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = miscPrefabCulture_enemy_spawners_not_on_building[i];
                }
                
                
                // The bound spawner record replaces the copy at the same index.
                enemySpawnersNotOnBuildingSaveData[i] = FindBindingByDataTypeAndCulture<EnemySpawnersNotOnBuildingSaveData>(tmp, clt);
            }

            // The pass for interest points that are not on a building keys on objectId.
            for (int i = 0; i < enemyInterestPointsNotOnBuildingSaveData.Length; i++)
            {
                EnemyInterestPointsNotOnBuildingSaveData tmp = enemyInterestPointsNotOnBuildingSaveData[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;

                if (prefabToCulture.TryGetValue(tmp.objectId, out Prefabs.PrefabData prefabData))
                {
                    clt = prefabData.culture;
                }
                else
                {
                    Debug.LogWarning("Did not find Culture for a Interest Point Not on Building with Prefab: " + prefabEntities_enemy_interest_points_not_on_building.IndexOf(tmp.objectId));
                }
                
                
                if (buildingCulture_enemy_interest_points_not_on_building[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    // A non-CountryCulture building value replaces the interest point's prefab
                    // culture.
                    clt = buildingCulture_enemy_interest_points_not_on_building[i];
                }

                if (spawnerCulture_enemy_interest_points_not_on_building[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = spawnerCulture_enemy_interest_points_not_on_building[i];
                }

                if (heroesCulture_enemy_interest_points_not_on_building[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = heroesCulture_enemy_interest_points_not_on_building[i];
                }

                if (miscPrefabCulture_enemy_interest_points_not_on_building[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = miscPrefabCulture_enemy_interest_points_not_on_building[i];
                }
                
                
                // The bound interest point record replaces the copy at the same index.
                enemyInterestPointsNotOnBuildingSaveData[i] = FindBindingByDataTypeAndCulture<EnemyInterestPointsNotOnBuildingSaveData>(tmp, clt);
            }

            // The modifier objective pass keys on objectId.
            for (int i = 0; i < modifierObjectives_Culture_Default_SaveData_List.Length; i++)
            {
                ModifierObjectives_Culture_Default_SaveData tmp = modifierObjectives_Culture_Default_SaveData_List[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;

                if (prefabToCulture.TryGetValue(tmp.objectId, out Prefabs.PrefabData prefabData))
                {
                    clt = prefabData.culture;
                }
                else
                {
                    // As in the other passes, the logged number is the first matching position in
                    // the prefab array.
                    Debug.LogWarning("Did not find Culture for Modifier Objective with Prefab: " +
                                     prefabEntities_modifierObjectives.IndexOf(tmp.objectId));
                }

                if (buildingCulture_modifier_objs[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    // A non-CountryCulture modifier objective building value replaces the prefab
                    // culture.
                    clt = buildingCulture_modifier_objs[i];
                }

                if (spawnerCulture_modifier_objs[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = spawnerCulture_modifier_objs[i];
                }

                if (heroesCulture_modifier_objs[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = heroesCulture_modifier_objs[i];
                }

                if (miscPrefabCulture_modifier_objs[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = miscPrefabCulture_modifier_objs[i];
                }
                
                // The bound modifier objective record replaces the copy at the same index.
                modifierObjectives_Culture_Default_SaveData_List[i] = FindBindingByDataTypeAndCulture<ModifierObjectives_Culture_Default_SaveData>(tmp, clt);
            }

            // The finale objective pass keys on objectId.
            for (int i = 0; i < finaleObjective_Culture_Default_SaveData_List.Length; i++)
            {
                FinaleObjective_Culture_Default_SaveData tmp = finaleObjective_Culture_Default_SaveData_List[i];

                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;

                if (prefabToCulture.TryGetValue(tmp.objectId, out Prefabs.PrefabData prefabData))
                {
                    clt = prefabData.culture;
                }
                else
                {
                    Debug.LogWarning("Did not find Culture for Finale Objective with Prefab: " + prefabEntities_finaleObjective.IndexOf(tmp.objectId));
                }

                if (buildingCulture_finale_objs[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    // A non-CountryCulture finale objective building value replaces the prefab
                    // culture.
                    clt = buildingCulture_finale_objs[i];
                }

                if (spawnerCulture_finale_objs[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = spawnerCulture_finale_objs[i];
                }

                if (heroesCulture_finale_objs[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = heroesCulture_finale_objs[i];
                }

                if (miscPrefabCulture_finale_objs[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = miscPrefabCulture_finale_objs[i];
                }
                
                // The bound finale objective record replaces the copy at the same index.
                finaleObjective_Culture_Default_SaveData_List[i] = FindBindingByDataTypeAndCulture<FinaleObjective_Culture_Default_SaveData>(tmp, clt);

            }

            // The A22 tentacle pass keys on objectId; records with a null objectId can still get a
            // culture from the four override arrays.
            for (int i = 0; i < a22_TentacleSaveData_List.Length; i++)
            {
                A22_TentacleSaveData tmp = a22_TentacleSaveData_List[i];
                
                CultureCareer.ECultureCareer clt = CultureCareer.ECultureCareer.CountryCulture;
                // A null objectId skips the map lookup entirely and falls through to the warning
                // and the fallback culture.
                if (tmp.objectId!=Entity.Null && prefabToCulture.TryGetValue(tmp.objectId, out Prefabs.PrefabData prefabData))
                {
                    // A mapped A22 prefab supplies the base culture here.
                    clt = prefabData.culture;
                }
                else
                {
                    // For a null objectId, IndexOf gives the position of the first null entry in
                    // the array.
                    Debug.LogWarning("Did not find Culture for A22 Tentacle with Prefab: " + prefabEntities_A22_Tentacle.IndexOf(tmp.objectId));
                }

                if (buildingCulture_A22_Tentacles[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    // Worked case: an A22 record with a null objectId and a building value Y ends
                    // with Y unless a spawner, hero or misc value follows.
                    clt = buildingCulture_A22_Tentacles[i];
                }

                if (spawnerCulture_A22_Tentacle[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = spawnerCulture_A22_Tentacle[i];
                }

                if (heroesCulture_A22_Tentacles[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = heroesCulture_A22_Tentacles[i];
                }

                if (miscPrefabCulture_A22_Tentacles[i] != CultureCareer.ECultureCareer.CountryCulture)
                {                
                    clt = miscPrefabCulture_A22_Tentacles[i];
                }
                
                // The bound A22 record replaces the copy at the same index; this is the last
                // binding loop before disposal.
                a22_TentacleSaveData_List[i] = FindBindingByDataTypeAndCulture<A22_TentacleSaveData>(tmp, clt);
            }

            // The mapping was allocated with TempJob, so it has to be released within a few
            // frames, and that release only happens after all jobs are complete.
            mapping.Dispose();
            // The prefab arrays are freed only after the last binding loop, because the warnings
            // in those loops call IndexOf on them.
            prefabEntities_dec.Dispose();
            // TempJob memory has to be released within a few frames. Each of these arrays is freed
            // in the same frame it was created.
            prefabEntities_sa.Dispose();
            prefabEntities_ec.Dispose();
            prefabEntities_car.Dispose();
            prefabEntities_ba.Dispose();
            prefabEntities_tree.Dispose();
            prefabEntities_berry.Dispose();
            // The building prefab array is released after the building loop's GetName and IndexOf
            // calls, which both use it or its entities.
            prefabEntities_build.Dispose();
            prefabEntities_farm.Dispose();
            prefabEntities_units.Dispose();
            prefabEntities_cit.Dispose();
            prefabEntities_corp.Dispose();
            prefabEntities_resource_sources.Dispose();
            prefabEntities_army_training.Dispose();
            prefabEntities_navigation.Dispose();
            prefabEntities_pickable_resources.Dispose();
            prefabEntities_pickable_drop_requests.Dispose();
            prefabEntities_enemy_spawners_not_on_building.Dispose();
            prefabEntities_enemy_interest_points_not_on_building.Dispose();
            prefabEntities_modifierObjectives.Dispose();
            prefabEntities_finaleObjective.Dispose();
            // The A22 prefab array is released last, after its binding loop has finished reading
            // it for warnings.
            prefabEntities_A22_Tentacle.Dispose();


            #region Dispose TempJob Natives

            // prefabToCulture is shared by all categories and is released only after the last
            // category has been bound.
            prefabToCulture.Dispose();
            
            

            #region Dispose of Decos

            // The culture arrays came from the helper methods and no using declaration covers
            // them, so each is released here one by one.
            spawnerCulture_decorations.Dispose();
            buildingsCulture_dec.Dispose();
            heroesCulture_decorations.Dispose();
            miscPrefabCulture_decorations.Dispose();

            #endregion

            #region Dispose of SA

            // The four simple animal culture arrays are released together, once their binding loop
            // has read every index.
            spawnerCulture_simpleAnimals.Dispose();
            buildingsCulture_sa.Dispose();
            heroesCulture_simpleAnimals.Dispose();
            miscPrefabCulture_simpleAnimals.Dispose();

            #endregion

            #region Dispose of EnemyCitizens

            // The enemy citizen culture arrays are no longer needed once the enemy citizen records
            // are bound.
            spawnerCulture_enemy_citizens.Dispose();
            buildingsCulture_ec.Dispose();
            heroesCulture_enemy_citizens.Dispose();
            miscPrefabCulture_enemy_citizens.Dispose();

            #endregion

            #region Dispose of Caravans

            // The caravan arrays are released here, including the one that came from
            // GetCultureFromBuilding.
            spawnerCulture_caravans.Dispose();
            buildingsCulture_car.Dispose();
            heroesCulture_caravans.Dispose();
            miscPrefabCulture_caravans.Dispose();

            #endregion

            #region Dispose of Boid Animals

            // The boid animal arrays are released after their binding loop.
            spawnerCulture_ba.Dispose();
            buildingsCulture_ba.Dispose();
            heroesCulture_ba.Dispose();
            miscPrefabCulture_ba.Dispose();

            #endregion

            #region Dispose of Trees

            // The tree arrays are released after their binding loop.
            spawnerCulture_trees.Dispose();
            buildingsCulture_tree.Dispose();
            heroesCulture_trees.Dispose();
            miscPrefabCulture_trees.Dispose();

            #endregion

            #region Dispose of Berry Bushes

            // The berry bush arrays are released after their binding loop.
            spawnerCulture_berry_b.Dispose();
            buildingsCulture_berry.Dispose();
            heroesCulture_berry_b.Dispose();
            miscPrefabCulture_berry_b.Dispose();

            #endregion

            #region Dispose of Buildings

            // The building arrays are released after their binding loop.
            spawnerCulture_building.Dispose();
            buildingsCulture_build.Dispose();
            heroesCulture_building.Dispose();
            miscPrefabCulture_building.Dispose();

            #endregion

            #region Dispose of Farm Fields

            // The farm field arrays are released after their binding loop.
            spawnerCulture_farm_fields.Dispose();
            buildingsCulture_farm.Dispose();
            heroesCulture_farm_fields.Dispose();
            miscPrefabCulture_farm_fields.Dispose();

            #endregion

            #region Dispose of Units
            // The unit arrays are released after their binding loop.
            spawnerCulture_units.Dispose();
            buildingsCulture_units.Dispose();
            heroesCulture_units.Dispose();
            miscPrefabCulture_units.Dispose();

            #endregion

            #region Dispose of Citizens

            // The citizen arrays, including buildingCulture_cit, are released after their binding
            // loop.
            spawnerCulture_citizens.Dispose();
            buildingCulture_cit.Dispose();
            heroesCulture_citizens.Dispose();
            miscPrefabCulture_citizens.Dispose();

            #endregion

            #region Dispose of Corpses

            // The corpse arrays, including buildingCulture_cor, are released after their binding
            // loop.
            spawnerCulture_corpes.Dispose();
            buildingCulture_cor.Dispose();
            heroesCulture_corpes.Dispose();
            miscPrefabCulture_corpes.Dispose();

            #endregion

            #region Dispose of Resource Sources

            // The resource source arrays are released after their binding loop.
            spawnerCulture_resource_sources.Dispose();
            buildingCulture_resource_sources.Dispose();
            heroesCulture_resource_sources.Dispose();
            miscPrefabCulture_resource_sources.Dispose();

            #endregion

            #region Dispose of Army Training

            // The army training arrays are released after their binding loop.
            spawnerCulture_army_training.Dispose();
            buildingCulture_army_training.Dispose();
            heroesCulture_army_training.Dispose();
            miscPrefabCulture_army_training.Dispose();

            #endregion

            #region Dispose of Navigations

            // The navigation arrays are released after their binding loop.
            spawnerCulture_navig.Dispose();
            buildingCulture_navig.Dispose();
            heroesCulture_navig.Dispose();
            miscPrefabCulture_navig.Dispose();

            #endregion

            #region Dispose of Pickable Resources

            // The pickable resource arrays are released after their binding loop.
            spawnerCulture_pickable_res.Dispose();
            buildingCulture_pickable_res.Dispose();
            heroesCulture_pickable_res.Dispose();
            miscPrefabCulture_pickable_res.Dispose();

            #endregion

            #region Dispose of Drop Requests

            // The drop request arrays are released after their binding loop.
            spawnerCulture_drop_reques.Dispose();
            buildingCulture_drop_reques.Dispose();
            heroesCulture_drop_reques.Dispose();
            miscPrefabCulture_drop_reques.Dispose();

            #endregion

            #region Dispose of Enemy Spawners Not On Building

            // The arrays for spawners that are not on a building are released after their binding
            // loop.
            spawnerCulture_enemy_spawners_not_on_building.Dispose();
            buildingCulture_enemy_spawners_not_on_building.Dispose();
            heroesCulture_enemy_spawners_not_on_building.Dispose();
            miscPrefabCulture_enemy_spawners_not_on_building.Dispose();

            #endregion

            #region Dispose of Enemy Interets Points Not On Building

            // The arrays for interest points that are not on a building are released after their
            // binding loop.
            spawnerCulture_enemy_interest_points_not_on_building.Dispose();
            buildingCulture_enemy_interest_points_not_on_building.Dispose();
            heroesCulture_enemy_interest_points_not_on_building.Dispose();
            miscPrefabCulture_enemy_interest_points_not_on_building.Dispose();

            #endregion

            #region Dispose of Modifiers

            // The modifier objective arrays are released after their binding loop.
            spawnerCulture_modifier_objs.Dispose();
            buildingCulture_modifier_objs.Dispose();
            heroesCulture_modifier_objs.Dispose();
            miscPrefabCulture_modifier_objs.Dispose();

            #endregion

            #region Dispose of Finale Objectives

            // The finale objective arrays are released after their binding loop.
            spawnerCulture_finale_objs.Dispose();
            buildingCulture_finale_objs.Dispose();
            heroesCulture_finale_objs.Dispose();
            miscPrefabCulture_finale_objs.Dispose();

            #endregion

            #region Dispose of A22 Tentacles

            // The A22 arrays are the last of the 88 culture arrays, four per category, to be
            // released; the record lists and reference tables are freed by their using
            // declarations when the method returns.
            spawnerCulture_A22_Tentacle.Dispose();
            buildingCulture_A22_Tentacles.Dispose();
            heroesCulture_A22_Tentacles.Dispose();
            miscPrefabCulture_A22_Tentacles.Dispose();

            #endregion
            
            #endregion
        }
    }
}
