/*
 * Sets up the starting world for a session and branches on whether the settings describe a new
 * game or a loaded save. For a loaded save, StartLoadInstantiation rebuilds the friendly and enemy
 * global maps from saved cell data. It then starts an asynchronous environment spawn whose result
 * is queued in _prefabsSpawnHandler. ProcessInstantiation is polled and moves the load state to
 * obstacle processing only once both the new-game and the load steps report completion. The
 * new-game step waits for a queued spawn result, then places configured map objects and generated
 * unique prefabs, fills towers with units, initializes singletons, and spawns the army and
 * animals.
 */
using System.Collections.Generic;
using System.Linq;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using Systems.GameStateSystems;
using Systems.WorldLoading;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.NativeContainers;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems
{
    public partial class GameWorldLoaderSystem : SystemBase
    {
        private void StartLoadInstantiation()
        {
            // Only loaded saves are prepared here; for a new game the method does nothing.
            if (_currentSettings.isNewGame)
            {
                return;
            }
            DNOLogger.Log($"Loading started with seed: {_loadData.LoadedData.mapSeed} save version:{_loadData.LoadedData.saveVersion}");
            
            // Both maps get the same width, cell size and playable size from the mission's map
            // generator. They are allocated Persistent, so they outlive this call.
            _globalMap      = new GlobalMap(_currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.mapWidth, _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize, 
                              _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.playableMapSize, Allocator.Persistent);
            _globalMapEnemy = new GlobalMap(_currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.mapWidth, _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize, 
                              _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.playableMapSize, Allocator.Persistent);
            
            // Saves below version 4 have the infinite iron, infinite stone and empty-source flags
            // cleared from their cells before the maps are filled.
            if (_loadData.LoadedData.saveVersion < 4)
            {
                for (int i = 0; i < _loadData.LoadedData.biomMapFriendly.Length; i++)
                {
                    // Any one of the three flags being fully set is enough to trigger clearing of
                    // all three.
                    if (_loadData.LoadedData.biomMapFriendly[i].IsAllBitSet(EnumsStorage.GlobalMapCellFlags.InfiniteIronResource) ||
                        _loadData.LoadedData.biomMapFriendly[i].IsAllBitSet(EnumsStorage.GlobalMapCellFlags.InfiniteStoneResource) ||
                        _loadData.LoadedData.biomMapFriendly[i].IsAllBitSet(EnumsStorage.GlobalMapCellFlags.EmptySource))
                    {
                        // The stripped friendly value is written to both the friendly and the
                        // enemy array, so for each matching cell the enemy map ends up identical
                        // to the friendly one.
                        var invertedMapValue = _loadData.LoadedData.biomMapFriendly[i];
                        invertedMapValue.UnsetBit(EnumsStorage.GlobalMapCellFlags.InfiniteIronResource);
                        invertedMapValue.UnsetBit(EnumsStorage.GlobalMapCellFlags.InfiniteStoneResource);
                        invertedMapValue.UnsetBit(EnumsStorage.GlobalMapCellFlags.EmptySource);
                        _loadData.LoadedData.biomMapFriendly[i] = invertedMapValue;
                        _loadData.LoadedData.biomMapEnemy[i] = invertedMapValue;
                    }
                }
            }
            // The copy runs after the stripping loop, so the maps receive the cleaned cell values.
            _globalMap.CopyFrom(_loadData.LoadedData.biomMapFriendly);
            _globalMapEnemy.CopyFrom(_loadData.LoadedData.biomMapEnemy);
            // Shoreline SDF and cursed ground are optional in the save data and are applied only
            // to the friendly map when present.
            if (_loadData.LoadedData.shorelineSDF != null)
            {
                _globalMap.SetSDFMap(_loadData.LoadedData.shorelineSDF);
            }
            if (_loadData.LoadedData.cursedGround != null)
            {
                _globalMap.SetCursedGround(_loadData.LoadedData.cursedGround);
            }
            
            // Spawn environment but with trees colliders
            EnvironmentSpawner.StartSpawnCalculationAsync(EntityManager, _currentSettings, _globalMap, _prefabsMap, true, _loadData.LoadedData.saveVersion < 4, (prefabsSpawnResult) =>
            {
                // The callback only enqueues the result; it is dequeued on a later update rather
                // than processed here.
                _prefabsSpawnHandler.Enqueue(prefabsSpawnResult);
            });
            
        }

        /// <summary>
        /// Called repeatedly while loading. Because &amp;&amp; short-circuits,
        /// LoadGameContentInstantiation is not called while the new-game step still returns false,
        /// and the state stays unchanged until both return true.
        /// </summary>
        private void ProcessInstantiation()
        {
            if (NewGameContentInstantiation() &&
                LoadGameContentInstantiation())
            {
                _worldLoadState = WorldLoadState.ObstaclesProcessing;
            }
        }

        private bool NewGameContentInstantiation()
        {
            // Loaded saves report done immediately, so the load step alone decides when
            // instantiation is finished.
            if (!_currentSettings.isNewGame)
            {
                return true; 
            }

            // Returns false until the asynchronous environment spawn has queued a result, so the
            // caller retries on its next update. Once a result is available, all setup below runs
            // in this single call.
            if (_prefabsSpawnHandler.Count == 0)
            {
                return false;
            }
            
            GameState.SandboxAttackSet = UI.Sandbox.SandboxAttackSet.Empty;
            // The exclusive entity transaction has to end before the EntityManager is used
            // directly on the main thread in the steps below.
            EntityManager.EndExclusiveEntityTransaction();

            // Only one spawn result is taken from the queue per call.
            List<PrefabSpawnData> prefabsSpawnResult = _prefabsSpawnHandler.Dequeue();
            EnvironmentSpawner.ProcessEnvironmentSpawn(EntityManager, _currentSettings, _globalMap, _prefabsMap, prefabsSpawnResult);
            var unitSpawnUtility = UnitSpawnUtility.MainThread.Init(_prefabsMap, _currentSettings);
            
            // Map objects and unique prefabs are placed before the settings singleton is written
            // and before transforms are updated.
            NewGamePrepareMapObjectsAndPlacements(ref _globalMap, unitSpawnUtility);

            // The settings singleton receives the current _currentSettings value after object
            // placement.
            EntityManager.SetComponentData(GetSingletonEntity<CurrentSettingsSingleton>(), _currentSettings);

            // A manual transform update computes world transforms for the entities spawned above,
            // so the singleton initialization that follows sees their positions.
            World.GetOrCreateSystem<TransformSystemGroup>().Update();

            // Building affectors calculation need calculated tree positions
            NewGameInitializeSingletons(ref _globalMap, ref _globalMapEnemy);
            
            // Tree cleanup runs after singleton initialization; Init is called before its manual
            // Update.
            var treeCleanupSystem = World.GetOrCreateSystem<TreeCleanupSystem>();
            treeCleanupSystem.Init();
            treeCleanupSystem.Update();

            SetGlobalShaderProperties();

            // The army reuses the same unitSpawnUtility that tower units were spawned with.
            NewGameSpawnPlayerArmy(unitSpawnUtility);
            
            NewGameSpawnAnimals(_globalMap);

            InitializeMissionEvents();
            return true;
        }

        private void NewGamePrepareMapObjectsAndPlacements(ref GlobalMap result, UnitSpawnUtility.MainThread unitSpawnUtility)
        {
            // Towers collected by both spawn passes land in this one list, which is consumed only
            // after both passes, so each collected tower is filled once.
            List<(Entity tower, MapObjectSpawn initialMapObject)> towersToFill = new List<(Entity tower, MapObjectSpawn initialMapObject)>();
            // The first pass places the configured initial map objects and creates
            // optionalBlockedCells, which the second pass reads.
            NewGameSpawnInitialObjects(ref result, out var optionalBlockedCells, towersToFill, out var processedObjectsOuterOut);
            NewGameSpawnUniquePrefabs(processedObjectsOuterOut, towersToFill, ref result);
            
            // The second pass generates unique prefabs using the blocked cells from the first
            // pass. Its out list replaces the first pass's list in processedObjectsOuterOut.
            NewGamePrepareSpawnUniquePrefabs(ref result, optionalBlockedCells, out processedObjectsOuterOut);
            NewGameSpawnUniquePrefabs(processedObjectsOuterOut, towersToFill, ref result);


            NewGameSpawnInitialUnitsOnTower(towersToFill, unitSpawnUtility);

            // Placements are prepared only after every object from both passes has been placed on
            // the map.
            PrepareMapPlacements(ref result);
            optionalBlockedCells.Dispose();
        }

        /// <summary>
        /// Places each configured initial map object by branching on the prefab's components:
        /// building, unique prefab, decoration or waypoint. Unique prefabs are expanded into
        /// processedObjectsOuterOut for later spawning, while the other kinds are instantiated
        /// directly.
        /// </summary>
        private void NewGameSpawnInitialObjects(ref GlobalMap globalMap, out NativeParallelHashSet<int> optionalBlockedCells,
            List<(Entity tower, MapObjectSpawn initialMapObject)> towersToFill, out NativeList<UniquePrefabSpawnData> processedObjectsOuterOut)
        {
            float cellSize = _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize;
            // Decremented per building with ConstructionTime, so three such buildings get elapsed
            // values -1, -2 and -3 in spawn order.
            float constructionTime = -1f;
            // Instantiate and HasComponent run directly on the EntityManager, while component
            // writes are recorded here and applied in a single Playback at the end.
            EntityCommandBuffer commandBuffer = new EntityCommandBuffer(Allocator.TempJob);
            // Starts with capacity 1 and is returned to the caller, which disposes it after the
            // second unique-prefab pass.
            optionalBlockedCells = new NativeParallelHashSet<int>(1, Allocator.Persistent);
            processedObjectsOuterOut = new NativeList<UniquePrefabSpawnData>(Allocator.Persistent);
            NativeArray<quaternion> rotationsConst = new NativeArray<quaternion>(Utility.Constants.Rotations, Allocator.TempJob);
            NativeList<UniquePrefabSpawnData> processedObjects = new NativeList<UniquePrefabSpawnData>(Allocator.TempJob);
            // The +1 keeps the seed above zero early in a session: an ElapsedTime of 0.4 gives
            // (uint)1.4 = 1, whereas a zero seed is rejected by Unity.Mathematics.Random.
            Unity.Mathematics.Random random = new Unity.Mathematics.Random((uint)(Time.ElapsedTime + 1));
            foreach (var mapObject in _currentSettings.missionDifficultyConfiguration.mapGenerator.data.initialMapObjects)
            {
                var o = mapObject;
                var prefab = _prefabsMap[o.placement.objectId];
                // The placement's 2D position maps to the XZ plane at height 0.
                var position = new float3(o.placement.position.x, 0, o.placement.position.y);
                
                // The checks run in a fixed order, so a prefab carrying BuildingBase is handled as
                // a building even if it also has one of the later components.
                if (EntityManager.HasComponent<BuildingBase>(prefab))
                {
                    var instance = EntityManager.Instantiate(prefab);
                    var building = EntityManager.GetComponentData<BuildingBase>(instance);
                    
                    // The position is snapped to the grid first, so the cell blocking and every
                    // transform below use the snapped value.
                    globalMap.StickToCellGrid(ref position, building.value.Value.width, building.value.Value.length, o.placement.orientation);
                    globalMap.AddBlockCellsMap(position, building.value.Value.width, building.value.Value.length, o.placement.orientation, EnumsStorage.GlobalMapCellFlags.None);
                    commandBuffer.SetComponent(instance, new Orientation{value = o.placement.orientation});

                    NewGameSpawnInitialStorageFill(o, instance, commandBuffer);
                    
                    if (EntityManager.HasComponent<EnemyCitizenInterestPoint>(instance))
                    {
                        var posData = EntityManager.GetComponentData<EnemyCitizenInterestPoint>(instance);
                        posData.spawnGroup = o.spawnGroup;
                        commandBuffer.SetComponent(instance, posData);
                    }

                    // Only towers with both a positive unit count and a positive unit id are
                    // queued. Their units are spawned later, once the tower transforms have been
                    // played back.
                    if (EntityManager.HasComponent<TowerPlace>(instance))
                    {
                        TowerPlacesUtility.InitializePlaceReference(commandBuffer, instance, EntityManager.HasComponent<SectionBuilding>(instance));
                        if (o.countOnTower > 0 && o.objectIdOnTower > 0)
                            towersToFill.Add((instance, o));
                    }

                    if (EntityManager.HasComponent<ConstructionTime>(instance))
                    {
                        //For fill construction comp sorting
                        commandBuffer.SetComponent(instance, new ConstructionTime{ elapsed = constructionTime--});
                    }
                    
                    // Buildings carrying any of the three affector components get a task tag so
                    // that their affector values are calculated later.
                    if (EntityManager.HasComponent<FoodConsumingAffector>(instance) ||
                        EntityManager.HasComponent<MaxHousematesAffector>(instance) ||
                        EntityManager.HasComponent<ProduceSpeedAffector>(instance))
                    {
                        commandBuffer.AddComponent<BuildingAffectorCalculateTask>(instance);
                    }
                    
                    
                    // precompute building bounds (once!) for optimization
                    Utility.UtilityMethods.PrecomputeBuildingBounds(instance, position, Utility.Constants.Rotations[(byte)o.placement.orientation], 
                        _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize/2f, EntityManager);
                    Utility.UtilityMethods.PrecomputeProjectileObstacles(EntityManager, instance, position, 
                        Utility.Constants.Rotations[(byte)o.placement.orientation], ref commandBuffer);

                    // Translation and Rotation are applied through the buffer, so they take effect
                    // only at Playback.
                    commandBuffer.SetComponent(instance, new Unity.Transforms.Translation{Value = position});
                    commandBuffer.SetComponent(instance, new Unity.Transforms.Rotation{Value = Utility.Constants.Rotations[(byte)o.placement.orientation]});
                }
                else if (EntityManager.HasComponent<UniquePrefab>(prefab))
                {
                    // The unique prefab itself is not instantiated here; its cell size is used for
                    // snapping, and its children are expanded from the prefab entity.
                    var uniquePrefab = EntityManager.GetComponentData<UniquePrefab>(prefab);
                    
                    globalMap.StickToCellGrid(ref position, uniquePrefab.cellsSize.x, uniquePrefab.cellsSize.y, o.placement.orientation);

                    LocalToWorld localToWorld = new LocalToWorld
                    {
                        Value = float4x4.TRS(position, rotationsConst[(byte)o.placement.orientation], new float3(1.0f))
                    };
                    ProcessUniquePrefabChilds(ref random, prefab, localToWorld, o.placement.orientation, towersToFill, rotationsConst, processedObjects,
                        false, EntityManager, uniquePrefab, _prefabsMap, default, default, default, default, default, 0, 0, 0, 0, 0);
                    // processedObjects serves as a per-object scratch list. Its entries are
                    // appended to the output list and then cleared before the next object.
                    processedObjectsOuterOut.AddRange(processedObjects);
                    processedObjects.Clear();
                }
                else if (EntityManager.HasComponent<Decoration>(prefab))
                {
                    var instance = EntityManager.Instantiate(prefab);
                    var decorationComponent = EntityManager.GetComponentData<Decoration>(instance);

                    globalMap.StickToCellGrid(ref position, decorationComponent.Value.Value.width, decorationComponent.Value.Value.length, o.placement.orientation);
                    // Decorations block cells only when their data sets blockConstruction;
                    // otherwise they are placed without affecting buildability.
                    if (decorationComponent.Value.Value.blockConstruction)
                    {
                        globalMap.AddBlockCellsMap(position, decorationComponent.Value.Value.width, decorationComponent.Value.Value.length, o.placement.orientation, EnumsStorage.GlobalMapCellFlags.None);   
                    }

                    Utility.UtilityMethods.PrecomputeProjectileObstacles(EntityManager, instance, position, 
                        Utility.Constants.Rotations[(byte)o.placement.orientation], ref commandBuffer);

                    commandBuffer.SetComponent(instance, new Unity.Transforms.Translation{Value = position});
                    commandBuffer.SetComponent(instance, new Unity.Transforms.Rotation{Value = Utility.Constants.Rotations[(byte)o.placement.orientation]});
                    commandBuffer.SetComponent(instance, new Orientation{value = o.placement.orientation});
                }
                else if (EntityManager.HasComponent<GenericWaypoint>(prefab))
                {
                    var instance = EntityManager.Instantiate(prefab);
                    var patrolData = EntityManager.GetComponentData<GenericWaypoint>(instance);
                    // The waypoint takes its group, index and radius from the map object's spawn
                    // fields.
                    patrolData.groupId = o.spawnGroup;
                    patrolData.index = o.spawnIndex;
                    patrolData.patrolRadius = o.spawnRadius;

                    commandBuffer.SetComponent(instance, patrolData);
                    // Only the position is set; rotation and orientation keep the prefab's values.
                    commandBuffer.SetComponent(instance, new Unity.Transforms.Translation{Value = position});
                }
                else
                {
                    // Unsupported prefabs are logged and skipped, and the loop continues with the
                    // next object.
                    Debug.LogError($"Object not yet supported for initial spawn! Ask Jordan Vale about possibility of implementing that!");
                }
            }
            // All recorded component writes are applied at once before the temporary containers
            // are released.
            commandBuffer.Playback(EntityManager);
            commandBuffer.Dispose();
            rotationsConst.Dispose();
            processedObjects.Dispose();
        }

        /// <summary>
        /// SetComponent on a command buffer does not add components, so each storage type written
        /// here must already exist on the instance.
        /// </summary>
        private void NewGameSpawnInitialStorageFill(MapObjectSpawn initialMapObject, Entity instance, EntityCommandBuffer commandBuffer)
        {
            // Food and bones are written independently and only when their amounts are positive.
            if (initialMapObject.storedFood > 0)
            {
                commandBuffer.SetComponent(instance, new FoodStorage { stored = initialMapObject.storedFood });
            }

            if (initialMapObject.storedBones > 0)
            {
                commandBuffer.SetComponent(instance, new BonesStorage { stored = initialMapObject.storedBones });
            }

            // The three materials are written together whenever any one is positive. For example,
            // wood 50 with stone and iron at 0 writes all three, storing 0 for stone and iron.
            if (initialMapObject.storedWood > 0 || initialMapObject.storedStone > 0 || initialMapObject.storedIron > 0)
            {
                commandBuffer.SetComponent(instance, new WoodStorage { stored = initialMapObject.storedWood });
                commandBuffer.SetComponent(instance, new StoneStorage { stored = initialMapObject.storedStone });
                commandBuffer.SetComponent(instance, new IronStorage { stored = initialMapObject.storedIron });
            }
        }

        /// <summary>
        /// Spawns the queued tower units through a single command buffer. For each tower it writes
        /// place metadata, computes each slot position from the tower's blob and transform, and
        /// appends one place element per slot.
        /// </summary>
        private void NewGameSpawnInitialUnitsOnTower(List<(Entity tower, MapObjectSpawn initialMapObject)> towersToFill, UnitSpawnUtility.MainThread unitSpawnUtility)
        {
            EntityCommandBuffer commandBuffer = new EntityCommandBuffer(Allocator.TempJob);
            for (int i = 0; i < towersToFill.Count; i++)
            {
                var tower = towersToFill[i].tower;
                var initialMapObject = towersToFill[i].initialMapObject;
                Entity objectPrefab = _prefabsMap[initialMapObject.objectIdOnTower];
                
                // A view object id of 0 or below means no view switch is requested for the spawned
                // units.
                int viewObjectId = EntityManager.GetComponentData<UnitBase>(objectPrefab).value.Value.towerViewObjectId;

                var unitTowerSize = EntityManager.GetComponentData<UnitSizeBase>(objectPrefab).value.Value.UnitTowerSize;
                // The metadata accessor is created anew for each tower and records the unit size
                // and unit count before the slots are built.
                var placesMetadataRW = TowerPlacesUtility.PlacesRWMetadataRW.Initialize(this);
                var placesMetadata = placesMetadataRW.GetPlacesMetadata(tower);
                placesMetadata.UnitTowerSize = unitTowerSize;
                placesMetadata.UnitOnTowerCount = initialMapObject.countOnTower;
                placesMetadataRW.SetPlacesMetadata(tower, placesMetadata);
                
                Entity towerReference = EntityManager.GetComponentData<TowerPlaceReference>(tower).Value;
                ref var blob = ref EntityManager.GetComponentData<TowerPlace>(tower).Blob.Value;
                // Translation and Rotation were written by the earlier playback, so the tower's
                // world matrix can be built from them here.
                float4x4 towerMatrix = float4x4.TRS(
                    EntityManager.GetComponentData<Translation>(tower).Value, 
                    EntityManager.GetComponentData<Rotation>(tower).Value, 
                    new float3(1.0f));
                
                // The number of slots depends on the unit's tower size as well as on the tower's
                // blob.
                int positionsSize = UnitTowerUtility.GetPositionsSize(ref blob, towerMatrix, unitTowerSize);

                for (int index = 0; index < positionsSize; index++)
                {
                    Entity unitTower = Entity.Null;

                    var position = UnitTowerUtility.GetPosition(ref blob, towerMatrix, unitTowerSize, index);
                    
                    // Only the first countOnTower slots receive a unit. With 4 slots and a count
                    // of 2, slots 0 and 1 get units, slots 2 and 3 stay Entity.Null, and any count
                    // above the slot total spawns nothing extra.
                    if (index < initialMapObject.countOnTower)
                    {
                        unitTower = unitSpawnUtility.Spawn(objectPrefab, position, quaternion.identity, true, true, EntityManager.HasComponent<Summoned>(objectPrefab), commandBuffer, EntityManager);
                        commandBuffer.AddComponent(unitTower, UnitOnTower.Create(towerReference, index));
                        if (viewObjectId > 0)
                            commandBuffer.AddComponent(unitTower, new ViewSwitchRequest(viewObjectId, false));
                    }

                    // Every slot is appended to the place reference's buffer, including empty
                    // ones, so the buffer index matches the slot index.
                    commandBuffer.AppendToBuffer(towerReference, new PlaceElement(position, unitTower));
                }
            }
            commandBuffer.Playback(EntityManager);
            commandBuffer.Dispose();
        }

        /// <summary>
        /// Builds per-group data for the unique-object spawn circles and runs two jobs
        /// synchronously on the main thread. The first job finds the free cells for each circle,
        /// and the second places prefabs and fills optionalBlockedCells and the output list.
        /// </summary>
        private void NewGamePrepareSpawnUniquePrefabs(ref GlobalMap result, NativeParallelHashSet<int> optionalBlockedCells, 
            out NativeList<UniquePrefabSpawnData> processedObjectsOuterOut)
        {
            float cellSize = _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize;
            int playableMapSize = _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.playableMapSize;
            int playableMapHalfSize = _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.playableMapSize / 2;
            int mapSize = _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.mapWidth;
            int mapHalfSize = _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.mapWidth / 2;
            int biomeBufferZone = _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.nonBuildBufferCellsSize;
            
            UniqueObjectsConfiguration uniqueObjectsConfigurationCut = _currentSettings.missionDifficultyConfiguration.mapGenerator.data.uniqueObjectsConfiguration;
            
            SoulStoneSourceSpawn soulStoneSpawns = _currentSettings.missionDifficultyConfiguration.mapGenerator.data.soulStoneSource;
            // When the soul stone spawn range has a nonzero upper bound, the soul stone group is
            // prepended, so it becomes group 0 and every configured circle's index shifts up by
            // one.
            if (soulStoneSpawns.countOnMapRange.y != 0)
            {
                uniqueObjectsConfigurationCut.spawnCircles = uniqueObjectsConfigurationCut.spawnCircles
                    .Prepend((UniqueObjects)soulStoneSpawns)
                    .ToArray();
            }

            // The group count is read after the prepend, so it includes the soul stone group when
            // one was added.
            int uniqueObjectsGroupsNumber = uniqueObjectsConfigurationCut.spawnCircles.Length;
            float2 globalUniqueObjectsOffset = uniqueObjectsConfigurationCut.circlesOffset;

            Unity.Mathematics.Random random = new Unity.Mathematics.Random((uint)(Time.ElapsedTime + 1));
            // Half the playable map in world units: a playable size of 64 cells with a cell size
            // of 2 gives 64, and cellCenterOffset gives 1, half a cell.
            float cellCenter = (playableMapSize * cellSize)/2;
            float cellCenterOffset = (cellSize)/2;
            var factoryHandleMap = _prefabsMap;
            var globalMap = result;
            var entityManager = EntityManager;
            
            // Each group's inner map is an UnsafeParallelHashMap because native containers cannot
            // hold other safety-checked native containers.
            NativeParallelHashMap<int, UnsafeParallelHashMap<int,int>> Group_Circle_CellMap = new NativeParallelHashMap<int, UnsafeParallelHashMap<int, int>>(uniqueObjectsGroupsNumber, Allocator.Persistent);
            NativeParallelHashMap<int, UnsafeList<UniquePrefabData>> Group_Circle_Prefabs = new NativeParallelHashMap<int, UnsafeList<UniquePrefabData>>(uniqueObjectsGroupsNumber, Allocator.Persistent);
            NativeList<float4> Group_Circle_RangeEndX1Y1X2Y2 = new NativeList<float4>(uniqueObjectsGroupsNumber, Allocator.Persistent);
            
            for (int i = 0; i < uniqueObjectsGroupsNumber; i++)
            {
                UniqueObjects uniqueObjectGroupCircle = uniqueObjectsConfigurationCut.spawnCircles[i];
                
                Group_Circle_CellMap.Add(i, new UnsafeParallelHashMap<int, int>(1, Allocator.Persistent)); 

                float2 group_Circle_RangeEnd = uniqueObjectGroupCircle.circleRange;
                // Packs the circle's range into xy and the shared offset into zw.
                float4 group_Circle_RangeEndX1Y1X2Y2 = new float4(group_Circle_RangeEnd, globalUniqueObjectsOffset);
                Group_Circle_RangeEndX1Y1X2Y2.Add(group_Circle_RangeEndX1Y1X2Y2);

                // Groups with no prefabs get no entry in Group_Circle_Prefabs, which is why
                // disposal checks ContainsKey.
                if (uniqueObjectGroupCircle.prefabs.Length != 0)
                {
                    UnsafeList<UniquePrefabData> uniquePrefabs = new UnsafeList<UniquePrefabData>(uniqueObjectGroupCircle.prefabs.Length, Allocator.Persistent);
                    for (int index = 0; index < uniqueObjectGroupCircle.prefabs.Length; index++)
                    {
                        uniquePrefabs.Add(in uniqueObjectGroupCircle.prefabs[index]);
                    }

                    Group_Circle_Prefabs.Add(i, uniquePrefabs);
                }
            }
            NativeArray<GenerationFreeRanges> FreeRanges = new NativeArray<GenerationFreeRanges>(_currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.freeRanges, Allocator.TempJob);
            NativeArray<FreeRangeCell> FreeRangeCells = new NativeArray<FreeRangeCell>(_currentSettings.missionDifficultyConfiguration.mapGenerator.data.freeRangeCells.ToArray(), Allocator.TempJob);
            
            // Run executes the job on the calling thread, so the free-cell maps are filled before
            // the placement job starts.
            new GameWorldLoaderSystem_LambdaJob_0_Job
            {
                cellSize = cellSize, playableMapSize = playableMapSize, halfPlayableSize = cellCenter, cellSizeHalf = cellCenterOffset, map = globalMap,
                freeCellsForCircleMap = Group_Circle_CellMap, rangesData = Group_Circle_RangeEndX1Y1X2Y2, freeRanges = FreeRanges, freeRangeCells = FreeRangeCells
            }.Run();

            NativeParallelHashMap<int, bool> murkyfoots = new NativeParallelHashMap<int, bool>(uniqueObjectsGroupsNumber, Allocator.Persistent);
            NativeArray<quaternion> rotations = new NativeArray<quaternion>(Utility.Constants.Rotations, Allocator.Persistent);
            NativeParallelHashSet<int> optionalBlockedCellsToAdd = new NativeParallelHashSet<int>(100, Allocator.Persistent);
            NativeList<UniquePrefabSpawnData> processedObjects = new NativeList<UniquePrefabSpawnData>(Allocator.Persistent);

            NativeList<UniquePrefabSpawnData> processedObjectsOuter = new NativeList<UniquePrefabSpawnData>(Allocator.Persistent);
            
            // The placement job reads the free cells and writes blocked cells and placed objects;
            // it also runs on the calling thread.
            new GameWorldLoaderSystem_LambdaJob_1_Job
            {
                optionalBlockedCells = optionalBlockedCells, cellSize = cellSize, playableMapSize = playableMapSize, playableMapHalfSize = playableMapHalfSize,
                mapSize = mapSize, mapHalfSize = mapHalfSize, biomeBufferZone = biomeBufferZone, random = random, cellCenter = cellCenter, cellCenterOffset = cellCenterOffset, factoryHandleMap = factoryHandleMap,
                globalMap = globalMap, entityManager = entityManager, Group_Circle_CellMap = Group_Circle_CellMap, Group_Circle_Prefabs = Group_Circle_Prefabs, Group_Circle_RangeEndX1Y1X2Y2 = Group_Circle_RangeEndX1Y1X2Y2,
                murkyfoots = murkyfoots, rotations = rotations, optionalBlockedCellsToAdd = optionalBlockedCellsToAdd, processedObjects = processedObjects, processedObjectsOuter = processedObjectsOuter
            }.Run();

            // Inner per-group containers must be disposed before the outer maps that hold them.
            for (int i = 0; i < uniqueObjectsGroupsNumber; i++)
            {
                Group_Circle_CellMap[i].Dispose();
                if (Group_Circle_Prefabs.ContainsKey(i))
                    Group_Circle_Prefabs[i].Dispose();
            }
            
            processedObjects.Dispose();
            optionalBlockedCellsToAdd.Dispose();
            murkyfoots.Dispose();
            rotations.Dispose();
            
            Group_Circle_RangeEndX1Y1X2Y2.Dispose();
            Group_Circle_Prefabs.Dispose();
            Group_Circle_CellMap.Dispose();
            
            // processedObjectsOuter is not disposed here; ownership passes to the caller through
            // the out parameter.
            processedObjectsOuterOut = processedObjectsOuter;
        }
    }
}
