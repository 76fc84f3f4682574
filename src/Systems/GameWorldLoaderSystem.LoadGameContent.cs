/*
 * Builds the game world's content: for a new game it spawns the configured starting army, and for
 * a loaded save it rebuilds environment, buildings, units and other state from the save data.
 * LoadGameContentInstantiation runs the per-category loaders in a fixed order. Trees, bushes,
 * resource sources and decorations record their save referenceId in a shared referenceId-to-Entity
 * map, so later loaders can resolve saved references to the new entities. Entities are created
 * directly, but many component writes and destroys are deferred into temporary command buffers
 * whose playback points decide what later loaders can see.
 */
using System.Collections.Generic;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;

namespace Systems
{
    public partial class GameWorldLoaderSystem : SystemBase
    {
        private void NewGameSpawnPlayerArmy(Utility.UnitSpawnUtility.MainThread unitSpawnUtility)
        {
            // The settings object check exits early when no initial army config is assigned, so
            // missions without one spawn nothing.
            InitialArmySettingsDefinition initialArmyConfig = _currentSettings.missionDifficultyConfiguration
                .initialArmyConfig;
            if (!initialArmyConfig)
            {
                return;
            }

            if (initialArmyConfig.initialArmy == null || initialArmyConfig.initialArmy.Length == 0)
            {
                return;
            }

            // A single temporary buffer collects the spawn commands for every army group; it is
            // played back once after all groups are processed.
            EntityCommandBuffer buffer = new EntityCommandBuffer(Allocator.Temp);
            for (int x = 0; x < initialArmyConfig.initialArmy.Length; x++)
            {
                ScriptableObjectDefinitions.Structs.InitialArmyData armyData = initialArmyConfig.initialArmy[x];
                Entity unitPrefab = _prefabsMap[armyData.prefab];
                // The formation context and rotation are only computed for Formation groups;
                // Random groups keep the default context and spawn with identity rotation.
                Utility.NativeContainers.NativeFormationUtility.FormationMathContext context = default;
                quaternion formationRotation = quaternion.identity;
                if (armyData.spawnType == ScriptableObjectDefinitions.Structs.InitialArmySpawnType.Formation)
                {
                    context = Utility.NativeContainers.NativeFormationUtility.GetMathContext(this, armyData);
                    // The forward axis is the formation's target direction on the ground plane,
                    // and the up vector is float2.zero lifted with 1 as its vertical component.
                    formationRotation =
                        quaternion.LookRotationSafe(context.settings.targetDirection.ToF3(), float2.zero.ToF3(1f));
                }

                for (int i = 0; i < armyData.count; i++)
                {
                    float2 unitOffset;
                    switch (armyData.spawnType)
                    {
                        case ScriptableObjectDefinitions.Structs.InitialArmySpawnType.Random:
                            // A random point in the unit disc is scaled by the radius and added to
                            // the centre, e.g. centre (10,5), radius 3 and a sample of (0.5,-0.2)
                            // give (11.5,4.4).
                            unitOffset = armyData.spawnCenterPosition +
                                         (float2)UnityEngine.Random.insideUnitCircle * armyData.spawnRadius;
                            break;
                        case ScriptableObjectDefinitions.Structs.InitialArmySpawnType.Formation:
                            // Unit i takes the i-th slot of the formation described by the
                            // context.
                            unitOffset = Utility.NativeContainers.NativeFormationUtility.FormationMath
                                .GetUnitPosition(context, i);
                            break;
                        default:
                            // Any spawn type other than Random or Formation stops the whole spawn
                            // with an exception.
                            throw new System.NotImplementedException(
                                $"Spawn type '{armyData.spawnType}' is not implemented.");
                    }

                    // Whether the prefab carries Summoned is passed through, so that flag follows
                    // the prefab rather than the army entry.
                    unitSpawnUtility.Spawn(unitPrefab, unitOffset.ToF3(), formationRotation, true, false,
                        EntityManager.HasComponent<Summoned>(unitPrefab), buffer, EntityManager);
                }
            }

            buffer.Playback(EntityManager);
            buffer.Dispose();
        }

        private bool LoadGameContentInstantiation()
        {
            // A new game has no saved content to restore, so this reports completion straight
            // away.
            if (_currentSettings.isNewGame)
            {
                return true;
            }

            // With no queued environment spawn batch, this returns false and changes nothing.
            if (_prefabsSpawnHandler.Count == 0)
            {
                return false;
            }

            // Ends the exclusive entity transaction so the EntityManager can be used on the main
            // thread again; every structural change below depends on this.
            EntityManager.EndExclusiveEntityTransaction();

            // Only one batch of environment spawn data is taken from the queue per call.
            List<ScriptableObjectDefinitions.Structs.PrefabSpawnData> prefabsSpawn = _prefabsSpawnHandler.Dequeue();
            Systems.WorldLoading.EnvironmentSpawner.ProcessEnvironmentSpawn(EntityManager, _currentSettings,
                _globalMap, _prefabsMap, prefabsSpawn);

            // The sandbox attack set is always assigned, either from the save or as Empty, so no
            // earlier value survives the load.
            if (_loadData.LoadedData.sandboxAttackSet.HasValue)
            {
                GameState.SandboxAttackSet = _loadData.LoadedData.sandboxAttackSet.Value.Load();
            }
            else
            {
                GameState.SandboxAttackSet = UI.Sandbox.SandboxAttackSet.Empty;
            }

            // Singletons are initialised before the saved placements are loaded into the global
            // map, and the placements must be in place before they are prepared.
            LoadInitializeSingletons(ref _globalMap, ref _globalMapEnemy);
            _globalMap.LoadPlacementsFromSave(_loadData.LoadedData.storableMapPlacements);
            PrepareMapPlacements(ref _globalMap);

            EntityCommandBuffer buffer = new EntityCommandBuffer(Allocator.Temp);
            // Maps each saved referenceId to its new entity; the building count is only the
            // starting capacity, and adding a referenceId that is already present throws.
            var mapping = new Unity.Collections.NativeParallelHashMap<int, Entity>(_loadData.LoadedData.buildings.Length,
                Allocator.Temp);
            bool alwaysEnableDamagedBarsCommonSetting =
                _defaultSettings.сommonConfiguration.currentMainSettings.data.alwaysEnableDamagedBars;
            // A positive difference means the save is older than the current format, e.g. current
            // 9 and saved 7 give 2; the value is handed to loaders that convert old data.
            int saveVersionDiff = _defaultSettings.сommonConfiguration.currentSavesVersion -
                                  _loadData.LoadedData.saveVersion;
            if (saveVersionDiff > 0)
            {
                Utility.DNOLogger.Log(
                    $"Old save! Current:{_defaultSettings.сommonConfiguration.currentSavesVersion} In save:{_loadData.LoadedData.saveVersion}");
            }

            // Trees and bushes are instantiated immediately and registered in the mapping, but
            // their transforms and data wait in buffer.
            LoadTrees(mapping, ref buffer);
            LoadBerryBushes(mapping, ref buffer);

            // A separate buffer holds destroy commands for resource views replaced by empty views,
            // so those destroys can be delayed until after buildings load.
            EntityCommandBuffer sourceBuffer = new EntityCommandBuffer(Allocator.Temp);
            LoadResourceSources(mapping, ref sourceBuffer, _defaultSettings.сommonConfiguration.globalSettings,
                _globalMap);

            // Applying the tree and bush commands now means LoadBuildings sees the environment in
            // its final state; a fresh buffer then takes the next group of commands.
            buffer.Playback(EntityManager);
            buffer.Dispose();
            buffer = new EntityCommandBuffer(Allocator.Temp);
            LoadBuildings(mapping, ref buffer, saveVersionDiff, _loadData.LoadedData.saveVersion,
                _defaultSettings.сommonConfiguration.currentSavesVersion, alwaysEnableDamagedBarsCommonSetting,
                _globalMap);
            // Old resource views are destroyed only after buildings are loaded.
            sourceBuffer.Playback(EntityManager);
            sourceBuffer.Dispose();

            LoadPickableResources(ref buffer);
            LoadEnemyInterestPointsNotOnBuildings(mapping, ref buffer);
            LoadEnemyCitizens(mapping, ref buffer);
            LoadCaravans(mapping, saveVersionDiff, ref buffer, alwaysEnableDamagedBarsCommonSetting);
            LoadAnimals(ref buffer);
            LoadWaves(mapping, ref buffer, _loadData.LoadedData.saveVersion);
            LoadDecorations(mapping, ref buffer);
            // This playback makes the pickable resources, interest points, enemy citizens,
            // caravans, animals, waves and decorations complete before the loaders below, which
            // receive only the mapping and version values.
            buffer.Playback(EntityManager);

            LoadBuildingQueue(mapping);
            LoadFarmFields(mapping);
            LoadCorpses(mapping);
            LoadUnits(mapping, saveVersionDiff, _loadData.LoadedData.saveVersion,
                _defaultSettings.сommonConfiguration.currentSavesVersion,
                alwaysEnableDamagedBarsCommonSetting);
            LoadUnitQueueCommands(mapping, saveVersionDiff, _loadData.LoadedData.saveVersion,
                _defaultSettings.сommonConfiguration.currentSavesVersion);
            LoadCitizens(mapping, saveVersionDiff, alwaysEnableDamagedBarsCommonSetting);
            LoadArmyTranings(mapping);
            LoadGhostCitizens(mapping);
            LoadResources_OLD_SAVES(mapping);
            LoadWorkersDistributionPriority();
            LoadNavigations(mapping);
            LoadMissionEvents();
            LoadMarket();
            LoadEnemySpawnersNotOnBuildings();
            LoadRestoreWallMergeLinks(mapping);
            LoadTwitchPoll();

            LoadAchievements();

            // The post-load steps follow: tree cleanup setup, global shader properties, fog-of-war
            // maps from the save, a population state update, and one entity tagged for radius
            // indicator builders.
            World.GetOrCreateSystem<TreeCleanupSystem>().Init();

            SetGlobalShaderProperties();

            World.GetOrCreateSystem<FogOfWarCalculationSystem>().InitMaps(_loadData.LoadedData.fogMapStatic);

            GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Population);

            EntityManager.CreateEntity(typeof(Systems.IndicatorsSystems.TriggerRadiusIndicatorBuilders));

            // The temporary buffer and mapping are disposed only after every loader that uses them
            // has finished.
            buffer.Dispose();
            mapping.Dispose();

            return true;
        }

        private void LoadDecorations(Unity.Collections.NativeParallelHashMap<int, Entity> mapping,
            ref EntityCommandBuffer buffer)
        {
            // A null decorations array means there is nothing to load.
            if (_loadData.LoadedData.decorationsSaveData == null)
            {
                return;
            }

            for (int i = 0; i < _loadData.LoadedData.decorationsSaveData.Length; i++)
            {
                Entity prefab = _prefabsMap[_loadData.LoadedData.decorationsSaveData[i].objectId];
                // Decorations are instantiated and changed directly through the EntityManager, so
                // their components are final before the method returns.
                Entity decoration = EntityManager.Instantiate(prefab);

                // Reference ids are registered only for save version 7 or later and only when
                // positive, so other decorations cannot be found through the mapping.
                if (_loadData.LoadedData.saveVersion >= 7 &&
                    _loadData.LoadedData.decorationsSaveData[i].referenceId > 0)
                {
                    mapping.Add(_loadData.LoadedData.decorationsSaveData[i].referenceId, decoration);
                }

                Utility.DecorationsSaveData data = _loadData.LoadedData.decorationsSaveData[i];

                // Removing Parent together with LocalToParent makes the Translation and Rotation
                // set below world values rather than offsets from a parent.
                if (EntityManager.HasComponent<Parent>(decoration))
                {
                    EntityManager.RemoveComponent<Parent>(decoration);
                    EntityManager.RemoveComponent<LocalToParent>(decoration);
                }

                EntityManager.SetComponentData(decoration, new Unity.Transforms.Translation
                {
                    Value = data.position.ToF3()
                });

                // The saved orientation index selects both the rotation from the shared rotation
                // table and the Orientation enum value, so the two always agree.
                EntityManager.SetComponentData(decoration, new Unity.Transforms.Rotation
                {
                    Value = Utility.Constants.Rotations[data.orientation]
                });

                EntityManager.SetComponentData(decoration, new Orientation
                {
                    value = (Utility.EnumsStorage.OrientationType)(int)data.orientation
                });
                // Projectile obstacle data is precomputed from the final position and rotation,
                // and any commands it records go into the shared buffer.
                Utility.UtilityMethods.PrecomputeProjectileObstacles(EntityManager, decoration, data.position.ToF3(),
                    Utility.Constants.Rotations[data.orientation], ref buffer, false);
            }
        }

        private void LoadTrees(Unity.Collections.NativeParallelHashMap<int, Entity> mapping,
            ref EntityCommandBuffer buffer)
        {
            // treeSaveData must be non-null here, because it is iterated without a null check.
            for (int i = 0; i < _loadData.LoadedData.treeSaveData.Length; i++)
            {
                Utility.TreeSaveData data = _loadData.LoadedData.treeSaveData[i];
                Entity tree = EntityManager.Instantiate(_prefabsMap[data.objectId]);

                // The mapping entry is added right after instantiation, so references to this tree
                // resolve even before its components are written.
                mapping.Add(data.referenceId, tree);

                // These writes take effect only at the first playback in
                // LoadGameContentInstantiation, before buildings load.
                buffer.SetComponent(tree, new Unity.Transforms.Translation
                {
                    Value = data.position
                });
                // The rotation is saved as four floats and rebuilt with the float4 quaternion
                // constructor.
                buffer.SetComponent(tree, new Unity.Transforms.Rotation
                {
                    Value = new quaternion(data.rotation)
                });
                buffer.AddComponent<Unity.Transforms.Static>(tree);
            }
        }

        private void LoadBerryBushes(Unity.Collections.NativeParallelHashMap<int, Entity> mapping,
            ref EntityCommandBuffer buffer)
        {
            // The current session time becomes the emptying time for bushes saved as empty without
            // a recorded time.
            float currentTime = GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;

            for (int i = 0; i < _loadData.LoadedData.berryBushSaveData.Length; i++)
            {
                Utility.BerryBushSaveData data = _loadData.LoadedData.berryBushSaveData[i];
                Entity bush = EntityManager.Instantiate(_prefabsMap[data.objectId]);
                // The component is read from the fresh instance so prefab values such as
                // maxFoodAmount are kept and only currentFoodAmount is overwritten.
                BerryBush bushData = EntityManager.GetComponentData<BerryBush>(bush);

                mapping.Add(data.referenceId, bush);

                buffer.SetComponent(bush, new Unity.Transforms.Translation
                {
                    Value = data.position
                });
                buffer.SetComponent(bush, new Unity.Transforms.Rotation
                {
                    Value = new quaternion(data.rotation)
                });

                bushData.currentFoodAmount = data.currentFoodAmount;
                buffer.SetComponent(bush, bushData);
                buffer.AddComponent<Static>(bush);

                // && binds before ||, so a bush counts as empty when it has a positive emptying
                // time, or has no food and an emptying time of exactly 0. Food 0 with time 0 gets
                // the current time, food 3 with time 12.5 keeps 12.5, and a negative time is never
                // empty.
                bool isEmpty = data.emptyingTime > 0 || data.currentFoodAmount == 0 && data.emptyingTime == 0;
                if (isEmpty)
                {
                    buffer.AddComponent<SourceResourceEmpty>(bush);
                    buffer.AddComponent(bush, new EmptyingTime
                    {
                        time = data.emptyingTime > 0 ? data.emptyingTime : currentTime
                    });
                }

                // x holds the fill fraction, e.g. 30 of 120 gives 0.25, and w is -1 for empty
                // bushes; y and z stay 0.
                buffer.SetComponent(bush, new BushFillData
                {
                    Value = new float4
                    {
                        x = (float)data.currentFoodAmount / bushData.maxFoodAmount,
                        w = isEmpty ? -1 : 0
                    }
                });

                // The bar ratio matches the BushFillData fraction because currentFoodAmount was
                // just copied from the save, and empty bushes show 0.
                if (EntityManager.HasComponent<ProgressBarReference>(bush))
                {
                    Entity progressBar = EntityManager.GetComponentData<ProgressBarReference>(bush).Bar;
                    EntityManager.SetComponentData(progressBar, new BarFillPercent
                    {
                        Value = isEmpty ? 0f : (float)bushData.currentFoodAmount / bushData.maxFoodAmount
                    });
                }
            }
        }

        private void LoadResourceSources(
            Unity.Collections.NativeParallelHashMap<int, Entity> mapping,
            ref EntityCommandBuffer tmpDestroy,
            ScriptableObjectDefinitions.GameSettingsDefinition globalSettings,
            Utility.NativeContainers.GlobalMap globalMap)
        {
            // Saves older than version 4 contain no resource source data, so this loader does
            // nothing for them.
            if (_loadData.LoadedData.saveVersion < 4)
            {
                return;
            }

            for (int i = 0; i < _loadData.LoadedData.resourcesSourcesSaveData.Length; i++)
            {
                Utility.ResourceSourcesSaveData data = _loadData.LoadedData.resourcesSourcesSaveData[i];
                Entity source = EntityManager.Instantiate(_prefabsMap[data.objectId]);
                // Unlike trees, sources are updated immediately through the EntityManager, because
                // later steps read their current values.
                ResourceSource sourceData = EntityManager.GetComponentData<ResourceSource>(source);

                mapping.Add(data.referenceId, source);

                sourceData.currentAmount = data.currentAmount;
                EntityManager.SetComponentData(source, sourceData);

                ResourceSourceBase sourceBase = EntityManager.GetComponentData<ResourceSourceBase>(source);
                sourceBase.maxTotalAmount = data.maxTotalAmount;
                // The increased flag is set when the saved maximum exceeds the blob's initial
                // amount, e.g. initial 500 and saved 650 give true.
                sourceBase.increased = (data.maxTotalAmount > sourceBase.value.Value.initialAmount);
                EntityManager.SetComponentData(source, sourceBase);

                // The source's footprint is written into the global map using its saved position
                // and rotation.
                Systems.WorldLoading.EnvironmentSpawner.FillResourceSourcesMap(source, data.position.ToF3(),
                    new quaternion(data.rotation),
                    EntityManager.GetComponentData<EnvironmentPrefab>(source), globalMap);

                if (EntityManager.HasComponent<ProgressBarReference>(source))
                {
                    Entity progressBar = EntityManager.GetComponentData<ProgressBarReference>(source).Bar;

                    // A depleted source loses its progress bar entity and the reference to it.
                    if (data.currentAmount == 0)
                    {
                        EntityManager.DestroyEntity(progressBar);
                        EntityManager.RemoveComponent<ProgressBarReference>(source);
                    }
                    else
                    {
                        // The fill ratio is the saved current amount over the saved maximum, e.g.
                        // 200 of 800 gives 0.25.
                        EntityManager.SetComponentData(progressBar, new BarFillPercent
                        {
                            Value = (float)data.currentAmount / data.maxTotalAmount
                        });
                        // Fish bars use a fixed offset, and meadow and mushroom bars use the big
                        // or small cliff offset depending on whether the map cell at the source
                        // has all BigCliff flag bits set. Every other type gets 0.
                        float verticalOffset = (sourceBase.value.Value.resourceType) switch
                        {
                            Utility.EnumsStorage.ResourceSourceType.Fish => globalSettings.data.fishResourceBarOffset,
                            Utility.EnumsStorage.ResourceSourceType.Meadow or Utility.EnumsStorage.ResourceSourceType.Mushroom => Utility.UtilityMethods.IsAllBitSet(
                                globalMap.GetFullMapCellValueByPos(data.position), Utility.EnumsStorage.GlobalMapCellFlags.BigCliff)
                                ? globalSettings.data.bigCliffResourceBarOffset
                                : globalSettings.data.smallCliffResourceBarOffset,
                            _ => 0f
                        };

                        // Only the bar's height changes; its x and z are kept.
                        EntityManager.SetComponentData(progressBar, new Unity.Transforms.Translation
                        {
                            Value = EntityManager
                                .GetComponentData<Unity.Transforms.Translation>(progressBar).Value.xz.ToF3(
                                    verticalOffset)
                        });
                    }
                }

                // A depleted source that defines an empty view and still has a view gets a new
                // empty view instance. The new view copies the old view's transform, is parented
                // to the source and is tagged IsEmptySource, and the old view's destroy is
                // deferred through tmpDestroy.
                if (data.currentAmount == 0)
                {
                    int emptyViewPrefab = sourceBase.value.Value.emptyView;
                    Entity sourceView = sourceData.resourceView;
                    if (emptyViewPrefab > 0 && sourceView != Entity.Null)
                    {
                        EntityManager.AddComponent<IsEmptySource>(source);
                        Entity view = EntityManager.Instantiate(_prefabsMap[emptyViewPrefab]);
                        EntityManager.SetComponentData(view,
                            EntityManager.GetComponentData<Unity.Transforms.Translation>(sourceView));
                        EntityManager.SetComponentData(view,
                            EntityManager.GetComponentData<Unity.Transforms.Rotation>(sourceView));
                        EntityManager.AddComponent<LocalToParent>(view);
                        EntityManager.AddComponentData(view, new Parent
                        {
                            Value = source
                        });

                        // Clearing resourceView keeps the source from pointing at the view that is
                        // queued for destruction.
                        sourceData.resourceView = Entity.Null;
                        EntityManager.SetComponentData(source, sourceData);

                        tmpDestroy.DestroyEntity(sourceView);
                    }
                }

                // The source is placed at its saved position after the view swap, so the new
                // view's copied transform stays relative to the source through its Parent.
                EntityManager.SetComponentData(source, new Unity.Transforms.Translation
                {
                    Value = data.position.ToF3()
                });

                EntityManager.SetComponentData(source, new Unity.Transforms.Rotation
                {
                    Value = new quaternion(data.rotation)
                });

                EntityManager.AddComponent<Unity.Transforms.Static>(source);

                if (EntityManager.HasComponent<ResourceSource>(source))
                {
                    if (EntityManager.HasComponent<LinkedEntityGroup>(source))
                    {
                        DynamicBuffer<LinkedEntityGroup> links = EntityManager.GetBuffer<LinkedEntityGroup>(source);
                        for (int y = 0; y < links.Length; y++)
                        {
                            // Each linked entity with an animation time gets a random start
                            // between 0 and 10, so the animations of identical sources are not in
                            // step.
                            if (EntityManager.HasComponent<MmAnimationPropertyTime>(links[y].Value))
                            {
                                EntityManager.SetComponentData(links[y].Value, new MmAnimationPropertyTime
                                {
                                    Value = UnityEngine.Random.Range(0f, 10f)
                                });
                            }
                        }
                    }
                }
            }
        }
    }
}
