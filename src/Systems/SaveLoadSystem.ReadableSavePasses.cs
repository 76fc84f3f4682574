/*
 * Main-thread save passes, each running one non-Burst Entities.ForEach query and turning every
 * match into a serializable record. A pass fills a NativeList, copies it into one array field of
 * the SaveContainer passed by ref, then disposes the list; SaveWayTrackData builds a managed List
 * instead, because its records hold dictionaries. Entity links become referenceId values from the
 * caller's mapping, mostly through the indexer without a ContainsKey check, so the mapping must
 * already cover every entity a pass can reach. Facing is stored as a direction vector. SaveUnits
 * also appends ghost-citizen links to a caller-owned list.
 */
using UnityEngine;
using Systems.SubSystems.SaveLoad;
using Components.SingletonComponents;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Components.RawComponents;
using Unity.Transforms;
using Unity.Mathematics;
using System.Threading;
using System.Text;
using Utility;
using EventTrigger = Systems.SubSystems.TriggersSystem.EventTrigger;
using Components.Holders.Queue;
using Unity.Rendering;
using Components.TimedComponents;
using static Systems.SubSystems.TriggersSystem.EventTrigger;
using Components.Commands;
using ScriptableObjectDefinitions.Structs;
using ScriptableObjectDefinitions;
using static Utility.SaveContainerConverter;
using Components;
using Unity.Collections.LowLevel.Unsafe;
using Rennolor.Integrations.Runtime;
using Components.EventComponents;
using Systems.SubSystems;
using Pathfinding;
using static Utility.EnumsStorage;
using Components.RawComponents.UIComponents;
using static Systems.SubSystems.TriggersSystem.EventTrigger.ConditionData;
using static Systems.SubSystems.TriggersSystem.EventTrigger.ConditionData.ConditionDataIntList;

namespace Systems
{
    public partial class SaveLoadSystem
    {
        /// <summary>
        /// The query has no exclusions, so every entity carrying Translation, Orientation and
        /// ObjectId is recorded here as a simple animal, whatever other components it has; the
        /// records hold no referenceId.
        /// </summary>
        private void SaveSimpleAnimals(ref SaveContainer saveContainer)
        {
            // Temp allocation used only inside this call; it is disposed once its contents have
            // been copied into the container.
            var simpleAnimalsSaveData = new NativeList<SimpleAnimalsSaveData>(Allocator.Temp);

            // Run executes the query synchronously on the main thread, and WithoutBurst lets the
            // lambda call the managed Init helpers and build Vector3 values.
            Entities
                .WithName("Save_simple_animals")
                .WithAll<Translation, Orientation, ObjectId>()
                .ForEach((in Translation translation, in Orientation orientation, in ObjectId objectId) =>
                {
                    // Facing is saved as a vector, not as a quaternion: the orientation rotates
                    // local forward (0, 0, 1). An identity orientation gives (0, 0, 1); a 90
                    // degree turn about Y gives (1, 0, 0).
                    var direction = math.mul(orientation.value, new float3(0f, 0f, 1f));

                    // The full xyz position is kept here, unlike the job structs, which store only
                    // the xz plane.
                    simpleAnimalsSaveData.Add(new SimpleAnimalsSaveData()
                    {
                        objectIdSaveData = new ObjectIdSaveData().Init(objectId),
                        position = new SerializableVector3().Init(new Vector3(translation.Value.x, translation.Value.y, translation.Value.z)),
                        direction = new SerializableVector3().Init(new Vector3(direction.x, direction.y, direction.z))
                    });
                })
                .WithoutBurst()
                .Run();

            // ToArray copies the items into a managed array, so disposing the list on the next
            // line leaves the saved data intact.
            saveContainer.simpleAnimalsSaveData = simpleAnimalsSaveData.ToArray();
            simpleAnimalsSaveData.Dispose();
        }

        /// <summary>
        /// Enemy citizens that are dying, dead or carrying a NavigationAgent are skipped; Health is
        /// not listed in WithAll but is still required because it is a lambda parameter.
        /// </summary>
        private void SaveEnemyCitizens(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var enemyCitizensSaveData = new NativeList<EnemyCitizensSaveData>(Allocator.Temp);

            Entities
                .WithName("Save_enemy_citizens")
                .WithAll<Translation, Orientation, EnemyCitizen, AnimalTarget>()
                .WithNone<Dying, Dead, NavigationAgent>()
                .ForEach((Entity entity, in Translation translation, in Orientation orientation, in EnemyCitizen enemyCitizen, in Health health, in AnimalTarget target) =>
                {
                    var direction = math.mul(orientation.value, new float3(0f, 0f, 1f));

                    // A missing target is written as 0, not as the -1 used by some other passes; a
                    // non-null target must be in the mapping, or the indexer throws and the whole
                    // pass stops.
                    enemyCitizensSaveData.Add(new EnemyCitizensSaveData()
                    {
                        attackDamage = enemyCitizen.attackDamage,
                        attackInterval = enemyCitizen.attackInterval,
                        attackRange = enemyCitizen.attackRange,
                        healthSaveData = new HealthSaveData().Init(health),
                        position = new SerializableVector3().Init(new Vector3(translation.Value.x, translation.Value.y, translation.Value.z)),
                        direction = new SerializableVector3().Init(new Vector3(direction.x, direction.y, direction.z)),
                        referenceId = mapping[entity].referenceId,
                        targetReferenceId = target.targetRef == Entity.Null ? 0 : mapping[target.targetRef].referenceId
                    });
                })
                .WithoutBurst()
                .Run();

            saveContainer.enemyCitizensSaveData = enemyCitizensSaveData.ToArray();
            enemyCitizensSaveData.Dispose();
        }

        /// <summary>
        /// Same shape as the enemy citizen pass, adding the Caravan state through
        /// CaravanSaveSaveData; a missing target becomes 0 and a non-null target must be mapped.
        /// </summary>
        private void SaveCaravans(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var caravansSaveData = new NativeList<CaravansSaveData>(Allocator.Temp);

            Entities
                .WithName("Save_caravans")
                .WithAll<Translation, Orientation, Caravan, AnimalTarget>()
                .WithNone<Dying, Dead, NavigationAgent>()
                .ForEach((Entity entity, in Translation translation, in Orientation orientation, in Caravan caravan, in Health health, in AnimalTarget target) =>
                {
                    var direction = math.mul(orientation.value, new float3(0f, 0f, 1f));

                    caravansSaveData.Add(new CaravansSaveData()
                    {
                        healthSaveData = new HealthSaveData().Init(health),
                        position = new SerializableVector3().Init(new Vector3(translation.Value.x, translation.Value.y, translation.Value.z)),
                        direction = new SerializableVector3().Init(new Vector3(direction.x, direction.y, direction.z)),
                        caravanSaveSaveData = new CaravanSaveSaveData().Init(caravan),
                        referenceId = mapping[entity].referenceId,
                        targetReferenceId = target.targetRef == Entity.Null ? 0 : mapping[target.targetRef].referenceId
                    });
                })
                .WithoutBurst()
                .Run();

            // Stored in caravansSaveDataSaveData, the container field this pass owns.
            saveContainer.caravansSaveDataSaveData = caravansSaveData.ToArray();
            caravansSaveData.Dispose();
        }

        /// <summary>
        /// Takes no mapping, so boid records are identified only by object id and placement and
        /// carry no referenceId; boids tagged WildAnimal never reach this list.
        /// </summary>
        private void SaveBoidAnimals(ref SaveContainer saveContainer)
        {
            var boidAnimalsSaveData = new NativeList<BoidAnimalsSaveData>(Allocator.Temp);

            // Boids tagged as wild animals are left out of this pass.
            Entities
                .WithName("Save_boid_animals")
                .WithAll<Translation, Orientation, ObjectId, Health, Boid>()
                .WithNone<WildAnimal>()
                .ForEach((in Translation translation, in Orientation orientation, in ObjectId objectId, in Health health, in Boid boid) =>
                {
                    var direction = math.mul(orientation.value, new float3(0f, 0f, 1f));

                    boidAnimalsSaveData.Add(new BoidAnimalsSaveData()
                    {
                        objectIdSaveData = new ObjectIdSaveData().Init(objectId),
                        healthSaveData = new HealthSaveData().Init(health),
                        boidSaveData = new BoidSaveData().Init(boid),
                        position = new SerializableVector3().Init(new Vector3(translation.Value.x, translation.Value.y, translation.Value.z)),
                        direction = new SerializableVector3().Init(new Vector3(direction.x, direction.y, direction.z)),
                    });
                })
                .WithoutBurst()
                .Run();

            saveContainer.boidAnimalsSaveData = boidAnimalsSaveData.ToArray();
            boidAnimalsSaveData.Dispose();
        }

        /// <summary>
        /// Any live ResourceSource with Translation, Orientation and ObjectId matches, so entities
        /// that also have BerryBush or BuildingBase are recorded here as well as in their own
        /// passes.
        /// </summary>
        private void SaveTrees(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var treesSaveData = new NativeList<TreeSaveData>(Allocator.Temp);

            Entities
                .WithName("Save_trees")
                .WithAll<ResourceSource, Translation, Orientation, ObjectId>()
                .WithNone<Dying, Dead>()
                .ForEach((Entity entity, in ResourceSource resourceSource, in Translation translation, in Orientation orientation, in ObjectId objectId) =>
                {
                    var direction = math.mul(orientation.value, new float3(0f, 0f, 1f));

                    // resourceSourceReference is the tree's own referenceId, so every matched
                    // entity must be in the mapping.
                    treesSaveData.Add(new TreeSaveData()
                    {
                        objectIdSaveData = new ObjectIdSaveData().Init(objectId),
                        position = new SerializableVector3().Init(new Vector3(translation.Value.x, translation.Value.y, translation.Value.z)),
                        direction = new SerializableVector3().Init(new Vector3(direction.x, direction.y, direction.z)),
                        availableResources = resourceSource.availableResources,
                        reachIterations = resourceSource.reachIterations,
                        resourceRemovalRate = resourceSource.resourceRemovalRate,
                        resourceSourceReference = mapping[entity].referenceId
                    });
                })
                .WithoutBurst()
                .Run();

            // Stored in treeSaveData; the SaveContainer is passed by ref, so this assignment
            // reaches the caller's container.
            saveContainer.treeSaveData = treesSaveData.ToArray();
            treesSaveData.Dispose();
        }

        /// <summary>
        /// Narrows the tree query with BerryBush and adds the bush's collection state to the same
        /// resource fields.
        /// </summary>
        private void SaveBerryBushes(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var berryBushSaveData = new NativeList<BerryBushSaveData>(Allocator.Temp);

            Entities
                .WithName("Save_berry_bushes")
                .WithAll<ResourceSource, Translation, Orientation, ObjectId, BerryBush>()
                .WithNone<Dying, Dead>()
                .ForEach((Entity entity, in ResourceSource resourceSource, in BerryBush berryBush, in Translation translation, in Orientation orientation, in ObjectId objectId) =>
                {
                    var direction = math.mul(orientation.value, new float3(0f, 0f, 1f));

                    // The nested berryBushSaveData uses the same record type as the outer one and
                    // is filled only with the bush collection fields; its own position and
                    // resource fields stay at their defaults.
                    berryBushSaveData.Add(new BerryBushSaveData()
                    {
                        objectIdSaveData = new ObjectIdSaveData().Init(objectId),
                        position = new SerializableVector3().Init(new Vector3(translation.Value.x, translation.Value.y, translation.Value.z)),
                        direction = new SerializableVector3().Init(new Vector3(direction.x, direction.y, direction.z)),
                        availableResources = resourceSource.availableResources,
                        reachIterations = resourceSource.reachIterations,
                        resourceRemovalRate = resourceSource.resourceRemovalRate,
                        resourceSourceReference = mapping[entity].referenceId,
                        berryBushSaveData = new BerryBushSaveData()
                        {
                            collectIterationDuration = berryBush.collectIterationDuration,
                            collectRate = berryBush.collectRate,
                            currentIteration = berryBush.currentIteration,
                            isCollecting = berryBush.isCollecting,
                            sourceResourceType = berryBush.sourceResourceType
                        }
                    });
                })
                .WithoutBurst()
                .Run();

            saveContainer.berryBushSaveData = berryBushSaveData.ToArray();
            berryBushSaveData.Dispose();

        }

        /// <summary>
        /// Buildings need every listed component plus a NavMeshBodyCutElement buffer and
        /// LocalToWorld, both pulled in as lambda parameters; an entity missing any of them is not
        /// saved by this pass. Dying and dead buildings are skipped.
        /// </summary>
        private void SaveBuildings(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var buildingSaveData = new NativeList<BuildingSaveData>(Allocator.Temp);

            // Looked up here but not used when building the save entry.
            var workerPlacesLookup = GetBufferFromEntity<WorkerPlace>(false);
            var towerMetadata = TowerPlacesUtility.MetadataRO.Initialize(this);

            Entities
                .WithName("Save_buildings")
                .WithAll<ResourceSource, Health, Translation, Orientation, ObjectId, BuildingBase, LocalToWorld>()
                .WithNone<Dying, Dead>()
                .ForEach((Entity entity, DynamicBuffer<NavMeshBodyCutElement> navMeshBodyCutElement, in ResourceSource resourceSource, in Health health, in Translation translation, in Orientation orientation, in ObjectId objectId, in BuildingBase building, in LocalToWorld localToWorld) =>
                {
                    var direction = math.mul(orientation.value, new float3(0f, 0f, 1f));

                    // Resource state goes into a nested ResourceSourceSaveData and placement flags
                    // into a nested BuildingSaveData; worker coordinates, directions, pickable
                    // resources and task ids are assigned straight from BuildingBase.
                    buildingSaveData.Add(new BuildingSaveData()
                    {
                        objectIdSaveData = new ObjectIdSaveData().Init(objectId),
                        healthSaveData = new HealthSaveData().Init(health),
                        position = new SerializableVector3().Init(new Vector3(translation.Value.x, translation.Value.y, translation.Value.z)),
                        direction = new SerializableVector3().Init(new Vector3(direction.x, direction.y, direction.z)),
                        resourceSaveData = new ResourceSourceSaveData()
                        {
                            availableResources = resourceSource.availableResources,
                            reachIterations = resourceSource.reachIterations,
                            resourceRemovalRate = resourceSource.resourceRemovalRate,

                        },
                        resourceSourceReference = mapping[entity].referenceId,
                        buildingSaveData = new BuildingSaveData()
                        {
                            buildingHolderObjectIdSaveData = new ObjectIdSaveData().Init(building.holderObjectId),
                            settlementResourceBonus = building.settlementResourceBonus,
                            settlementResourceBonusX2 = building.settlementResourceBonusX2,
                            isPlaced = building.isPlaced,
                        },
                        maxWorkers = building.maxWorkers,
                        workCoordinates = building.workerCoordinates,
                        workDirections = building.workerDirections,
                        pickableResource = building.pickableResources,
                        taskEntitiesId = building.taskEntityIds,
                        oldConstructed = building.oldConstructed,
                        oldProcessing = building.oldProcessing
                    });
                })
                .WithoutBurst()
                .Run();

            saveContainer.buildings = buildingSaveData.ToArray();
            buildingSaveData.Dispose();
        }

        /// <summary>
        /// Matches entities with the WallMergeGroup component that also have an
        /// EntityDynamicBufferElement buffer, Health, placement, ObjectId and BuildingBase, all
        /// required through the lambda parameters; dying and dead walls are skipped.
        /// </summary>
        private void SaveWallMergeGroups(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var wallMergeGroupSaveData = new NativeList<WallMergeSaveData>(Allocator.Temp);

            Entities
                .WithName("Save_wall_merge")
                .WithAll<Components.WallMergeGroup>()
                .WithNone<Dying, Dead>()
                .ForEach((Entity entity, DynamicBuffer<EntityDynamicBufferElement> wallMergeGroupPrefabs, in Components.WallMergeGroup wallMergeGroup, in Health health, in Translation translation, in Orientation orientation, in ObjectId objectId, in BuildingBase building) =>
                {
                    var direction = math.mul(orientation.value, new float3(0f, 0f, 1f));

                    // wallMergeReference is the wall's own referenceId; the variant index and
                    // destroy timer fields come from the WallMergeGroup component.
                    wallMergeGroupSaveData.Add(new WallMergeSaveData()
                    {
                        objectIdSaveData = new ObjectIdSaveData().Init(objectId),
                        healthSaveData = new HealthSaveData().Init(health),
                        position = new SerializableVector3().Init(new Vector3(translation.Value.x, translation.Value.y, translation.Value.z)),
                        direction = new SerializableVector3().Init(new Vector3(direction.x, direction.y, direction.z)),
                        buildingSaveData = new BuildingSaveData().Init(building),
                        wallMergeReference = mapping[entity].referenceId,
                        wallMergeSaveData = new WallMergeSaveSaveData()
                        {
                            initialVariantIndex = wallMergeGroup.initialVariantIndex,
                            wallDestroyTimer = wallMergeGroup.wallDestroyTimer,
                            wallDestroyTimerStarted = wallMergeGroup.wallDestroyTimerStarted
                        }
                    });
                })
                .WithoutBurst()
                .Run();

            saveContainer.wallMergeSaveData = wallMergeGroupSaveData.ToArray();
            wallMergeGroupSaveData.Dispose();
        }

        /// <summary>
        /// Farm fields are saved without a Dying or Dead filter; the object id comes from
        /// FarmField.objectId rather than from an ObjectId component.
        /// </summary>
        private void SaveFarmFields(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var fieldSaveData = new NativeList<FarmSaveData>(Allocator.Temp);

            Entities
                .WithName("Save_farm_fields")
                .WithAll<FarmField>()
                .ForEach((Entity entity, in FarmField farmField, in Translation translation, in Orientation orientation) =>
                {
                    var direction = math.mul(orientation.value, new float3(0f, 0f, 1f));

                    // farmReference is the field's own referenceId, so every FarmField entity must
                    // be in the mapping.
                    fieldSaveData.Add(new FarmSaveData()
                    {
                        objectIdSaveData = new ObjectIdSaveData().Init(farmField.objectId),
                        position = new SerializableVector3().Init(new Vector3(translation.Value.x, translation.Value.y, translation.Value.z)),
                        direction = new SerializableVector3().Init(new Vector3(direction.x, direction.y, direction.z)),
                        farmReference = mapping[entity].referenceId,
                        isFlag = farmField.isFlag,
                        isIrrigated = farmField.isIrrigated
                    });
                })
                .WithoutBurst()
                .Run();

            saveContainer.farms = fieldSaveData.ToArray();
            fieldSaveData.Dispose();
        }

        /// <summary>
        /// One record per WaveHolder, holding its referenceId and a managed copy of its
        /// EnemyWaveConfiguration buffer.
        /// </summary>
        private void SaveWaveData(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var waveHolderSaveData = new NativeList<WaveHolderSaveData>(Allocator.Temp);

            // WaveHolder is the only filter; dying or dead holders are not excluded.
            Entities
                .WithName("Save_wave_data")
                .WithAll<WaveHolder>()
                .ForEach((Entity entity, DynamicBuffer<EnemyWaveConfiguration> enemyWaveConfigurationsBuffer, in WaveHolder waveHolder) =>
                {
                    // Array sized to the buffer and filled in order; an empty buffer gives an
                    // empty array, not null.
                    var configurations = new EnemyWaveConfiguration[enemyWaveConfigurationsBuffer.Length];

                    for (int i = 0; i < enemyWaveConfigurationsBuffer.Length; i++)
                    {
                        configurations[i] = enemyWaveConfigurationsBuffer[i];
                    }

                    waveHolderSaveData.Add(new WaveHolderSaveData()
                    {
                        referenceId = mapping[entity].referenceId,
                        waveConfigurations = configurations
                    });
                })
                .WithoutBurst()
                .Run();

            saveContainer.waveHolderSaveData = waveHolderSaveData.ToArray();
            waveHolderSaveData.Dispose();
        }

        /// <summary>
        /// ghostCitizenReferenceSaveData belongs to the caller: this pass only appends to it, one
        /// entry per ghost reference, and never clears or disposes it.
        /// </summary>
        private void SaveUnits(NativeParallelHashMap<Entity, EntityMappingRef> mapping, NativeList<GhostCitizenReferenceSaveData> ghostCitizenReferenceSaveData, ref SaveContainer saveContainer)
        {
            var unitSaveData = new NativeList<UnitSaveData>(Allocator.Temp);
            // Read-only lookup taken once, before the query runs, and captured by the lambda.
            var ghostCitizenReferences = GetBufferFromEntity<GhostCitizenReference>(true);

            // Read once before the loop, so every unit in this pass sees the same readiness value.
            var twitchAPIIntegrationReady = TwitchAPI.IntegrationReady;

            // The long WithAll list limits the pass to entities carrying all of these, including
            // FormationRef and WarriorRoleData; dead ones are skipped, and only the components
            // passed to the lambda are read.
            Entities
                .WithName("Save_units")
                .WithAll<FormationRef, Translation, Orientation, ObjectId, Citizen, CurrentActionBlackboard, AnimalTarget, BlackboardActionData, CitizensRoleData, EnergyData, FavoriteRoamData, FoodData, FoodEatingHolder, FoodHolder, FreeRoamHolder, ManaData, NavigationAgent, ProductionRoleData, ResourceProductionHolder, Sentient, WarriorRoleData, WorkPlaceRefHolder>()
                .WithNone<Dead>()
                .ForEach((Entity entity, in FormationRef formationRef, in Translation translation, in Orientation orientation, in ObjectId objectId, in AnimalTarget target, in EnergyData energyData, in FavoriteRoamData favoriteRoamData, in FoodData foodData, in ManaData manaData, in WarriorRoleData warriorRoleData, in NavigationAgent navigationAgent) =>
                {
                    var direction = math.mul(orientation.value, new float3(0f, 0f, 1f));

                    // This list is never filled, so every unit is saved with an empty entity
                    // reference array.
                    var entityStorage = new NativeList<int>(Allocator.TempJob);
                    // Both references default to 0 and keep it when no warrior building or avatar
                    // is found.
                    var warriorBuildingReference = 0;
                    int twitchAvatarReference = 0;

                    // Each ghost reference held by the warrior is recorded with the warrior entity
                    // itself, not an id, in the shared ghost list.
                    if (ghostCitizenReferences.HasComponent(entity))
                    {
                        // The buffer is only read; saving does not change the entity's ghost
                        // references.
                        var ghostCitizenReferenceBuffer = ghostCitizenReferences[entity];
                        // Reinterpret<int> views each GhostCitizenReference element as one int,
                        // which needs the element to be int-sized; the copy goes to a Temp array
                        // that is released after the loop.
                        var refs = ghostCitizenReferenceBuffer.Reinterpret<int>().ToNativeArray(Allocator.Temp);

                        // Appends in buffer order, so a warrior holding three ghost references
                        // adds three entries.
                        for (int j = 0; j < ghostCitizenReferenceBuffer.Length; j++)
                        {
                            ghostCitizenReferenceSaveData.Add(new GhostCitizenReferenceSaveData()
                            {
                                reference = refs[j],
                                warrior = entity
                            });
                        }

                        // The Temp copy is released before the avatar lookup; the entity buffer
                        // itself is left untouched.
                        refs.Dispose();
                    }

                    // When the integration is not ready no lookup is made at all, and every unit
                    // keeps avatar reference 0.
                    if (twitchAPIIntegrationReady)
                    {
                        // Asked only after the readiness check; an Entity.Null result leaves
                        // twitchAvatarReference at 0.
                        var avatar = TwitchAPI.Instance.GetAvatarForWarrior(entity);
                        if (avatar != Entity.Null)
                        {
                            // An avatar returned by the integration must be in the mapping, or the
                            // lookup throws.
                            twitchAvatarReference = mapping[avatar].referenceId;
                        }
                    }

                    // TryGetValue is used because the warrior building may be null or unmapped;
                    // the reference then stays 0.
                    if (mapping.TryGetValue(warriorRoleData.fromWarriorBuilding, out EntityMappingRef entityMappingRef))
                    {
                        warriorBuildingReference = entityMappingRef.referenceId;
                    }

                    // formationRef.value and any non-null target must be in the mapping; the
                    // navigation target destination is kept as full xyz.
                    unitSaveData.Add(new UnitSaveData()
                    {
                        formationReferenceId = mapping[formationRef.value].referenceId,
                        twitchAvatarReference = twitchAvatarReference,
                        objectIdSaveData = new ObjectIdSaveData().Init(objectId),
                        position = new SerializableVector3().Init(new Vector3(translation.Value.x, translation.Value.y, translation.Value.z)),
                        direction = new SerializableVector3().Init(new Vector3(direction.x, direction.y, direction.z)),
                        targetReferenceId = target.targetRef == Entity.Null ? 0 : mapping[target.targetRef].referenceId,
                        energyDataSaveData = new EnergyDataSaveData().Init(energyData),
                        favoriteRoamDataSaveData = new FavoriteRoamDataSaveData().Init(favoriteRoamData),
                        foodDataSaveData = new FoodDataSaveData().Init(foodData),
                        manaDataSaveData = new ManaDataSaveData().Init(manaData),
                        warriorRoleDataSaveData = new UnitWarriorRoleDataSaveData().Init(warriorRoleData),
                        fromWarriorBuildingReference = warriorBuildingReference,

                        targetDestination = new SerializableVector3().Init(new Vector3(navigationAgent.targetDestination.x, navigationAgent.targetDestination.y, navigationAgent.targetDestination.z)),

                        entitiesSaveDataReference = entityStorage.ToArray()
                    });

                    // Freed inside the lambda, once per unit, after ToArray has copied its
                    // contents.
                    entityStorage.Dispose();
                })
                .WithoutBurst()
                .Run();

            saveContainer.units = unitSaveData.ToArray();
            unitSaveData.Dispose();
        }

        /// <summary>
        /// Citizens are matched on Components.Sex plus the shared citizen components, and dead ones
        /// are skipped; the record holds no referenceId of the citizen itself.
        /// </summary>
        private void SaveCitizens(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var citizensSaveData = new NativeList<CitizenSaveData>(Allocator.Temp);

            Entities
                .WithName("Save_citizens")
                .WithAll<Components.Sex, Translation, Orientation, ObjectId, Citizen, CurrentActionBlackboard, AnimalTarget, BlackboardActionData, CitizensRoleData, EnergyData, FavoriteRoamData, FoodData, FoodEatingHolder, FoodHolder, FreeRoamHolder, ManaData, NavigationAgent, ProductionRoleData, ResourceProductionHolder, Sentient>()
                .WithNone<Dead>()
                .ForEach((Entity entity, in Components.Sex sex, in Translation translation, in Orientation orientation, in ObjectId objectId, in AnimalTarget target, in EnergyData energyData, in FavoriteRoamData favoriteRoamData, in FoodData foodData, in Sentient sentient, in ManaData manaData, in NavigationAgent navigationAgent) =>
                {
                    var direction = math.mul(orientation.value, new float3(0f, 0f, 1f));

                    var entityStorage = new NativeList<int>(Allocator.TempJob);

                    // Sentient.hungerTimeCounter is saved here but not in the unit record; a null
                    // target becomes 0 and a non-null one must be mapped.
                    citizensSaveData.Add(new CitizenSaveData()
                    {
                        citizenSex = sex.value,
                        objectIdSaveData = new ObjectIdSaveData().Init(objectId),
                        position = new SerializableVector3().Init(new Vector3(translation.Value.x, translation.Value.y, translation.Value.z)),
                        direction = new SerializableVector3().Init(new Vector3(direction.x, direction.y, direction.z)),
                        targetReferenceId = target.targetRef == Entity.Null ? 0 : mapping[target.targetRef].referenceId,
                        energyDataSaveData = new EnergyDataSaveData().Init(energyData),
                        favoriteRoamDataSaveData = new FavoriteRoamDataSaveData().Init(favoriteRoamData),
                        foodDataSaveData = new FoodDataSaveData().Init(foodData),
                        manaDataSaveData = new ManaDataSaveData().Init(manaData),
                        hungerTimeCounter = sentient.hungerTimeCounter,
                        targetDestination = new SerializableVector3().Init(new Vector3(navigationAgent.targetDestination.x, navigationAgent.targetDestination.y, navigationAgent.targetDestination.z))
                    });
                })
                .WithoutBurst()
                .Run();

            saveContainer.citizens = citizensSaveData.ToArray();
            citizensSaveData.Dispose();
        }

        /// <summary>
        /// Every entity with Dead, Translation and Orientation is saved as a corpse record holding
        /// placement, asNeverSpawned and the two deletion timers, with no object id or reference.
        /// </summary>
        private void SaveCorpses(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var corpseSaveData = new NativeList<CorpseSaveData>(Allocator.Temp);

            Entities
                .WithName("Save_corpses")
                .WithAll<Components.RawComponents.Dead, Translation, Orientation>()
                .ForEach((Entity entity, in Components.RawComponents.Dead isDead, in Translation translation, in Orientation orientation) =>
                {
                    var direction = math.mul(orientation.value, new float3(0f, 0f, 1f));

                    corpseSaveData.Add(new CorpseSaveData()
                    {
                        position = new SerializableVector3().Init(new Vector3(translation.Value.x, translation.Value.y, translation.Value.z)),
                        direction = new SerializableVector3().Init(new Vector3(direction.x, direction.y, direction.z)),
                        asNeverSpawned = isDead.asNeverSpawned,
                        maxTimeBeforeDeletion = isDead.maxTimeBeforeDeletion,
                        currentTimeBeforeDeletion = isDead.currentTimeBeforeDeletion
                    });
                })
                .WithoutBurst()
                .Run();

            saveContainer.corpsesSaveData = corpseSaveData.ToArray();
            corpseSaveData.Dispose();
        }

        /// <summary>
        /// WithAny with a single type makes ResourceSourceBase required; entities tagged
        /// ResourceSourceSerializableExcluded are left out.
        /// </summary>
        private void SaveResourceSources(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var resourceSourcesSaveData = new NativeList<ResourceSourcesSaveData>(Allocator.Temp);

            Entities
                .WithName("Save_resource_sources")
                .WithAny<ResourceSourceBase>()
                .WithAll<Translation, Orientation, ResourceSource>()
                .WithNone<ResourceSourceSerializableExcluded>()
                .ForEach((Entity entity, in ResourceSource resourceSource, in Translation translation, in Orientation orientation) =>
                {
                    var direction = math.mul(orientation.value, new float3(0f, 0f, 1f));

                    // This is the only pass in this file that saves storePermission; each source
                    // must be mapped for its referenceId.
                    resourceSourcesSaveData.Add(new ResourceSourcesSaveData()
                    {
                        position = new SerializableVector3().Init(new Vector3(translation.Value.x, translation.Value.y, translation.Value.z)),
                        direction = new SerializableVector3().Init(new Vector3(direction.x, direction.y, direction.z)),
                        availableResources = resourceSource.availableResources,
                        reachIterations = resourceSource.reachIterations,
                        resourceRemovalRate = resourceSource.resourceRemovalRate,
                        resourceSourceReference = mapping[entity].referenceId,
                        storePermission = resourceSource.storePermission
                    });
                })
                .WithoutBurst()
                .Run();

            saveContainer.resourcesSourcesSaveData = resourceSourcesSaveData.ToArray();
            resourceSourcesSaveData.Dispose();
        }

        /// <summary>
        /// One record per entity with ArmyTrainingData and OwnedWarriorsData: training state, the
        /// owner flag, the references of owned warriors, and the ghost-reference grouping built
        /// below.
        /// </summary>
        private void SaveArmyTrainers(NativeParallelHashMap<Entity, EntityMappingRef> mapping, NativeList<GhostCitizenReferenceSaveData> ghostCitizenReferenceSaveData, ref SaveContainer saveContainer)
        {
            var armyTrainingSaveData = new NativeList<ArmyTrainingSaveData>(Allocator.Temp);

            Entities
                .WithName("Save_army_training")
                .WithAll<ArmyTrainingData, OwnedWarriorsData>()
                .ForEach((Entity entity, in ArmyTrainingData armyTrainingData, in OwnedWarriorsData ownedWarriorsData) =>
                {
                    // A null producing unit is written as -1, unlike the 0 used for missing
                    // targets; a non-null one must be mapped.
                    var armyTrainingSaveSaveData = new ArmyTrainingSaveSaveData()
                    {
                        hitPointsOfTrainingProducingUnit = armyTrainingData.hitPointsOfTrainingProducingUnit,
                        producingUnitReference = armyTrainingData.producingUnit == Entity.Null ? -1 : mapping[armyTrainingData.producingUnit].referenceId,
                        producingUnitRespawnCooldown = armyTrainingData.producingUnitRespawnCooldown,
                        producingUnitCanBeRespawned = armyTrainingData.producingUnitCanBeRespawned,
                    };

                    // Only the isOwner flag of OwnedWarriorsData goes into this part; the warrior
                    // list is handled separately below.
                    var ownedWarriorsSaveSaveData = new OwnedWarriorsSaveSaveData()
                    {
                        isOwner = ownedWarriorsData.isOwner,
                    };

                    // Collects referenceIds in buffer order; with owned warriors [A, null, B] and
                    // A and B mapped, the saved list is [idA, idB].
                    var ownedWarriorReferences = new NativeList<int>(Allocator.TempJob);
                    for (int k = 0; k < ownedWarriorsData.ownedWarriorsBuffer.Length; k++)
                    {
                        // Null and unmapped owned warriors are dropped, so the saved list can be
                        // shorter than the buffer.
                        if (ownedWarriorsData.ownedWarriorsBuffer[k].warriorRef == Entity.Null)
                        {
                            continue;
                        }

                        if (!mapping.ContainsKey(ownedWarriorsData.ownedWarriorsBuffer[k].warriorRef))
                        {
                            continue;
                        }

                        ownedWarriorReferences.Add(mapping[ownedWarriorsData.ownedWarriorsBuffer[k].warriorRef].referenceId);
                    }

                    // These lists are created per trainer, so within one trainer the shared-entry
                    // search below only ever sees an empty list and always takes the first branch.
                    var dynamicBufferReferences = new NativeList<DynamicBufferReference>(Allocator.TempJob);
                    var dynamicBufferItemReferences = new NativeList<int>(Allocator.TempJob);
                    // referenceId counts the distinct entries created so far, and referenceIndex
                    // marks where the next new entry's items would start in
                    // dynamicBufferItemReferences.
                    int referenceId = 0;
                    int referenceIndex = 0;

                    // Read-only lookup fetched inside the lambda, so it is taken again for each
                    // trainer.
                    var ghostCitizenReferences = GetBufferFromEntity<GhostCitizenReference>(true);
                    // Trainers without a GhostCitizenReference buffer are saved with empty
                    // reference and item arrays.
                    if (ghostCitizenReferences.HasComponent(entity))
                    {
                        var ghostCitizenReferenceBuffer = ghostCitizenReferences[entity];
                        // A Temp copy of the ghost references as ints, used for the item
                        // comparison below.
                        var refs = ghostCitizenReferenceBuffer.Reinterpret<int>().ToNativeArray(Allocator.Temp);

                        // The first buffer gets a new entry with id 0 starting at item index 0;
                        // later identical buffers reuse that entry's id.
                        if (dynamicBufferReferences.Length == 0)
                        {
                            // With a ghost buffer of 3 items this adds the entry {count 3,
                            // referenceId 0, referenceIndex 0}, after which referenceId becomes 1
                            // and referenceIndex 3.
                            DynamicBufferReference dynamicBufferReference = new DynamicBufferReference
                            {
                                count = ghostCitizenReferenceBuffer.Length,
                                referenceId = referenceId,
                                referenceIndex = referenceIndex
                            };
                            dynamicBufferReferences.Add(dynamicBufferReference);

                            // referenceId and referenceIndex advance only when a new entry is
                            // created; an entry that reuses an id leaves them unchanged.
                            referenceId++;
                            referenceIndex += ghostCitizenReferenceBuffer.Length;
                        }
                        else
                        {
                            // Looks for an earlier entry with the same count whose stored items
                            // equal this buffer; with the last match winning.
                            var sameShotId = -1;
                            for (int j = 0; j < dynamicBufferReferences.Length; j++)
                            {
                                // Only entries with the same item count are compared, so buffers
                                // of different lengths never share an id.
                                if (dynamicBufferReferences[j].count == ghostCitizenReferenceBuffer.Length)
                                {
                                    bool isTheSame = true;
                                    for (int i = 0; i < dynamicBufferReferences[j].count; i++)
                                    {
                                        // Guards against reading past the stored items; an entry
                                        // whose items were never copied into
                                        // dynamicBufferItemReferences never matches.
                                        if (dynamicBufferReferences[j].referenceIndex + i >= dynamicBufferItemReferences.Length ||
                                            refs[i] != dynamicBufferItemReferences[dynamicBufferReferences[j].referenceIndex + i])
                                        {
                                            isTheSame = false;
                                            break;
                                        }
                                    }

                                    if (isTheSame)
                                    {
                                        sameShotId = j;
                                    }
                                }
                            }

                            // A matching entry is reused by id only: the new entry copies its
                            // referenceId and leaves referenceIndex at the default 0.
                            if (sameShotId > -1)
                            {
                                DynamicBufferReference dynamicBufferReference = new DynamicBufferReference
                                {
                                    count = ghostCitizenReferenceBuffer.Length,
                                    referenceId = dynamicBufferReferences[sameShotId].referenceId
                                };
                                dynamicBufferReferences.Add(dynamicBufferReference);
                            }
                            else
                            {
                                // No match: a new id is issued and referenceIndex advances by the
                                // buffer length, as in the first branch.
                                DynamicBufferReference dynamicBufferReference = new DynamicBufferReference
                                {
                                    count = ghostCitizenReferenceBuffer.Length,
                                    referenceId = referenceId,
                                    referenceIndex = referenceIndex
                                };
                                dynamicBufferReferences.Add(dynamicBufferReference);

                                referenceId++;
                                referenceIndex += ghostCitizenReferenceBuffer.Length;
                            }
                        }
                    }

                    // The trainer must itself be mapped; the three per-trainer lists are copied
                    // into managed arrays here.
                    armyTrainingSaveData.Add(new ArmyTrainingSaveData()
                    {
                        armyTrainingSaveSaveData = armyTrainingSaveSaveData,
                        ownedWarriorsSaveData = ownedWarriorsSaveSaveData,
                        referenceId = mapping[entity].referenceId,
                        ownedWarriorReferences = ownedWarriorReferences.ToArray(),
                        dynamicBufferReferences = dynamicBufferReferences.ToArray(),
                        dynamicBufferItemReferences = dynamicBufferItemReferences.ToArray()
                    });
                })
                .WithoutBurst()
                .Run();

            saveContainer.armyTrainingSaveData = armyTrainingSaveData.ToArray();
            armyTrainingSaveData.Dispose();
        }

        /// <summary>
        /// Live navigation agents, not dying or dead, that carry ObjectId are saved with placement,
        /// their referenceId and the agent's settings.
        /// </summary>
        private void SaveNavigation(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var navigationAgentSaveData = new NativeList<NavigationAgentSaveData>(Allocator.Temp);

            Entities
                .WithName("Save_navigation")
                .WithAll<Translation, Orientation, ObjectId, NavigationAgent>()
                .WithNone<Dying, Dead>()
                .ForEach((Entity entity, in Translation translation, in Orientation orientation, in ObjectId objectId, in NavigationAgent navigationAgent) =>
                {
                    var direction = math.mul(orientation.value, new float3(0f, 0f, 1f));

                    // The agent state goes into navigationRageSaveData, including its own copy of
                    // the target destination alongside the outer position and direction.
                    navigationAgentSaveData.Add(new NavigationAgentSaveData()
                    {
                        objectIdSaveData = new ObjectIdSaveData().Init(objectId),
                        position = new SerializableVector3().Init(new Vector3(translation.Value.x, translation.Value.y, translation.Value.z)),
                        direction = new SerializableVector3().Init(new Vector3(direction.x, direction.y, direction.z)),
                        referenceId = mapping[entity].referenceId,
                        navigationRageSaveData = new NavigationAgentSaveSaveData()
                        {
                            canReachDestination = navigationAgent.canReachDestination,
                            isActiveNavigation = navigationAgent.isActiveNavigation,
                            isNavigationFinished = navigationAgent.isNavigationFinished,
                            navigationRangeX = navigationAgent.navigationRangeX,
                            navigationRangeZ = navigationAgent.navigationRangeZ,
                            speedMultiplier = navigationAgent.speedMultiplier,
                            targetDestination = new SerializableVector3().Init(new Vector3(navigationAgent.targetDestination.x, navigationAgent.targetDestination.y, navigationAgent.targetDestination.z))
                        }
                    });
                })
                .WithoutBurst()
                .Run();

            saveContainer.navigations = navigationAgentSaveData.ToArray();
            navigationAgentSaveData.Dispose();
        }



        /// <summary>
        /// Two passes in a row, pickable resources and then drop requests, each written to its own
        /// container field; both skip Dead entities, and neither record stores a position or a
        /// referenceId.
        /// </summary>
        private void SavePickableResources(ref SaveContainer saveContainer)
        {
            var pickableResourcesSaveData = new NativeList<PickableResourcesSaveData>(Allocator.Temp);

            Entities
                .WithName("Save_pickable_resources")
                .WithAll<PickableResource>()
                .WithNone<Dead>()
                .ForEach((Entity entity, in PickableResource pickableResource) =>
                {
                    // Only the trigger flag and the collector and pickable type values are kept
                    // for each pickable resource.
                    pickableResourcesSaveData.Add(new PickableResourcesSaveData()
                    {
                        fulfillTrigger = pickableResource.fulfillTrigger,
                        collectorPickableTypeSaveData = new CollectorPickableTypeSaveData().Init(pickableResource.collectorType),
                        pickableTypeSaveData = new PickableTypeSaveData().Init(pickableResource.pickableType),
                    });
                })
                .WithoutBurst()
                .Run();

            saveContainer.pickableResourcesSaveData = pickableResourcesSaveData.ToArray();
            pickableResourcesSaveData.Dispose();

            // The second list is allocated only after the first has been copied and disposed.
            var pickableDropRequestSaveData = new NativeList<PickableDropRequestSaveData>(Allocator.Temp);

            Entities
                .WithName("Save_pickable_drop_requests")
                .WithAll<PickableDropRequest>()
                .WithNone<Dead>()
                .ForEach((Entity entity, in PickableDropRequest pickableDropRequest) =>
                {
                    // Each request keeps its spawner type and pickable type.
                    pickableDropRequestSaveData.Add(new PickableDropRequestSaveData()
                    {
                        spawnerPickableType = new SpawnerPickableTypeSaveData().Init(pickableDropRequest.spawnerType),
                        pickableType = new PickableTypeSaveData().Init(pickableDropRequest.type),
                    });
                })
                .WithoutBurst()
                .Run();

            saveContainer.pickableDropRequestSaveData = pickableDropRequestSaveData.ToArray();
            pickableDropRequestSaveData.Dispose();
        }

        /// <summary>
        /// Runs without Burst because it reads static WaySystem collections and fills managed
        /// dictionaries; every Citizen with FormationRef, placement and ObjectId is visited, with
        /// no Dead filter.
        /// </summary>
        private void SaveWayTrackData(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            // Managed List, not a NativeList, because each record holds a Dictionary and a leader
            // field that can be null; nothing here needs disposing.
            var unitQueueCommandsStorage = new List<UnitQueueCommandSave>();

            Entities
                .WithName("Save_units_queue_commands")
                .WithoutBurst()
                .ForEach((Entity entity, in Translation translation, in Orientation orientation, in ObjectId objectId, in Citizen citizen, in FormationRef formationRef) =>
                {
                    var direction = math.mul(orientation.value, new float3(0f, 0f, 1f));

                    // One dictionary per unit, keyed by each saved instruction's queueId.
                    var unitQueueCommandsDictionary = new Dictionary<string, OrderCommand.SaveData>();

                    // The unit's and its formation's instruction buffers are read side by side;
                    // both entities are assumed to have an entry in
                    // WaySystem.unitToInstructionSet, otherwise the indexer throws and the whole
                    // save pass fails.
                    var formationBuffer = WaySystem.unitToInstructionSet[formationRef.value];
                    var unitBuffer = WaySystem.unitToInstructionSet[entity];
                    // Loop count is the formation buffer length divided by 12, while elements are
                    // addressed with a stride of 6 below; with a length of 36 this gives 3
                    // iterations reading elements 0, 6 and 12.
                    for (int i = 0; i < formationBuffer.Length / 12; i++)
                    {
                        // Both buffers are viewed as InstructionElement.SaveData, which needs that
                        // type to match the element size; the views are rebuilt on each iteration
                        // from the same buffers.
                        var formationEvilBuffer = formationBuffer.Reinterpret<InstructionElement.SaveData>().AsNativeArray();
                        var unitEvilBuffer = unitBuffer.Reinterpret<InstructionElement.SaveData>().AsNativeArray();

                        // The formation element at stride 6 supplies the offset that picks which
                        // unit slot is read.
                        int offset = formationEvilBuffer[i * 6].offset;

                        // Offsets with a magnitude of 12 or more are pulled one step of 12 toward
                        // zero before use, so an offset of 14 becomes 2 and -13 becomes -1;
                        // smaller offsets pass unchanged.
                        if (math.abs(offset) >= 12)
                        {
                            if (offset > 0)
                            {
                                offset -= 12;
                            }
                            else
                            {
                                offset += 12;
                            }
                        }

                        // The adjusted offset shifts the slot into the unit's own buffer; with i =
                        // 1 and offset = 2 the unit element read is (1 + 2) * 6 = 18.
                        int index = (i + offset) * 6;

                        // Shifted slots that fall before the start or past the end of the unit
                        // buffer are skipped instead of read, so a short unit buffer yields fewer
                        // saved commands.
                        if (index < 0 || index >= unitEvilBuffer.Length)
                        {
                            continue;
                        }

                        // Dictionary.Add throws on a repeated queueId, so two slots resolving to
                        // the same queue id would abort the save.
                        unitQueueCommandsDictionary.Add(unitEvilBuffer[index].queueId, new OrderCommand.SaveData().Init(unitEvilBuffer, index, mapping));
                    }

                    // unitReference and formationReferenceId must both be mapped. A leader record
                    // is built only when ownedWarriorsDatasLookup has the entity, and isLeader
                    // mirrors that same check; isLeaderTriggered is one WaySystem value copied
                    // into every record, and commandsAreUpdating falls back to false for entities
                    // absent from leaderToCommandProcessStates.
                    unitQueueCommandsStorage.Add(new UnitQueueCommandSave()
                    {
                        unitReference = mapping[entity].referenceId,

                        unitData = new SerializableVector3().Init(new Vector3(translation.Value.x, translation.Value.y, translation.Value.z)),
                        formationReferenceId = mapping[formationRef.value].referenceId,

                        leader = WaySystem.ownedWarriorsDatasLookup.HasComponent(entity) ? new LeaderSaveData().Init(WaySystem.ownedWarriorsDatasLookup[entity], WaySystem.followingLeadersLookup, mapping) : null,
                        unitQueueCommands = unitQueueCommandsDictionary,
                        isLeaderTriggered = WaySystem.isLeaderTriggered,
                        followerSaveData = new FollowerSaveData().Init(centerLeg: null),
                        isLeader = WaySystem.ownedWarriorsDatasLookup.HasComponent(entity),
                        commandsAreUpdating = WaySystem.leaderToCommandProcessStates.TryGetValue(entity, out bool state) ? state : false,
                    });
                })
                .Run();

            // The managed list is copied into the container; no native memory was allocated for
            // it, so nothing is disposed here.
            saveContainer.unitQueueCommands = unitQueueCommandsStorage.ToArray();
        }

        /// <summary>
        /// Disease configs come from the current mission difficulty settings; currentSettings is
        /// taken by ref and only read.
        /// </summary>
        private void SaveDiseases(ref SaveContainer saveContainer, ref CurrentSettingsSingleton currentSettings)
        {
            var nativeDiseases = new NativeList<DiseaseSaveData>(Allocator.Temp);
            // diseasesNative is read once, and each disease entity is compared against every
            // config in it.
            var diseasesConfigs = currentSettings.missionDifficultyConfiguration.diseasesConfig.diseasesNative;

            // Besides Disease, an entity needs both a DiseaseTimer and a DiseaseWorkerToInfect
            // buffer to be visited.
            Entities
                .WithoutBurst()
                .WithAll<Disease>()
                .ForEach((Entity entity, DynamicBuffer<DiseaseTimer> diseaseTimerBuffer, DynamicBuffer<DiseaseWorkerToInfect> diseaseWorkerToInfectBuffer) =>
                {
                    // Diseases without a favourable attribute are not saved.
                    if (!HasComponent<FavourableAttribute>(entity))
                    {
                        // This return ends only the current entity's lambda call; the pass
                        // continues with the next disease entity.
                        return;
                    }

                    var favorableAttribute = GetComponent<FavourableAttribute>(entity).value;

                    // One save entry is written for each configured disease whose type matches the
                    // attribute, so duplicate config types produce duplicate entries.
                    for (int i = 0; i < diseasesConfigs.Length; i++)
                    {
                        // Configs of another type are skipped; an attribute that matches no config
                        // writes nothing for that disease entity.
                        if (diseasesConfigs[i].diseaseType != favorableAttribute)
                        {
                            continue;
                        }

                        // Timers are copied in buffer order, one entry per DiseaseTimer element.
                        var diseaseTimer = new NativeList<DiseaseTimerSaveData>(Allocator.TempJob);

                        for (int j = 0; j < diseaseTimerBuffer.Length; j++)
                        {
                            diseaseTimer.Add(new DiseaseTimerSaveData()
                            {
                                timer = diseaseTimerBuffer[j].value,
                            });
                        }

                        var diseaseWorkerToInfect = new NativeList<DiseaseWorkerToInfectSaveData>(Allocator.TempJob);

                        // Workers are checked one by one; the saved list keeps buffer order minus
                        // those without an ObjectId.
                        for (int j = 0; j < diseaseWorkerToInfectBuffer.Length; j++)
                        {
                            // Workers to infect are stored by their ObjectId value; entities
                            // without one are dropped.
                            if (HasComponent<ObjectId>(diseaseWorkerToInfectBuffer[j].value))
                            {
                                // ObjectId.value is stored rather than a mapping referenceId, so
                                // the worker is identified by object id alone.
                                var objId = GetComponent<ObjectId>(diseaseWorkerToInfectBuffer[j].value).value;

                                diseaseWorkerToInfect.Add(new DiseaseWorkerToInfectSaveData()
                                {
                                    value = objId,
                                });
                            }
                        }

                        // diseaseType is taken from the matching config, which equals the entity's
                        // favourable attribute.
                        nativeDiseases.Add(new DiseaseSaveData()
                        {
                            diseaseTimerSaveData = diseaseTimer.ToArray(),
                            diseaseWorkerToInfectSaveData = diseaseWorkerToInfect.ToArray(),
                            diseaseType = diseasesConfigs[i].diseaseType,
                        });
                    }
                })
                .Run();

            saveContainer.diseases = nativeDiseases.ToArray();
            nativeDiseases.Dispose();
        }
    }
}
