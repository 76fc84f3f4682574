/*
 * Builds the research effect tables from the mission's research configuration and applies already
 * completed researches when the simulation starts. On start it sizes and fills one native
 * multi-map per effect kind, marks prefabs that need a research to unlock, and writes default
 * values into the market, citizens lifecycle and spell singletons. If the research container
 * already holds completed researches, their effects are replayed through a fixed chain of jobs,
 * and all of their structural changes go into one command buffer. The native references and the
 * citizens view helper live until the system is destroyed. The effect maps are rebuilt on every
 * start and freed on every stop.
 */
using Components;
using Components.Commands.ResearchCommands;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Utility;
using Utility.EnumsStorage;
using UnityEngine.Rendering;

namespace Systems
{
    [UpdateAfter(typeof(HealthTrackSystem))]
    public partial class ResearchSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Runs once. The five required singletons keep the system from updating until they exist.
        /// The five singleton entities created here start empty, and OnStartRunning fills the
        /// market, lifecycle and spell ones with SetSingleton, which needs exactly one entity of
        /// each type.
        /// </summary>
        [Attributes.ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            RequireSingletonForUpdate<PrefabsMapSingleton>();
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<ResearchContainerSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();

            // Persistent allocations that span start and stop cycles; only OnDestroy frees them.
            _resourcesContainer = new NativeReference<ResourcesChangeTracker>(Allocator.Persistent);
            _producerPerformance = new NativeReference<float>(Allocator.Persistent);

            // Created without values. The two disease singletons get no values in this class.
            EntityManager.CreateEntity(typeof(MarketSettingSingleton));
            EntityManager.CreateEntity(typeof(CitizensLifecycleSingleton));
            EntityManager.CreateEntity(typeof(GlobalDiseaseSingleton));
            EntityManager.CreateEntity(typeof(GlobalDiseaseSpeedSingleton));
            EntityManager.CreateEntity(typeof(SpellsSettingSingleton));

            ResearchSystem_LambdaJob_1_Query = GetEntityQuery(ComponentType.ReadOnly<ObjectId>());
            // Matches entities that carry either research command component.
            _commandQuery = GetEntityQuery(new EntityQueryDesc { Any = new[] { ComponentType.ReadOnly<CloseResearchCommand>(), ComponentType.ReadOnly<RunResearchCommand>() } });
            // Entities with both ObjectId and ResearchAffectedData that also have at least one of
            // health, resource source, fog or food consuming data. UpdateObjectAffectsJob runs
            // over this query during the replay in OnStartRunning.
            _updateObjectQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<ObjectId>(), ComponentType.ReadOnly<ResearchAffectedData>() },
                Any = new[] { ComponentType.ReadOnly<Health>(), ComponentType.ReadOnly<ResourceSourceBase>(), ComponentType.ReadOnly<AffectFogBase>(), ComponentType.ReadOnly<FoodConsumingAffector>() }
            });
            // Research producers in working state: it leaves out buildings queued for destruction,
            // still under construction, or marked as the current construction target.
            _researchProducerQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<ResearchProducerData>() },
                None = new[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>()
                }
            });

            // The counterpart of the query above: producers flagged for destruction by either
            // component.
            _destroyResearchProducerQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<ResearchProducerData>() },
                Any = new[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>()
                }
            });

            // Same exclusions as the working producer query, but it also requires BuildingBase and
            // leaves out Enemy entities.
            _changeResearchProducerQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<ResearchProducerData>(), ComponentType.ReadOnly<BuildingBase>() },
                None = new[]
                {
                    ComponentType.ReadOnly<Enemy>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>()
                }
            });
            // Clears any earlier filter, then adds two. The order version filter passes chunks
            // whose entity set changed. The changed version filter passes chunks where
            // ResearchProducerData was accessed for writing since the system last ran. Without
            // these filters the query would return every matching producer each time.
            _changeResearchProducerQuery.ResetFilter();
            _changeResearchProducerQuery.AddOrderVersionFilter();
            _changeResearchProducerQuery.AddChangedVersionFilter(ComponentType.ReadOnly<ResearchProducerData>());
        }

        private EntityQuery _changeResearchProducerQuery;
        private EntityQuery _destroyResearchProducerQuery;
        private EntityQuery _researchProducerQuery;
        private EntityQuery _updateObjectQuery;
        private EntityQuery _commandQuery;
        private EntityQuery ResearchSystem_LambdaJob_1_Query;
        
        /// <summary>
        /// Allocated with the prefab map's capacity on the first start, disposed on stop, and
        /// recreated on the next start because of the IsCreated check.
        /// </summary>
        private UpdateAffectsData _updateAffectsData;
        
        /// <summary>
        /// Effect tables keyed by research id. One research can carry many effects of the same
        /// kind, so each table is a multi-map. They are allocated through InitializeMaps in
        /// OnStartRunning and disposed in OnStopRunning.
        /// </summary>
        private NativeParallelMultiHashMap<int, UnlockObjectResearchEffect> _unlockEffectMap;
        private NativeParallelMultiHashMap<int, HealthResearchEffect> _healthEffectMap;
        private NativeParallelMultiHashMap<int, UnitResearchEffect> _unitEffectMap;
        private NativeParallelMultiHashMap<int, ProducerResearchEffect> _producerEffectMap;
        private NativeParallelMultiHashMap<int, ResourceSourceEffect> _resourceSourceEffectMap;
        private NativeParallelMultiHashMap<int, AffectFogEffect> _affectFogEffectMap;
        private NativeParallelMultiHashMap<int, ResourceExchangeEffect> _resourceExchangeEffectMap;
        private NativeParallelMultiHashMap<int, AirShipFlightTimeEffect> _airshipTimeEffectMap;
        private NativeParallelMultiHashMap<int, OilTrapResearch> _oilTrapResearchMap;
        private NativeParallelMultiHashMap<int, CitizensLifecycleEffect> _citizensLifecycleEffectMap;
        private NativeParallelMultiHashMap<int, DiseaseEffect> _diseaseEffectMap;
        private NativeParallelMultiHashMap<int, DiseaseSpeedEffect> _diseaseSpeedEffectMap;
        private NativeParallelMultiHashMap<int, MoveSpeedEffect> _moveSpeedEffectMap;
        private NativeParallelMultiHashMap<int, TowerUnitEffect> _towerUnitEffectMap;
        private NativeParallelMultiHashMap<int, UnitTrainingTimeEffect> _unitTrainingTimeEffectMap;
        private NativeParallelMultiHashMap<int, ResearchSpellEffect> _spellEffectEffectMap;
        private NativeParallelMultiHashMap<int, BuildingAffectEffect> _foodConsumingEffectMap;
        private NativeParallelMultiHashMap<int, ManaSpawnResearch> _manaSpawnEffectMap;
        private NativeParallelMultiHashMap<int, UnitSkillResearch> _unitSkillResearchMap;
        private NativeParallelMultiHashMap<int, HealSkillResearch> _healerSkillResearchMap;
        private NativeParallelMultiHashMap<int, ProjectileRadiusResearch> _projectileRadiusResearchMap;

        private NativeParallelHashMap<int, UnitSkillType> _unitSkillApply;
        private NativeParallelHashMap<int, float> _healerSkillApply;
        
        /// <summary>
        /// Persistent copy of the temporary map that OnStartRunning fills from the object-targeted
        /// effects. It is reallocated on each start with the research count as its capacity.
        /// </summary>
        private NativeParallelMultiHashMap<int, int> _objectResearchMap;

        private NativeReference<ResourcesChangeTracker> _resourcesContainer;
        private NativeReference<float> _producerPerformance;

        private WorkersDistribution.CitizensViewUtility _citizensViewUtility;

        /// <summary>
        /// The IsCreated guards let this run even if OnStartRunning never created the citizens view
        /// helper.
        /// </summary>
        protected override void OnDestroy()
        {
            if (_resourcesContainer.IsCreated)
                _resourcesContainer.Dispose();

            if (_producerPerformance.IsCreated)
                _producerPerformance.Dispose();

            if (_citizensViewUtility.IsCreated)
                _citizensViewUtility.Dispose();
        }

        [Attributes.ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            // The prefab map resolves object ids to prefab entities. It is used for unlock locks,
            // for affect setup and as the index range of the parallel object job.
            var settingsSingleton = GetSingleton<CurrentSettingsSingleton>();
            NativeParallelHashMap<int, Entity> prefabMap = GetSingleton<PrefabsMapSingleton>().prefabsMap;
            GameStateArchetypesStorage archetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();
            
            // Built only on the first start and then reused across stop and start pairs.
            if (!_citizensViewUtility.IsCreated)
                _citizensViewUtility = WorkersDistribution.CitizensViewUtility.Initialize(settingsSingleton);

            // Writes configuration defaults into the singletons created in OnCreateSimulation. The
            // summon count is read from GameState instead of the settings.
            SetSingleton(new MarketSettingSingleton
            {
                resourcesExchangeRates = settingsSingleton.globalSettings.data.defaultRates,
                airShipFlightTime = settingsSingleton.globalSettings.data.airShipFlightTime
            });
            
            SetSingleton(new CitizensLifecycleSingleton
            {
                bornCoefficient = settingsSingleton.missionDifficultyConfiguration.citizensLifecycleConfig.globalBornCoefficient,
                consumeFoodCountPerTick = settingsSingleton.missionDifficultyConfiguration.citizensLifecycleConfig.consumeFoodCountPerTick,
                workersPerformancePerSecond = settingsSingleton.globalSettings.data.workersPerformancePerSecond
            });
            
            SetSingleton(new SpellsSettingSingleton
            {
                summonCount = GameState.CurrentSummonSpellData.summonCount,
                healValue = settingsSingleton.globalSettings.data.healSpellData.healValue,
                regenerationTime = settingsSingleton.globalSettings.data.healSpellData.regenerationTime,
                deathRayDamagePerSecond = settingsSingleton.globalSettings.data.deathRaySpellData.deathRayDamagePerSecond,
                deathRayExplosionDamage = settingsSingleton.globalSettings.data.deathRaySpellData.deathRayExplosionDamage,
            });
            
            if (!_updateAffectsData.IsCreated)
                _updateAffectsData = new UpdateAffectsData(prefabMap.Capacity);

            var researchSettings = settingsSingleton.missionDifficultyConfiguration.researchConfig;
            // Null-safe: a null research array counts as zero.
            int researchCount = researchSettings.researches?.Length ?? 0;
            // Allocated before the early return, so it exists even when there are no researches.
            _objectResearchMap = new NativeParallelMultiHashMap<int, int>(researchCount, Allocator.Persistent);
            
            EffectMapSizes sizes = new EffectMapSizes();
            // With no researches, every map is still created with all-zero sizes and the method
            // ends. Affect setup, lock marking and the replay of completed researches are all
            // skipped.
            if (researchSettings.researches == null || researchCount <= 0)
            {
                InitializeMaps(sizes);
                return;
            }
            
            // Sums the array lengths of each effect kind across all researches so that every map
            // gets one allocation that fits all later inserts. For example, researches with 3 and
            // 2 health effects plus one with a null array give HealthCount 5.
            foreach (var researchItem in researchSettings.researches)
            {
                sizes.UnlockCount += researchItem.unlockObjectEffect?.Length ?? 0;
                sizes.HealthCount += researchItem.healthEffects?.Length ?? 0;
                sizes.UnitCount += researchItem.unitEffects?.Length ?? 0;
                sizes.ProducerCount += researchItem.producerEffects?.Length ?? 0;
                sizes.ResourceSourceCount += researchItem.resourceEffects?.Length ?? 0;
                sizes.FogCount += researchItem.affectFogEffects?.Length ?? 0;
                sizes.ExchangeCount += researchItem.resourceExchangeEffects?.Length ?? 0;
                sizes.AirshipTimeCount += researchItem.airShipFlightTimeEffects?.Length ?? 0;
                sizes.OilTrapsCount += researchItem.oilTrapResearchEffects?.Length ?? 0;
                sizes.CitizenLifecycleCount += researchItem.citizensLifecycleEffects?.Length ?? 0;
                sizes.DiseaseCount += researchItem.diseaseEffects?.Length ?? 0;
                sizes.DiseaseSpeedCount += researchItem.diseaseSpeedEffects?.Length ?? 0;
                sizes.MoveSpeedCount += researchItem.moveSpeedEffects?.Length ?? 0;
                sizes.TowerUnitCount += researchItem.towerUnitEffects?.Length ?? 0;
                sizes.TrainingCount += researchItem.trainingTimeEffects?.Length ?? 0;
                sizes.SpellCount += researchItem.spellEffects?.Length ?? 0;
                sizes.FoodConsumingCount += researchItem.foodConsumingEffect?.Length ?? 0;
                sizes.ManaEffectCount += researchItem.manaEffects?.Length ?? 0;
                sizes.UnitSkillCount += researchItem.unitSkillEffects?.Length ?? 0;
                sizes.HealSkillCount += researchItem.healSkillEffects?.Length ?? 0;
                sizes.ProjectileRadiusCount += researchItem.projectileRadiusResearch?.Length ?? 0;
            }
            
            InitializeMaps(sizes);
            
            // Affect setup records into a temporary buffer that is played back right away, so its
            // prefab changes are in place before the lock components below are added directly
            // through EntityManager.
            var commandBuffer = new EntityCommandBuffer(Allocator.Temp);
            InitializeAffects(prefabMap, commandBuffer);
            commandBuffer.Playback(EntityManager);
            commandBuffer.Dispose();

            // Temporary map passed to every object-targeted append. It is copied into the
            // persistent map and then disposed.
            NativeParallelMultiHashMap<int, int> objectResearchMap = new NativeParallelMultiHashMap<int, int>(researchCount, Allocator.Temp);
            foreach (var researchItem in researchSettings.researches)
            {
                var settings = researchItem.researchSetting;
                // A research with id zero or below is skipped completely and none of its effects
                // are registered, so usable ids must be positive.
                if (settings.id <= 0)
                    continue;
                
                if ((researchItem.unlockObjectEffect?.Length ?? 0) > 0)
                {
                    foreach (var effect in researchItem.unlockObjectEffect)
                    {
                        _unlockEffectMap.Add(settings.id, effect);
                        // The effect's objectId must be a key in the prefab map.
                        Entity objectPrefab = prefabMap[effect.objectId];
                        // Only the first research that unlocks a given prefab adds the lock and
                        // its ResearchObjectLockId. A later research unlocking the same object
                        // leaves the earlier id on the prefab, although GameState still receives
                        // every object and research pair.
                        if (!HasComponent<ResearchObjectLock>(objectPrefab))
                        {
                            EntityManager.AddComponent<ResearchObjectLock>(objectPrefab);
                            EntityManager.AddComponentData(objectPrefab, new ResearchObjectLockId { ResearchId = settings.id });
                        }
                        GameState.ObjectsDataState.ResearchLockIdsByObjectID.Add(effect.objectId, settings.id);
                    }
                }
                // Effects aimed at objects go through AppendObjectEffectMap, which also takes the
                // temporary object map and a selector that returns the effect's objectId. Global
                // effects such as exchange rates, flight time, disease and spells go through
                // AppendEffectMap and are keyed only by research id.
                AppendObjectEffectMap(settings.id, researchItem.healthEffects, _healthEffectMap, objectResearchMap, effect => effect.objectId);
                AppendObjectEffectMap(settings.id, researchItem.unitEffects, _unitEffectMap, objectResearchMap, effect => effect.objectId);
                AppendObjectEffectMap(settings.id, researchItem.producerEffects, _producerEffectMap, objectResearchMap, effect => effect.objectId);
                AppendObjectEffectMap(settings.id, researchItem.resourceEffects, _resourceSourceEffectMap, objectResearchMap, effect => effect.objectId);
                AppendObjectEffectMap(settings.id, researchItem.affectFogEffects, _affectFogEffectMap, objectResearchMap, effect => effect.objectId);
                AppendEffectMap(settings.id, researchItem.resourceExchangeEffects, _resourceExchangeEffectMap);
                AppendEffectMap(settings.id, researchItem.airShipFlightTimeEffects, _airshipTimeEffectMap);
                AppendEffectMap(settings.id, researchItem.oilTrapResearchEffects, _oilTrapResearchMap);
                AppendEffectMap(settings.id, researchItem.citizensLifecycleEffects, _citizensLifecycleEffectMap);
                AppendEffectMap(settings.id, researchItem.diseaseEffects, _diseaseEffectMap);
                AppendEffectMap(settings.id, researchItem.diseaseSpeedEffects, _diseaseSpeedEffectMap);
                AppendEffectMap(settings.id, researchItem.spellEffects, _spellEffectEffectMap);
                AppendObjectEffectMap(settings.id, researchItem.foodConsumingEffect, _foodConsumingEffectMap, objectResearchMap, effect => effect.objectId);
                AppendObjectEffectMap(settings.id, researchItem.moveSpeedEffects, _moveSpeedEffectMap, objectResearchMap, effect => effect.objectId);
                AppendObjectEffectMap(settings.id, researchItem.towerUnitEffects, _towerUnitEffectMap, objectResearchMap, effect => effect.objectId);
                AppendObjectEffectMap(settings.id, researchItem.trainingTimeEffects, _unitTrainingTimeEffectMap, objectResearchMap, effect => effect.objectId);
                // Mana effects use explicit type arguments and no selector, like the heal skill
                // and projectile radius calls below.
                AppendObjectEffectMap<ManaSpawnResearch, ManaSpawnData>(settings.id, researchItem.manaEffects, _manaSpawnEffectMap, objectResearchMap);
                AppendObjectEffectMap(settings.id, researchItem.unitSkillEffects, _unitSkillResearchMap, objectResearchMap, effect => effect.objectId);
                AppendObjectEffectMap(settings.id, researchItem.healSkillEffects, _healerSkillResearchMap, objectResearchMap);
                AppendObjectEffectMap(settings.id, researchItem.projectileRadiusResearch, _projectileRadiusResearchMap, objectResearchMap);
            }
            
            // Copies the collected object entries into the persistent map, using the prefab map,
            // before the temporary map is freed.
            UpdateObjectResearchMap(prefabMap, objectResearchMap);
            objectResearchMap.Dispose();

            // Waits for jobs that use the container so the main thread can read it here without a
            // conflict.
            this.CompleteDependencies<ResearchContainerSingleton>();
            var container = GetSingleton<ResearchContainerSingleton>().Container;
            // A non-empty CompleteResearches means finished research state already exists, so the
            // effects of those researches are applied now.
            if (!container.CompleteResearches.IsEmpty)
            {
                commandBuffer = new EntityCommandBuffer(Allocator.Temp);
                // Queues game state updates for both research task types in the same buffer that
                // the jobs use.
                archetypesStorage.UpdateGameState(commandBuffer, GameStateUpdateTaskType.Researches);
                archetypesStorage.UpdateGameState(commandBuffer, GameStateUpdateTaskType.ResearchesProgress);
                // The parallel writer belongs to the same buffer. All commands are played back
                // together further down, so every job sees the entity state from before any of
                // them ran.
                var parallelWriter = commandBuffer.AsParallelWriter();

                // Order matters. The affect data is cleaned first. Research-level effects come
                // next, then per-prefab effects run in parallel over every slot of the prefab map
                // capacity in batches of 64. After that come unit skills, per-instance updates and
                // health prefabs. Each step finishes through Run or Complete before the next one
                // starts.
                CleanAffectsDataJob.GetJob(this, true).Run();
                ProcessResearchEffectsJob.GetJob(this, prefabMap, commandBuffer).Run();
                ProcessObjectEffectsJob.GetJob(this, prefabMap, parallelWriter).Schedule(prefabMap.Capacity, 64).Complete();

                ApplyUnitSkillJob.Run(this);
                
                // The last argument is true when the settings are not for a new game.
                UpdateObjectAffectsJob.GetJob(this, parallelWriter, !settingsSingleton.isNewGame).ScheduleParallel(_updateObjectQuery).Complete();

                UpdateHealthPrefabJob.GetJob(this, commandBuffer).Run();
                commandBuffer.Playback(EntityManager);
                commandBuffer.Dispose();
                // Returning here skips the default writes below, so whatever the replay left in
                // those singletons stays in place.
                return;
            }
            
            // With no completed researches, the three singletons are set again to the same
            // defaults written near the start of the method.
            SetSingleton(new MarketSettingSingleton
            {
                resourcesExchangeRates = settingsSingleton.globalSettings.data.defaultRates,
                airShipFlightTime = settingsSingleton.globalSettings.data.airShipFlightTime
            });
            
            SetSingleton(new CitizensLifecycleSingleton
            {
                bornCoefficient = settingsSingleton.missionDifficultyConfiguration.citizensLifecycleConfig.globalBornCoefficient,
                consumeFoodCountPerTick = settingsSingleton.missionDifficultyConfiguration.citizensLifecycleConfig.consumeFoodCountPerTick,
                workersPerformancePerSecond = settingsSingleton.globalSettings.data.workersPerformancePerSecond
            });
            
            SetSingleton(new SpellsSettingSingleton
            {
                summonCount = GameState.CurrentSummonSpellData.summonCount,
                healValue = settingsSingleton.globalSettings.data.healSpellData.healValue,
                regenerationTime = settingsSingleton.globalSettings.data.healSpellData.regenerationTime,
                deathRayDamagePerSecond = settingsSingleton.globalSettings.data.deathRaySpellData.deathRayDamagePerSecond,
                deathRayExplosionDamage = settingsSingleton.globalSettings.data.deathRaySpellData.deathRayExplosionDamage,
            });
        }
        
        /// <summary>
        /// Frees the per-run maps that OnStartRunning allocates, so the next start can rebuild them
        /// from configuration.
        /// </summary>
        [Attributes.ExcludeFromDocs]
        protected override void OnStopRunning()
        {
            _unlockEffectMap.SafeDispose();
            _healthEffectMap.SafeDispose();
            _unitEffectMap.SafeDispose();
            _producerEffectMap.SafeDispose();
            _resourceSourceEffectMap.SafeDispose();
            _affectFogEffectMap.SafeDispose();
            _resourceExchangeEffectMap.SafeDispose();
            _airshipTimeEffectMap.SafeDispose();
            _oilTrapResearchMap.SafeDispose();
            _citizensLifecycleEffectMap.SafeDispose();
            _diseaseEffectMap.SafeDispose();
            _diseaseSpeedEffectMap.SafeDispose();
            _spellEffectEffectMap.SafeDispose();
            _foodConsumingEffectMap.SafeDispose();
            _moveSpeedEffectMap.SafeDispose();
            _towerUnitEffectMap.SafeDispose();
            _unitTrainingTimeEffectMap.SafeDispose();
            _objectResearchMap.SafeDispose();
            
            if (_manaSpawnEffectMap.IsCreated)
                _manaSpawnEffectMap.Dispose();
            
            // Freed on every stop but recreated on the next start, unlike the citizens view
            // helper, which lives until OnDestroy.
            if (_updateAffectsData.IsCreated)
                _updateAffectsData.Dispose();
            
            if (_unitSkillResearchMap.IsCreated)
                _unitSkillResearchMap.Dispose();
            
            if (_healerSkillResearchMap.IsCreated)
                _healerSkillResearchMap.Dispose();

            if (_projectileRadiusResearchMap.IsCreated)
                _projectileRadiusResearchMap.Dispose();
            
            if (_unitSkillApply.IsCreated)
                _unitSkillApply.Dispose();
            
            if (_healerSkillApply.IsCreated)
                _healerSkillApply.Dispose();

            // Sets the attack speed modifier of every entity that has one back to 1 on the main
            // thread, whichever research changed it.
            Entities.WithName("Research_Reset_AnimationSpeedModifier").ForEach((ref MmAnimationPropertyAttackSpeedModifier modifier) => modifier.Value = 1f).Run();
        }
    }
}
