/*
 * Applies completed research to the game in two jobs. ProcessResearchEffectsJob goes through each
 * finished research id and looks it up in the system's multi-hash maps. Numeric effects are summed
 * into local values, and the ids of affected objects are added to _affectedObjects. After the loop
 * it writes the market, citizen lifecycle, disease, spell and oil trap singletons through the
 * EntityCommandBuffer, most of them only when the result differs from the current value.
 * UpdateHealthPrefabJob then rescales prefab health for the objects listed in
 * UpdateHealthObjectIds. Both jobs do nothing unless the shared UpdateAffects flag is set, and
 * their structural changes land only when the buffers play back.
 */
using Components;
using Components.RawComponents;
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
using SingletonComponents = Components.SingletonComponents;

namespace Systems
{
    public partial class ResearchSystem : SystemBaseSimulation
    {
        #region ProcessingJobs

        private partial struct ProcessResearchEffectsJob : IJob
        {
            /// <summary>
            /// Runs on the main thread and copies into the job everything Execute reads. That
            /// covers the current singleton values the Apply methods compare against, the entities
            /// they write to, the base values taken from the settings, and handles to the system's
            /// effect maps. Singleton reads here need exactly one entity of each type to exist. The
            /// oil trap singleton is the exception: it is only tested with HasSingleton, because
            /// Execute may be what creates it.
            /// </summary>
            public static ProcessResearchEffectsJob GetJob(ResearchSystem system,
                NativeParallelHashMap<int, Entity> prefabMap, EntityCommandBuffer ecb)
            {
                var researchContainer = system.GetSingleton<ResearchContainerSingleton>().Container;

                // Base values come from the mission settings, not from the current singletons.
                // Every run therefore rebuilds results from the same base plus the full sum of all
                // completed research, so running again never compounds earlier changes.
                var tempSettings = system.GetSingleton<CurrentSettingsSingleton>();
                var citizensData = tempSettings.missionDifficultyConfiguration.citizensLifecycleConfig;
                // The summon count base is read from the static GameState instead of the settings
                // singleton, unlike the other spell defaults below.
                var summonConfig = GameState.CurrentSummonSpellData;
                return new ProcessResearchEffectsJob
                {
                    _oilTrapSingletonExist = system.HasSingleton<OilTrapSingleton>(),
                    _resourceExchangeRateSingleton = system.GetSingleton<SingletonComponents.MarketSettingSingleton>(),
                    _citizensLifecycleSingleton = system.GetSingleton<CitizensLifecycleSingleton>(),
                    _globalDiseaseSingleton = system.GetSingleton<GlobalDiseaseSingleton>(),
                    _globalDiseaseSpeedSingleton = system.GetSingleton<GlobalDiseaseSpeedSingleton>(),
                    _resourceExchangeSingletonEntity = system.GetSingletonEntity<SingletonComponents.MarketSettingSingleton>(),
                    _citizensLifecycleSingletonEntity = system.GetSingletonEntity<CitizensLifecycleSingleton>(),
                    _globalDiseaseSingletonEntity = system.GetSingletonEntity<GlobalDiseaseSingleton>(),
                    _globalDiseaseSpeedSingletonEntity = system.GetSingletonEntity<GlobalDiseaseSpeedSingleton>(),
                    _spellSettingSingletonEntity = system.GetSingletonEntity<SpellsSettingSingleton>(),

                    _defaultAirshipTime = tempSettings.globalSettings.data.airShipFlightTime,
                    _defaultExchangeRates = tempSettings.globalSettings.data.defaultRates,
                    _defaultCitizensLifecycle = new CitizensLifecycleModify
                    {
                        bornCoefficient = citizensData.globalBornCoefficient,
                        consumeFoodCountPerTick = citizensData.consumeFoodCountPerTick,
                        workersPerformancePerSecond = tempSettings.globalSettings.data.workersPerformancePerSecond,
                    },
                    _defaultSpellsSettings = new SingletonComponents.SpellsSettingSingleton
                    {
                        summonCount = summonConfig.summonCount,
                        healValue = tempSettings.globalSettings.data.healSpellData.healValue,
                        regenerationTime = tempSettings.globalSettings.data.healSpellData.regenerationTime,
                        deathRayDamagePerSecond = tempSettings.globalSettings.data.deathRaySpellData.deathRayDamagePerSecond,
                        deathRayExplosionDamage = tempSettings.globalSettings.data.deathRaySpellData.deathRayExplosionDamage,
                    },
                    _updateAffects = system._updateAffectsData.UpdateAffects,
                    _prefabMap = prefabMap,

                    _doneResearches = researchContainer.CompleteResearches,

                    _unlockEffectMap = system._unlockEffectMap,
                    _resourceExchangeEffectMap = system._resourceExchangeEffectMap,
                    _airshipTimeEffectMap = system._airshipTimeEffectMap,
                    _oilTrapResearchMap = system._oilTrapResearchMap,
                    _citizensLifecycleEffectMap = system._citizensLifecycleEffectMap,
                    _diseaseEffectMap = system._diseaseEffectMap,
                    _diseaseSpeedEffectMap = system._diseaseSpeedEffectMap,
                    _spellEffectEffectMap = system._spellEffectEffectMap,
                    _foodConsumingEffectMap = system._foodConsumingEffectMap,
                    _unitSkillResearchMap = system._unitSkillResearchMap,
                    _healerSkillResearchMap = system._healerSkillResearchMap,
                    _projectileRadiusResearchMap = system._projectileRadiusResearchMap,
                    _healthEffectMap = system._healthEffectMap,
                    _unitEffectMap = system._unitEffectMap,
                    _producerEffectMap = system._producerEffectMap,
                    _resourceSourceEffectMap = system._resourceSourceEffectMap,
                    _affectFogEffectMap = system._affectFogEffectMap,
                    _moveSpeedEffectMap = system._moveSpeedEffectMap,
                    _towerUnitEffectMap = system._towerUnitEffectMap,
                    _unitTrainingTimeEffectMap = system._unitTrainingTimeEffectMap,
                    _manaSpawnEffectMap = system._manaSpawnEffectMap,
                    _researchObjectLock = system.GetComponentDataFromEntity<ResearchObjectLock>(true),
                    _affectedObjects = system._updateAffectsData.AffectedObjects,
                    _ecb = ecb,
                };
            }

            /// <summary>
            /// Sums every completed research into one set of totals, then applies each total once.
            /// Removing or reordering a research changes only the sums, never how the results are
            /// combined.
            /// </summary>
            public void Execute()
            {
                // Nothing to apply when no research is complete. The shared UpdateAffects flag
                // decides whether this run should recompute anything at all.
                if (_doneResearches.IsEmpty || !_updateAffects.Value)
                    return;
                
                // Totals start at zero or at their default value. This is how the Apply methods
                // tell "no research of this kind" apart from a real change: an untouched
                // ResearchSpellEffect passes IsDefault, and a false flag leaves the oil trap
                // alone.
                var airshipTimeModify = 0f;
                var ratesModify = new AllResourcesExchangeRates();
                var lifecycleModify = new CitizensLifecycleModify();
                var diseaseModify = 0f;
                var diseaseSpeedModify = 0f;
                var spellEffect = new ResearchSpellEffect();
                var oilTrapEnable = false;

                // Copied into a temporary array so the collection can be indexed in a plain for
                // loop.
                var values = _doneResearches.ToNativeArray(Allocator.Temp);
                for (int index = 0; index < values.Length; index++)
                {
                    var researchId = values[index];
                    // Each Process call reads only its own map and adds into its own total or into
                    // _affectedObjects, so the calls do not depend on each other's order.
                    ProcessUnlockEffect(researchId);
                    ProcessExchangeEffect(researchId, ref ratesModify);
                    ProcessAirshipTimeEffect(researchId, ref airshipTimeModify);
                    ProcessCitizensLifecycleEffect(researchId, ref lifecycleModify);
                    ProcessDiseaseEffect(researchId, ref diseaseModify);
                    ProcessDiseaseSpeedEffect(researchId, ref diseaseSpeedModify);
                    ProcessSpellEffect(researchId, ref spellEffect);
                    ProcessOilTrapEffect(researchId, ref oilTrapEnable);
                    ProcessHealthEffects(researchId);
                    ProcessUnitEffects(researchId);
                    ProcessProducerEffect(researchId);
                    ProcessResourceSourceEffect(researchId);
                    ProcessAffectFogEffect(researchId);
                    ProcessMoveSpeedEffect(researchId);
                    ProcessBuildingAffectEffect(researchId);
                    ProcessUnitSkill(researchId);
                    ProcessTowerUnitEffect(researchId);
                    ProcessTrainingTimeEffect(researchId);
                    
                    // Both type arguments are written out because TEffect appears only in the
                    // constraints and cannot be inferred from the map. The next two calls have no
                    // such second parameter, so they resolve to the single-parameter overload with
                    // TResearch inferred.
                    ProcessObjectEffect<ManaSpawnResearch, ManaSpawnData>(researchId, _manaSpawnEffectMap);
                    ProcessObjectEffect(researchId, _healerSkillResearchMap);
                    ProcessObjectEffect(researchId, _projectileRadiusResearchMap);
                }

                // The Apply steps run once, after every research has been summed, so each
                // singleton gets at most one command per run no matter how many researches touch
                // it.
                ApplyMarketEffects(ratesModify, airshipTimeModify);
                ApplyCitizensLifecycleEffect(lifecycleModify);
                ApplyDiseaseEffect(diseaseModify);
                ApplyDiseaseSpeedEffect(diseaseSpeedModify);
                ApplySpellEffect(spellEffect);
                ApplyOilTrapEffect(oilTrapEnable);
            }

            /// <summary>
            /// Unlocks objects by removing ResearchObjectLock from their prefab entity, found
            /// through _prefabMap by the effect's objectId.
            /// </summary>
            private void ProcessUnlockEffect(int researchId)
            {
                if (!_unlockEffectMap.ContainsKey(researchId))
                    return;

                // Multi-hash map walk, used by every Process method here. TryGetFirstValue returns
                // the first value stored under the key, and TryGetNextValue returns the next one
                // under the same key through the iterator. The loop ends when either returns
                // false.
                var enumerator = _unlockEffectMap.TryGetFirstValue(researchId, out var effect, out var iterator);

                while (enumerator)
                {
                    var prefabEntity = _prefabMap[effect.objectId];
                    // A removal is recorded only when the prefab still has the lock. Once a buffer
                    // has played back, later runs find no lock and record nothing for that prefab.
                    if (_researchObjectLock.HasComponent(prefabEntity))
                        _ecb.RemoveComponent<ResearchObjectLock>(prefabEntity);

                    enumerator = _unlockEffectMap.TryGetNextValue(out effect, ref iterator);
                }
            }

            /// <summary>
            /// Adds every exchange-rate value stored for this research, using the += operator
            /// defined on AllResourcesExchangeRates. For example, values of 0.1 and 0.2 sum to 0.3,
            /// which ApplyMarketEffects later turns into a factor of 1.3 on the default rates.
            /// </summary>
            private void ProcessExchangeEffect(int researchId, ref AllResourcesExchangeRates rates)
            {
                if (!_resourceExchangeEffectMap.ContainsKey(researchId))
                    return;

                var enumerator = _resourceExchangeEffectMap.TryGetFirstValue(researchId, out var effect, out var iterator);

                while (enumerator)
                {
                    rates += effect.value;
                    enumerator = _resourceExchangeEffectMap.TryGetNextValue(out effect, ref iterator);
                }
            }

            /// <summary>
            /// Sums airship time values as fractions of flight time to remove. For example, 0.25
            /// from each of two researches gives 0.5, which halves the default time when applied.
            /// </summary>
            private void ProcessAirshipTimeEffect(int researchId, ref float value)
            {
                if (!_airshipTimeEffectMap.ContainsKey(researchId))
                    return;

                var enumerator = _airshipTimeEffectMap.TryGetFirstValue(researchId, out var effect, out var iterator);

                while (enumerator)
                {
                    value += effect.value;
                    enumerator = _airshipTimeEffectMap.TryGetNextValue(out effect, ref iterator);
                }
            }

            /// <summary>
            /// Only the presence of the research id in the map matters. Any matching research turns
            /// the flag on, and no value is read from the map.
            /// </summary>
            private void ProcessOilTrapEffect(int researchId, ref bool value)
            {
                if (!_oilTrapResearchMap.ContainsKey(researchId))
                    return;

                value = true;
            }

            /// <summary>
            /// Adds the CitizensLifecycleModify values through that type's += operator. The sum is
            /// relative and is applied on top of the defaults in ApplyCitizensLifecycleEffect.
            /// </summary>
            private void ProcessCitizensLifecycleEffect(int researchId, ref CitizensLifecycleModify lifecycleModify)
            {
                if (!_citizensLifecycleEffectMap.ContainsKey(researchId))
                    return;

                var enumerator = _citizensLifecycleEffectMap.TryGetFirstValue(researchId, out var effect, out var iterator);

                while (enumerator)
                {
                    lifecycleModify += effect.value;
                    enumerator = _citizensLifecycleEffectMap.TryGetNextValue(out effect, ref iterator);
                }
            }

            /// <summary>
            /// The summed value is later written directly as spreadChanceModify, not scaled by a
            /// default. With no disease research the total stays 0.
            /// </summary>
            private void ProcessDiseaseEffect(int researchId, ref float diseaseModify)
            {
                if (!_diseaseEffectMap.ContainsKey(researchId))
                    return;

                var enumerator = _diseaseEffectMap.TryGetFirstValue(researchId, out var effect, out var iterator);

                while (enumerator)
                {
                    diseaseModify += effect.value;
                    enumerator = _diseaseEffectMap.TryGetNextValue(out effect, ref iterator);
                }
            }

            /// <summary>
            /// Like the disease total, this sum is written as newSpeedMultiplier exactly as it is,
            /// so it is 0 when no such research is complete.
            /// </summary>
            private void ProcessDiseaseSpeedEffect(int researchId, ref float diseaseSpeedModify)
            {
                if (!_diseaseSpeedEffectMap.ContainsKey(researchId))
                    return;

                var enumerator = _diseaseSpeedEffectMap.TryGetFirstValue(researchId, out var effect, out var iterator);

                while (enumerator)
                {
                    diseaseSpeedModify += effect.value;
                    enumerator = _diseaseSpeedEffectMap.TryGetNextValue(out effect, ref iterator);
                }
            }

            /// <summary>
            /// Adds the whole stored ResearchSpellEffect, not a field of it. ApplySpellEffect later
            /// combines the total with the default spell settings.
            /// </summary>
            private void ProcessSpellEffect(int researchId, ref ResearchSpellEffect spellEffect)
            {
                if (!_spellEffectEffectMap.ContainsKey(researchId))
                    return;

                var enumerator = _spellEffectEffectMap.TryGetFirstValue(researchId, out var effect, out var iterator);

                while (enumerator)
                {
                    spellEffect += effect;
                    enumerator = _spellEffectEffectMap.TryGetNextValue(out effect, ref iterator);
                }
            }

            /// <summary>
            /// Health effects change no values here. The object id is only added to
            /// _affectedObjects, and the data attached to the effect is not read.
            /// </summary>
            private void ProcessHealthEffects(int researchId)
            {
                if (!_healthEffectMap.ContainsKey(researchId))
                    return;

                var enumerator = _healthEffectMap.TryGetFirstValue(researchId, out var effect, out var iterator);

                while (enumerator)
                {
                    _affectedObjects.Add(effect.objectId);
                    enumerator = _healthEffectMap.TryGetNextValue(out effect, ref iterator);
                }
            }

            /// <summary>
            /// Same id-collecting walk as ProcessHealthEffects, over the unit effect map.
            /// </summary>
            private void ProcessUnitEffects(int researchId)
            {
                if (!_unitEffectMap.ContainsKey(researchId))
                    return;

                var enumerator = _unitEffectMap.TryGetFirstValue(researchId, out var effect, out var iterator);

                while (enumerator)
                {
                    _affectedObjects.Add(effect.objectId);
                    enumerator = _unitEffectMap.TryGetNextValue(out effect, ref iterator);
                }
            }

            private void ProcessProducerEffect(int researchId)
            {
                if (!_producerEffectMap.ContainsKey(researchId))
                    return;

                var enumerator = _producerEffectMap.TryGetFirstValue(researchId, out var effect, out var iterator);

                while (enumerator)
                {
                    _affectedObjects.Add(effect.objectId);
                    enumerator = _producerEffectMap.TryGetNextValue(out effect, ref iterator);
                }
            }

            private void ProcessResourceSourceEffect(int researchId)
            {
                if (!_resourceSourceEffectMap.ContainsKey(researchId))
                    return;

                var enumerator = _resourceSourceEffectMap.TryGetFirstValue(researchId, out var effect, out var iterator);

                while (enumerator)
                {
                    _affectedObjects.Add(effect.objectId);
                    enumerator = _resourceSourceEffectMap.TryGetNextValue(out effect, ref iterator);
                }
            }

            private void ProcessAffectFogEffect(int researchId)
            {
                if (!_affectFogEffectMap.ContainsKey(researchId))
                    return;

                var enumerator = _affectFogEffectMap.TryGetFirstValue(researchId, out var effect, out var iterator);

                while (enumerator)
                {
                    _affectedObjects.Add(effect.objectId);
                    enumerator = _affectFogEffectMap.TryGetNextValue(out effect, ref iterator);
                }
            }
            
            private void ProcessMoveSpeedEffect(int researchId)
            {
                if (!_moveSpeedEffectMap.ContainsKey(researchId))
                    return;

                var enumerator = _moveSpeedEffectMap.TryGetFirstValue(researchId, out var effect, out var iterator);

                while (enumerator)
                {
                    _affectedObjects.Add(effect.objectId);
                    enumerator = _moveSpeedEffectMap.TryGetNextValue(out effect, ref iterator);
                }
            }

            /// <summary>
            /// Walks _foodConsumingEffectMap and collects its object ids into _affectedObjects.
            /// </summary>
            private void ProcessBuildingAffectEffect(int researchId)
            {
                if (!_foodConsumingEffectMap.ContainsKey(researchId))
                    return;

                var enumerator = _foodConsumingEffectMap.TryGetFirstValue(researchId, out var effect, out var iterator);

                while (enumerator)
                {
                    _affectedObjects.Add(effect.objectId);
                    enumerator = _foodConsumingEffectMap.TryGetNextValue(out effect, ref iterator);
                }
            }

            /// <summary>
            /// Collects the object ids of unit skill researches, the same way as the effect maps
            /// above.
            /// </summary>
            private void ProcessUnitSkill(int researchId)
            {
                if (!_unitSkillResearchMap.ContainsKey(researchId))
                    return;

                var enumerator = _unitSkillResearchMap.TryGetFirstValue(researchId, out var effect, out var iterator);

                while (enumerator)
                {
                    _affectedObjects.Add(effect.objectId);
                    enumerator = _unitSkillResearchMap.TryGetNextValue(out effect, ref iterator);
                }
            }

            private void ProcessTowerUnitEffect(int researchId)
            {
                if (!_towerUnitEffectMap.ContainsKey(researchId))
                    return;

                var enumerator = _towerUnitEffectMap.TryGetFirstValue(researchId, out var effect, out var iterator);

                while (enumerator)
                {
                    _affectedObjects.Add(effect.objectId);
                    enumerator = _towerUnitEffectMap.TryGetNextValue(out effect, ref iterator);
                }
            }

            private void ProcessTrainingTimeEffect(int researchId)
            {
                if (!_unitTrainingTimeEffectMap.ContainsKey(researchId))
                    return;

                var enumerator = _unitTrainingTimeEffectMap.TryGetFirstValue(researchId, out var effect, out var iterator);

                while (enumerator)
                {
                    _affectedObjects.Add(effect.objectId);
                    enumerator = _unitTrainingTimeEffectMap.TryGetNextValue(out effect, ref iterator);
                }
            }

            /// <summary>
            /// Generic version of the id-collecting walk for any map whose values can report their
            /// object id through IObjectIdProvider.GetObjectId.
            /// </summary>
            private void ProcessObjectEffect<TResearch>(int researchId, NativeParallelMultiHashMap<int, TResearch> map)
                where TResearch : unmanaged, IObjectIdProvider
            {
                if (!map.ContainsKey(researchId))
                    return;

                var enumerator = map.TryGetFirstValue(researchId, out var effect, out var iterator);

                while (enumerator)
                {
                    _affectedObjects.Add(effect.GetObjectId());
                    enumerator = map.TryGetNextValue(out effect, ref iterator);
                }
            }
            
            /// <summary>
            /// Overload for maps whose values implement IObjectResearch&lt;TEffect&gt;. Only
            /// GetObjectId is used, so the effect data is ignored here just as in the
            /// single-parameter version.
            /// </summary>
            private void ProcessObjectEffect<TResearch, TEffect>(int researchId, NativeParallelMultiHashMap<int, TResearch> map)
                where TResearch : unmanaged, IObjectResearch<TEffect>
                where TEffect : unmanaged, IResearchEffect<TEffect>
            {
                if (!map.ContainsKey(researchId))
                    return;

                var enumerator = map.TryGetFirstValue(researchId, out var effect, out var iterator);

                while (enumerator)
                {
                    _affectedObjects.Add(effect.GetObjectId());
                    enumerator = map.TryGetNextValue(out effect, ref iterator);
                }
            }

            /// <summary>
            /// Writes both market fields in one new component. Rates scale the default rates by (1
            /// + summed modifier), and flight time scales the default time by a clamped reduction.
            /// </summary>
            private void ApplyMarketEffects(AllResourcesExchangeRates ratesModify, float airshipTimeModify)
            {
                var newRates = _defaultExchangeRates * (ratesModify + 1f);
                // The factor is clamped to the range 0 to 1, so research can only shorten the
                // flight. A total of 1.2 gives time 0, and a negative total such as -0.3 gives
                // 1.3, clamped to 1, leaving the default time.
                var newAirshipTime = _defaultAirshipTime * math.clamp(1f - airshipTimeModify, 0f, 1f);

                // Writes when the computed rates differ from the current ones or when any airship
                // modifier exists. Comparing against float.Epsilon, the smallest positive float,
                // treats any nonzero total as a change.
                if (newRates != _resourceExchangeRateSingleton.resourcesExchangeRates ||
                    math.abs(airshipTimeModify) > float.Epsilon)
                {
                    _ecb.SetComponent(_resourceExchangeSingletonEntity,
                        new SingletonComponents.MarketSettingSingleton
                        {
                            resourcesExchangeRates = newRates,
                            airShipFlightTime = newAirshipTime,
                        });
                }
            }

            /// <summary>
            /// Builds the lifecycle from the defaults with the (modifier + 1) factor, using the
            /// operators defined on CitizensLifecycleModify. It is compared with the current
            /// singleton before anything is written.
            /// </summary>
            private void ApplyCitizensLifecycleEffect(CitizensLifecycleModify lifecycleModify)
            {
                var modifiedLifecycle = _defaultCitizensLifecycle * (lifecycleModify + 1f);
                // Each of the three fields is checked on its own. A difference in any one of them
                // rewrites all three, and since the tolerance is float.Epsilon, this is in effect
                // an exact inequality test.
                if (math.abs(_citizensLifecycleSingleton.bornCoefficient - modifiedLifecycle.bornCoefficient) >
                    float.Epsilon ||
                    math.abs(_citizensLifecycleSingleton.consumeFoodCountPerTick -
                             modifiedLifecycle.consumeFoodCountPerTick) > float.Epsilon ||
                    math.abs(_citizensLifecycleSingleton.workersPerformancePerSecond -
                             modifiedLifecycle.workersPerformancePerSecond) > float.Epsilon)
                {
                    _ecb.SetComponent(_citizensLifecycleSingletonEntity,
                        new SingletonComponents.CitizensLifecycleSingleton
                        {
                            bornCoefficient = modifiedLifecycle.bornCoefficient,
                            consumeFoodCountPerTick = modifiedLifecycle.consumeFoodCountPerTick,
                            workersPerformancePerSecond = modifiedLifecycle.workersPerformancePerSecond,
                        });
                }
            }

            /// <summary>
            /// The summed total replaces spreadChanceModify when it differs from the current value.
            /// With no research this resets the value to 0.
            /// </summary>
            private void ApplyDiseaseEffect(float diseaseModify)
            {
                if (math.abs(_globalDiseaseSingleton.spreadChanceModify - diseaseModify) > float.Epsilon )
                {
                    _ecb.SetComponent(_globalDiseaseSingletonEntity, new GlobalDiseaseSingleton
                    {
                        spreadChanceModify = diseaseModify,
                    });
                }
            }

            /// <summary>
            /// Same compare-then-write rule as ApplyDiseaseEffect, for the speed multiplier.
            /// </summary>
            private void ApplyDiseaseSpeedEffect(float diseaseSpeedModify)
            {
                if (math.abs(_globalDiseaseSpeedSingleton.newSpeedMultiplier - diseaseSpeedModify) > float.Epsilon )
                {
                    _ecb.SetComponent(_globalDiseaseSpeedSingletonEntity, new GlobalDiseaseSpeedSingleton
                    {
                        newSpeedMultiplier = diseaseSpeedModify,
                    });
                }
            }
            
            /// <summary>
            /// An empty total leaves the spell singleton unchanged. Otherwise the total is applied
            /// to the default settings captured in GetJob, not to the current singleton, so results
            /// do not pile up across runs.
            /// </summary>
            private void ApplySpellEffect(ResearchSpellEffect spellEffect)
            {
                if (spellEffect.IsDefault())
                    return;
                
                _ecb.SetComponent(_spellSettingSingletonEntity, spellEffect.Apply(_defaultSpellsSettings));
            }

            /// <summary>
            /// The oil trap singleton is created at most once. No research, or an entity that
            /// already existed when GetJob ran, means nothing to do, and nothing here ever removes
            /// the singleton.
            /// </summary>
            private void ApplyOilTrapEffect(bool enable)
            {
                if (!enable || _oilTrapSingletonExist)
                    return;
                
                // The entity is created through the command buffer, so it exists only after
                // playback.
                var oilTrapSingletonEntity = _ecb.CreateEntity();
                _ecb.AddComponent<OilTrapSingleton>(oilTrapSingletonEntity);
            }
        }

        /// <summary>
        /// Rescales the current health of prefab entities whose max health was changed by research,
        /// using the ratio of the new max health to the base max health.
        /// </summary>
        [BurstCompile]
        private struct UpdateHealthPrefabJob : IJob
        {
            [ReadOnly] private NativeReference<bool> _updateAffects;
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabMap;
            /// <summary>
            /// Maps an object id to the HealthBaseData that holds its new maxHealth.
            /// </summary>
            [ReadOnly] private NativeParallelHashMap<int, HealthBaseData> _updateHealthObjectIds;
            [ReadOnly] private ComponentDataFromEntity<Health> _health;
            [ReadOnly] private ComponentDataFromEntity<ResearchAffectedData> _researchAffectedData;
            [ReadOnly] private ComponentDataFromEntity<ResearchHealthAffectData> _researchHealthAffectData;
            [WriteOnly] private EntityCommandBuffer _ecb;

            /// <summary>
            /// Gathers the prefab map from PrefabsMapSingleton, the update flag and the id map
            /// shared with the system, and read-only component lookups. Singleton reads here need
            /// the prefab map singleton to exist.
            /// </summary>
            public static UpdateHealthPrefabJob GetJob(ResearchSystem system, EntityCommandBuffer ecb)
            {
                return new UpdateHealthPrefabJob
                {
                    _updateAffects = system._updateAffectsData.UpdateAffects,
                    _prefabMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap,
                    _updateHealthObjectIds = system._updateAffectsData.UpdateHealthObjectIds,
                    _health = system.GetComponentDataFromEntity<Health>(true),
                    _researchAffectedData = system.GetComponentDataFromEntity<ResearchAffectedData>(true),
                    _researchHealthAffectData = system.GetComponentDataFromEntity<ResearchHealthAffectData>(true),
                    _ecb = ecb,
                };
            }

            public void Execute()
            {
                // Skips the work when no update was requested or no object id has new health data.
                if (!_updateAffects.Value || _updateHealthObjectIds.IsEmpty)
                    return;

                var keyArray = _updateHealthObjectIds.GetKeyArray(Allocator.Temp);

                for (int index = 0; index < keyArray.Length; index++)
                {
                    var id = keyArray[index];

                    // Ids without a prefab are logged and skipped so that one bad id does not stop
                    // the rest.
                    if (!_prefabMap.ContainsKey(id))
                    {
                        Debug.LogError($"Missing prefab for objectId '{id}'.");
                        continue;
                    }

                    var prefab = _prefabMap[id];
                    
                    // Only prefabs that have both Health and ResearchAffectedData can be rescaled.
                    // Others are skipped without a log.
                    if (!_health.HasComponent(prefab) || !_researchAffectedData.HasComponent(prefab))
                        continue;
                        
                    // The base health data sits on a separate entity referenced by the prefab's
                    // ResearchAffectedData, not on the prefab itself.
                    var affectedEntity = _researchAffectedData[prefab].affect;
                            
                    if (!_researchHealthAffectData.HasComponent(affectedEntity))
                        continue;

                    var prefabHealth = _health[prefab];
                    var affectBaseData = _researchHealthAffectData[affectedEntity].value;
                    var updateData = _updateHealthObjectIds[id];
                    // Multiplies first, then divides by the base max health. For example, current
                    // 50, new max 150 and base max 100 give 50 × 150 / 100 = 75, keeping the same
                    // share of max health.
                    prefabHealth.currentHealth = prefabHealth.currentHealth * updateData.maxHealth / affectBaseData.maxHealth;
                    _ecb.SetComponent(prefab, prefabHealth);
                }
            }
        }

        #endregion
    }
}
