/*
 * Sets up a new game world: it places unique multi-object prefabs, spawns animals and creates the
 * session singletons. The Burst job picks random free cells for each spawn circle and poses a
 * prefab wrapper there. It then asks ProcessUniquePrefabChilds to turn each child into spawn data,
 * and keeps a placement only if no sizeable child fails BoundFitToMap. NewGameSpawnUniquePrefabs
 * instantiates spawn entries, snaps them to the cell grid, marks blocked cells and placements in
 * the GlobalMap, records tower prefills, and disposes the list it is given. NewGameSpawnAnimals
 * lists walkable cells in a ring around the map centre for each animal entry, queues the instances
 * through a command buffer, and frees the lists afterwards.
 */
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using ScriptableObjectDefinitions.Structs;
using System.Collections.Generic;
using Systems.GameStateSystems;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using System;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Jobs;
using Random = Unity.Mathematics.Random;

namespace Systems
{
    public partial class GameWorldLoaderSystem : SystemBase
    {
        /// <summary>
        /// Converts the children of one posed wrapper into spawn entries appended to
        /// processedObjectsInner. It returns false as soon as a sizeable child's cell bounds fail
        /// BoundFitToMap. Entries appended before such a failure stay in the list, so a caller
        /// trying again must clear it first. The defaulted map and container parameters are only
        /// forwarded to BoundFitToMap.
        /// </summary>
        private static bool ProcessUniquePrefabChilds(ref Random rnd, Entity prefabWrapper, LocalToWorld ltwParent,
            OrientationType wrapperOrientation, float cellSize,
            NativeArray<quaternion> rotations, NativeList<ScriptableObjectDefinitions.Structs.UniquePrefabSpawnData> processedObjectsInner,
            bool withFitCheck,
            EntityManager em, UniquePrefab uniquePrefabData, NativeParallelHashMap<int, Entity> prefabsMap,
            NativeParallelHashSet<int> processedListInner = default,
            NativeParallelHashMap<int, bool> unitedBlockedCells = default,
            NativeParallelHashSet<int> optionalBlockedCells = default,
            NativeParallelHashMap<int, int> tempCellMap = default,
            GlobalMap map = default, int playableMapSize = 0, int playableMapSizeHalf = 0,
            int fullMapSize = 0, int fullMapSizeHalf = 0, int nonBuildBufferSize = 0)
        {
            // A prefab's LinkedEntityGroup holds the wrapper itself as well as its children, which
            // is why the loop skips the entry equal to prefabWrapper.
            var childs = em.GetBuffer<LinkedEntityGroup>(prefabWrapper);

            for (var j = 0; j < childs.Length; j++)
            {
                var prefabChild = childs[j].Value;
                if (prefabChild == prefabWrapper)
                {
                    continue;
                }

                // The child's Translation is treated as a local offset and pushed through the
                // wrapper's LocalToWorld, so both the wrapper's position and its rotation move the
                // child.
                var childCoord = em.GetComponentData<Translation>(prefabChild);

                // find point of object is more left, right, up and down
                float2 start;
                float2 end;

                var type = UniquePrefabSpawnType.Default;
                var isTreeOrWaypoint = false;
                var isDecoration = false;

                // The world point is shifted by 0.1 on both x and z; the spawner and resource
                // branches overwrite it with the unshifted point.
                var spawnPosition = math.mul(ltwParent.Value, new float4(childCoord.Value, 1)).xz + 0.1f;
                // The child's own Orientation, when present, is added onto the wrapper's; the
                // combined value both picks the rotation and is stored in the entry.
                var orientation = wrapperOrientation;
                if (em.HasComponent<Orientation>(prefabChild))
                {
                    orientation.Add(em.GetComponentData<Orientation>(prefabChild).value);
                }

                // rotations is indexed by the orientation value, so it needs an entry for every
                // value Add can produce.
                var spawnRotation = rotations[(int)orientation];

                #region Define point left, right, up and down

                // Building, decoration and cell-placement children get a footprint: half their
                // width and length in cells times cellSize around the child's local centre, then
                // transformed to world. With cellSize 2, a 3 by 2 building has half-extents 3 and
                // 2 world units.
                if (em.HasComponent<BuildingBase>(prefabChild))
                {
                    type = UniquePrefabSpawnType.Building;
                    var buildingBase = em.GetComponentData<BuildingBase>(prefabChild);
                    var width = buildingBase.value.Value.width * cellSize / 2;
                    var length = buildingBase.value.Value.length * cellSize / 2;

                    var tl = math.mul(ltwParent.Value,
                        new float4((childCoord.Value.xz + new float2(-width, -length)).ToF3(), 1)).xz + 0.1f;
                    var br = math.mul(ltwParent.Value,
                        new float4((childCoord.Value.xz + new float2(width, length)).ToF3(), 1)).xz + 0.1f;
                    // A rotated wrapper can swap which transformed corner is smaller, so min and
                    // max rebuild a proper lower and upper corner.
                    start = math.min(tl, br);
                    end = math.max(tl, br);
                }
                else if (em.HasComponent<Decoration>(prefabChild))
                {
                    // This flag goes to BoundFitToMap together with the other fit parameters.
                    isDecoration = true;
                    
                    type = UniquePrefabSpawnType.Decoration;
                    var decoration = em.GetComponentData<Decoration>(prefabChild);
                    var width = decoration.Value.Value.width * cellSize / 2;
                    var length = decoration.Value.Value.length * cellSize / 2;

                    var tl = math.mul(ltwParent.Value,
                        new float4((childCoord.Value.xz + new float2(-width, -length)).ToF3(), 1)).xz + 0.1f;
                    var br = math.mul(ltwParent.Value,
                        new float4((childCoord.Value.xz + new float2(width, length)).ToF3(), 1)).xz + 0.1f;
                    start = math.min(tl, br);
                    end = math.max(tl, br);
                }
                else if (em.HasComponent<PlacementCellsStamp>(prefabChild))
                {
                    type = UniquePrefabSpawnType.CellPlacement;
                    // A stamp child's footprint comes from the BuildingBase of the prefab its id
                    // points to in prefabsMap, not from the stamp entity itself.
                    var objectToSpawn = prefabsMap[em.GetComponentData<PlacementCellsStamp>(prefabChild).prefab];
                    var buildingBase = em.GetComponentData<BuildingBase>(objectToSpawn);
                    var objectSize = new int2(buildingBase.value.Value.width, buildingBase.value.Value.length);
                    var width = objectSize.x * cellSize / 2;
                    var length = objectSize.y * cellSize / 2;

                    var tl = math.mul(ltwParent.Value,
                        new float4((childCoord.Value.xz + new float2(-width, -length)).ToF3(), 1)).xz + 0.1f;
                    var br = math.mul(ltwParent.Value,
                        new float4((childCoord.Value.xz + new float2(width, length)).ToF3(), 1)).xz + 0.1f;
                    start = math.min(tl, br);
                    end = math.max(tl, br);
                }
                else if (em.HasComponent<EnemySpawner>(prefabChild)) // spawner
                {
                    // Spawners and resources use the unshifted point, and their bound runs from
                    // its integer-cast coordinates to one unit further. A point (5.7, -3.2) gives
                    // (5, -3) to (6, -2), because the cast truncates toward zero.
                    spawnPosition = math.mul(ltwParent.Value, new float4(childCoord.Value, 1)).xz;
                    var tl = (int2)spawnPosition;
                    var br = tl + new int2(1, 1);

                    start = math.min(tl, br);
                    end = math.max(tl, br);
                }
                else if (em.HasComponent<PickableResource>(prefabChild)) // pickable resources
                {
                    spawnPosition = math.mul(ltwParent.Value, new float4(childCoord.Value, 1)).xz;
                    var tl = (int2)spawnPosition;
                    var br = tl + new int2(1, 1);

                    // Resources replace the table rotation with a random yaw of 0 up to 360
                    // degrees, converted to radians.
                    spawnRotation = quaternion.Euler(0, math.radians(rnd.NextFloat(360)), 0);

                    start = math.min(tl, br);
                    end = math.max(tl, br);
                }
                else if (em.HasComponent<TreeCleaner>(prefabChild))
                {
                    // Tree cleaners and waypoints get an empty bound at the origin, and their flag
                    // lets them pass even when the fit check fails; their type stays Default.
                    isTreeOrWaypoint = true;
                    start = 0;
                    end = 0;
                }
                else if (em.HasComponent<GenericWaypoint>(prefabChild))
                {
                    isTreeOrWaypoint = true;
                    start = 0;
                    end = 0;
                }
                else
                {
                    // A child with none of the listed components adds no entry and does not affect
                    // the result.
                    continue;
                }

                #endregion

                // reformat to grid
                var startCell = (int2)math.floor(start / (int)cellSize);
                // World bounds become cell coordinates by flooring after dividing by cellSize cast
                // to int. With cellSize 2, start (-3.9, 4.1) gives cell (-2, 2).
                var endCell = (int2)math.floor(end / (int)cellSize);

                // BoundFitToMap is still called for trees and waypoints; only its result is
                // ignored for them.
                if (!BoundFitToMap(startCell, endCell, playableMapSizeHalf, playableMapSize,
                        fullMapSizeHalf, fullMapSize, nonBuildBufferSize, processedListInner, unitedBlockedCells,
                        optionalBlockedCells, tempCellMap, map, withFitCheck,
                        uniquePrefabData.cellsOffsetFromOtherObstacles, isDecoration, uniquePrefabData.allowPlacementOnlyInConstructableArea) && !isTreeOrWaypoint)
                {
                    // One misfitting child rejects the whole wrapper placement.
                    return false;
                }

                // The entry keeps the child prefab entity, the world xz, the rotation, the
                // combined orientation and the type. Spawner and resource children keep type
                // Default.
                processedObjectsInner.Add(new ScriptableObjectDefinitions.Structs.UniquePrefabSpawnData()
                {
                    objectToSpawn = prefabChild,
                    spawnPosition = spawnPosition,
                    spawnRotation = spawnRotation,
                    orientation = orientation,
                    type = type
                });
            }

            // Reached when no sizeable child failed, including when the wrapper has no children
            // besides itself.
            return true;
        }

        /// <summary>
        /// Takes ownership of spawnObjects and disposes it at the end, so the caller must not touch
        /// the list afterwards. Blocked cells and placements are written into globalMap, and
        /// prefilled towers are appended to towersToFill.
        /// </summary>
        private void NewGameSpawnUniquePrefabs(NativeList<ScriptableObjectDefinitions.Structs.UniquePrefabSpawnData> spawnObjects,
            List<(Entity, MapObjectSpawn)> towersToFill, ref GlobalMap globalMap)
        {
            // Component writes are queued and played back after the loop. Instantiation and Parent
            // removal go through EntityManager at once, so the new entity's data can be read
            // straight away.
            var ecb = new EntityCommandBuffer(Allocator.TempJob);

            for (var index = 0; index < spawnObjects.Length; index++)
            {
                var objInfo = spawnObjects[index];

                var position = objInfo.spawnPosition.ToF3();
                var rotation = objInfo.spawnRotation;
                var spawnedObject = Entity.Null;
                // Cell-placement entries leave spawnedObject as Entity.Null; that case records
                // only map data.
                if (objInfo.type != UniquePrefabSpawnType.CellPlacement)
                {
                    // spawn object
                    spawnedObject = EntityManager.Instantiate(objInfo.objectToSpawn);
                    // Dropping Parent and LocalToParent detaches the instance from its wrapper
                    // hierarchy, so the Translation and Rotation written below act as world
                    // values.
                    if (EntityManager.HasComponent<Parent>(spawnedObject))
                    {
                        EntityManager.RemoveComponent<Parent>(spawnedObject);
                        if (EntityManager.HasComponent<LocalToParent>(spawnedObject))
                        {
                            EntityManager.RemoveComponent<LocalToParent>(spawnedObject);
                        }
                    }

                    // Orientation is set directly here; the Building and Decoration cases also
                    // queue the same value.
                    if (EntityManager.HasComponent<Orientation>(spawnedObject))
                    {
                        EntityManager.SetComponentData(spawnedObject, new Orientation()
                        {
                            value = objInfo.orientation
                        });
                    }
                }

                switch (objInfo.type)
                {
                    // Default entries keep the exact position and rotation derived from the
                    // wrapper. LocalToWorld is set to the same TRS, so the matrix agrees with
                    // them.
                    case UniquePrefabSpawnType.Default:
                        ecb.SetComponent(spawnedObject, new Translation { Value = position });
                        ecb.SetComponent(spawnedObject, new Rotation { Value = rotation });
                        ecb.SetComponent(spawnedObject,
                            new LocalToWorld { Value = float4x4.TRS(position, rotation, 1f) });
                        break;
                    case UniquePrefabSpawnType.Building:
                        var buildingBase = EntityManager.GetComponentData<BuildingBase>(spawnedObject);

                        // StickToCellGrid moves position onto the grid for this footprint and
                        // orientation. The snapped value then drives the blocked-cell marking and
                        // every component written below.
                        globalMap.StickToCellGrid(ref position, buildingBase.value.Value.width,
                            buildingBase.value.Value.length, objInfo.orientation);

                        globalMap.AddBlockCellsMap(position, buildingBase.value.Value.width,
                            buildingBase.value.Value.length, objInfo.orientation);

                        ecb.SetComponent(spawnedObject, new Translation { Value = position });
                        ecb.SetComponent(spawnedObject, new Orientation { value = objInfo.orientation });
                        // Buildings take their rotation from Constants.Rotations by orientation
                        // rather than the stored spawnRotation.
                        ecb.SetComponent(spawnedObject,
                            new Rotation { Value = Constants.Rotations[(int)objInfo.orientation] });
                        ecb.SetComponent(spawnedObject,
                            new LocalToWorld
                            {
                                Value = float4x4.TRS(position, Constants.Rotations[(int)objInfo.orientation], 1f)
                            });

                        // place towers
                        if (EntityManager.HasComponent<TowerPlace>(spawnedObject))
                        {
                            // The tower place reference is initialised through the command buffer,
                            // with a flag telling whether the building has SectionBuilding.
                            TowerPlacesUtility.InitializePlaceReference(ecb, spawnedObject,
                                EntityManager.HasComponent<SectionBuilding>(spawnedObject));
                            var tempTowerPlace = EntityManager.GetComponentData<TowerPlace>(spawnedObject);

                            ref var towerPlaceBase = ref tempTowerPlace.Blob.Value;

                            // A tower is queued for prefill only when prefill is on and both the
                            // prefab id and the count are positive; zero values skip it.
                            if (towerPlaceBase.prefill && towerPlaceBase.prefabToFill > 0 &&
                                towerPlaceBase.countToFill > 0)
                            {
                                // The queued entry pairs the building's own ObjectId, orientation
                                // and snapped xz with the tower's prefill count and prefab id.
                                towersToFill.Add((spawnedObject, new MapObjectSpawn
                                {
                                    countOnTower = towerPlaceBase.countToFill,
                                    objectIdOnTower = towerPlaceBase.prefabToFill,
                                    placement = new MapObjectPlacement
                                    {
                                        objectId = EntityManager.GetComponentData<ObjectId>(spawnedObject).value,
                                        orientation = objInfo.orientation,
                                        position = position.xz
                                    }
                                }));
                            }
                        }

                        // Bounds are computed from the snapped position and orientation, with half
                        // the configured cell size.
                        UtilityMethods.PrecomputeBuildingBounds(spawnedObject, position,
                            Constants.Rotations[(int)objInfo.orientation],
                            _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize / 2f,
                            EntityManager);
                        
                        // The command buffer is passed by ref, so any commands this records are
                        // played back together with the rest.
                        UtilityMethods.PrecomputeProjectileObstacles(EntityManager, spawnedObject, position,
                            Constants.Rotations[(int)objInfo.orientation], ref ecb, false);
                                                      
                        break;
                    case UniquePrefabSpawnType.Decoration:
                        var decoration = EntityManager.GetComponentData<Decoration>(spawnedObject);
                        
                        globalMap.StickToCellGrid(ref position, decoration.Value.Value.width,
                            decoration.Value.Value.length, objInfo.orientation);
                        
                        // Decorations block construction cells only when their definition sets
                        // blockConstruction, but they always get projectile obstacles.
                        if (decoration.Value.Value.blockConstruction)
                        {
                            globalMap.AddBlockCellsMap(position, decoration.Value.Value.width,
                                decoration.Value.Value.length, objInfo.orientation);   
                        }
                        
                        UtilityMethods.PrecomputeProjectileObstacles(EntityManager, spawnedObject, position,
                            Constants.Rotations[(int)objInfo.orientation], ref ecb, false);

                        ecb.SetComponent(spawnedObject, new Translation { Value = position });
                        ecb.SetComponent(spawnedObject,
                            new Rotation { Value = Constants.Rotations[(int)objInfo.orientation] });
                        ecb.SetComponent(spawnedObject, new Orientation { value = objInfo.orientation });
                        break;
                    case UniquePrefabSpawnType.CellPlacement:
                        // define object size
                        var cellStamp = EntityManager.GetComponentData<PlacementCellsStamp>(objInfo.objectToSpawn);
                        var objectPrefab = _prefabsMap[cellStamp.prefab];
                        var placingObjectBase = EntityManager.GetComponentData<BuildingBase>(objectPrefab);
                        var placingObjectSize = placingObjectBase.value.Value;

                        globalMap.StickToCellGrid(ref position,
                            placingObjectSize.width, placingObjectSize.length, objInfo.orientation);

                        // A quarter turn swaps the footprint's extents, so Left and Right exchange
                        // width and length; a 3 by 2 object turned Right gets aabbSize (2, 3).
                        var aabbSize = new int2(placingObjectSize.width, placingObjectSize.length);
                        switch (objInfo.orientation)
                        {
                            case OrientationType.Right:
                            case OrientationType.Left:
                                aabbSize.x = placingObjectSize.length;
                                aabbSize.y = placingObjectSize.width;
                                break;
                        }

                        // store placed objects with indexes
                        var objectPlacement = new MapObjectPlacement
                        {
                            orientation = objInfo.orientation,
                            position = position.xz,
                            objectId = EntityManager.GetComponentData<ObjectId>(objectPrefab).value,
                            aabbSize = aabbSize
                        };
                        // The same placement goes into the live map and into the data stored for
                        // saving.
                        globalMap.AddPlacement(objectPlacement);
                        globalMap.StorePlacementForSave(objectPlacement);
                        break;
                    default:
                        // Any other type value stops spawning with an exception.
                        throw new NotImplementedException(
                            $"Prefab spawn type processing logic for {objInfo.type} not implemented!");
                }
            }

            // Playback runs once, after every entry is handled; then the buffer and the input list
            // are disposed.
            ecb.Playback(EntityManager);
            ecb.Dispose();
            spawnObjects.Dispose();
        }

        /// <summary>
        /// Each singleton entity is created before SetSingleton, which needs exactly one matching
        /// entity to exist. Resource counters start from playerInitialDataConfig, and the friendly
        /// and enemy maps become shared containers.
        /// </summary>
        private void NewGameInitializeSingletons(ref GlobalMap result, ref GlobalMap additionalEnemyMap)
        {
            #region Setting up singletons

            EntityManager.CreateEntity(typeof(CurrentSessionTimeSingleton));
            // Time starts at zero, with both the current and the last speed set to the first
            // speed.
            SetSingleton(new CurrentSessionTimeSingleton
            {
                elapsedTime = 0f,
                timeSpeed = TimeSpeed.FirstSpeed,
                lastTimeSpeed = TimeSpeed.FirstSpeed
            });

            EntityManager.CreateEntity(typeof(PopulationTickSingleton));
            SetSingleton(new PopulationTickSingleton());

            EntityManager.CreateEntity(typeof(FoodConsumingTickSingleton));
            SetSingleton(new FoodConsumingTickSingleton
            {
                tickTime = _currentSettings.missionDifficultyConfiguration.citizensLifecycleConfig.foodConsumingTick
            });

            EntityManager.CreateEntity(typeof(CurrentFood));
            // Each resource counter starts at its configured initial value, with the other two
            // CurrentResources arguments zero; the same pattern repeats for every resource below.
            SetSingleton(new CurrentFood
            {
                valueContainer = new CurrentResources(_currentSettings
                    .missionDifficultyConfiguration.playerInitialDataConfig.food, 0, 0)
            });

            EntityManager.CreateEntity(typeof(CurrentMoney));
            SetSingleton(new CurrentMoney
            {
                // PLAYER PRINT CONFIG SETTING FOR STARTING MONEY.
                valueContainer = new CurrentResources(_currentSettings
                    .missionDifficultyConfiguration.playerInitialDataConfig.money, 0, 0)
            });

            EntityManager.CreateEntity(typeof(CurrentWood));
            SetSingleton(new CurrentWood
            {
                valueContainer = new CurrentResources(_currentSettings
                    .missionDifficultyConfiguration.playerInitialDataConfig.wood, 0, 0)
            });

            EntityManager.CreateEntity(typeof(CurrentStone));
            SetSingleton(new CurrentStone
            {
                valueContainer = new CurrentResources(_currentSettings
                    .missionDifficultyConfiguration.playerInitialDataConfig.stone, 0, 0)
            });

            EntityManager.CreateEntity(typeof(CurrentIron));
            SetSingleton(new CurrentIron
            {
                valueContainer = new CurrentResources(_currentSettings
                    .missionDifficultyConfiguration.playerInitialDataConfig.iron, 0, 0)
            });
            
            EntityManager.CreateEntity(typeof(CurrentSouls));
            SetSingleton(new CurrentSouls
            {
                valueContainer = new CurrentResources(_currentSettings
                    .missionDifficultyConfiguration.playerInitialDataConfig.souls, 0, 0)
            });
            
            EntityManager.CreateEntity(typeof(CustomResourceSingleton));
            SetSingleton(new CustomResourceSingleton
            {
                value = _currentSettings
                    .missionDifficultyConfiguration.playerInitialDataConfig.customResource
            });
            
            EntityManager.CreateEntity(typeof(CurrentBones));
            SetSingleton(new CurrentBones
            {
                valueContainer = new CurrentResources(_currentSettings
                    .missionDifficultyConfiguration.playerInitialDataConfig.bones, 0, 0)
            });
            EntityManager.CreateEntity(typeof(CurrentSpirit));
            SetSingleton(new CurrentSpirit
            {
                valueContainer = new CurrentResources(_currentSettings
                    .missionDifficultyConfiguration.playerInitialDataConfig.spirit, 0, 0)
            });

            // These singletons get only their default component values.
            EntityManager.CreateEntity(typeof(KilledEnemiesCounterSingleton));

            EntityManager.CreateEntity(typeof(ConstructionQueueBuffer));
            EntityManager.CreateEntity(typeof(GlobalRepairSingleton));

            EntityManager.CreateEntity(typeof(WorkersDistributionPriority));
            // The buffer from AddBuffer is filled at once, before the next structural change could
            // invalidate it. Its order follows initialWorkersDistributionPriority entry by entry.
            var priorityBuffer =
                EntityManager.AddBuffer<WorkersPriorityBuffer>(GetSingletonEntity<WorkersDistributionPriority>());
            for (var i = 0; i < _currentSettings.globalSettings.data.initialWorkersDistributionPriority.Length; i++)
            {
                priorityBuffer.Add(new WorkersPriorityBuffer
                {
                    Type = _currentSettings.globalSettings.data.initialWorkersDistributionPriority[i]
                });
            }

            // The GlobalMap values are handed to two shared-container singletons, one friendly and
            // one enemy.
            SharedNativeContainersUtility.CreateSharedContainer<GlobalMap, GlobalMapFriendlySingleton>(
                EntityManager, result);
            SharedNativeContainersUtility.CreateSharedContainer<GlobalMap, GlobalMapEnemySingleton>(EntityManager,
                additionalEnemyMap);
            
            PermanentModifiersSingleton.Initialize(this, _currentSettings);

            // Cache containers are sized from the friendly map's playable real size and cell size,
            // with the army formation factor passed along.
            SharedContainersSystem.InitializeCacheSharedContainers(this, result.PlayableMapRealSize, result.CellSize,
                1, _currentSettings.globalSettings.data.armyMoveSettings.formationFactor);
            ResearchContainerSingleton.Instantiate(this, _prefabsMap, _currentSettings);
            ResearchContainerSingleton.NewGameInitialize(this, _prefabsMap, _currentSettings);
            FormationEnvironmentSingleton.Instantiate(this, _currentSettings);
            FormationEnvironmentSingleton.NewGameInitialize(this, _prefabsMap, _currentSettings);

            ManaCounterSingleton.Instantiate(this, _prefabsMap);

            // formationArrow for slot
            var formationArrow = EntityManager.Instantiate(_prefabsMap[_currentSettings.globalSettings.data.formationDirectionArrow]);
            EntityManager.AddComponent<FormationArrowData>(formationArrow);
            EntityManager.AddComponent<FormationViewMainColor>(formationArrow);
            EntityManager.AddComponent<FormationViewBackColor>(formationArrow);

            // The init game state starts once the maps and singletons above exist.
            World.GetExistingSystem<GameStateUpdateHandler>().StartInitState();

            // The camera singleton gets four slots, all marked uninitialised.
            var cameraSlots = EntityManager.CreateEntity(typeof(CameraSingleton));
            var cameraBuffer = EntityManager.AddBuffer<CameraSlot>(cameraSlots);
            cameraBuffer.Add(new CameraSlot { isInitialized = false });
            cameraBuffer.Add(new CameraSlot { isInitialized = false });
            cameraBuffer.Add(new CameraSlot { isInitialized = false });
            cameraBuffer.Add(new CameraSlot { isInitialized = false });
     
            // The merge-check request is a bare entity carrying only the SectionMergeCheckRequest
            // component.
            var sectionMergeRequestEntity = EntityManager.CreateEntity();
            EntityManager.AddComponent<SectionMergeCheckRequest>(sectionMergeRequestEntity);
            #endregion
        }

        /// <summary>
        /// Does nothing unless an animals config exists and lists at least one entry.
        /// </summary>
        private void NewGameSpawnAnimals(GlobalMap globalMap)
        {
            if (_currentSettings.missionDifficultyConfiguration.animalsConfig && _currentSettings
                    .missionDifficultyConfiguration.animalsConfig.animals != null &&
                _currentSettings.missionDifficultyConfiguration.animalsConfig.animals.Length > 0)
            {
                // Define job variables
                var ecb = new EntityCommandBuffer(Allocator.TempJob);
                // Animal entries are copied into a TempJob array for the static helpers;
                // FreeAnimalsDataJob disposes it.
                var animals = new NativeArray<AnimalSpawn>(_currentSettings
                        .missionDifficultyConfiguration.animalsConfig.animals,
                    Allocator.TempJob);
                // The seed index comes from UnityEngine.Random.Range(1, 1000), whose integer upper
                // bound is exclusive, so it lies between 1 and 999.
                var rnd = Random.CreateFromIndex((uint)UnityEngine.Random.Range(1, 1000));
                var cellSize = _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize;
                var cellSized2 = _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize / 2f;
                var playableCells = _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.playableMapSize;
                // playableMapSize is half the playable extent in world units and moves cell
                // centres so that the map centre is the origin. With 100 cells of size 2 it is
                // 100, and column 0's centre is 1 - 100 = -99.
                var playableMapSize = playableCells * cellSize / 2f;
                // Each animal index maps to its own list of candidate positions.
                var pathMap = new NativeParallelHashMap<int, UnsafeList<float2>>(animals.Length, Allocator.TempJob);
                var prefabsMap = _prefabsMap;

                #region Burst non job version
                // The helpers run directly on the main thread in a fixed order: build the lists,
                // queue instantiations, play them back, then free the lists.
                AnimalInstantiateJob(ref globalMap, ref animals, ref cellSize, ref cellSized2, ref playableCells,
                    ref playableMapSize, ref pathMap);
                AnimalSpawningJob(ref ecb, ref animals, ref rnd, ref playableMapSize,
                    ref pathMap, ref prefabsMap);
                ecb.Playback(EntityManager);
                ecb.Dispose();

                FreeAnimalsDataJob(ref animals, ref pathMap);
                #endregion
            }
        }

        /// <summary>
        /// The initial objects' form: the pass hands its towers list where the placement job hands
        /// the cell size. A unique prefab's towers join that list when its children are spawned
        /// (NewGameSpawnUniquePrefabs, from their TowerPlace prefill), so the children are collected
        /// over the mission's cells.
        /// </summary>
        private bool ProcessUniquePrefabChilds(ref Random rnd, Entity prefabWrapper, LocalToWorld ltwParent,
            OrientationType wrapperOrientation, List<(Entity tower, MapObjectSpawn initialMapObject)> towersToFill,
            NativeArray<quaternion> rotations, NativeList<UniquePrefabSpawnData> processedObjectsInner, bool withFitCheck,
            EntityManager em, UniquePrefab uniquePrefabData, NativeParallelHashMap<int, Entity> prefabsMap,
            NativeParallelHashSet<int> processedListInner, NativeParallelHashMap<int, bool> unitedBlockedCells,
            NativeParallelHashSet<int> optionalBlockedCells, NativeParallelHashMap<int, int> tempCellMap, GlobalMap map,
            int playableMapSize, int playableMapSizeHalf, int fullMapSize, int fullMapSizeHalf, int nonBuildBufferSize) =>
            ProcessUniquePrefabChilds(ref rnd, prefabWrapper, ltwParent, wrapperOrientation,
                _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize, rotations, processedObjectsInner,
                withFitCheck, em, uniquePrefabData, prefabsMap, processedListInner, unitedBlockedCells, optionalBlockedCells,
                tempCellMap, map, playableMapSize, playableMapSizeHalf, fullMapSize, fullMapSizeHalf, nonBuildBufferSize);

        /// <summary>
        /// Unique-prefab placement: for every spawn circle, each of its prefabs is placed a random
        /// number of times (its countOnMapRange) on random free cells of that circle, as listed by
        /// LambdaJob_0. A placement is kept only when every child of the wrapper fits the map; the
        /// children of the kept placements are collected in processedObjectsOuter.
        /// </summary>
        [BurstCompile]
        private struct GameWorldLoaderSystem_LambdaJob_1_Job : IJob
        {
            /// <summary>
            /// Random cells tried for each copy; when none fits within this many tries, that copy
            /// is dropped and the loop moves on.
            /// </summary>
            private const int MaxPlacementAttempts = 100;

            /// <summary>
            /// Passed to BoundFitToMap as its optional blocked-cell set.
            /// </summary>
            public NativeParallelHashSet<int> optionalBlockedCells;
            public float cellSize;
            /// <summary>
            /// Row width of the playable grid, used to split a cell index into row and column.
            /// </summary>
            public int playableMapSize;
            public int playableMapHalfSize;
            public int mapSize;
            public int mapHalfSize;
            public int biomeBufferZone;
            public Random random;
            /// <summary>
            /// cellCenter and cellCenterOffset turn a row and column into a world position, as
            /// shown in the placement loop.
            /// </summary>
            public float cellCenter;
            public float cellCenterOffset;
            /// <summary>
            /// Maps a prefab id to its wrapper entity; also passed on as the prefab lookup for
            /// stamp children.
            /// </summary>
            public NativeParallelHashMap<int, Entity> factoryHandleMap;
            public GlobalMap globalMap;
            public EntityManager entityManager;
            /// <summary>
            /// For each circle, a map whose keys are that circle's free cells.
            /// </summary>
            public NativeParallelHashMap<int, UnsafeParallelHashMap<int, int>> Group_Circle_CellMap;
            /// <summary>
            /// For each circle, the unique prefabs to place there.
            /// </summary>
            public NativeParallelHashMap<int, UnsafeList<UniquePrefabData>> Group_Circle_Prefabs;
            /// <summary>
            /// Only its length is read here, as the number of circles to visit.
            /// </summary>
            public NativeList<float4> Group_Circle_RangeEndX1Y1X2Y2;
            /// <summary>
            /// Passed to BoundFitToMap as its united blocked-cell map.
            /// </summary>
            public NativeParallelHashMap<int, bool> murkyfoots;
            /// <summary>
            /// Rotation per orientation value, used for wrappers and children alike.
            /// </summary>
            public NativeArray<quaternion> rotations;
            public NativeParallelHashSet<int> optionalBlockedCellsToAdd;
            /// <summary>
            /// Scratch list for one attempt's children.
            /// </summary>
            public NativeList<UniquePrefabSpawnData> processedObjects;
            /// <summary>
            /// Collects the children of every accepted placement.
            /// </summary>
            public NativeList<UniquePrefabSpawnData> processedObjectsOuter;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody()
            {
                // Circles are numbered by index, and a circle with no entry in
                // Group_Circle_Prefabs is skipped.
                for (int circle = 0; circle < Group_Circle_RangeEndX1Y1X2Y2.Length; circle++)
                {
                    if (!Group_Circle_Prefabs.ContainsKey(circle))
                    {
                        continue;
                    }

                    // Keys and values are both the playable map cell index (row * size + col).
                    NativeArray<int> freeCells = Group_Circle_CellMap[circle].GetKeyArray(Allocator.Temp);
                    UnsafeList<UniquePrefabData> prefabs = Group_Circle_Prefabs[circle];

                    // freeCells stays the same for the whole circle, since accepted placements do
                    // not remove cells from it, so the length check only skips circles that have
                    // no free cells.
                    for (int p = 0; p < prefabs.Length && freeCells.Length > 0; p++)
                    {
                        UniquePrefabData prefabData = prefabs[p];
                        Entity wrapper = factoryHandleMap[prefabData.prefab];
                        UniquePrefab uniquePrefab = entityManager.GetComponentData<UniquePrefab>(wrapper);
                        // NextInt's upper bound is exclusive, so the added 1 makes countOnMapRange
                        // inclusive: a range (2, 4) yields 2, 3 or 4 copies.
                        int count = random.NextInt(prefabData.countOnMapRange.x, prefabData.countOnMapRange.y + 1);

                        for (int n = 0; n < count; n++)
                        {
                            for (int attempt = 0; attempt < MaxPlacementAttempts; attempt++)
                            {
                                // A cell index splits by the playable width: with width 50, index
                                // 123 is row 2, column 23. Each axis then becomes cellCenterOffset
                                // plus index times cellSize minus cellCenter.
                                int cell = freeCells[random.NextInt(freeCells.Length)];
                                int row = cell / playableMapSize;
                                int col = cell % playableMapSize;
                                float3 position = new float3(cellCenterOffset + col * cellSize - cellCenter, 0f,
                                    cellCenterOffset + row * cellSize - cellCenter);

                                // With randomizeWrapperRotation set, one of the orientation values
                                // 0 to 3 is drawn; otherwise the wrapper faces Top.
                                var orientation = uniquePrefab.randomizeWrapperRotation
                                    ? (OrientationType)random.NextInt(4)
                                    : OrientationType.Top;

                                // The wrapper is snapped using its cellsSize and orientation
                                // before its children are transformed from it.
                                globalMap.StickToCellGrid(ref position, uniquePrefab.cellsSize.x, uniquePrefab.cellsSize.y, orientation);

                                // Unit scale keeps child offsets in world units.
                                LocalToWorld localToWorld = new LocalToWorld
                                {
                                    Value = float4x4.TRS(position, rotations[(int)orientation], new float3(1.0f))
                                };

                                // A rejected attempt can leave some children in the list, so it is
                                // emptied before every try.
                                processedObjects.Clear();
                                // Cells taken by kept placements gather in optionalBlockedCellsToAdd,
                                // so later placements do not overlap them.
                                if (ProcessUniquePrefabChilds(ref random, wrapper, localToWorld, orientation, cellSize, rotations, processedObjects,
                                        true, entityManager, uniquePrefab, factoryHandleMap, optionalBlockedCellsToAdd, murkyfoots, optionalBlockedCells,
                                        default, globalMap, playableMapSize, playableMapHalfSize, mapSize, mapHalfSize, biomeBufferZone))
                                {
                                    // Only a fully accepted wrapper's children are copied out, and
                                    // the break ends the attempts for this copy.
                                    processedObjectsOuter.AddRange(processedObjects.AsArray());
                                    break;
                                }
                            }
                        }
                    }

                    // Clears the scratch list and frees the circle's Temp key array before the
                    // next circle.
                    processedObjects.Clear();
                    freeCells.Dispose();
                }
            }

            public void Execute()
            {
                // The whole placement runs single-threaded inside one IJob.
                OriginalLambdaBody();
            }
        }

        /// <summary>
        /// Lists, for each animal spawn entry, the centres of the walkable playable cells whose
        /// distance from the map centre lies between its min and max spawn radius.
        /// </summary>
        private static void AnimalInstantiateJob(ref GlobalMap globalMap, ref NativeArray<AnimalSpawn> animals, ref int cellSize,
            ref float cellSized2, ref int playableCells, ref float playableMapSize, ref NativeParallelHashMap<int, UnsafeList<float2>> pathMap)
        {
            // Each entry scans the whole playable grid, so the work grows with the number of
            // entries times playableCells squared.
            for (int i = 0; i < animals.Length; i++)
            {
                // Each list is a TempJob allocation owned through pathMap until FreeAnimalsDataJob
                // disposes it.
                var positions = new UnsafeList<float2>(16, Allocator.TempJob);
                // Squared radii avoid a square root, and the ring bounds are inclusive. With radii
                // 10 and 30, a centre at (12, 5) has distance squared 169 and is kept.
                float minRadiusSq = animals[i].minSpawnRadius * animals[i].minSpawnRadius;
                float maxRadiusSq = animals[i].maxSpawnRadius * animals[i].maxSpawnRadius;

                for (int row = 0; row < playableCells; row++)
                {
                    for (int col = 0; col < playableCells; col++)
                    {
                        // Cell centres sit half a cell in, shifted by half the playable extent so
                        // that the map centre is the origin.
                        var position = new float2(cellSized2 + col * cellSize - playableMapSize, cellSized2 + row * cellSize - playableMapSize);
                        float distanceSq = math.lengthsq(position);

                        if (distanceSq < minRadiusSq || distanceSq > maxRadiusSq)
                        {
                            continue;
                        }

                        // A cell qualifies only if every bit of the Walkable flag is set in the
                        // full map.
                        if (!globalMap.GetFullMapCellValueByPos(position).IsAllBitSet(GlobalMapCellFlags.Walkable))
                        {
                            continue;
                        }

                        positions.Add(position);
                    }
                }

                // Every index gets a list, even an empty one, so AnimalSpawningJob can look up
                // each entry.
                pathMap.Add(i, positions);
            }
        }

        /// <summary>
        /// Instantiates each entry's count of animals on random cells of its list, turned to a
        /// random heading.
        /// </summary>
        private static void AnimalSpawningJob(ref EntityCommandBuffer ecb, ref NativeArray<AnimalSpawn> animals, ref Random rnd,
            ref float playableMapSize, ref NativeParallelHashMap<int, UnsafeList<float2>> pathMap, ref NativeParallelHashMap<int, Entity> prefabsMap)
        {
            for (int i = 0; i < animals.Length; i++)
            {
                var positions = pathMap[i];

                // Entries with no candidate cell, or whose prefab id is missing from the map,
                // spawn nothing.
                if (positions.Length == 0 || !prefabsMap.ContainsKey(animals[i].prefabId))
                {
                    continue;
                }

                for (int n = 0; n < animals[i].count; n++)
                {
                    // Animals are created through the command buffer and appear only at playback.
                    // Each position is drawn independently, so several animals can share one cell
                    // centre.
                    var animal = ecb.Instantiate(prefabsMap[animals[i].prefabId]);
                    ecb.SetComponent(animal, new Translation { Value = positions[rnd.NextInt(positions.Length)].ToF3() });
                    // The heading is a random yaw from 0 up to 2π radians.
                    ecb.SetComponent(animal, new Rotation { Value = quaternion.RotateY(rnd.NextFloat(2f * math.PI)) });
                }
            }
        }

        /// <summary>
        /// Disposes each per-entry list, then the map and the animal array; the ContainsKey check
        /// skips indices that never got a list.
        /// </summary>
        private static void FreeAnimalsDataJob(ref NativeArray<AnimalSpawn> animals, ref NativeParallelHashMap<int, UnsafeList<float2>> pathMap)
        {
            for (int i = 0; i < animals.Length; i++)
            {
                if (pathMap.ContainsKey(i))
                {
                    pathMap[i].Dispose();
                }
            }

            pathMap.Dispose();
            animals.Dispose();
        }
    }
}
