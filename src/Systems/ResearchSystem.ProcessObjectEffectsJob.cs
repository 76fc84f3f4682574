/*
 * Recomputes research-driven stat changes in a parallel job, handling one game object per job
 * index. GetJob collects everything the job needs into one value: the system's research lookup
 * maps, the completed-research set, read-only component lookups and parallel writers. Execute
 * takes the object id at its index and walks every research linked to that object. For each
 * completed research it sums the matching entries from the per-category effect maps. It then
 * applies the totals in two ways: per-category results go to the object's research affect entity
 * through the command buffer, and object-keyed results (skills, training time, mana spawning,
 * healing) go into shared maps and update sets owned by the system or the research container.
 */
using Components;
using Components.RawComponents.ResearchComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using Utility.InterfacesStorage;
using Utility.NativeContainers;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems {
    /// <summary>
    /// How to add new research effect?
    ///
    ///1) add new effect research map in ResearchContainer, register it, add new data struct for map.
    ///2) add new research effect struct using as struct from map values, implement IResearchEffect interface here, add implementation.
    ///3) add new research abonement component within existent (HealthAffectbale, UnitAffectable, Producer, ResourceSource etc) or create new one, add components using at baker.
    ///4) modify ProcessObjectEffectsJob execute method, within necessary if branches add processRoutine and apply routine. Fetch component data from entity manager using prefab. Process must aggregate effects. Apply metods must check if effect equal with existent than continue or update obj ids for aggregate and make result of GameState as necessary.
    ///5) create research editor window for managing of research list and effects.
    /// </summary>
    public partial class ResearchSystem : SystemBaseSimulation {
        [BurstCompile]
        private partial struct ProcessObjectEffectsJob : IJobParallelFor {
            /// <summary>
            /// Prefab id of the mana object, taken from the global mana settings when the job is
            /// built.
            /// </summary>
            [ReadOnly] private int _manaObjectId;
            /// <summary>
            /// Gate flag read at the start of every Execute; when it is false, every index returns
            /// at once and the job writes nothing.
            /// </summary>
            [ReadOnly] private NativeReference<bool> _updateAffects;
            /// <summary>
            /// Object ids to recompute. Each job index selects one entry, so the job needs at least
            /// as many indices as the set has items, and any extra indices do nothing.
            /// </summary>
            [ReadOnly] private NativeParallelHashSet<int> _affectedObjects;
            /// <summary>
            /// Ids of finished researches. Researches linked to an object but missing here add
            /// nothing to its totals.
            /// </summary>
            [ReadOnly] private NativeParallelHashSet<int> _completeResearches;
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabMap;
            /// <summary>
            /// Object id to research ids, one key with many values. It drives the outer loop in
            /// Execute.
            /// </summary>
            [ReadOnly] private NativeParallelMultiHashMap<int, int> _objectResearchMap;
            /// <summary>
            /// Each per-category effect map is keyed by research id. Its values carry their own
            /// objectId, so one research can hold effects for several objects, and the process
            /// methods filter by id.
            /// </summary>
            [ReadOnly] private NativeParallelMultiHashMap<int, HealthResearchEffect> _healthEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, UnitResearchEffect> _unitEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, ProducerResearchEffect> _producerEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, ResourceSourceEffect> _resourceSourceEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, AffectFogEffect> _affectFogEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, MoveSpeedEffect> _moveSpeedEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, BuildingAffectEffect> _foodConsumingEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, UnitSkillResearch> _unitSkillResearchMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, HealSkillResearch> _healerSkillResearchMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, ProjectileRadiusResearch> _projectileRadiusResearchMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, TowerUnitEffect> _towerUnitEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, UnitTrainingTimeEffect> _unitTrainingTimeEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, ManaSpawnResearch> _manaSpawnEffectMap;
            [ReadOnly] private SkillsContainer _skillsContainer;
            /// <summary>
            /// Read-only component lookups, built with the read-only flag in GetJob. The ResearchX
            /// lookups are checked on the affect entity, and the Base lookups are read from the
            /// prefab.
            /// </summary>
            [ReadOnly] private ComponentDataFromEntity<ResearchAffectedData> _researchAffectedData;
            [ReadOnly] private ComponentDataFromEntity<ResearchHealthAffectData> _researchHealthAffectData;
            [ReadOnly] private ComponentDataFromEntity<ResearchUnitAffectData> _researchUnitAffectData;
            [ReadOnly] private ComponentDataFromEntity<ResearchProducerAffectData> _researchProducerAffectData;
            [ReadOnly] private ComponentDataFromEntity<ResearchResourceAffectData> _researchResourceAffectData;
            [ReadOnly] private ComponentDataFromEntity<ResearchFogAffectData> _researchFogAffectData;
            [ReadOnly] private ComponentDataFromEntity<ResearchNavigationAgentAffectData> _researchNavigationAgentAffectData;
            [ReadOnly] private ComponentDataFromEntity<ResearchTowerData> _researchTowerData;
            [ReadOnly] private ComponentDataFromEntity<ResearchFoodConsumingAffectData> _foodConsumingAffectData;
            [ReadOnly] private ComponentDataFromEntity<ResearchProjectileAffectData> _researchProjectileAffectData;
            [ReadOnly] private ComponentDataFromEntity<ProjectileDataBase> _projectileDataBase;
            [ReadOnly] private ComponentDataFromEntity<HealthBase> _healthBase;
            [ReadOnly] private ComponentDataFromEntity<UnitBase> _unitBase;
            [ReadOnly] private ComponentDataFromEntity<ProducerBase> _producerBase;
            [ReadOnly] private ComponentDataFromEntity<ResourceSourceBase> _resourceSourceBase;
            [ReadOnly] private ComponentDataFromEntity<AffectFogBase> _affectFogBase;
            [ReadOnly] private ComponentDataFromEntity<Components.Navigation.AgentBase> _navigationAgentBase;
            [ReadOnly] private ComponentDataFromEntity<FoodConsumingAffector> _foodConsumingAffector;
            [ReadOnly] private ComponentDataFromEntity<TowerPlace> _towerPlace;
            [ReadOnly] private ComponentDataFromEntity<MmAnimationPropertyAttackSpeedModifier> _animationAttack;
            /// <summary>
            /// Written directly from many job indices, which the disabled restriction permits. Each
            /// index touches only the key of its own object id, and ids taken from a set are
            /// distinct.
            /// </summary>
            [NativeDisableParallelForRestriction] private NativeParallelHashMap<int, float> _trainingTimeModify;
            [NativeDisableParallelForRestriction] private NativeParallelMultiHashMap<int, PickableSpawnData> _manaSpawnDataMap;
            /// <summary>
            /// Parallel writers collect object-keyed results. TryAdd leaves an existing entry for
            /// the same key unchanged.
            /// </summary>
            [WriteOnly] private NativeParallelHashMap<int, EnumsStorage.UnitSkillType>.ParallelWriter _unitSkillApply;
            [WriteOnly] private NativeParallelHashMap<int, float>.ParallelWriter _healerSkillApply;
            [WriteOnly] private NativeParallelHashMap<int, HealthBaseData>.ParallelWriter _updateHealthObjectIds;
            [WriteOnly] private NativeParallelHashMap<int, ResourceSourceBaseData>.ParallelWriter _updateResourceObjectIds;
            [WriteOnly] private NativeParallelHashMap<int, float>.ParallelWriter _updateAnimationMap;
            [WriteOnly] private NativeParallelHashSet<int>.ParallelWriter _updateTowerModifyMap;
            [WriteOnly] private NativeParallelHashSet<int>.ParallelWriter _updateFogAffectModifyMap;
            [WriteOnly] private NativeParallelHashSet<int>.ParallelWriter _updateFoodConsumingModifyMap;
            /// <summary>
            /// Command buffer for component writes. The job index is passed as the sort key on
            /// every call.
            /// </summary>
            [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;
            /// <summary>
            /// Archetype storage used to queue game state update tasks through the command buffer
            /// after a changed value is written.
            /// </summary>
            private GameStateArchetypesStorage _gameStateArchetypesStorage;
            
            /// <summary>
            /// Builds a ready-to-schedule job. It reads the research, skills and settings
            /// singletons from the system. The prefab map and command buffer writer come from the
            /// caller. The system's update collections are wrapped as parallel writers, and each
            /// component lookup is requested read-only.
            /// </summary>
            public static ProcessObjectEffectsJob GetJob(ResearchSystem system, NativeParallelHashMap<int, Entity> prefabMap, EntityCommandBuffer.ParallelWriter ecb) {
                // The research container supplies both the completed-research set and the two maps
                // the job writes in place: training time modifiers and pickable spawn data.
                var researchContainer = system.GetSingleton<ResearchContainerSingleton>().Container;
                var skillsContainer = system.GetSingleton<SkillsContainerSingleton>().Container;
                var manaSettings = system.GetSingleton<CurrentSettingsSingleton>().globalSettings.data.manaSettings;
                // Every NativeContainer field is assigned here. A field left at its default would
                // be an uncreated container when the job runs.
                return new ProcessObjectEffectsJob() {
                    _manaObjectId = manaSettings.prefabId,
                    _updateAffects = system._updateAffectsData.UpdateAffects,
                    _affectedObjects = system._updateAffectsData.AffectedObjects,
                    _prefabMap = prefabMap,
                    _objectResearchMap = system._objectResearchMap,
                    _healthEffectMap = system._healthEffectMap,
                    _unitEffectMap = system._unitEffectMap,
                    _producerEffectMap = system._producerEffectMap,
                    _resourceSourceEffectMap = system._resourceSourceEffectMap,
                    _affectFogEffectMap = system._affectFogEffectMap,
                    _moveSpeedEffectMap = system._moveSpeedEffectMap,
                    _foodConsumingEffectMap = system._foodConsumingEffectMap,
                    _unitSkillResearchMap = system._unitSkillResearchMap,
                    _healerSkillResearchMap = system._healerSkillResearchMap,
                    _projectileRadiusResearchMap = system._projectileRadiusResearchMap,
                    _towerUnitEffectMap = system._towerUnitEffectMap,
                    _unitTrainingTimeEffectMap = system._unitTrainingTimeEffectMap,
                    _manaSpawnEffectMap = system._manaSpawnEffectMap,
                    _unitSkillApply = system._unitSkillApply.AsParallelWriter(),
                    _healerSkillApply = system._healerSkillApply.AsParallelWriter(),
                    _completeResearches = researchContainer.CompleteResearches,
                    _researchAffectedData = system.GetComponentDataFromEntity<ResearchAffectedData>(true),
                    _researchHealthAffectData = system.GetComponentDataFromEntity<ResearchHealthAffectData>(true),
                    _researchUnitAffectData = system.GetComponentDataFromEntity<ResearchUnitAffectData>(true),
                    _researchProducerAffectData = system.GetComponentDataFromEntity<ResearchProducerAffectData>(true),
                    _researchResourceAffectData = system.GetComponentDataFromEntity<ResearchResourceAffectData>(true),
                    _researchFogAffectData = system.GetComponentDataFromEntity<ResearchFogAffectData>(true),
                    _researchNavigationAgentAffectData = system.GetComponentDataFromEntity<ResearchNavigationAgentAffectData>(true),
                    _researchTowerData = system.GetComponentDataFromEntity<ResearchTowerData>(true),
                    _foodConsumingAffectData = system.GetComponentDataFromEntity<ResearchFoodConsumingAffectData>(true),
                    _researchProjectileAffectData = system.GetComponentDataFromEntity<ResearchProjectileAffectData>(true),
                    _projectileDataBase = system.GetComponentDataFromEntity<ProjectileDataBase>(true),
                    _healthBase = system.GetComponentDataFromEntity<HealthBase>(true),
                    _unitBase = system.GetComponentDataFromEntity<UnitBase>(true),
                    _producerBase = system.GetComponentDataFromEntity<ProducerBase>(true),
                    _resourceSourceBase = system.GetComponentDataFromEntity<ResourceSourceBase>(true),
                    _affectFogBase = system.GetComponentDataFromEntity<AffectFogBase>(true),
                    _navigationAgentBase = system.GetComponentDataFromEntity<Components.Navigation.AgentBase>(true),
                    _foodConsumingAffector = system.GetComponentDataFromEntity<FoodConsumingAffector>(true),
                    _towerPlace = system.GetComponentDataFromEntity<TowerPlace>(true),
                    _animationAttack = system.GetComponentDataFromEntity<MmAnimationPropertyAttackSpeedModifier>(true),
                    _trainingTimeModify = researchContainer.TrainingTimeModify,
                    _manaSpawnDataMap = researchContainer.PickableSpawnDataMap,
                    _updateHealthObjectIds = system._updateAffectsData.UpdateHealthObjectIds.AsParallelWriter(),
                    _updateResourceObjectIds = system._updateAffectsData.UpdateResourceObjectIds.AsParallelWriter(),
                    _updateTowerModifyMap = system._updateAffectsData.UpdateTowerModifyMap.AsParallelWriter(),
                    _updateFogAffectModifyMap = system._updateAffectsData.UpdateFogAffectModifyMap.AsParallelWriter(),
                    _updateFoodConsumingModifyMap = system._updateAffectsData.UpdateFoodConsumingModifyMap.AsParallelWriter(),
                    _updateAnimationMap = system._updateAffectsData.UpdateAnimationMap.AsParallelWriter(),
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _skillsContainer = skillsContainer,
                    _ecb = ecb
                };
            }
            
            /// <summary>
            /// Recomputes all research effects for one object. It aggregates every completed
            /// research's effects into local totals, then applies each total once. Each category is
            /// applied only if its affect component exists, while skill, training, mana and healer
            /// totals go to shared maps.
            /// </summary>
            public void Execute(int index) {
                // Checked before any other work, so the job costs almost nothing on frames where
                // the system has not flagged an update.
                if(!_updateAffects.Value)
                    return;
                
                // The set cannot be indexed, so each invocation copies it into a temporary array.
                // This relies on the set staying unchanged while the job runs, so every index sees
                // the same order and picks a different object.
                var array = _affectedObjects.ToNativeArray(Allocator.Temp);
                // Indices past the number of affected objects exit here, which lets the job be
                // scheduled with a larger count than needed.
                if(index >= array.Length)
                    return;

                var objectId = array[index];
                // An object with no linked researches is skipped entirely. Nothing is recalculated
                // or written back for it.
                if (!_objectResearchMap.ContainsKey(objectId)) 
                    return;

                //get target data.
                var prefab = _prefabMap[objectId];
                // The affect entity holds the researched copies of the object's components.
                // Without ResearchAffectedData on the prefab, affect stays Entity.Null and every
                // component-gated branch below is skipped.
                var hasData = _researchAffectedData.HasComponent(prefab);
                var affect = hasData ? _researchAffectedData[prefab].affect : Entity.Null;
                
                // Accumulators start at zero. If no linked research is complete, each apply step
                // receives a modifier of 0, which scales the base value by 1 and restores the base
                // value on the affect entity.
                HealthBaseData healthModify = default;
                UnitModify unitModify = default;
                ProducerModify producerModify = default;
                ResourceSourceModify sourceModify = default;
                var affectFogModify = 0f;
                MoveSpeedModify moveSpeedModify = default;
                // Tower totals start from a value built with 0 rather than default; the tower
                // process step adds research values onto this.
                TowerUnitModify towerModify = new TowerUnitModify(0);
                var trainingEffect = 0f;
                var buildingAffectEffect = default(BuildingAffectEffect);
                ManaSpawnData manaSpawnEffect = default;
                // Skill flags start empty and are combined bitwise as completed researches are
                // found.
                EnumsStorage.UnitSkillType unitSkillEffect = EnumsStorage.UnitSkillType.None;
                var healerEffect = 0f;
                var projectileRadiusEffect = 0f;

                // Walks every research id stored under this object. The iterator reports false
                // once the values for the key are exhausted.
                var ok = _objectResearchMap.TryGetFirstValue(objectId, out var researchId, out var it);
                while (ok) {
                    // Only completed researches contribute. Incomplete ones are stepped over
                    // without affecting any total.
                    if (_completeResearches.Contains(researchId)) {
                        // These four categories are not gated on the affect entity, because their
                        // results are keyed by object id in shared maps rather than written as
                        // components.
                        ProcessUnitSkillEffect(researchId, objectId, ref unitSkillEffect);
                        ProcessUnitTrainingTimeEffect(researchId, objectId, ref trainingEffect);
                        // Mana spawning goes through the generic aggregator, which combines values
                        // with ManaSpawnData's own Aggregate rather than plain addition.
                        ProcessObjectResearches(researchId, objectId, _manaSpawnEffectMap, ref manaSpawnEffect);
                        ProcessHealerEffect(researchId, objectId, ref healerEffect);
                        // Each category is summed only when the affect entity carries the matching
                        // component. The apply phase repeats the same checks, so a total is never
                        // computed without being applied.
                        if (hasData) {
                            if (_researchHealthAffectData.HasComponent(affect)) {
                                ProcessHealthEffects(researchId, objectId, ref healthModify);
                            }
                            
                            if (_researchUnitAffectData.HasComponent(affect)) {
                                ProcessUnitEffects(researchId, objectId, ref unitModify);
                            }
                            
                            if (_researchProducerAffectData.HasComponent(affect)) {
                                ProcessProducerEffect(researchId, objectId, ref producerModify);
                            }
                            
                            if (_researchResourceAffectData.HasComponent(affect)) {
                                ProcessResourceSourceEffect(researchId, objectId, ref sourceModify);
                            }
                            
                            if (_researchFogAffectData.HasComponent(affect)) {
                                ProcessAffectFogEffect(researchId, objectId, ref affectFogModify);
                            }
                            
                            if (_researchNavigationAgentAffectData.HasComponent(affect)) {
                                ProcessMoveSpeedEffect(researchId, objectId, ref moveSpeedModify);
                            }

                            if (_researchTowerData.HasComponent(affect)) {
                                ProcessTowerUnitEffect(researchId, objectId, ref towerModify);
                            }

                            if (_foodConsumingAffectData.HasComponent(affect)) {
                                ProcessBuildingAffectEffect(researchId, objectId, ref buildingAffectEffect);
                            }

                            if (_researchProjectileAffectData.HasComponent(affect)) {
                                ProcessProjectileRadiusEffect(researchId, objectId, ref projectileRadiusEffect);
                            }
                        }
                    }

                    // Advances to the next research id for this object; the loop ends when none
                    // remain.
                    ok = _objectResearchMap.TryGetNextValue(out researchId, ref it);
                }
                
                //apply if data present.
                if (hasData) {
                    if (_researchHealthAffectData.HasComponent(affect)) {
                        ApplyHealthEffects(objectId, index, prefab, affect, healthModify);
                    }
                            
                    if (_researchUnitAffectData.HasComponent(affect)) {
                        ApplyUnitEffects(objectId, index, prefab, affect, unitModify);
                    }
                            
                    if (_researchProducerAffectData.HasComponent(affect)) {
                        // The producer and move speed apply steps take no object id, so they add
                        // nothing to the object-keyed update collections.
                        ApplyProducerEffect(index, prefab, affect, producerModify);
                    }
                            
                    if (_researchResourceAffectData.HasComponent(affect)) {
                        ApplyResourceSourceEffect(objectId, index, prefab, affect, sourceModify);
                    }

                    if (_researchFogAffectData.HasComponent(affect)) {
                        ApplyAffectFogEffect(objectId, index, prefab, affect, affectFogModify);
                    }
                            
                    if (_researchNavigationAgentAffectData.HasComponent(affect)) {
                        ApplyMoveSpeedEffect(index, prefab, affect, moveSpeedModify);
                    }

                    if (_researchTowerData.HasComponent(affect)) {
                        ApplyTowerUnitEffect(objectId, index, prefab, affect, towerModify);
                    }
                    
                    if (_foodConsumingAffectData.HasComponent(affect)) {
                        ApplyFoodConsumingEffect(objectId, index, prefab, affect, buildingAffectEffect);
                    }

                    if (_researchProjectileAffectData.HasComponent(affect)) {
                        ApplyProjectileRadiusEffect(index, prefab, affect, projectileRadiusEffect);
                    }
                }
                
                // Called for every processed object, including when the combined skill flags are
                // still None.
                ApplyUnitSkillEffect(objectId, index, unitSkillEffect);
                
                // A training time total within float epsilon of zero writes nothing, so an
                // existing entry for the object stays as it was.
                if (math.abs(trainingEffect) > float.Epsilon) {
                    // An existing key is overwritten with the new total. A missing key is added
                    // through a parallel writer taken from the same map.
                    if (_trainingTimeModify.ContainsKey(objectId)) {
                        _trainingTimeModify[objectId] = trainingEffect;
                    }
                    else {
                        _trainingTimeModify.AsParallelWriter().TryAdd(objectId, trainingEffect);
                    }
                }

                // Mana spawn data is applied only when the aggregated group count is positive. A
                // default value, with count 0, means no completed research contributed mana
                // spawning.
                if (manaSpawnEffect.manaPerGroupCount > 0) {
                    ApplyManaEffect(objectId, manaSpawnEffect);
                }

                // A near-zero healer total adds nothing. Otherwise TryAdd records it, and an entry
                // already present for this object is kept.
                if (math.abs(healerEffect) > float.Epsilon) {
                    _healerSkillApply.TryAdd(objectId, healerEffect);
                }
            }
            
            #region ProcessEffectFunctions
            /// <summary>
            /// Adds onto the running health modifier every health entry of this research that
            /// targets objectId. For example, entries of 0.1 and 0.15 across two completed
            /// researches total 0.25.
            /// </summary>
            private void ProcessHealthEffects(int researchId, int objectId, ref HealthBaseData healthModify) {
                // A research with no entries in this map returns at once, before an iterator is
                // created. The same early exit is used by each process method below.
                if(!_healthEffectMap.ContainsKey(researchId)) 
                    return;
                
                var ok = _healthEffectMap.TryGetFirstValue(researchId, out var effect, out var it);
                while (ok) {
                    // One research may store effects for many objects under the same key, so only
                    // entries naming this object count.
                    if (effect.objectId == objectId) {
                        healthModify += effect.value;
                    }

                    ok = _healthEffectMap.TryGetNextValue(out effect, ref it);
                }
            }
            
            /// <summary>
            /// Sums this research's unit modifiers for objectId into unitModify, using UnitModify's
            /// addition operator.
            /// </summary>
            private void ProcessUnitEffects(int researchId, int objectId, ref UnitModify unitModify) {
                if(!_unitEffectMap.ContainsKey(researchId)) 
                    return;
                
                var ok = _unitEffectMap.TryGetFirstValue(researchId, out var effect, out var it);
                while (ok) {
                    if (effect.objectId == objectId) {
                        unitModify += effect.value;
                    }

                    ok = _unitEffectMap.TryGetNextValue(out effect, ref it);
                }
            }
            
            /// <summary>
            /// Sums this research's producer modifiers for objectId into producerModify.
            /// </summary>
            private void ProcessProducerEffect(int researchId, int objectId, ref ProducerModify producerModify) {
                if(!_producerEffectMap.ContainsKey(researchId)) 
                    return;
                
                var ok = _producerEffectMap.TryGetFirstValue(researchId, out var effect, out var it);
                while (ok) {
                    if (effect.objectId == objectId) {
                        producerModify += effect.value;
                    }

                    ok = _producerEffectMap.TryGetNextValue(out effect, ref it);
                }
            }
            
            /// <summary>
            /// Sums this research's resource source modifiers for objectId into sourceModify.
            /// </summary>
            private void ProcessResourceSourceEffect(int researchId, int objectId, ref ResourceSourceModify sourceModify) {
                if(!_resourceSourceEffectMap.ContainsKey(researchId)) 
                    return;
                
                var ok = _resourceSourceEffectMap.TryGetFirstValue(researchId, out var effect, out var it);
                while (ok) {
                    if (effect.objectId == objectId) {
                        sourceModify += effect.value;
                    }

                    ok = _resourceSourceEffectMap.TryGetNextValue(out effect, ref it);
                }
            }
            
            /// <summary>
            /// Sums this research's fog effect values for objectId into a plain float total.
            /// </summary>
            private void ProcessAffectFogEffect(int researchId, int objectId, ref float affectFogModify) {
                if(!_affectFogEffectMap.ContainsKey(researchId)) 
                    return;
                
                var ok = _affectFogEffectMap.TryGetFirstValue(researchId, out var effect, out var it);
                while (ok) {
                    if (effect.objectId == objectId) {
                        affectFogModify += effect.value;
                    }

                    ok = _affectFogEffectMap.TryGetNextValue(out effect, ref it);
                }
            }
            
            /// <summary>
            /// Sums this research's move speed modifiers for objectId into moveSpeedModify.
            /// </summary>
            private void ProcessMoveSpeedEffect(int researchId, int objectId, ref MoveSpeedModify moveSpeedModify) {
                if(!_moveSpeedEffectMap.ContainsKey(researchId)) 
                    return;
                
                var ok = _moveSpeedEffectMap.TryGetFirstValue(researchId, out var effect, out var it);
                while (ok) {
                    if (effect.objectId == objectId) {
                        moveSpeedModify += effect.value;
                    }

                    ok = _moveSpeedEffectMap.TryGetNextValue(out effect, ref it);
                }
            }

            /// <summary>
            /// Sums this research's projectile radius fractions for objectId.
            /// ApplyProjectileRadiusEffect then uses the total as a multiplier of one plus the sum.
            /// </summary>
            private void ProcessProjectileRadiusEffect(int researchId, int objectId, ref float effect) {
                if(!_projectileRadiusResearchMap.ContainsKey(researchId)) 
                    return;
                
                var ok = _projectileRadiusResearchMap.TryGetFirstValue(researchId, out var researchEffect, out var it);
                while (ok) {
                    if (researchEffect.objectId == objectId) {
                        effect += researchEffect.value;
                    }

                    ok = _projectileRadiusResearchMap.TryGetNextValue(out researchEffect, ref it);
                }
            }

            /// <summary>
            /// Sums the value field of this research's building effects for objectId into the
            /// effect's value. The same effect struct type serves as both map entry and running
            /// total.
            /// </summary>
            private void ProcessBuildingAffectEffect(int researchId, int objectId, ref BuildingAffectEffect effect) {
                if(!_foodConsumingEffectMap.ContainsKey(researchId)) 
                    return;
                
                var ok = _foodConsumingEffectMap.TryGetFirstValue(researchId, out var researchEffect, out var it);
                while (ok) {
                    if (researchEffect.objectId == objectId) {
                        effect.value += researchEffect.value;
                    }

                    ok = _foodConsumingEffectMap.TryGetNextValue(out researchEffect, ref it);
                }
            }

            /// <summary>
            /// Combines by bitwise OR the skill flags this research grants objectId. Researches
            /// listing the same flag combine to one bit.
            /// </summary>
            private void ProcessUnitSkillEffect(int researchId, int objectId, ref EnumsStorage.UnitSkillType effect) {
                if(!_unitSkillResearchMap.ContainsKey(researchId)) 
                    return;
                
                var ok = _unitSkillResearchMap.TryGetFirstValue(researchId, out var researchEffect, out var it);
                while (ok) {
                    // A skill already in the object's enabled skills in the skills container is
                    // not added again, so the result holds only newly granted skills.
                    if (researchEffect.objectId == objectId && !_skillsContainer.HasInEnabledSkills(objectId, researchEffect.value)) {
                        effect |= researchEffect.value;
                    }

                    ok = _unitSkillResearchMap.TryGetNextValue(out researchEffect, ref it);
                }
            }
            
            /// <summary>
            /// Sums this research's tower modifiers for objectId into towerModify, starting from
            /// the zero-built value in Execute.
            /// </summary>
            private void ProcessTowerUnitEffect(int researchId, int objectId, ref TowerUnitModify towerModify) {
                if(!_towerUnitEffectMap.ContainsKey(researchId)) 
                    return;
                
                var ok = _towerUnitEffectMap.TryGetFirstValue(researchId, out var effect, out var it);
                while (ok) {
                    if (effect.objectId == objectId) {
                        towerModify += effect.value;
                    }

                    ok = _towerUnitEffectMap.TryGetNextValue(out effect, ref it);
                }
            }
            
            /// <summary>
            /// Sums this research's training time values for objectId. Execute stores the result
            /// only when it is not near zero.
            /// </summary>
            private void ProcessUnitTrainingTimeEffect(int researchId, int objectId, ref float trainingModify) {
                if(!_unitTrainingTimeEffectMap.ContainsKey(researchId)) 
                    return;

                var ok = _unitTrainingTimeEffectMap.TryGetFirstValue(researchId, out var effect, out var it);
                while (ok) {
                    if (effect.objectId == objectId) {
                        trainingModify += effect.value;
                    }

                    ok = _unitTrainingTimeEffectMap.TryGetNextValue(out effect, ref it);
                }
            }

            /// <summary>
            /// Sums this research's healer values for objectId into one float. Execute records it
            /// in the healer skill map if it is not near zero.
            /// </summary>
            private void ProcessHealerEffect(int researchId, int objectId, ref float effect) {
                if(!_healerSkillResearchMap.ContainsKey(researchId)) 
                    return;
                
                var ok = _healerSkillResearchMap.TryGetFirstValue(researchId, out var value, out var it);
                while (ok) {
                    if (value.objectId == objectId) {
                        effect += value.value;
                    }

                    ok = _healerSkillResearchMap.TryGetNextValue(out value, ref it);
                }
            }

            /// <summary>
            /// Generic form of the process methods. It reads object id and effect through
            /// IObjectResearch and merges matches with TEffect.Aggregate into the caller's value.
            /// Execute currently uses it only for mana spawning.
            /// </summary>
            private void ProcessObjectResearches<TResearch, TEffect>(int researchId, int objectId, NativeParallelMultiHashMap<int, TResearch> map, ref TEffect effect) 
                where TResearch : struct, IObjectResearch<TEffect>
                where TEffect : struct, IResearchEffect<TEffect> {
                
                if(!map.ContainsKey(researchId)) 
                    return;
                
                var ok = map.TryGetFirstValue(researchId, out var value, out var it);
                while (ok) {
                    // As in the other process methods, entries for other objects under the same
                    // research id are ignored.
                    if(objectId == value.GetObjectId())
                        effect.Aggregate(value.GetEffect());
                    
                    ok = map.TryGetNextValue(out value, ref it);
                }
            }
            #endregion

            #region Apply
            /// <summary>
            /// Scales the prefab's base health by one plus the summed modifier. For example, a
            /// modifier of 0.25 gives base times 1.25. If this matches what the affect entity
            /// already holds, it stops. Otherwise it records the new value by object id, writes it
            /// to the affect entity and queues a Health game state update.
            /// </summary>
            private void ApplyHealthEffects(int objectId, int index, Entity prefab, Entity affect, HealthBaseData modify) {
                var healthBase = _healthBase[prefab];
                // The base always comes from the prefab, not from the affect entity, so repeated
                // runs recompute from scratch rather than compounding earlier bonuses.
                var newHealth = healthBase.value.Value * (modify + 1f);
                
                var healthAffect = _researchHealthAffectData[affect];
                // An unchanged result returns before anything is recorded, so objects whose totals
                // did not change cause no component write and no game state task.
                if (newHealth == healthAffect.value)
                    return;

                // TryAdd keeps an entry already present for this object id.
                _updateHealthObjectIds.TryAdd(objectId, newHealth);
                healthAffect.value = newHealth;
                _ecb.SetComponent(index, affect, healthAffect);
                _gameStateArchetypesStorage.UpdateGameState(index, _ecb, GameStateUpdateTaskType.Health);
            }

            /// <summary>
            /// Recomputes the affect radius from the prefab's projectile data, multiplied by one
            /// plus the summed fraction. The result goes to the affect entity only if it differs
            /// from the stored radius by more than float epsilon. Example: base radius 4 with a
            /// total of 0.5 gives 6, stored with a squared radius of 36.
            /// </summary>
            private void ApplyProjectileRadiusEffect(int index, Entity prefab, Entity affect, float effect) {
                var projectileBase = _projectileDataBase[prefab];
                // Copies the full base projectile data, so the component written back keeps every
                // other base field and changes only the two radius values.
                var baseData = projectileBase.Value.Value;
                
                var newRange = _projectileDataBase[prefab].Value.Value.affectRadius * (effect + 1f);
                // The comparison uses the radius currently on the affect entity, so an unchanged
                // result skips the command buffer write.
                var currentRange = _researchProjectileAffectData[affect].GetData().affectRadius;

                if (math.abs(newRange - currentRange) > float.Epsilon) {
                    baseData.affectRadius = newRange;
                    // The squared radius is set from the same new value so that it matches
                    // affectRadius in the written component.
                    baseData.affectRadiusSquared = newRange * newRange;
                    _ecb.SetComponent(index, affect, new ResearchProjectileAffectData(baseData));
                }
            }
            #endregion
        }
    }
}
