/*
 * Turns research modifiers into per-object effect data and then carries those effects onto live
 * entities. The ProcessObjectEffectsJob helpers rebuild each value from the prefab's base data and
 * the current modifier, compare it with the stored research affect component, and act only on a
 * change: they record the change through the parallel command buffer, request a game-state update,
 * and note the object id in shared maps and sets. ApplyUnitSkillJob then reads the skill maps on
 * one thread and enables or overrides skills in the skills container. UpdateObjectAffectsJob walks
 * matching chunks while the shared update flag is set and uses those maps to rescale current
 * health and resource amounts, queue fog and food recalculation tasks, and set attack-speed
 * modifiers. It treats the affect components as still holding the previous values, so it must run
 * before the command buffer that carries the new values is played back.
 */
using Components;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SingletonComponents;
using Components.Skills;
using Components.Structs;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using Utility;
using Utility.EnumsStorage;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace Systems
{
    public partial class ResearchSystem : SystemBaseSimulation
    {
        private partial struct ProcessObjectEffectsJob : IJobParallelFor
        {
            /// <summary>
            /// Rebuilds the unit stats from the prefab's base data rather than from the stored
            /// result, so applying the same modifier again gives the same value instead of
            /// compounding it.
            /// </summary>
            private void ApplyUnitEffects(int objectId, int index, Entity prefab, Entity affect, UnitModify modify)
            {
                var unitBase = _unitBase[prefab];
                UnitBaseData newData = unitBase.value.Value * (modify + 1);
                var data = _researchUnitAffectData[affect];
                // When the value is unchanged, no commands are recorded and no game-state update
                // is requested.
                if (!newData.Equals(data.value))
                {
                    data.value = newData;

                    // Attack rate is handled only when it differs from zero by more than float
                    // epsilon; for example, an attackRate of 0.2 stores a multiplier of 0.8.
                    if (math.abs(modify.attackRate) > float.Epsilon) // Handling global attack speed
                    {
                        // TryAdd leaves an existing entry for this objectId untouched, so the
                        // first multiplier recorded in a pass is the one that wins.
                        _updateAnimationMap.TryAdd(objectId, 1.0f - modify.attackRate);
                        if (_animationAttack.HasComponent(prefab))
                        {
                            // This covers only the prefab entity; entities already spawned get the
                            // same value from _updateAnimationMap in UpdateObjectAffectsJob.
                            _ecb.SetComponent(index, prefab, new MmAnimationPropertyAttackSpeedModifier(1.0f - modify.attackRate));
                        }
                    }
                    
                    _gameStateArchetypesStorage.UpdateGameState(index, _ecb, GameStateSystems.GameStateUpdateTaskType.Units);
                    _ecb.SetComponent(index, affect, data);
                }
            }

            /// <summary>
            /// Uses the same rebuild-from-base and compare pattern as the unit stats, but records
            /// no map entry and flags a Buildings update.
            /// </summary>
            private void ApplyProducerEffect(int index, Entity prefab, Entity affect, ProducerModify modify)
            {
                var producerBase = _producerBase[prefab];
                ProducerBaseData newData = producerBase.value.Value * (modify + 1);
                var data = _researchProducerAffectData[affect];
                if (newData != data.value)
                {
                    data.value = newData;
                    _ecb.SetComponent(index, affect, data);
                    _gameStateArchetypesStorage.UpdateGameState(index, _ecb, GameStateSystems.GameStateUpdateTaskType.Buildings);
                }
            }

            /// <summary>
            /// Besides storing the new data, records it under objectId so that
            /// UpdateObjectAffectsJob can rescale the current amounts of existing sources from the
            /// old initialAmount to the new one.
            /// </summary>
            private void ApplyResourceSourceEffect(int objectId, int index, Entity prefab, Entity affect, ResourceSourceModify modify)
            {
                var resourceSourceBase = _resourceSourceBase[prefab];
                ResourceSourceBaseData newData = resourceSourceBase.value.Value * (modify + 1);
                var data = _researchResourceAffectData[affect];
                if (newData != data.value)
                {
                    // TryAdd keeps the first entry for an objectId; the affect component below
                    // still changes even when the key already exists.
                    _updateResourceObjectIds.TryAdd(objectId, newData);
                    data.value = newData;
                    _ecb.SetComponent(index, affect, data);
                    _gameStateArchetypesStorage.UpdateGameState(index, _ecb, GameStateSystems.GameStateUpdateTaskType.Other);
                }
            }

            private void ApplyAffectFogEffect(int objectId, int index, Entity prefab, Entity affect, float modify)
            {
                var affectFogBase = _affectFogBase[prefab];
                // The scaled radius is truncated to an int; for example, a base of 10 with a
                // modify of 0.25 gives 12.5, which becomes 12.
                int radius = (int)(affectFogBase.value.Value.affectRadius * (modify + 1));
                
                var data = _researchFogAffectData[affect];
                // Only the integer radius is compared, so a modifier change too small to move the
                // truncated radius is ignored; no game-state update is requested for fog.
                if (radius != data.value.affectRadius)
                {
                    _updateFogAffectModifyMap.Add(objectId);
                    data.value.affectRadius = radius;
                    _ecb.SetComponent(index, affect, data);
                }
            }

            /// <summary>
            /// Navigation agent data follows the same multiplicative pattern and flags a Units
            /// update.
            /// </summary>
            private void ApplyMoveSpeedEffect(int index, Entity prefab, Entity affect, MoveSpeedModify modify)
            {
                var agentBase = _navigationAgentBase[prefab];
                NavigationAgentBaseData newData = agentBase.value.Value * (modify + 1);
                var data = _researchNavigationAgentAffectData[affect];
                if (newData != data.value)
                {
                    data.value = newData;
                    _ecb.SetComponent(index, affect, data);
                    _gameStateArchetypesStorage.UpdateGameState(index, _ecb, GameStateSystems.GameStateUpdateTaskType.Units);
                }
            }

            /// <summary>
            /// Scales the single value from the affector parameters; for example, a base of 2.0
            /// with a modify of 0.5 gives 3.0.
            /// </summary>
            private void ApplyFoodConsumingEffect(int objectId, int index, Entity prefab, Entity affect, BuildingAffectEffect modify)
            {
                var affectorBase = _foodConsumingAffector[prefab];
                // Copies the base parameters so that every field except value is carried unchanged
                // into the new ResearchFoodConsumingAffectData.
                var data = affectorBase.AffectorParameters.Value;
                float newData = data.value * (modify.value + 1);
                float oldData = _foodConsumingAffectData[affect].value.value;
                // Float comparison with an epsilon tolerance, so a tiny rounding difference does
                // not trigger a rewrite.
                if (math.abs(newData - oldData) > float.Epsilon)
                {
                    _updateFoodConsumingModifyMap.Add(objectId);
                    data.value = newData;
                    _ecb.SetComponent(index, affect, new ResearchFoodConsumingAffectData(data));
                    _gameStateArchetypesStorage.UpdateGameState(index, _ecb, GameStateSystems.GameStateUpdateTaskType.Buildings);
                }
            }

            private void ApplyUnitSkillEffect(int objectId, int index, UnitSkillType effect)
            {
                // None means no skill is granted; it requests no state update and adds no map
                // entry.
                if (effect == UnitSkillType.None) return;
                // TryAdd keeps the first skill recorded for the object; ApplyUnitSkillJob later
                // enables the skills from this map.
                _unitSkillApply.TryAdd(objectId, effect);
                _gameStateArchetypesStorage.UpdateGameState(index, _ecb, GameStateSystems.GameStateUpdateTaskType.UI);
                _gameStateArchetypesStorage.UpdateGameState(index, _ecb, GameStateSystems.GameStateUpdateTaskType.Units);
            }

            /// <summary>
            /// Unlike the other effects, the tower modifier is added to the tower place's own
            /// modifications instead of scaling a base value.
            /// </summary>
            private void ApplyTowerUnitEffect(int objectId, int index, Entity prefab, Entity affect, TowerUnitModify towerModify)
            {
                var towerPlace = _towerPlace[prefab];
                TowerUnitModify newData = towerPlace.Blob.Value.modifications + towerModify;
                var data = _researchTowerData[affect];
                if (newData != data.value)
                {
                    // Ids in this set decide in UpdateAffectFog whether units standing on this
                    // tower get a fog refresh.
                    _updateTowerModifyMap.Add(objectId);
                    data.value = newData;
                    _ecb.SetComponent(index, affect, data);
                    _gameStateArchetypesStorage.UpdateGameState(index, _ecb, GameStateSystems.GameStateUpdateTaskType.Units);
                }
            }

            /// <summary>
            /// Keeps at most one mana spawn entry per object in the multi-map; entries with a
            /// different objectId under the same key are left untouched.
            /// </summary>
            private void ApplyManaEffect(int objectId, ManaSpawnData manaEffect)
            {
                // The random-count fields are zeroed and the group counts come from the effect.
                var spawnData = new PickableSpawnData
                {
                    objectId = _manaObjectId,
                    spawnType = PickableSpawnType.GroupRandom,
                    randomMaxCount = 0,
                    randomChance = 0.0f,
                    perGroupCount = manaEffect.manaPerGroupCount,
                    minGroupCount = manaEffect.minGroupCount,
                    maxGroupCount = manaEffect.maxGroupCount
                };
                
                // Walks every value stored under objectId and overwrites the first entry for the
                // mana object in place, so repeated calls replace it rather than stacking
                // duplicates.
                if (_manaSpawnDataMap.TryGetFirstValue(objectId, out var data, out var iterator))
                {
                    if (data.objectId == spawnData.objectId)
                    {
                        _manaSpawnDataMap.SetValue(spawnData, iterator);
                        return;
                    }
                    
                    while (_manaSpawnDataMap.TryGetNextValue(out data, ref iterator))
                    {
                        if (data.objectId == spawnData.objectId)
                        {
                            _manaSpawnDataMap.SetValue(spawnData, iterator);
                            return;
                        }
                    }
                }
                
                // Reached when the key is absent or none of its entries belong to the mana object.
                _manaSpawnDataMap.Add(objectId, spawnData);
            }
        }

        /// <summary>
        /// Single-threaded job that applies the skill choices collected by ProcessObjectEffectsJob
        /// to the shared skills container.
        /// </summary>
        [BurstCompile]
        private struct ApplyUnitSkillJob : IJob
        {
            [ReadOnly] private NativeParallelHashMap<int, UnitSkillType> _unitSkillApply;
            [ReadOnly] private NativeParallelHashMap<int, float> _healerSkillApply;
            [NativeDisableParallelForRestriction] private SkillsContainer _skillsContainer;

            /// <summary>
            /// GetSingleton throws unless exactly one SkillsContainerSingleton exists, so the
            /// container must be created before this job is built.
            /// </summary>
            private static ApplyUnitSkillJob GetJob(ResearchSystem system)
            {
                return new ApplyUnitSkillJob
                {
                    _unitSkillApply = system._unitSkillApply,
                    _healerSkillApply = system._healerSkillApply,
                    _skillsContainer = system.GetSingleton<SkillsContainerSingleton>().Container,
                };
            }

            /// <summary>
            /// Run executes at once on the calling thread, while Schedule queues the same job after
            /// the given dependency.
            /// </summary>
            public static void Run(ResearchSystem system)
            {
                GetJob(system).Run();
            }

            public static JobHandle Schedule(ResearchSystem system, JobHandle jobHandle)
            {
                return GetJob(system).Schedule(jobHandle);
            }

            public void Execute()
            {
                // Temp-allocated arrays are freed automatically when the job ends.
                var skillValues = _unitSkillApply.GetKeyValueArrays(Allocator.Temp);
                for (int i = 0; i < skillValues.Length; i++)
                {
                    // Each map entry enables that object's skill from its default configuration.
                    _skillsContainer.EnableSkillFromDefault(skillValues.Keys[i], skillValues.Values[i]);
                }

                var healerSkillValues = _healerSkillApply.GetKeyValueArrays(Allocator.Temp);
                for (int i = 0; i < healerSkillValues.Length; i++)
                {
                    var objectId = healerSkillValues.Keys[i];
                    // The healer skill always starts from its initial data, so the bonus does not
                    // compound; for example, a heal of 10 with a value of 0.3 becomes 13.
                    _skillsContainer.GetSkillInitialData(objectId, out HealerSkill skill);
                    skill.healValue *= (1.0f + healerSkillValues.Values[i]);
                    _skillsContainer.AddSkillOverride(objectId, skill);
                }
            }
        }

        /// <summary>
        /// Per-chunk job that carries the recorded effect changes onto existing entities, using the
        /// per-object maps to decide what each entity needs.
        /// </summary>
        [BurstCompile]
        internal struct UpdateObjectAffectsJob : IJobEntityBatch
        {
            [ReadOnly] private NativeReference<bool> _updateAffects;
            [ReadOnly] private NativeParallelHashSet<int> _updateTowerModifyMap;
            [ReadOnly] private NativeParallelHashSet<int> _updateFogAffectModifyMap;
            [ReadOnly] private NativeParallelHashSet<int> _updateFoodConsumingModifyMap;
            [ReadOnly] private NativeParallelHashMap<int, HealthBaseData> _updateHealthObjectIds;
            [ReadOnly] private NativeParallelHashMap<int, ResourceSourceBaseData> _updateResourceObjectIds;
            [ReadOnly] private NativeParallelHashMap<int, float> _updateAnimationMap;
            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [ReadOnly] private ComponentTypeHandle<ResearchAffectedData> _researchAffectedTypeHandle;
            [ReadOnly] private ComponentTypeHandle<Health> _healthTypeHandle;
            [ReadOnly] private ComponentTypeHandle<ResourceSourceBase> _resourceSourceBaseTypeHandle;
            [ReadOnly] private ComponentTypeHandle<AffectFogBase> _affectFogBaseTypeHandle;
            [ReadOnly] private ComponentTypeHandle<FoodConsumingAffector> _foodConsumingAffectorTypeHandle;
            [ReadOnly] private ComponentDataFromEntity<ObjectId> _objectId;
            [ReadOnly] private ComponentDataFromEntity<ResourceSource> _resourceSource;
            [ReadOnly] private ComponentDataFromEntity<UnitOnTower> _unitOnTower;
            [ReadOnly] private ComponentDataFromEntity<PlaceTowerReference> _placeTowerReference;
            [ReadOnly] private ComponentDataFromEntity<ResearchHealthAffectData> _researchHealthAffectData;
            [ReadOnly] private ComponentDataFromEntity<ResearchResourceAffectData> _researchResourceAffectData;
            [ReadOnly] private ComponentDataFromEntity<HealthResearchOnLoadTrigger> _healthResearchOnLoadTrigger;
            [ReadOnly] private ComponentDataFromEntity<MmAnimationPropertyAttackSpeedModifier> _animationAttack;
            [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;
            /// <summary>
            /// Set when the update comes from loading a save; it changes how UpdateHealth behaves.
            /// </summary>
            [WriteOnly] private bool _isFromLoad;

            /// <summary>
            /// All lookups are requested as read-only; every structural or data change goes through
            /// the supplied parallel command buffer.
            /// </summary>
            public static UpdateObjectAffectsJob GetJob(ResearchSystem system, EntityCommandBuffer.ParallelWriter ecb, bool isFromLoad)
            {
                return new UpdateObjectAffectsJob
                {
                    _updateAffects = system._updateAffectsData.UpdateAffects,
                    _updateTowerModifyMap = system._updateAffectsData.UpdateTowerModifyMap,
                    _updateFogAffectModifyMap = system._updateAffectsData.UpdateFogAffectModifyMap,
                    _updateFoodConsumingModifyMap = system._updateAffectsData.UpdateFoodConsumingModifyMap,
                    _updateHealthObjectIds = system._updateAffectsData.UpdateHealthObjectIds,
                    _updateResourceObjectIds = system._updateAffectsData.UpdateResourceObjectIds,
                    _updateAnimationMap = system._updateAffectsData.UpdateAnimationMap,
                    
                    _entityTypeHandle = system.GetEntityTypeHandle(),
                    _researchAffectedTypeHandle = system.GetComponentTypeHandle<ResearchAffectedData>(true),
                    _healthTypeHandle = system.GetComponentTypeHandle<Health>(true),
                    _resourceSourceBaseTypeHandle = system.GetComponentTypeHandle<ResourceSourceBase>(true),
                    _affectFogBaseTypeHandle = system.GetComponentTypeHandle<AffectFogBase>(true),
                    _foodConsumingAffectorTypeHandle = system.GetComponentTypeHandle<FoodConsumingAffector>(true),
                    
                    _objectId = system.GetComponentDataFromEntity<ObjectId>(true),
                    _resourceSource = system.GetComponentDataFromEntity<ResourceSource>(true),
                    _unitOnTower = system.GetComponentDataFromEntity<UnitOnTower>(true),
                    _placeTowerReference = system.GetComponentDataFromEntity<PlaceTowerReference>(true),
                    _researchHealthAffectData = system.GetComponentDataFromEntity<ResearchHealthAffectData>(true),
                    _researchResourceAffectData = system.GetComponentDataFromEntity<ResearchResourceAffectData>(true),
                    _healthResearchOnLoadTrigger = system.GetComponentDataFromEntity<HealthResearchOnLoadTrigger>(true),
                    _animationAttack = system.GetComponentDataFromEntity<MmAnimationPropertyAttackSpeedModifier>(true),
                    _ecb = ecb,
                    _isFromLoad = isFromLoad
                };
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // The whole job does nothing unless the shared flag is set, so chunks cost nothing
                // on passes with no changes.
                if (!_updateAffects.Value) return;
                
                var entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                var researchAffectedDatas = batchInChunk.GetNativeArray(_researchAffectedTypeHandle);
                // GetNativeArray returns an empty array when the chunk lacks that component, so
                // the Length checks below act as presence tests.
                var healths = batchInChunk.GetNativeArray(_healthTypeHandle);
                var resourceSourceBases = batchInChunk.GetNativeArray(_resourceSourceBaseTypeHandle);
                
                for (var i = 0; i < entities.Length; i++)
                {
                    var e = entities[i];
                    var affect = researchAffectedDatas[i].affect;
                    var objectId = _objectId[e].value;
                    
                    // Removing the trigger is deferred through the command buffer, so
                    // UpdateHealth, called later in this same iteration, still sees it.
                    if (_healthResearchOnLoadTrigger.HasComponent(e))
                    {
                        _ecb.RemoveComponent<HealthResearchOnLoadTrigger>(i, e);
                    }
                    
                    if (healths.Length > 0)
                    {
                        UpdateHealth(batchIndex, e, affect, objectId, healths[i]);
                    }

                    if (resourceSourceBases.Length > 0)
                    {
                        UpdateResourceSource(batchIndex, e, affect, objectId, resourceSourceBases[i]);
                    }

                    if (batchInChunk.Has(_affectFogBaseTypeHandle))
                    {
                        UpdateAffectFog(batchIndex, e, objectId);
                    }

                    if (batchInChunk.Has(_foodConsumingAffectorTypeHandle))
                    {
                        UpdateFoodConsuming(batchIndex, e, objectId);
                    }

                    // Gives spawned entities the same attack-speed multiplier that
                    // ApplyUnitEffects set on the prefab.
                    if (_updateAnimationMap.ContainsKey(objectId) && _animationAttack.HasComponent(e))
                    {
                        _ecb.SetComponent(batchIndex, e, new MmAnimationPropertyAttackSpeedModifier(_updateAnimationMap[objectId]));
                    }
                }
            }

            /// <summary>
            /// Keeps the current health in proportion to the changed maximum; for example, current
            /// 50 with an old max of 100 and a new max of 150 becomes 75.
            /// </summary>
            private void UpdateHealth(int index, Entity e, Entity affect, int objectId, Health health)
            {
                if (!_updateHealthObjectIds.ContainsKey(objectId)) return;

                if (!_researchHealthAffectData.HasComponent(affect)) return;
                
                // The affect component has not yet received the new value, so it still holds the
                // old maximum, while the map holds the new one.
                var affectData = _researchHealthAffectData[affect].value;
                var objectData = _updateHealthObjectIds[objectId];

                // On load every matching entity gets a bar refresh, but its health is rescaled
                // only if it still carries the load trigger.
                if (_isFromLoad)
                {
                    _ecb.AddComponent<TriggerBarRefresh>(index, e);
                    if (!_healthResearchOnLoadTrigger.HasComponent(e)) return;
                }

                float newHealth = health.currentHealth * objectData.maxHealth / affectData.maxHealth;
                _ecb.SetComponent(index, e, new Health
                {
                    currentHealth = newHealth
                });
            }

            /// <summary>
            /// Rescales the remaining amount by the ratio of the new initial amount to the old one,
            /// using the same old-versus-new split as UpdateHealth.
            /// </summary>
            private void UpdateResourceSource(int index, Entity e, Entity affect, int objectId, ResourceSourceBase sourceBase)
            {
                if (!_updateResourceObjectIds.ContainsKey(objectId)) return;
                
                if (!_researchResourceAffectData.HasComponent(affect)) return;
                if (!_resourceSource.HasComponent(e)) return;
                
                int affectAmount = _researchResourceAffectData[affect].value.initialAmount;
                int objectAmount = _updateResourceObjectIds[objectId].initialAmount;
                
                // Integer arithmetic multiplies before dividing to limit truncation; for example,
                // 30 * 125 / 100 gives 37.
                _ecb.SetComponent(index, e, new ResourceSource
                {
                    currentAmount = _resourceSource[e].currentAmount * objectAmount / affectAmount
                });
            }

            /// <summary>
            /// Queues a fog recalculation only for entities whose effect actually changed in this
            /// pass.
            /// </summary>
            private void UpdateAffectFog(int index, Entity e, int objectId)
            {
                // A unit on a tower is judged by the object id of the tower it stands on, not by
                // its own id, so tower modifier changes refresh the fog of the units placed on it.
                if (_unitOnTower.HasComponent(e))
                {
                    var entity = _unitOnTower[e].PlacesHolder;
                    var placeTowerRef = _placeTowerReference[entity].Value;
                    var towerObjectId = _objectId[placeTowerRef].value;
                    
                    if (!_updateTowerModifyMap.Contains(towerObjectId)) return;
                }
                else
                {
                    if (!_updateFogAffectModifyMap.Contains(objectId)) return;
                }

                _ecb.AddComponent<UpdateFogAffectTask>(index, e);
            }

            /// <summary>
            /// Queues a building affector recalculation when ApplyFoodConsumingEffect recorded a
            /// change for this object id.
            /// </summary>
            private void UpdateFoodConsuming(int index, Entity e, int objectId)
            {
                if (!_updateFoodConsumingModifyMap.Contains(objectId)) return;
                
                _ecb.AddComponent<BuildingAffectorCalculateTask>(index, e);
            }
        }
    }
}
