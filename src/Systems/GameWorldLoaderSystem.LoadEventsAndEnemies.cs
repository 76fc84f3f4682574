/*
 * Restores saved world state from _loadData.LoadedData into ECS entities and into GameState. Most
 * loaders instantiate a prefab looked up in _prefabsMap by the saved objectId, then overwrite its
 * transform and gameplay fields. Some loaders write through EntityManager at once; others queue
 * writes in a passed EntityCommandBuffer, and those writes take effect only on playback. A shared
 * NativeParallelHashMap maps saved referenceId values to the new entities, and a saved reference
 * resolves only to an entity already added to it. Several branches test saveVersion to convert
 * older save layouts or to skip data that older saves lack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Door407.Integrations.Runtime;
using FMODUnity;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.NotBurstCompatible;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using EnumsStorage = Utility.EnumsStorage;
using EntityCommands = Utility.EntityCommands;

namespace Systems
{
    public partial class GameWorldLoaderSystem : SystemBase
    {
        /// <summary>
        /// Gives each mapped entity a fresh navigation state built from its saved status. Saved
        /// entries whose referenceId is missing from mapping are skipped, so this must run after
        /// the entities they point to have been added to mapping.
        /// </summary>
        void LoadNavigations(NativeParallelHashMap<int, Entity> mapping)
        {
            // The Navigation helper is initialized and updated against this system before any
            // ForceStop or ForceRequest call uses it.
            var nav = Navigation.Initialize(this);
            nav.Update(this);
            for (var i = 0; i < _loadData.LoadedData.navigations.Length; i++)
            {
                var nd = _loadData.LoadedData.navigations[i];
                if (!mapping.ContainsKey(nd.referenceId)) continue;
                var entity = mapping[nd.referenceId];
                Navigation.AgentTarget targetData;
                Navigation.AgentStatus statusData;
                // A Stand status produces stopped target and status data. Any other status
                // re-requests a path to the saved targetPos instead of restoring the saved path,
                // so the route is recomputed from the entity's current state.
                if (nd.status == Utility.EnumsStorage.PathRequestStatus.Stand)
                {
                    nav.ForceStop(out targetData, out statusData);
                }
                else
                {
                    nav.ForceRequest(nd.targetPos, out targetData, out statusData);
                }
                // These writes go through EntityManager immediately, not a command buffer, so the
                // entity must already carry both navigation components when this runs.
                EntityManager.SetComponentData(entity, statusData);
                EntityManager.SetComponentData(entity, targetData);
            }
        }

        /// <summary>
        /// Rebuilds the set of already-fired mission triggers on a new entity that holds
        /// PulledTriggersSingleton. It then calls InitializeMissionEvents, which runs only after
        /// both trigger buffers have been filled.
        /// </summary>
        void LoadMissionEvents()
        {
            var singletonEntity = World.EntityManager.CreateEntity(typeof(PulledTriggersSingleton));
            var pulledTriggersBuffer =
                World.EntityManager.AddBuffer<PulledTriggersElement>(singletonEntity);

            // Saves older than version 4 stored positions in the current mission configuration's
            // lists rather than trigger values. Each index is resolved through _currentSettings.
            // For example, a saved triggerIndex of 2 becomes characterMessages[2].eventTrigger.
            if (_loadData.LoadedData.saveVersion < 4)
            {
                if (_loadData.LoadedData.missionsSaveData.triggeredMessageTrigger.Length != 0 ||
                    _loadData.LoadedData.missionsSaveData.triggeredWinTrigger.Length != 0)
                {
                    // Message trigger indices at or beyond characterMessages.Count are dropped by
                    // the Where filter. Win trigger indices below are used as they stand to index
                    // targets.
                    pulledTriggersBuffer.AddRange(new NativeArray<PulledTriggersElement>(
                        _loadData.LoadedData.missionsSaveData.triggeredMessageTrigger.Where(m =>
                            m.triggerIndex <
                            _currentSettings.missionDifficultyConfiguration.missionEvents.characterMessages.Count)
                            .Select(m =>
                                new PulledTriggersElement
                                {
                                    trigger = _currentSettings.missionDifficultyConfiguration.missionEvents
                                        .characterMessages[m.triggerIndex].eventTrigger
                                }).ToArray(), Allocator.Temp));
                    pulledTriggersBuffer.AddRange(new NativeArray<PulledTriggersElement>(
                            _loadData.LoadedData.missionsSaveData.triggeredWinTrigger
                                .Select(m =>
                                    new PulledTriggersElement
                                    {
                                        trigger = _currentSettings.missionDifficultyConfiguration.missionEvents
                                            .targets[m.triggerIndex].trigger
                                    }).ToArray(),
                            Allocator.Temp));
                }
            }
            else
            {
                // From version 4 the save holds the trigger values themselves, so they are copied
                // directly. An empty array adds nothing.
                if (_loadData.LoadedData.triggersSaveData.pulledTrigger.Length != 0)
                {
                    pulledTriggersBuffer.AddRange(new NativeArray<PulledTriggersElement>(
                        _loadData.LoadedData.triggersSaveData.pulledTrigger.Select(m =>
                            new PulledTriggersElement
                            {
                                trigger = m.trigger
                            }).ToArray(), Allocator.Temp));
                }
            }
            
            // AddBuffer is a structural change on singletonEntity, so pulledTriggersBuffer is no
            // longer usable after this line. All pulled triggers must be added before it.
            var pulledInnerTriggersBuffer =
                World.EntityManager.AddBuffer<PulledInnerTriggersElement>(singletonEntity);

            // Inner triggers are read whatever the save version. A null array, as well as an empty
            // one, leaves the buffer empty.
            if (_loadData.LoadedData.triggersSaveData.pulledInnerTrigger != null &&
                _loadData.LoadedData.triggersSaveData.pulledInnerTrigger.Length != 0)
            {
                pulledInnerTriggersBuffer.AddRange(new NativeArray<PulledInnerTriggersElement>(
                    _loadData.LoadedData.triggersSaveData.pulledInnerTrigger.Select(m =>
                        new PulledInnerTriggersElement
                        {
                            value = m.value
                        }).ToArray(), Allocator.Temp));
            }

            InitializeMissionEvents();
        }

        /// <summary>
        /// Recreates the market airship from saved data. Nothing is loaded when the save has no
        /// market data or when an Airship singleton already exists.
        /// </summary>
        void LoadMarket()
        {
            if (!_loadData.LoadedData.marketSaveData.HasValue || HasSingleton<Airship>()) return;
            // The airship prefab comes from the global settings id, not from the save, so the
            // current configuration decides which prefab is used.
            var airship = EntityManager.Instantiate(_prefabsMap[_currentSettings.globalSettings.data.airshipId]);
            // The saved components are added rather than set, so the instantiated prefab is
            // expected not to carry them yet. Translation, Rotation and the animation properties
            // further down use SetComponentData, so the prefab must already have those.
            EntityManager.AddComponentData(airship, _loadData.LoadedData.marketSaveData.Value.airship);
            // An in-flight airship also gets a SetAirShipAudioEventTask carrying the parameter
            // 0.85. Unloading and resource-deal state are each restored only if they were saved.
            if (_loadData.LoadedData.marketSaveData.Value.airshipFlight.HasValue)
            {
                EntityManager.AddComponentData(airship, _loadData.LoadedData.marketSaveData.Value.airshipFlight.Value);
                EntityManager.AddComponentData(airship, new SetAirShipAudioEventTask { parameter = 0.85f });
            }

            if (_loadData.LoadedData.marketSaveData.Value.airshipUnloading.HasValue)
                EntityManager.AddComponentData(airship,
                    _loadData.LoadedData.marketSaveData.Value.airshipUnloading.Value);
            if (_loadData.LoadedData.marketSaveData.Value.airshipResourcesDeal.HasValue)
                EntityManager.AddComponentData(airship,
                    _loadData.LoadedData.marketSaveData.Value.airshipResourcesDeal.Value);

            EntityManager.SetComponentData(airship,
                new Translation { Value = _loadData.LoadedData.marketSaveData.Value.airshipTranslation });
            EntityManager.SetComponentData(airship,
                new Rotation { Value = _loadData.LoadedData.marketSaveData.Value.airshipRotation });

            // The saved animationLoop bool is stored as an integer property: true becomes 1 and
            // false becomes 0.
            EntityManager.SetComponentData(airship,
                new MmAnimationPropertyLoop
                {
                    Value = _loadData.LoadedData.marketSaveData.Value.animationLoop ? 1 : 0
                });
            EntityManager.SetComponentData(airship,
                new MmAnimationPropertyType { Value = _loadData.LoadedData.marketSaveData.Value.animationState });
            EntityManager.SetComponentData(airship,
                new MmAnimationPropertyTime { Value = _loadData.LoadedData.marketSaveData.Value.animationTime });

            // Market decision flags are restored into the shared GameState.CommonState, not onto
            // the airship entity.
            GameState.CommonState.lastMarketDeal = _loadData.LoadedData.marketSaveData.Value.lastMarketDeal;
            GameState.CommonState.repeatDeal = _loadData.LoadedData.marketSaveData.Value.repeatDealState;
            GameState.CommonState.openMarketAfterUnload =
                _loadData.LoadedData.marketSaveData.Value.openAfterUnloadState;
            GameState.CommonState.openMarketNotEnough = _loadData.LoadedData.marketSaveData.Value.openNotEnoughState;
        }

        /// <summary>
        /// Restores enemy spawners saved independently of buildings. It does nothing for saves
        /// older than version 5 or when the array is null. These entities are not added to mapping,
        /// so nothing else can reference them by referenceId.
        /// </summary>
        void LoadEnemySpawnersNotOnBuildings()
        {
            if (_loadData.LoadedData.enemySpawnersSaveData == null || _loadData.LoadedData.saveVersion < 5) return;
            for (var i = 0; i < _loadData.LoadedData.enemySpawnersSaveData.Length; i++)
            {
                var sd = _loadData.LoadedData.enemySpawnersSaveData[i];
                var enemySpawner = EntityManager.Instantiate(_prefabsMap[sd.objectId]);
                // Prefabs with an EnemySpawner restore spawnedCount and nextSpawnTime into it.
                // Every other prefab is handled as an EnemyTriggerSpawner, where the saved
                // nextSpawnTime fills spawnCooldownTime.
                if (HasComponent<EnemySpawner>(enemySpawner))
                {
                    // The component is read from the prefab, not the instance. Apart from the two
                    // restored counters, every field comes from the prefab's current defaults.
                    var tempData = EntityManager.GetComponentData<EnemySpawner>(_prefabsMap[sd.objectId]);
                    tempData.spawnedCount = sd.spawnedCount;
                    tempData.nextSpawnTime = sd.nextSpawnTime;
                    EntityManager.SetComponentData(enemySpawner, new Translation { Value = sd.position.ToF3() });
                    EntityManager.SetComponentData(enemySpawner, new Rotation { Value = sd.rotation });
                    EntityManager.SetComponentData(enemySpawner, tempData);
                }
                else
                {
                    var tempData = EntityManager.GetComponentData<EnemyTriggerSpawner>(_prefabsMap[sd.objectId]);
                    tempData.spawnedCount = sd.spawnedCount;
                    tempData.spawnCooldownTime = sd.nextSpawnTime;
                    EntityManager.SetComponentData(enemySpawner, new Translation { Value = sd.position.ToF3() });
                    EntityManager.SetComponentData(enemySpawner, new Rotation { Value = sd.rotation });
                    EntityManager.SetComponentData(enemySpawner, tempData);
                }
            }
        }

        /// <summary>
        /// Restores enemy citizen interest points for saves from version 8 onward. Each instance is
        /// added to mapping at once, so LoadEnemyCitizens and later loaders can resolve it. The Add
        /// call does not overwrite an existing key, so each referenceId must be new to the map.
        /// </summary>
        void LoadEnemyInterestPointsNotOnBuildings(NativeParallelHashMap<int, Entity> mapping, ref EntityCommandBuffer buffer)
        {
            if (_loadData.LoadedData.enemyCitizenInterestPointsSaveData == null || _loadData.LoadedData.saveVersion < 8) return;
            for (var i = 0; i < _loadData.LoadedData.enemyCitizenInterestPointsSaveData.Length; i++)
            {
                var sd = _loadData.LoadedData.enemyCitizenInterestPointsSaveData[i];
                var enemyCitizenPoint = EntityManager.Instantiate(_prefabsMap[sd.objectId]);
                mapping.Add(sd.referenceId, enemyCitizenPoint);
                // Only spawnGroup is taken from the save. The rest of EnemyCitizenInterestPoint
                // comes from the prefab, and the writes below apply when the buffer is played
                // back.
                var tempData = EntityManager.GetComponentData<EnemyCitizenInterestPoint>(_prefabsMap[sd.objectId]);
                tempData.spawnGroup = sd.spawnGroup;
                buffer.SetComponent(enemyCitizenPoint, new Translation { Value = sd.position.ToF3() });
                buffer.SetComponent(enemyCitizenPoint, new Rotation { Value = sd.rotation });
                buffer.SetComponent(enemyCitizenPoint, tempData);
            }
        }

        /// <summary>
        /// Restores enemy citizens and registers each one in mapping under its referenceId before
        /// its fear target is looked up.
        /// </summary>
        void LoadEnemyCitizens(NativeParallelHashMap<int, Entity> mapping, ref EntityCommandBuffer buffer)
        {
            if (_loadData.LoadedData.enemyCitizensSaveData == null) return;
            for (var i = 0; i < _loadData.LoadedData.enemyCitizensSaveData.Length; i++)
            {
                var sd = _loadData.LoadedData.enemyCitizensSaveData[i];
                var enemyCitizen = EntityManager.Instantiate(_prefabsMap[sd.objectId]);
                mapping.Add(sd.referenceId, enemyCitizen);
                var tempData = EntityManager.GetComponentData<EnemyCitizen>(enemyCitizen);
                // A fear target of -1 means none. The target is resolved only if it was already
                // mapped, either by an earlier loader or by an earlier citizen in this array. A
                // resolved target puts the citizen in fear and queues an IsInside component. An
                // unresolved target leaves the prefab's fear state unchanged.
                if (sd.fearTarget != -1 && mapping.ContainsKey(sd.fearTarget))
                {
                    tempData.fearTarget = mapping[sd.fearTarget];
                    tempData.inFear = true;
                    buffer.AddComponent<IsInside>(enemyCitizen);
                }

                tempData.spawnGroup = sd.spawnGroup;
                buffer.SetComponent(enemyCitizen, tempData);
                buffer.SetComponent(enemyCitizen, new Translation { Value = sd.position });
                buffer.SetComponent(enemyCitizen, new Rotation { Value = sd.rotation });
                // Health is checked on the live instance through EntityManager, because the queued
                // commands have not run yet. The queued Health value contains only currentHealth;
                // every other Health field takes its default.
                if (EntityManager.HasComponent<Health>(enemyCitizen))
                {
                    buffer.SetComponent(enemyCitizen, new Health { currentHealth = sd.currentHealth });
                }
            }
        }

        /// <summary>
        /// Restores caravans, their waypoint progress and their transforms, then hands health to
        /// ProcessHealthWithPatch. That call receives saveVersionDiff and alwaysEnableDamagedBars,
        /// so version-dependent health handling happens there.
        /// </summary>
        void LoadCaravans(NativeParallelHashMap<int, Entity> mapping, int saveVersionDiff, ref EntityCommandBuffer buffer, bool alwaysEnableDamagedBars)
        {
            if (_loadData.LoadedData.caravansSaveDataSaveData == null) return;
            for (var i = 0; i < _loadData.LoadedData.caravansSaveDataSaveData.Length; i++)
            {
                var sd = _loadData.LoadedData.caravansSaveDataSaveData[i];
                var caravan = EntityManager.Instantiate(_prefabsMap[sd.objectId]);
                mapping.Add(sd.referenceId, caravan);
                var tempData = EntityManager.GetComponentData<Caravan>(caravan);
                tempData.currentWaypointIndex = sd.currentWaypointIndex;
                tempData.currentWaypointSwitchCooldown = sd.currentWaypointSwitchCooldown;
                buffer.SetComponent(caravan, tempData);
                buffer.SetComponent(caravan, new Translation { Value = sd.position });
                buffer.SetComponent(caravan, new Rotation { Value = sd.rotation });
                // The command buffer is wrapped for ProcessHealthWithPatch, so its health writes
                // are queued in the same buffer as the component writes above.
                var cbc = new EntityCommands.CommandBufferCommands(buffer);
                ProcessHealthWithPatch(cbc, caravan, sd.objectId, saveVersionDiff, ref sd.currentHealth, alwaysEnableDamagedBars);
            }
        }

        /// <summary>
        /// Restores simple and boid animals from two separate arrays. Neither array is null-checked
        /// here, and neither kind of animal is added to mapping.
        /// </summary>
        void LoadAnimals(ref EntityCommandBuffer buffer)
        {
            for (var i = 0; i < _loadData.LoadedData.simpleAnimalsSaveData.Length; i++)
            {
                var sd = _loadData.LoadedData.simpleAnimalsSaveData[i];
                var animal = EntityManager.Instantiate(_prefabsMap[sd.objectId]);
                buffer.SetComponent(animal, new Translation { Value = sd.position });
                buffer.SetComponent(animal, new Rotation { Value = sd.rotation });
                buffer.SetComponent(animal, sd.animalTarget);
            }

            for (var i = 0; i < _loadData.LoadedData.boidAnimalsSaveData.Length; i++)
            {
                var sd = _loadData.LoadedData.boidAnimalsSaveData[i];
                var animal = EntityManager.Instantiate(_prefabsMap[sd.objectId]);
                buffer.SetComponent(animal, new Translation { Value = sd.position });
                buffer.SetComponent(animal, new Rotation { Value = sd.rotation });
                buffer.SetComponent(animal, sd.boid);
                // Only boid animals that were scheduled for removal get a DelayedDestroy again.
                // The wait before moving is two seconds shorter than the remaining time. For
                // example, a delayedDestroyTime of 5 gives timeLeft 5 and timeDelayBeforeMove 3,
                // with an underground move velocity of 3.
                if (sd.delayedDestroyTime > 0)
                {
                    buffer.AddComponent(animal, new DelayedDestroy()
                    {
                        timeLeft = sd.delayedDestroyTime,
                        undergroundMoveVelocity = 3f,
                        timeDelayBeforeMove = sd.delayedDestroyTime - 2f
                    });
                }
            }
        }

        /// <summary>
        /// Restores wave progress. Saves older than version 4 have no wave holders, so their
        /// progress is rebuilt from elapsed session time. Newer saves recreate WaveHolder entities
        /// and pass the saved wave configuration to WavesSpawnSystem.
        /// </summary>
        void LoadWaves(NativeParallelHashMap<int, Entity> mapping, ref EntityCommandBuffer buffer, int loadedSaveVersion)
        {
            if (loadedSaveVersion < 4)
            {
                // The legacy patch is triggered first. The recomputation is then skipped if no
                // waves configuration exists or waves are trigger-only, because progress there
                // does not follow elapsed time.
                World.GetOrCreateSystem<WavesSpawnSystem>().TriggerOldSavesPatchProcess();
                if (!GameState.WavesConfig.IsCreated || GameState.WavesConfig.waveCounterMode == WavesMode.TriggerOnly)
                    return;
                for (int i = 0; i < GameState.WavesConfig.waves.Length; i++)
                {
                    var waveData = GameState.WavesConfig.waves[i];
                    // Only waves whose next spawn time has already passed are advanced. dif counts
                    // how many whole repeat intervals fit into the overdue time. For example, with
                    // elapsedTime 100, next spawn 40 and interval 25, dif = floor(60 / 25) = 2.
                    if (waveData.GetNextSpawnTime() <= _loadData.LoadedData.sessionTime.elapsedTime)
                    {
                        var dif = (int)math.floor((_loadData.LoadedData.sessionTime.elapsedTime - waveData.GetNextSpawnTime()) / waveData.repeatInterval);
                        // The overdue spawn itself counts once. Continuing the example, a
                        // repeating wave that is not finished has its next spawn moved from 40 to
                        // 65.
                        waveData.waveDynamicData.spawnsCount += 1;
                        if (waveData.repeatMode != RepeatType.None && !waveData.FiniteRepeatDone())
                            waveData.waveDynamicData.nextSpawnTime += waveData.repeatInterval;
                        if (waveData.repeatMode != RepeatType.None)
                        {
                            // Finite waves cap dif at repeatCount. With dif 2 in the example,
                            // spawnsCount gains 2 more and nextSpawnTime moves from 65 to 115,
                            // just past elapsedTime.
                            dif = math.clamp(
                                dif, 0,
                                waveData.repeatMode == RepeatType.Finite ? waveData.repeatCount : int.MaxValue);
                            waveData.waveDynamicData.spawnsCount += dif;
                            waveData.waveDynamicData.nextSpawnTime += waveData.repeatInterval * dif;
                            if (waveData.increaseHealthMode != HealthIncreaseMode.None)
                            {
                                // The health step is the number of spawns past
                                // increaseHealthWaveStart (never negative), divided by the
                                // interval, plus 1. For example, spawnsCount 5, start 1 and
                                // interval 2 give 4 / 2 + 1 = 3.
                                var healthIncreaseDif = math.clamp(
                                                            waveData.waveDynamicData.spawnsCount - waveData.increaseHealthWaveStart, 0,
                                                            int.MaxValue) /
                                                        waveData.increaseHealthInterval + 1;
                                waveData.waveDynamicData.healthIncrease = healthIncreaseDif;
                            }

                            if (waveData.increaseCountMode != RepeatType.None)
                            {
                                // For finite count growth, the spawns counted past the start are
                                // capped at increaseCountWaveEnd.
                                var waveEnd = waveData.increaseCountMode == RepeatType.Finite
                                    ? waveData.increaseCountWaveEnd
                                    : int.MaxValue;
                                var countIncreaseDif = math.clamp(
                                                           waveData.waveDynamicData.spawnsCount - waveData.increaseCountWaveStart,
                                                           0, waveEnd) /
                                                       waveData.increaseCountInterval + 1;
                                // countIncrease compounds the multiplier once per step. For
                                // example, spawnsCount 3, start 0, interval 1 and multiplier 0.1
                                // give 4 steps, and 1.1^4 ≈ 1.4641.
                                waveData.waveDynamicData.countIncrease = math.pow(1 + waveData.increaseCountMultiplier,
                                    countIncreaseDif);
                            }
                        }

                        // All changes above were made to the local waveData. Storing it back at
                        // index i is what makes them persist in GameState.WavesConfig.
                        GameState.WavesConfig.waves[i] = waveData;
                    }
                }
            }
            else
            {
                // Each saved holder becomes a new entity with a WaveHolder component and is mapped
                // by its referenceId. This lets WavesSpawnSystem.Load resolve holders through
                // mapping.
                for (int i = 0; i < _loadData.LoadedData.waveHolderSaveData.Length; i++)
                {
                    var whsd = _loadData.LoadedData.waveHolderSaveData[i];
                    var waveEntity =
                        EntityManager.CreateEntity(ComponentType.ReadWrite<WaveHolder>());
                    // The LinkedEntityGroup starts with the entity itself, which Unity requires as
                    // the first element of a linked group.
                    EntityManager.AddBuffer<LinkedEntityGroup>(waveEntity).Add(waveEntity);
                    mapping.Add(whsd.referenceId, waveEntity);
                    EntityManager.SetComponentData(waveEntity,
                        new WaveHolder
                        {
                            waveId = whsd.waveId,
                            fullySpawned = whsd.fullySpawned,
                            waveDestroyed = whsd.waveDestroyed,
                            major = whsd.major,
                            mapped = whsd.mapped
                        });
                    // The saved configuration is scanned for this holder's waveId. The first
                    // matching Major wave adds ActiveWaveSwitchMusic and ends the scan; matches of
                    // other types do not end it.
                    for (var j = 0; j < _loadData.LoadedData.wavesConfigSaveData.waves.Length; j++)
                    {
                        if (_loadData.LoadedData.wavesConfigSaveData.waves[j].waveId != whsd.waveId) continue;

                        if (_loadData.LoadedData.wavesConfigSaveData.waves[j].waveType ==
                            WaveType.Major)
                        {
                            EntityManager.AddComponent<ActiveWaveSwitchMusic>(waveEntity);
                            break;
                        }
                    }
                }

                // Saves before version 9 get increaseHealthPowerMultiplier reset to 0 on every
                // saved wave before the configuration is loaded.
                if (loadedSaveVersion < 9)
                {
                    var wavesConfigSaveData = _loadData.LoadedData.wavesConfigSaveData;
                    if (wavesConfigSaveData != null && wavesConfigSaveData.waves != null)
                    {
                        for (int i = 0; i < _loadData.LoadedData.wavesConfigSaveData.waves.Length; i++)
                        {
                            _loadData.LoadedData.wavesConfigSaveData.waves[i].increaseHealthPowerMultiplier = 0;
                        }
                    }
                }
                // This uses GetExistingSystem, unlike the legacy branch above, so WavesSpawnSystem
                // must already exist in this World.
                World.GetExistingSystem<WavesSpawnSystem>().Load(_loadData.LoadedData.wavesConfigSaveData, mapping);
            }
        }

        /// <summary>
        /// Recreates the merge pieces that join buildings to walls and links both sides of each
        /// pair through WallMergeGroup buffers. A saved link is skipped unless both its building
        /// and its wall are in mapping.
        /// </summary>
        void LoadRestoreWallMergeLinks(NativeParallelHashMap<int, Entity> mapping)
        {
            for (var i = 0; i < _loadData.LoadedData.wallMergeSaveData.Length; i++)
            {
                var sd = _loadData.LoadedData.wallMergeSaveData[i];
                if (!(mapping.ContainsKey(sd.buildingReferenceId) && mapping.ContainsKey(sd.wallReferenceId))) continue;
                var build = mapping[sd.buildingReferenceId];
                var wall = mapping[sd.wallReferenceId];
                // The building's WallMerge blob value is used as a key into _prefabsMap to choose
                // the merge prefab.
                var wallMerge = _prefabsMap[EntityManager.GetComponentData<WallMerge>(build).Blob.Value];
                var constructionNotStarted = false;
                // The pair counts as not started when either side has a ConstructionWorkCollector
                // with WorkAmountDone of 0. If neither side has a collector, the flag stays false.
                if ((EntityManager.HasComponent<ConstructionWorkCollector>(build) || EntityManager.HasComponent<ConstructionWorkCollector>(wall)) &&
                    ((EntityManager.HasComponent<ConstructionWorkCollector>(build) && EntityManager.GetComponentData<ConstructionWorkCollector>(build).WorkAmountDone == 0) ||
                            (EntityManager.HasComponent<ConstructionWorkCollector>(wall) && EntityManager.GetComponentData<ConstructionWorkCollector>(wall).WorkAmountDone == 0)))
                    constructionNotStarted = true;
                var wmg = new WallMergeGroup
                {
                    TargetEntity = wall,
                    MergeEntity = InstantiateWallMerge(wallMerge, sd.position, sd.rotation, sd.orientation,
                        constructionNotStarted)
                };
                // A second merge piece is created only when the wall carries its own WallMerge and
                // the save holds an additional orientation other than -1. That piece uses the
                // wall's prefab and the additional transform.
                if (EntityManager.HasComponent<WallMerge>(wall) && sd.additionalOrientation != -1)
                {
                    wallMerge = _prefabsMap[EntityManager.GetComponentData<WallMerge>(wall).Blob.Value];
                    wmg.AdditionalMergeEntity = InstantiateWallMerge(wallMerge, sd.additionalPosition,
                        sd.additionalRotation, sd.additionalOrientation, constructionNotStarted);
                }

                // The building's buffer is created on first use, and later links for the same
                // building are appended to it. The wall gets the mirrored group, built with build
                // as its argument, so each side can find the other.
                if (!EntityManager.HasComponent<WallMergeGroup>(build))
                {
                    EntityManager.AddBuffer<WallMergeGroup>(build).Add(wmg);
                }
                else
                {
                    var wmgBuffer = EntityManager.GetBuffer<WallMergeGroup>(build);
                    wmgBuffer.Add(wmg);
                }

                if (!EntityManager.HasComponent<WallMergeGroup>(wall))
                {
                    var wmgBuffer = EntityManager.AddBuffer<WallMergeGroup>(wall);
                    wmgBuffer.Add(wmg.Mirror(build));
                }
                else
                {
                    var wmgBuffer = EntityManager.GetBuffer<WallMergeGroup>(wall);
                    wmgBuffer.Add(wmg.Mirror(build));
                }
            }
            
            // Places a merge piece at the saved 2D position converted with ToF3 and sets its saved
            // rotation and orientation. Projectile obstacles are precomputed only when
            // construction has started. An unstarted pair returns the piece without them.
            Entity InstantiateWallMerge(Entity prefab, float2 position, float4 rotation, int orientation, bool constructionNotStarted)
            {
                var wm = EntityManager.Instantiate(prefab);
                EntityManager.SetComponentData(wm, new Translation { Value = position.ToF3() });
                EntityManager.SetComponentData(wm, new Rotation { Value = rotation });
                EntityManager.AddComponentData(wm, new Orientation { value = (EnumsStorage.OrientationType)orientation });
                if (constructionNotStarted)
                    return wm;
                
                UtilityMethods.PrecomputeProjectileObstacles(EntityManager, wm, position.ToF3(), rotation);

                return wm;
            }
        }

        /// <summary>
        /// Restores poll state only when TwitchAPI.IntegrationReady is true and poll data was
        /// saved.
        /// </summary>
        void LoadTwitchPoll()
        {
            if (!TwitchAPI.IntegrationReady || _loadData.LoadedData.twitchPollSaveData == null) return;
            EntityManager.CreateEntity(typeof(TwitchPollSingleton), typeof(TwitchPollTypesList));
            // The singleton entity is fetched through __query_16 rather than kept from
            // CreateEntity. GetSingletonEntity requires exactly one matching entity.
            var pollSingletonEntity = __query_16.GetSingletonEntity();
            EntityManager.SetComponentData(pollSingletonEntity,
                new TwitchPollSingleton
                {
                    nextPoolSpawnChance = _loadData.LoadedData.twitchPollSaveData.nextPoolSpawnChance,
                    nextPoolTimeCheck = _loadData.LoadedData.twitchPollSaveData.nextPoolTimeCheck
                });
            // The lists use Allocator.Persistent, so they outlive this frame and belong to the
            // TwitchPollTypesList component until disposed. Their initial capacity matches the
            // saved counts before CopyFromNBC fills them.
            var twitchTypeList = new TwitchPollTypesList
            {
                leftPolls = new NativeList<TwitchPollType>(_loadData.LoadedData.twitchPollSaveData.leftPolls.Length,
                    Allocator.Persistent),
                processedPolls =
                    new NativeList<TwitchPollType>(_loadData.LoadedData.twitchPollSaveData.processedPolls.Length,
                        Allocator.Persistent)
            };
            twitchTypeList.leftPolls.CopyFromNBC(_loadData.LoadedData.twitchPollSaveData.leftPolls);
            twitchTypeList.processedPolls.CopyFromNBC(_loadData.LoadedData.twitchPollSaveData.processedPolls);
            EntityManager.SetComponentData(pollSingletonEntity, twitchTypeList);
        }
    }
}
