/*
 * Builds the per-frame snapshot of the current selection that the UI reads from GameState. It
 * covers selected buildings, units and other entities, plus indicators, research progress, the
 * radius overlay and which player actions are available. Each selection method resets its state,
 * returns early when there is nothing to inspect, and fills counts from entity queries. It then
 * copies the state into a shared reference, runs the Update*Job helpers that fill it in turn, and
 * copies the result back into GameState. UpdateOverlay and UpdatePlayerActionState read counts and
 * flags written earlier, so they depend on the order in which these methods are called.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Components;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using ScriptableObjectDefinitions;
using Systems.ComponentSystemGroups;
using Systems.ConstructionSystems;
using Utility;
using Unity.Entities;
using Unity.Jobs;
using static Utility.Extensions;
using Utility.EnumsStorage;
using Systems.InputSystems.PlayerActionGroups;
using Utility.NativeContainers;
using Unity.Collections;
using Unity.Burst.Intrinsics;
using Unity.Mathematics;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.GameStateSystems
{
    public partial class GameStateUpdateHandler : SystemBaseSimulation
    {
        /// <summary>
        /// Rebuilds GameState.SelectedBuildingsState from scratch each call, so values from the
        /// previous selection never carry over.
        /// </summary>
        private void UpdateSelectedBuildingsState()
        {
            // Per-selection collections are emptied up front so that the early return below still
            // leaves them empty rather than stale.
            GameState.SelectedSpawnerBatchValues.Clear();
            // Skill flags start as true ("all selected agree") and are expected to be narrowed by
            // the jobs below; skillsMask starts empty.
            GameState.SelectedBuildingsState = new SelectedBuildingsState
            {
                spawnerState = new SpawnerState(),
                selectedSkillState = new SelectedSkillState
                {
                    skillsMask = EnumsStorage.UnitSkillType.None,
                    allSummonAroundTarget = true,
                    allSummonRandomInCircle = true,
                    massHeal = new SelectedSkillStateData(true),
                    horseDose = new SelectedSkillStateData(true),
                    berserk = new SelectedSkillStateData(true),
                    lastStand = new SelectedSkillStateData(true),
                    rage = new SelectedSkillStateData(true),
                    branderExplode = new SelectedSkillStateData(true),
                    speeds = new SelectedSkillStateData(true),
                    heal = new SelectedSkillStateData(true),
                    explosiveArrows = new SelectedSkillStateData(true),
                    playerResurrection = new SelectedSkillStateData(true),
                    playerSummon = new SelectedSkillStateData(true)
                }
            };

            GameState.EntitiesForTrainByUnitID.Clear();
            GameState.AllowedUpgradeBuildings.Clear();
            GameState.SelectedTowerPlacesData.Clear();
            GameState.SelectedTrainerProcesses.Clear();

            // Nothing to inspect when there is no selection, or when no buildings and no enemy
            // spawners are selected. The summon flags are forced false because their true defaults
            // would otherwise claim every selected entity supports them.
            if (!GameState.SelectionCommonState.HasSelection ||
                (GameState.SelectionCommonState.buildingsSelectedCount == 0 &&
                 _selectedEnemySpawnerQuery.IsEmptyIgnoreFilter))
            {
                GameState.SelectedBuildingsState.selectedSkillState.allSummonAroundTarget = false;
                GameState.SelectedBuildingsState.selectedSkillState.allSummonRandomInCircle = false;
                return;
            }

            // Each count is taken with CalculateEntityCountWithoutFiltering, so any change or
            // shared-component filters on these queries are ignored.
            GameState.SelectedBuildingsState.inBuildCount = _selectedInBuildQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectedBuildingsState.inUpgradeCount = _selectedInUpgradeQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectedBuildingsState.inBuildPauseCount = _selectedInBuildPauseQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectedBuildingsState.inRepairCount = _selectedInRepairQuery.CalculateEntityCountWithoutFiltering();

            GameState.SelectedBuildingsState.produceModifierCount = _selectedProduceSpeedModifierQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectedBuildingsState.foodConsumingModifierCount = _selectedFoodConsumingModifierQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectedBuildingsState.affectorRadiusCount = _selectedAffectorQuery.CalculateEntityCountWithoutFiltering();

            GameState.SelectedBuildingsState.workRadiusCount = _selectedWorkRadiusQuery.CalculateEntityCountWithoutFiltering();

            GameState.SelectedBuildingsState.tavernsCount = _selectedTavernsQuery.CalculateEntityCountWithoutFiltering();
            // Oil traps are only counted while an OilTrapSingleton exists; otherwise the count is
            // 0 whatever the query would match.
            GameState.SelectedBuildingsState.oilTrapsCount = HasSingleton<OilTrapSingleton>() ? _selectedOilTrapsQuery.CalculateEntityCountWithoutFiltering() : 0;
            GameState.SelectedBuildingsState.mineTrapsCount = _selectedMineTrapsQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectedBuildingsState.spikeTrapsCount = _selectedSpikeTrapsQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectedBuildingsState.workshopsCount = _selectedWorkshopsQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectedBuildingsState.fountainsCount = _selectedFountainsQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectedBuildingsState.marketCount = _selectedMarketsQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectedBuildingsState.researchProducersCount = _selectedResearchProducersQuery.CalculateEntityCountWithoutFiltering();

            GameState.SelectedBuildingsState.towersCount = _selectedTowersQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectedBuildingsState.hospitalsCount = _selectedHospitalsQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectedBuildingsState.housesCount = _selectedHousesQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectedBuildingsState.gatesCount = _selectedGatesQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectedBuildingsState.autoRepairCount = _selectedAutoRepairQuery.CalculateEntityCountWithoutFiltering();

            GameState.SelectedBuildingsState.workerEmploymentCount = _selectedWorkersEmploymentQuery.CalculateEntityCountWithoutFiltering();

            GameState.SelectedBuildingsState.unitTrainersCount = _selectedTrainersQuery.CalculateEntityCountWithoutFiltering();
            // Temp allocation is not disposed here; it is released automatically at the end of the
            // frame.
            var selectedTrainers = _selectedTrainersQuery.ToComponentDataArray<UnitTrainer>(Allocator.Temp);
            // A single trainer type is reported only when every selected trainer shares it. For
            // example, types [A, A] give A, [A, B] give None, and an empty selection gives None
            // through the Length check.
            GameState.SelectedBuildingsState.currentTrainerType = selectedTrainers.Length > 0 && selectedTrainers.All(t => t.Type.Value == selectedTrainers[0].Type.Value) ? selectedTrainers[0].Type.Value : UnitTrainerType.None;

            GameState.SelectedBuildingsState.nextLevelCount = _selectedNextLevelQuery.CalculateEntityCountWithoutFiltering();

            GameState.SelectedBuildingsState.woodStorageRestrictedCount = _selectedWoodStorageRestrictedQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectedBuildingsState.stoneStorageRestrictedCount = _selectedStoneStorageRestrictedQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectedBuildingsState.ironStorageRestrictedCount = _selectedIronStorageRestrictedQuery.CalculateEntityCountWithoutFiltering();
            
            GameState.SelectedBuildingsState.workTargetLinkCount = _selectedWorkTargetLinkQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectedBuildingsState.workTargetLinkEnabledCount = _selectedWorkTargetLinkEnabledQuery.CalculateEntityCountWithoutFiltering();
            
            // A level is only shown when every selected entity is a building. It is read from the
            // first entity, so a mixed-level building selection reports the first building's
            // level.
            if (GameState.SelectedEntities.Length == GameState.SelectionCommonState.buildingsSelectedCount)
            {
                GameState.SelectedBuildingsState.currentLevel = GetComponent<BuildingBase>(GameState.SelectedEntities[0]).value.Value.level;
            }

            // Selected self producers that may be paused, and those of them that are paused.
            var selfProducersWithPauseCount = 0;
            var pausedSelfProducersCount = 0;
            // Run executes on the main thread, which lets the lambda increment the captured local
            // counters. A producer can count toward both totals, one total, or neither, because
            // the two checks are independent.
            Entities
                .WithAll<Selected>()
                .WithNone<Dead, InConstruction, DelayedDestroy>()
                .WithNone<BuildingDestroyRequest, CurrentBuildingForConstruction>()
                .ForEach((in SelfProducer selfProducer, in ProducerBase producer) =>
                {
                    if (producer.value.Value.allowPause)
                        selfProducersWithPauseCount++;
                    if (selfProducer.paused)
                        pausedSelfProducersCount++;
                }).Run();
            GameState.SelectedBuildingsState.selectedSelfProducersWithPauseCount = selfProducersWithPauseCount;
            GameState.SelectedBuildingsState.selectedPausedSelfProducersCount = pausedSelfProducersCount;

            // Unlike most queries here, IsEmpty honours query filters, while the zombies converter
            // check below uses IsEmptyIgnoreFilter.
            if (!_selectedTownhallQuery.IsEmpty)
            {
                GameState.SelectedBuildingsState.state.Add(EnumsStorage.SelectedBuildingGameState.HasTownHall);
            }
            
            if (!_selectedZombiesConverterQuery.IsEmptyIgnoreFilter)
            {
                GameState.SelectedBuildingsState.state.Add(EnumsStorage.SelectedBuildingGameState.HasZombiesConverter);
            }
            //trainers
            var prefabsMap = GetSingleton<PrefabsMapSingleton>().prefabsMap;
            // Resets every shop entry for every trainer type except None before the trainer job
            // can fill them. Entries are reset even when no trainers are selected, so stale buy
            // counts and prices disappear.
            foreach (var value in Enum.GetValues(typeof(UnitTrainerType)))
            {
                if((UnitTrainerType)value == UnitTrainerType.None)
                    continue;
                var shopState = GameState.GetShopStatesByType((UnitTrainerType)value);
                
                // Keys are copied out first because writing back through the indexer while
                // enumerating the map directly is not allowed.
                var keys = shopState.GetKeyArray(Allocator.Temp);

                {
                    for (int i = 0; i < keys.Length; i++)
                    {
                        var trainItemState = shopState[keys[i]];

                        // Each shop key must exist in the prefabs map; the indexer is used without
                        // a TryGetValue check.
                        var entity = prefabsMap[keys[i]];

                        trainItemState.buyCount = 0;
                        trainItemState.hasTrainer = false;
                        trainItemState.hasNotOverloadedTrainer = false;
                        trainItemState.buyPrice = new PriceBaseData();
                        // The research lock is read from the prefab entity for the key, not from
                        // any selected building.
                        trainItemState.researchLocked = HasComponent<ResearchObjectLock>(entity);
                        
                        // The item is a copy, so it must be stored back for the reset to take
                        // effect.
                        shopState[keys[i]] = trainItemState;
                    }
                }
                keys.Dispose();
            }

            // Both gate cooldowns start with x = float.MaxValue and y = 0 before the gates job
            // runs; if no gates are selected these seeds remain in the state.
            GameState.SelectedBuildingsState.closeGateCooldown = new float2(float.MaxValue, 0);
            GameState.SelectedBuildingsState.openGateCooldown = new float2(float.MaxValue, 0);
            
            // From here on the jobs read and write the state through this reference.
            // GameState.SelectedBuildingsState is only refreshed when the reference value is
            // copied back below.
            _selectedBuildingsStateReference.Value = GameState.SelectedBuildingsState;

            // The producers job also receives the day cycle length from the mission difficulty
            // settings.
            UpdateSelectedProducersJob.Run(this, _selectedProducersQuery, _selectedBuildingsStateReference, GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength);
            UpdateSelectedResourceGatheringBuildingsJob.Run(this, _selectedResourceGatheringQuery, _selectedBuildingsStateReference);
            UpdateSelectedStoragesJob.Run(this, _selectedStoragesQuery, _selectedBuildingsStateReference);
            UpdateSelectedHousesJob.Run(this, _selectedHousesQuery, _selectedBuildingsStateReference);
            UpdateSelectedWorkerBuildingsJob.Run(this, _selectedWorkersEmploymentQuery, _selectedBuildingsStateReference);
            // The price job fills this list with upgrade candidates and the upgrade job consumes
            // it. It must be disposed after both run and before the method returns, because
            // TempJob allocations are not released automatically.
            var upgradeBuildings = new NativeList<IntEntityCompareItem>(Allocator.TempJob);
            UpdateSelectedBuildingPriceJob.Run(this, _selectedPriceBaseQuery, upgradeBuildings, _selectedBuildingsStateReference);
            UpdateUpgradeBuildingJob.Run(this, upgradeBuildings, _selectedBuildingsStateReference);
            upgradeBuildings.Dispose();
            UpdateSelectedGatesJob.Run(this, _selectedGatesQuery, _selectedBuildingsStateReference);
            UpdateSelectedNextLevelJob.Run(this, _selectedNextLevelQuery, _selectedBuildingsStateReference);
            var skillsContainer = this.GetContainer<SkillsContainer, SkillsContainerSingleton>();
            UpdateSelectedTowersJob.Run(this,
                _selectedTowersQuery,
                _selectedBuildingsStateReference,
                skillsContainer);
            UpdateSelectedWorkRadiusJob.Run(this, _selectedWorkRadiusQuery, _selectedBuildingsStateReference);
            UpdateSelectedAffectorsJob.Run(this, _selectedAffectorsQuery, _selectedBuildingsStateReference);
            UpdateSelectedSpawnerJob.Run(this, _selectedEnemySpawnerQuery, _selectedBuildingsStateReference, ChangeCommandBuffer);
            // Indicator data is gathered only when every selected entity matches the indicators
            // query; a partial match skips the job entirely.
            if(_selectedWithIndicatorsQuery.CalculateEntityCountWithoutFiltering() == GameState.SelectedEntities.Length)
                UpdateSelectedWithIndicatorsJob.Run(this, _selectedWithIndicatorsQuery, _selectedBuildingsStateReference);

            // Training data is gathered only when nothing selected is flagged as not working,
            // every selected entity is a trainer, and all trainers share one type. HasNotWorking
            // is read from GameState, which at this point still holds the copy taken before the
            // jobs ran.
            if (!GameState.SelectedBuildingsState.HasNotWorking &&
                GameState.SelectedBuildingsState.unitTrainersCount == GameState.SelectionCommonState.SelectionCount)
            {
                if (_selectedBuildingsStateReference.Value.currentTrainerType != UnitTrainerType.None)
                {
                    UpdateSelectedTrainersJob.Run(this, _selectedTrainersQuery, _selectedBuildingsStateReference, GameState.Settings.globalSettings.data.maxUnitTrainingCountPerBuilding);
                }
            }

            // The born coefficient is added to the value copied out of the reference, and the
            // total is then written back so the copy into GameState below includes it.
            var tempValue = _selectedBuildingsStateReference.Value;
            
            if (tempValue.state.Has(EnumsStorage.SelectedBuildingGameState.HasTownHall))
            {
                tempValue.totalBornCoef +=
                    __query_16.GetSingleton<CitizensLifecycleSingleton>().bornCoefficient;
                _selectedBuildingsStateReference.Value = tempValue;
            }

            // Publishes the job results. Anything written to GameState.SelectedBuildingsState
            // after the reference was set at the jobs step and before this line would be
            // overwritten here.
            GameState.SelectedBuildingsState = _selectedBuildingsStateReference.Value;

            // The stall and burial jobs run only in undead games. They write through the same
            // reference, so GameState is refreshed a second time before the army helpers run.
            if (GameState.IsUndead)
            {
                UpdateSelectedStallJob.Run(this, _selectedStallQuery, _selectedBuildingsStateReference);
                UpdateSelectedBurialJob.Run(this, _selectedBurialsQuery, _selectedBuildingsStateReference);
                GameState.SelectedBuildingsState = _selectedBuildingsStateReference.Value;

                UpdateSelectedArmyMaxAllowance();
                UpdateSelectedArmySpreader();
            }
        }

        /// <summary>
        /// Resets SelectedOtherState to default and, when there is a selection, fills it through
        /// UpdateSelectedOtherJob using the same copy-in, run, copy-back pattern as the buildings
        /// state.
        /// </summary>
        private void UpdateSelectedOtherState()
        {
            GameState.SelectedOtherState = default;
            if (!GameState.SelectionCommonState.HasSelection)
                return;

            _selectedOtherStateReference.Value = GameState.SelectedOtherState;

            UpdateSelectedOtherJob.Run(this, _selectedOtherQuery, _selectedOtherStateReference);

            GameState.SelectedOtherState = _selectedOtherStateReference.Value;
        }

        /// <summary>
        /// Rebuilds SelectedUnitsState with the same optimistic skill defaults as the buildings
        /// state, and sets projectile spread to -1.
        /// </summary>
        private void UpdateSelectedUnitsState()
        {
            GameState.SelectedUnitsState = new SelectedUnitsState
            {
                selectedSkillState = new SelectedSkillState
                {
                    skillsMask = EnumsStorage.UnitSkillType.None,
                    allSummonAroundTarget = true,
                    allSummonRandomInCircle = true,
                    massHeal = new SelectedSkillStateData(true),
                    horseDose = new SelectedSkillStateData(true),
                    berserk = new SelectedSkillStateData(true),
                    lastStand = new SelectedSkillStateData(true),
                    rage = new SelectedSkillStateData(true),
                    branderExplode = new SelectedSkillStateData(true),
                    speeds = new SelectedSkillStateData(true),
                    heal = new SelectedSkillStateData(true),
                    explosiveArrows = new SelectedSkillStateData(true),
                    playerResurrection = new SelectedSkillStateData(true),
                    playerSummon = new SelectedSkillStateData(true)
                },
                sameSelectionProjectileSpread = -1f,
            };

            // With no selection the method returns before the units job runs. The two summon flags
            // cleared here belong to SelectedBuildingsState, and SelectedUnitsState keeps its true
            // defaults.
            if (!GameState.SelectionCommonState.HasSelection)
            {
                GameState.SelectedBuildingsState.selectedSkillState.allSummonAroundTarget = false;
                GameState.SelectedBuildingsState.selectedSkillState.allSummonRandomInCircle = false;
                return;
            }

            _selectedUnitsStateReference.Value = GameState.SelectedUnitsState;

            var skillsContainer = this.GetContainer<SkillsContainer, SkillsContainerSingleton>();
            // The units job writes through the reference using the shared skills container, and
            // the result is copied back into GameState on the next statement.
            UpdateSelectedUnitsJob.Run(this, _selectedUnitsQuery, _selectedUnitsStateReference, skillsContainer);
            
            GameState.SelectedUnitsState = _selectedUnitsStateReference.Value;
        }

        /// <summary>
        /// Replaces the UI indicator list with the current contents of the indicators singleton
        /// buffer, but only in frames whose update flags include Indicators.
        /// </summary>
        private void UpdateIndicatorsState()
        {
            if (!GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Indicators))
                return;
            // Do hands the list to the lambda by ref and its result is assigned back. Clearing
            // first means the list mirrors the buffer exactly, with no accumulation across frames.
            GameState.IndicatorsState.uiIndicators = GameState.IndicatorsState.uiIndicators.Do((ref NativeList<UiIndicatorsBufferSingleton> r) =>
            {
                r.Clear();
                r.AddRange(
                    GetBuffer<UiIndicatorsBufferSingleton>(__query_31.GetSingletonEntity()).AsNativeArray());
            });
        }

        /// <summary>
        /// The lock set is rebuilt only when the Researches update flag is set. The research
        /// progress fields and both research jobs run on every call.
        /// </summary>
        private void UpdateResearchesState()
        {
            if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Researches))
            {
                // Every prefab in the map is scanned, not only research prefabs. Any prefab
                // carrying ResearchObjectLock contributes its ObjectId.
                var researches = GetSingleton<PrefabsMapSingleton>().prefabsMap;
                var researchesArray =
                    researches.GetValueArray(Allocator.Temp);
                
                // Clearing before refilling means a lock removed from a prefab also disappears
                // from the set.
                GameState.ObjectsDataState.ResearchLocksByObjectID.Clear();
                foreach (var research in researchesArray)
                {
                    if (EntityManager.HasComponent<ResearchObjectLock>(research))
                    {
                        var objId = EntityManager.GetComponentData<ObjectId>(research).value;
                        GameState.ObjectsDataState.ResearchLocksByObjectID.Add(objId);
                    }
                }

                researchesArray.Dispose();
            }

            // Jobs writing to the research container singleton must finish before its values are
            // read on the main thread.
            this.CompleteWriteDependencies<ResearchContainerSingleton>();
            
            ref var state = ref GameState.ResearchesState;
            var researchContainer = GetSingleton<ResearchContainerSingleton>().Container;
            state.currentResearchId = researchContainer.CurrentResearchId.Value;
            state.researchProgress = researchContainer.ResearchProgress.Value;
            state.researchSpeed = researchContainer.ResearchSpeed.Value;

            UpdateResearchStateJob.Run(this);

            UpdateResearchOwnerStateJob.Run(this);
        }

        /// <summary>
        /// Destroys every entity matched by the state update query, consuming any pending update
        /// request entities in one call.
        /// </summary>
        private void ClearUpdateQueries()
        {
            EntityManager.DestroyEntity(_stateUpdateQuery);
        }

        /// <summary>
        /// Decides whether the radius overlay is shown and which radius highlight flags apply, then
        /// schedules the jobs that build the overlay mask. The flag is reset to None first, so
        /// highlights never persist from a previous frame.
        /// </summary>
        private void UpdateOverlay()
        {
            GameState.RadiusHighlightFlag = RadiusHighlightFlag.None;
            // The overlay is active while something is being placed for construction or while
            // radius-bearing or curse-spreading entities are selected. Construction takes priority
            // over selection in the branches below.
            if (!_inConstructionQuery.IsEmpty || !_selectedAllRadiusTypeQuery.IsEmpty ||
                !_selectedCurseSpreaderQuery.IsEmpty)
            {
                GameState.CommonState.overlayIsActive = true;
                if (!_inConstructionQuery.IsEmpty)
                {
                    // hasLinks tells the construction mask job whether any radius data was
                    // produced; it stays false when neither a work radius nor an affector is
                    // involved.
                    var hasLinks = false;
                    if (!_inConstructionWorkRadiusQuery.IsEmpty)
                    {
                        // Both lists are sized to the query count and filled through parallel
                        // writers, so their capacity must cover every matching entity.
                        _radiusAndOdds = new NativeList<int3>(_inConstructionWorkRadiusQuery.CalculateEntityCountWithoutFiltering(), Allocator.TempJob);
                        _positions = new NativeList<float2>(_inConstructionWorkRadiusQuery.CalculateEntityCountWithoutFiltering(), Allocator.TempJob);
                        Dependency = FillRadiusesJob.Schedule(this,
                            _inConstructionWorkRadiusQuery, Dependency,
                            _radiusAndOdds.AsParallelWriter(), _positions.AsParallelWriter());
                        Dependency = UpdateRadiusJob.Schedule(_radiusAndOdds, _positions, Dependency, true);
                        hasLinks = true;
                    }
                    else if (!_inConstructionAffectorQuery.IsEmpty)
                    {
                        // The first matching component on the construction prefab decides the
                        // query and highlight, in the order food, housemates, produce speed,
                        // hospital. If none match, the general affector query is used and no flag
                        // is added.
                        var prefabEntity = __query_32.GetSingletonEntity();
                        var query = _inConstructionAffectorQuery;
                        if (HasComponent<FoodConsumingAffector>(prefabEntity))
                        {
                            query = _inConstructionAffectorFood;
                            GameState.RadiusHighlightFlag |= RadiusHighlightFlag.FoodConsume;
                        }
                        else if (HasComponent<MaxHousematesAffector>(prefabEntity))
                        {
                            query = _inConstructionAffectorHousemates;
                            GameState.RadiusHighlightFlag |= RadiusHighlightFlag.MaxHousemates;
                        }
                        else if (HasComponent<ProduceSpeedAffector>(prefabEntity))
                        {
                            query = _inConstructionAffectorProduce;
                            GameState.RadiusHighlightFlag |= RadiusHighlightFlag.ProduceSpeed;
                        }
                        else if (HasComponent<HospitalBase>(prefabEntity))
                        {
                            query = _inConstructionAffectorHospital;
                            GameState.RadiusHighlightFlag |= RadiusHighlightFlag.WorkRadius;
                        }
                            
                        _radiusAndOdds = new NativeList<int3>(query.CalculateEntityCountWithoutFiltering(), Allocator.TempJob);
                        _positions = new NativeList<float2>(query.CalculateEntityCountWithoutFiltering(), Allocator.TempJob);
                        Dependency = FillRadiusesJob.Schedule(this, query,
                            Dependency,
                            _radiusAndOdds.AsParallelWriter(), _positions.AsParallelWriter());
                        Dependency = UpdateRadiusJob.Schedule(_radiusAndOdds, _positions, Dependency, true);
                        hasLinks = true;
                    }

                    // In the construction branch the radius lists are not disposed through the
                    // dependency chain; they are released after Complete below.
                    Dependency = GenerateConstructionOverlayMaskJob.Schedule(
                        GameState.ShowNotAllowed, GameState.ConstructionAllowed, hasLinks, Dependency);
                }
                else if (!_selectedCurseSpreaderQuery.IsEmpty &&
                         _selectedCurseSpreaderQuery.CalculateEntityCountWithoutFiltering() == GameState.SelectionCommonState.SelectionCount)
                {
                    // When the curse spreader query without buildings has any entities, the query
                    // that also includes buildings supplies the radii instead.
                    var curseSpreaderQuery = _selectedCurseSpreaderWithoutBuildingQuery.CalculateEntityCountWithoutFiltering() > 0 
                        ? _curseSpreaderSelectedAndBuildingsQuery
                        : _selectedCurseSpreaderQuery;
                    var allowedQueryCount = curseSpreaderQuery.CalculateEntityCountWithoutFiltering();
                    _radiusAndOdds = new NativeList<int3>(allowedQueryCount, Allocator.TempJob);
                    _positions = new NativeList<float2>(allowedQueryCount, Allocator.TempJob);
                    Dependency = FillRadiusesJob.Schedule(this, curseSpreaderQuery,
                        Dependency,
                        _radiusAndOdds.AsParallelWriter(), _positions.AsParallelWriter());
                    Dependency = UpdateRadiusJob.Schedule(_radiusAndOdds, _positions, Dependency, true);
                    // Disposal is chained after the radius job so the lists are freed only once
                    // UpdateRadiusJob has finished with them.
                    Dependency = _radiusAndOdds.Dispose(Dependency);
                    Dependency = _positions.Dispose(Dependency);
                    Dependency = GenerateOverlayMaskRadiusJob.Schedule(Dependency);
                }
                else
                {
                    _radiusAndOdds = new NativeList<int3>(_selectedAllRadiusTypeQuery.CalculateEntityCountWithoutFiltering(), Allocator.TempJob);
                    _positions = new NativeList<float2>(_selectedAllRadiusTypeQuery.CalculateEntityCountWithoutFiltering(), Allocator.TempJob);
                    Dependency = FillRadiusesJob.Schedule(this, _selectedAllRadiusTypeQuery,
                        Dependency,
                        _radiusAndOdds.AsParallelWriter(), _positions.AsParallelWriter());
                    Dependency = UpdateRadiusJob.Schedule(_radiusAndOdds, _positions, Dependency, true);
                    Dependency = _radiusAndOdds.Dispose(Dependency);
                    Dependency = _positions.Dispose(Dependency);
                    // Highlight flags come from the building counts written by
                    // UpdateSelectedBuildingsState, so they are only current if that method ran
                    // earlier in the same frame.
                    if (!_selectedAffectorQuery.IsEmpty)
                    {
                        if (GameState.SelectedBuildingsState.tavernsCount > 0)
                        {
                            GameState.RadiusHighlightFlag |= RadiusHighlightFlag.FoodConsume;
                        }
                        
                        if (GameState.SelectedBuildingsState.fountainsCount > 0)
                        {
                            GameState.RadiusHighlightFlag |= RadiusHighlightFlag.MaxHousemates;
                        }
                        
                        if (GameState.SelectedBuildingsState.workshopsCount > 0)
                        {
                            GameState.RadiusHighlightFlag |= RadiusHighlightFlag.ProduceSpeed;
                        }
                    }
                    
                    Dependency = GenerateOverlayMaskRadiusJob.Schedule(Dependency);
                }

                // Completing on the main thread here guarantees that the overlay mask is finished
                // and the lists are no longer in use before they are released.
                Dependency.Complete();

                // These checks release the lists that were not disposed through the dependency
                // chain, as in the construction branch, and skip any list that is not allocated.
                if (_radiusAndOdds.IsCreated)
                {
                    _radiusAndOdds.Dispose();
                }

                if (_positions.IsCreated)
                {
                    _positions.Dispose();
                }
            }
            else
            {
                GameState.CommonState.overlayIsActive = false;
            }
        }

        /// <summary>
        /// Rebuilds the available player actions and their restrictions from a clean slate each
        /// call. The market panel action is always listed, and is restricted when a non-undead game
        /// has no market.
        /// </summary>
        private void UpdatePlayerActionState()
        {
            var actionState = GameState.PlayerActionState;
            actionState.ClearAvailableRestriction();
            actionState.ClearRestriction();
            actionState.AddAvailable(new PlayerActionCallback(PlayerActionType.MarketPanel, -1));
            if (!GameState.IsUndead && !GameState.CommonState.hasMarket)
            {
                actionState.AddRestriction(PlayerActionType.MarketPanel, ActionRestrictionType.NoMarketRestricted);
            }

            // Spell actions are updated before the enemy check, so they are refreshed even when
            // enemies are selected.
            UpdateSpellActionState();
            
            // Selecting any enemy clears the current unit action, cast action and link and trainer
            // flags, then returns before building, unit and shop actions are updated.
            if (GameState.SelectionCommonState.enemiesSelectedCount != 0)
            {
                GameState.UIState.unitActionType = UnitActionType.Non;
                GameState.UIState.unitCastActionType = UnitCastActionType.Non;
                GameState.CommonState.hasLinkFlag = false;
                GameState.CommonState.hasUnitTrainerFlag = false;
                return;
            }

            // When no buildings are selected the link and trainer flags are cleared. If either was
            // set, the LinkFlag update bit is raised first so the change is processed in a later
            // update.
            if (GameState.SelectionCommonState.buildingsSelectedCount == 0)
            {
                if (GameState.CommonState.hasUnitTrainerFlag || GameState.CommonState.hasLinkFlag)
                {
                    GameState.UpdateFlag |= GameStateUpdateFlag.LinkFlag;
                }

                GameState.CommonState.hasUnitTrainerFlag = false;
                GameState.CommonState.hasLinkFlag = false;
            }

            // Building, unit and shop actions are updated in this order after the shared
            // restrictions and spell state have been prepared.
            UpdateBuildingActionState();
            UpdateUnitActionState();
            UpdateShopActionState();
        }
    }
}
