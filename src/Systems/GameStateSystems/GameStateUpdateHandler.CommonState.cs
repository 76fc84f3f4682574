/*
 * Gathers the game's world state into the shared GameState object, which is read outside the ECS
 * world. UpdateCommonState counts entities through queries and reads singletons. For work that
 * must visit entities, it copies a GameState struct into a reference field, runs one or more
 * main-thread jobs that write through that reference, then copies the struct back. Many sections
 * run only when matching GameStateUpdateFlag bits are set, and some raise further flags when
 * values change. The Counters region holds the per-entity sums; each hands its total back through
 * a ref parameter.
 */
using System;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Components.SharedContainerSingletons;
using Components.Structs;
using Systems.ComponentSystemGroups;
using Systems.ConstructionSystems;
using Door407.Integrations.Runtime;
using ScriptableObjectDefinitions;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using Utility;
using Utility.NativeContainers;
using Utility.EnumsStorage;
using AirshipState = Utility.EnumsStorage.AirshipState;
using Unity.Burst;

namespace Systems.GameStateSystems
{
    public partial class GameStateUpdateHandler : SystemBaseSimulation
    {
        /// <summary>
        /// Builds a query for selected entities that have T, leaving out entities that are being
        /// destroyed, are the current construction building, or are farm fields.
        /// </summary>
        private EntityQuery GetSelectedEntityWithComponentQuery<T>()
        {
            return GetEntityQuery(new EntityQueryDesc[1]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[2]
                    {
                        ComponentType.ReadOnly<T>(),
                        ComponentType.ReadOnly<Selected>()
                    },
                    None = new ComponentType[4]
                    {
                        ComponentType.ReadOnly<DelayedDestroy>(),
                        ComponentType.ReadOnly<BuildingDestroyRequest>(),
                        ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                        ComponentType.ReadOnly<FarmField>()
                    }
                }
            });
        }

        /// <summary>
        /// Builds a query for working citizens of role T. Dead, dying, delayed-destroy, unemployed
        /// and enemy entities are excluded, so each entity counted holds a job.
        /// </summary>
        private EntityQuery GetWorkerTypeComponentQuery<T>() where T : IWorkerType
        {
            return GetEntityQuery(new EntityQueryDesc[1]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[2]
                    {
                        ComponentType.ReadOnly<Worker>(),
                        ComponentType.ReadOnly<T>()
                    },
                    None = new ComponentType[5]
                    {
                        ComponentType.ReadOnly<DeadInProgress>(),
                        ComponentType.ReadOnly<DelayedDestroy>(),
                        ComponentType.ReadOnly<Unemployed>(),
                        ComponentType.ReadOnly<Enemy>(),
                        ComponentType.ReadOnly<Dead>()
                    }
                }
            });
        }

        /// <summary>
        /// Builds a query for finished buildings that carry T. Buildings still being placed or
        /// queued for destruction are excluded, so an existing query entity means a usable
        /// workplace of that type.
        /// </summary>
        private EntityQuery GetWorkerTypeBuildingComponentQuery<T>() where T : IComponentData
        {
            return GetEntityQuery(new EntityQueryDesc[1]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[1]
                    {
                        ComponentType.ReadOnly<T>()
                    },
                    None = new ComponentType[3]
                    {
                        ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                        ComponentType.ReadOnly<DelayedDestroy>(),
                        ComponentType.ReadOnly<BuildingDestroyRequest>()
                    }
                }
            });
        }

        /// <summary>
        /// Maps each citizen role to its worker query. Unemployed returns the cached
        /// _unemployedCitizensQuery, and every other listed role builds a query through
        /// GetWorkerTypeComponentQuery. A value outside the listed cases throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private EntityQuery GetWorkerTypeComponentQueryByType(CitizenType type)
        {
            return type switch
            {
                CitizenType.Unemployed => _unemployedCitizensQuery, 
                CitizenType.Forester => GetWorkerTypeComponentQuery<Forester>(), 
                CitizenType.Builder => GetWorkerTypeComponentQuery<Builder>(), 
                CitizenType.Gravedigger => GetWorkerTypeComponentQuery<Gravedigger>(), 
                CitizenType.Woodcutter => GetWorkerTypeComponentQuery<Woodcutter>(), 
                CitizenType.Steelmaker => GetWorkerTypeComponentQuery<Steelmaker>(), 
                CitizenType.SoulBlacksmith => GetWorkerTypeComponentQuery<SoulBlacksmith>(), 
                CitizenType.Farmer => GetWorkerTypeComponentQuery<Farmer>(), 
                CitizenType.Fisher => GetWorkerTypeComponentQuery<Fisher>(), 
                CitizenType.InnKeeper => GetWorkerTypeComponentQuery<InnKeeper>(), 
                CitizenType.WorkShopWorker => GetWorkerTypeComponentQuery<WorkShopWorker>(), 
                CitizenType.StoneCutter => GetWorkerTypeComponentQuery<StoneCutter>(), 
                CitizenType.Doctor => GetWorkerTypeComponentQuery<Doctor>(), 
                CitizenType.Researcher => GetWorkerTypeComponentQuery<Researcher>(), 
                CitizenType.BerryPicker => GetWorkerTypeComponentQuery<BerryPicker>(), 
                _ => throw new ArgumentOutOfRangeException("type", type, null), 
            };
        }

        /// <summary>
        /// Maps each role to the query for the building that employs it. Unemployed has no case
        /// here, so passing it throws, as does any unlisted value.
        /// </summary>
        private EntityQuery GetWorkerTypeBuildingComponentQueryByType(CitizenType type)
        {
            return type switch
            {
                CitizenType.Forester => GetWorkerTypeBuildingComponentQuery<ForesterHouse>(), 
                CitizenType.Builder => GetWorkerTypeBuildingComponentQuery<BuilderHouse>(), 
                CitizenType.Gravedigger => GetWorkerTypeBuildingComponentQuery<GravediggerHouse>(), 
                CitizenType.Woodcutter => GetWorkerTypeBuildingComponentQuery<SawmillHouse>(), 
                CitizenType.Steelmaker => GetWorkerTypeBuildingComponentQuery<IronMine>(), 
                CitizenType.SoulBlacksmith => GetWorkerTypeBuildingComponentQuery<SoulMine>(), 
                CitizenType.Farmer => GetWorkerTypeBuildingComponentQuery<Farm>(), 
                CitizenType.Fisher => GetWorkerTypeBuildingComponentQuery<FisherHouse>(), 
                CitizenType.InnKeeper => GetWorkerTypeBuildingComponentQuery<Tavern>(), 
                CitizenType.WorkShopWorker => GetWorkerTypeBuildingComponentQuery<Workshop>(), 
                CitizenType.StoneCutter => GetWorkerTypeBuildingComponentQuery<StoneMine>(), 
                CitizenType.Doctor => GetWorkerTypeBuildingComponentQuery<HospitalBase>(), 
                CitizenType.Researcher => GetWorkerTypeBuildingComponentQuery<ResearchProducerData>(), 
                CitizenType.BerryPicker => GetWorkerTypeBuildingComponentQuery<BerryPickerHouse>(),
                _ => throw new ArgumentOutOfRangeException("type", type, null), 
            };
        }

        /// <summary>
        /// The UI flag is raised only when the spawn-brush state flips. The spawn data job runs
        /// only while the brush singleton exists.
        /// </summary>
        private void UpdateSpawnCheatState()
        {
            var value = HasSingleton<SandboxSpawnBrushSingleton>();
            if (value != GameState.SandboxCheatState.isSpawnEnable)
            {
                GameState.UpdateFlag |= GameStateUpdateFlag.UI;
            }

            GameState.SandboxCheatState.isSpawnEnable = value;

            if (!GameState.SandboxCheatState.isSpawnEnable)
            {
                return;
            }

            UpdateSandboxSpawnDataJob.Run(this, GameState.SandboxCheatState);
        }

        private void UpdateTimeState()
        {
            var currentSessionTimeSingleton = GetSingleton<CurrentSessionTimeSingleton>();

            // The cycle phase is the fractional part of elapsed time over cycle length. For
            // example, elapsedTime 250 with dayCycleLength 100 gives frac(2.5) = 0.5, which counts
            // as day only if cycleLengthOffset is above 0.5.
            var partOfDayCycle = math.frac(currentSessionTimeSingleton.elapsedTime / GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength);
            GameState.CommonState.elapsedTime = currentSessionTimeSingleton.elapsedTime;
            GameState.CommonState.partOfDayCycle = partOfDayCycle;
            GameState.CommonState.isDay = partOfDayCycle < GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.cycleLengthOffset;
            GameState.CommonState.timeSpeed = currentSessionTimeSingleton.timeSpeed;
        }

        private void UpdateCommonState()
        {
            // Reset because the worker loop below adds each role's count into it.
            GameState.CommonState.workerCount = 0;

            GameState.CommonState.globalAutoRepairOn = GetSingleton<GlobalRepairSingleton>().globalAutoRepairEnabled;

            if (GameState.Settings.missionConfiguration.faction == MissionConfiguration.GameFaction.Default)
            {
                // Population is counted here only for the default faction. Undead population is
                // set later in UpdateUndeadPopulation.
                GameState.CommonState.populationValue = _citizenQuery.CalculateEntityCountWithoutFiltering();
            }

            if (GameState.Settings.missionConfiguration.faction == MissionConfiguration.GameFaction.Default)
            {
                GameState.CommonState.unemployedValue = _unemployedCitizensQuery.CalculateEntityCountWithoutFiltering();
            }
            else if (GameState.Settings.missionConfiguration.faction == MissionConfiguration.GameFaction.Undead)
            {
                GameState.CommonState.unemployedValue = _undeadCitizenQuery.CalculateEntityCountWithoutFiltering();
            }

            GameState.CommonState.inRepairGlobalCount = _inRepairQuery.CalculateEntityCountWithoutFiltering();

            GameState.CommonState.deathRayInCast = !_deathRayQuery.IsEmpty;

            // For the undead faction, armyUnitsCount is not written, so it keeps whatever value it
            // already had.
            if (GameState.Settings.missionConfiguration.faction != MissionConfiguration.GameFaction.Undead)
            {
                var alive = 0;
                CountAliveArmyUnits(ref alive);
                GameState.CommonState.armyUnitsCount = alive;
            }

            var creating = 0;
            CountUnitsInTraining(ref creating);
            GameState.CommonState.inTrainingCount = creating;

            var currentSpellSingleton = GetSingleton<SpellCastSingleton>();
            GameState.CommonState.activeSpellType = currentSpellSingleton.spellType;

            GameState.CommonState.hasLinkLine = !_linkQuery.IsEmpty;

            GameState.CommonState.hasMarket = !_marketsQuery.IsEmpty;

            GameState.CommonState.inWinOrLoseProcess = HasSingleton<WinLoseSingleton>();

            // Falls back to DisasterType.None when no disaster singleton exists, so the switch
            // further down always sees a value.
            GameState.CommonState.currentDisaster = HasSingleton<CurrentDisasterSingleton>()
                                                        ? GetSingleton<CurrentDisasterSingleton>().type
                                                        : DisasterType.None;

            // Workers counting
            GameState.WorkersCountByTypes.Clear();
            // Every enum value is visited. Each value is cast to byte and used as an index, so
            // _workerQueryByType, WorkersCountByTypes and WorkersTypesAvailability must cover the
            // largest CitizenType value.
            foreach (var citizenType in (CitizenType[]) Enum.GetValues(typeof(CitizenType)))
            {
                // Unemployed is skipped, so workerCount sums only employed citizens and the
                // Unemployed slot is left unset.
                if (citizenType == CitizenType.Unemployed)
                {
                    continue;
                }

                var workerCount = _workerQueryByType[(byte) citizenType].CalculateEntityCountWithoutFiltering();


                GameState.WorkersCountByTypes[(byte) citizenType] = workerCount;
                GameState.CommonState.workerCount += workerCount;

                // A role counts as available when at least one finished building of its workplace
                // type exists, even if no worker holds that job yet.
                var anyWorkerAvailabilityForType = !(_workerBuildingQueryByWorkerType[(byte) citizenType]).IsEmpty;
                GameState.WorkersTypesAvailability[(byte) citizenType] = anyWorkerAvailabilityForType;
            }

            // Process food required amount
            var totalRequiredFoodPerDay = new NativeFloatCounter(Allocator.TempJob);

            var citizensLifecycleSingleton = GetSingleton<CitizensLifecycleSingleton>();

            // The parallel job is completed at once because the counter is read on the next lines
            // and disposed right after.
            FoodConsumingSystem.CalculateRequiredFoodJob.ScheduleParallel(this, _citizenQuery, totalRequiredFoodPerDay, default).Complete();
            
            var foodConsumePerDay = 0;
            // If sandboxOverride is null, the negation yields null and ?? turns it into true.
            // Consumption is therefore computed unless this is a sandbox mission whose override
            // removes hunger, and in that case it stays 0.
            if (GameState.Settings.missionConfiguration.type != MissionConfiguration.MissionType.Sandbox || (!GameState.Settings.sandboxOverride?.cheats.removeHunger ?? true))
            {
                // Rounding to three decimals first drops float noise before ceil. A total of
                // 12.0004 becomes 12.0 and then 12, while 12.0006 becomes 12.001 and then 13.
                foodConsumePerDay = (int) math.ceil(Math.Round(totalRequiredFoodPerDay.Count, 3));
            }

            GameState.CommonState.foodConsumePerDay = foodConsumePerDay;

            totalRequiredFoodPerDay.Dispose();

            // The block below runs only when buildings, population or health changed.
            if (GameStateUpdateTasksUtility.HasAnyFlags(GameState.UpdateFlag,
                                                        GameStateUpdateFlag.Buildings | GameStateUpdateFlag.Population | GameStateUpdateFlag.Health))
            {
                GameState.CommonState.totalBirthRate = citizensLifecycleSingleton.bornCoefficient;

                // Zeroed before the copy into _commonStateReference, so the population jobs start
                // from 0 rather than from last frame's maximum.
                GameState.CommonState.populationMaxValue = 0;

                if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Buildings))
                {
                    var oldObeliskLevel = GameState.CommonState.obeliskLevel;
                    var oldTownhallLevel = GameState.CommonState.townHallLevel;

                    // _intRef is shared by both runs. Each level is read right after its own run,
                    // before the next run overwrites it.
                    GetBuildingMaxLevelJob.Run(this, _obeliskQuery, _intRef);
                    GameState.CommonState.obeliskLevel = _intRef.Value;

                    GetBuildingMaxLevelJob.Run(this, _townHallQuery, _intRef);
                    GameState.CommonState.townHallLevel = _intRef.Value;

                    // The achievement check uses the real town hall level, before the sandbox
                    // overrides below raise it to 99. The unlock call is made only once, because
                    // already-unlocked achievements are skipped.
                    if (GameState.CommonState.townHallLevel >= 3 &&
                        GameState.Settings.missionConfiguration.AchievementsAllowed &&
                        StoreAPI.IntegrationEnabledAndReady &&
                        !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_TOWN_HALL_LVL_3"))
                    {
                        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_TOWN_HALL_LVL_3");
                    }

                    if (GameState.Settings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox && (GameState.Settings.sandboxOverride?.cheats.freeSpells ?? false))
                    {
                        GameState.CommonState.obeliskLevel = 99;
                    }

                    if (GameState.Settings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox && (GameState.Settings.sandboxOverride?.cheats.disableConstructionRequirements ?? false))
                    {
                        GameState.CommonState.townHallLevel = 99;
                    }

                    // The comparison includes the 99 overrides, so toggling a sandbox cheat also
                    // raises the level flags.
                    if (GameState.CommonState.obeliskLevel != oldObeliskLevel)
                    {
                        GameState.UpdateFlag |= GameStateUpdateFlag.ObeliskLevel;
                    }

                    if (GameState.CommonState.townHallLevel != oldTownhallLevel)
                    {
                        GameState.UpdateFlag |= GameStateUpdateFlag.TownhallLevel;
                    }
                }

                // These repair totals are reset under the same flag test that runs
                // UpdateGlobalRepairStateJob below.
                if (GameStateUpdateTasksUtility.HasAnyFlags(GameState.UpdateFlag, GameStateUpdateFlag.Buildings | GameStateUpdateFlag.Health))
                {
                    GameState.CommonState.canBeRepairedGlobalCount = 0;
                    GameState.CommonState.globalRepairPrice = new PriceBaseData();
                }

                // Both gate cooldowns get their start values (x at the largest float, y at zero)
                // before UpdateGatesJob reads and writes them through the reference.
                GameState.CommonState.openGateCooldown = new float2(float.MaxValue, 0f);
                GameState.CommonState.closeGateCooldown = new float2(float.MaxValue, 0f);

                // From here to the copy-back, the jobs work on _commonStateReference. Any direct
                // write to GameState.CommonState in between would be lost when the reference is
                // copied back.
                _commonStateReference.Value = GameState.CommonState;

                if (GameState.Settings.missionConfiguration.faction == MissionConfiguration.GameFaction.Default)
                {
                    UpdatePopulationJob.Run(this, _housesQuery, _commonStateReference);
                }

                if (GameStateUpdateTasksUtility.HasAnyFlags(GameState.UpdateFlag, GameStateUpdateFlag.Buildings | GameStateUpdateFlag.Health))
                {
                    UpdateGlobalRepairStateJob.Run(this, _forRepairBuildingsQuery, _commonStateReference);
                }

                if (GameState.Settings.missionConfiguration.faction == MissionConfiguration.GameFaction.Undead)
                {
                    // Runs inside the reference window because it writes populationValue and the
                    // undead limits into _commonStateReference.
                    UpdateUndeadPopulation();
                }

                UpdateGatesJob.Run(this, _gatesQuery, _commonStateReference);

                GameState.CommonState = _commonStateReference.Value;

                switch (GameState.CommonState.currentDisaster)
                {
                    case DisasterType.DroughtAndPestilence:
                        // Drought is applied after the copy-back so no job can overwrite the zero
                        // birth rate. Any DisasterType not listed here throws.
                        GameState.CommonState.totalBirthRate = 0;
                        break;
                    case DisasterType.None:
                    case DisasterType.DeadlyCold:
                    case DisasterType.SarangaRituals:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Buildings))
                {
                    // The counts are cleared before UpdateBuildingLimitsJob runs, so stale
                    // per-type counts from an earlier update do not remain.
                    GameState.ObjectsDataState.BuildingsCountsByType.Clear();
                    UpdateBuildingLimitsJob.Run(this, _playerBuildingsQuery);
                }
            }

            // Units state
            if (GameState.Settings.missionConfiguration.faction == MissionConfiguration.GameFaction.Undead)
            {
                if (GameStateUpdateTasksUtility.HasAnyFlags(GameState.UpdateFlag, GameStateUpdateFlag.Units | GameStateUpdateFlag.Buildings))
                {
                    UpdateMaxSpreader();
                }


                var jobValue = 0f;
                SumSpiritProduction(ref jobValue);
                // The spirit rate per unit of time is scaled to one day. For example, a producer
                // making 2 every 10 time units gives 0.2, and with dayCycleLength 100 that is 20
                // per day.
                GameState.CommonState.spiritProduceValue = jobValue * GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength;
            }

            //Market
            GameState.MarketSettings = GetSingleton<MarketSettingSingleton>();
            //Spells
            GameState.SpellsSettingSingleton = GetSingleton<SpellsSettingSingleton>();

            GameState.CommonState.enemyDeathCount = GetSingleton<KilledEnemiesCounterSingleton>().value;

            if (GameState.Settings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox)
            {
                // Enemy counts are refreshed only in sandbox missions. In other mission types they
                // keep their previous values.
                GameState.CommonState.enemyCount = _enemyQuery.CalculateEntityCountWithoutFiltering();
                GameState.CommonState.specialEnemyCount = _specialEnemyQuery.CalculateEntityCountWithoutFiltering();
            }

            if (GameState.Settings.missionConfiguration.faction == MissionConfiguration.GameFaction.Undead)
            {
                // Unlike the other counts here, this one honors any filter set on the query.
                GameState.CommonState.zombieToConvertCount = _zombieToConvertQuery.CalculateEntityCount();
            }

            if (GameState.Settings.missionConfiguration.faction == MissionConfiguration.GameFaction.Undead &&
                GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Buildings))
            {
                UpdateZombieToBonesConvertRate.Run(this, _zombiesConverterQuery);
            }

            GameState.ResourceStatisticPerDay = this.GetSingleton<ResourceStatSingleton>().Container.DayStats;

            // Waves info
            GameState.ActiveWavesId.Clear();
            // Counts the active wave entities per wave id. For example, three entities with waveId
            // 5 leave ActiveWavesId[5] = 3.
            foreach (var entity in _activeWavesQuery.ToEntityArray(Allocator.Temp))
            {
                var waveHolder = GetComponent<WaveHolder>(entity);

                if (GameState.ActiveWavesId.ContainsKey(waveHolder.waveId))
                {
                    GameState.ActiveWavesId[waveHolder.waveId]++;
                }
                else
                {
                    GameState.ActiveWavesId[waveHolder.waveId] = 1;
                }
            }

            // Airship
            var hasAirship = HasSingleton<Airship>();
            var airshipIsFlight = HasSingleton<AirshipFlight>();
            // Flight time is read only when both the airship and its flight singleton exist.
            // Otherwise it is 0.
            GameState.CommonState.airshipFlightTime = hasAirship && airshipIsFlight ? GetSingleton<AirshipFlight>().TimeSinceFlightStart : 0;
            // The full unloading time is reset on every update, but airshipUnloadingTime is reset
            // only while an airship exists.
            GameState.CommonState.airshipFullUnloadingTime = 0;
            if (hasAirship)
            {
                GameState.CommonState.airshipUnloadingTime = 0;
                // Dead check
                if (HasSingleton<AirshipFall>())
                {
                    // Death
                    GameState.CommonState.airshipState = AirshipState.Fall;
                    // Returning here ends UpdateCommonState. Fall and Flee take priority over
                    // every other airship state, and the airship block must stay last for this to
                    // skip nothing else.
                    return;
                }

                // Flee check
                if (HasSingleton<AirshipFlee>())
                {
                    // Leaving
                    GameState.CommonState.airshipState = AirshipState.Flee;
                    return;
                }

                // In flight state
                if (airshipIsFlight)
                {
                    var returnFlightStart = GameState.MarketSettings.airShipFlightTime;
                    // With airShipFlightTime 30, times up to 30 are forward flight and times below
                    // 60 are the return. At 60 or more, neither branch sets airshipState, so it
                    // keeps its previous value.
                    if (GameState.CommonState.airshipFlightTime <= returnFlightStart)
                    {
                        // Forward flight
                        GameState.CommonState.airshipState = AirshipState.ForwardFlight;
                    }
                    else if (GameState.CommonState.airshipFlightTime < returnFlightStart * 2)
                    {
                        // Return back
                        GameState.CommonState.airshipState = AirshipState.BackFlight;
                    }
                }
                else if (HasSingleton<AirshipUnloading>())
                {
                    // Unloading
                    if (HasSingleton<AirshipWaitForStorage>())
                    {
                        GameState.CommonState.airshipState = AirshipState.WaitingForEmptyStorage;
                    }
                    else
                    {
                        GameState.CommonState.airshipState = AirshipState.Unloading;
                    }

                    if (HasSingleton<AirshipUnloading>() && HasSingleton<AirshipResourcesDeal>())
                    {
                        // Full time is the bought amount times the per-unit unloading time. For
                        // example, buying 50 with a per-unit time of 0.2 gives 10.
                        GameState.CommonState.airshipFullUnloadingTime =
                            GetSingleton<AirshipResourcesDeal>().dealData.ValueToBuy *
                            GameState.Settings.globalSettings.data.airshipUnloadingTime;

                        GameState.CommonState.airshipUnloadingTime = GetSingleton<AirshipUnloading>().UnloadingTime;
                    }
                }
                else
                {
                    // Flight deal waiting
                    // Deal waiting or not

                    if (GameState.CommonState.repeatDeal)
                    {
                        var lastDeal = GameState.CommonState.lastMarketDeal;
                        // Only a last deal with both sides positive is checked. A repeat waits
                        // while current resources cannot cover that deal's sell side.
                        if (lastDeal.ValueToSell > 0 && lastDeal.ValueToBuy > 0)
                        {
                            if (!GameState.ResourceState.AsResourcesContainer
                                          .Enough(GameState.CommonState.lastMarketDeal.GetSellPriceData()))
                            {
                                GameState.CommonState.airshipState = AirshipState.WaitingForRepeat;
                                return;
                            }
                        }
                    }

                    GameState.CommonState.airshipState = AirshipState.ReadyToDeal;
                }
            }
            else
            {
                GameState.CommonState.airshipState = AirshipState.NotExist;
            }
        }

        /// <summary>
        /// Sums the undead army capacity of every working limiter building into
        /// undeadArmyMaxAllowance.
        /// </summary>
        private void UpdateArmyMaxAllowance()
        {
            var armyMax = 0;

            SumArmyMaxLimit(ref armyMax);

            GameState.CommonState.undeadArmyMaxAllowance = armyMax;
        }

        /// <summary>
        /// Stores the summed spreader limit. UpdateCommonState calls this only for the undead
        /// faction when units or buildings changed.
        /// </summary>
        private void UpdateMaxSpreader()
        {
            var maxSpreader = 0;

            SumSpreaderMaxLimit(ref maxSpreader);

            GameState.CommonState.undeadMaxSpreader = maxSpreader;
        }

        /// <summary>
        /// Same sum as UpdateArmyMaxAllowance, but limited to selected buildings, and the result
        /// goes to the selected-buildings state.
        /// </summary>
        private void UpdateSelectedArmyMaxAllowance()
        {
            var armyMax = 0;

            SumSelectedArmyMaxLimit(ref armyMax);

            GameState.SelectedBuildingsState.armyAdditionalLimit = armyMax;
        }

        private void UpdateSelectedArmySpreader()
        {
            var maxSpreader = 0;

            SumSelectedSpreaderMaxLimit(ref maxSpreader);

            GameState.SelectedBuildingsState.spreaderAdditionalLimit = maxSpreader;
        }

        /// <summary>
        /// Must run while _commonStateReference holds the current CommonState, because both jobs
        /// and the population count write into the reference and not into GameState.
        /// </summary>
        private void UpdateUndeadPopulation()
        {
            UpdateZombiePopulationJob.Run(this, _burialsQuery, _commonStateReference);

            UpdateUndeadMaxPopulationJob.Run(this, _undeadStallQuery, _commonStateReference);

            var jobValue = 0;
            CountZombiePopulation(ref jobValue);

            // populationValue is set on a local copy, and the whole struct is written back into
            // the reference.
            var cs = _commonStateReference.Value;
            cs.populationValue = jobValue;
            _commonStateReference.Value = cs;
        }

        private void UpdateResourcesState()
        {
            if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Resources))
            {
                // Current amounts are read only when the Resources flag is set. Otherwise the
                // previous values remain.
                GameState.ResourceState.foodValue = GetSingleton<CurrentFood>().CurrentAmount();
                GameState.ResourceState.woodValue = GetSingleton<CurrentWood>().CurrentAmount();
                GameState.ResourceState.stoneValue = GetSingleton<CurrentStone>().CurrentAmount();
                GameState.ResourceState.ironValue = GetSingleton<CurrentIron>().CurrentAmount();
                GameState.ResourceState.moneyValue = GetSingleton<CurrentMoney>().CurrentAmount();
                GameState.ResourceState.bonesValue = GetSingleton<CurrentBones>().CurrentAmount();
                GameState.ResourceState.spiritValue = GetSingleton<CurrentSpirit>().CurrentAmount();
                GameState.ResourceState.soulsValue = GetSingleton<CurrentSouls>().CurrentAmount();
            }

            if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Buildings))
            {
                // The four maximums are zeroed before the copy, so UpdateStoragesJob gets zero as
                // their starting value rather than last update's totals.
                GameState.ResourceState.wsiMaxValue = 0;
                GameState.ResourceState.foodMaxValue = 0;
                GameState.ResourceState.spiritMaxValue = 0;
                GameState.ResourceState.bonesMaxValue = 0;

                _resourceStateReference.Value = GameState.ResourceState;

                UpdateStoragesJob.Run(this, _storagesQuery, _resourceStateReference);

                GameState.ResourceState = _resourceStateReference.Value;
            }
        }

        private void UpdateSelectedCommonState()
        {
            GameState.SelectedEntities.Clear();
            GameState.SelectedEntitiesObjectIdsCounts.Clear();
            GameState.SelectedEntitiesHealthValues.Clear();
            GameState.SelectedEntitiesHealthMaxValues.Clear();

            // The old selection state is captured before the reset, so SelectedData is raised only
            // when a selection has just been cleared.
            var oldHasSelection = GameState.SelectionCommonState.notDefault;
            GameState.SelectionCommonState = new SelectionCommonState();

            // The flags start at the values that hold for an empty set: "all" flags and sameId are
            // true, and under-attack is false.
            GameState.SelectionCommonState.hasUnderAttack = false;
            GameState.SelectionCommonState.allFullHP = true;
            GameState.SelectionCommonState.allBuildingsWithDisabledDestroy = true;
            GameState.SelectionCommonState.allBuildingsWithDisabledRepair = true;
            GameState.SelectionCommonState.allWithHealth = true;

            GameState.SelectionCommonState.sameId = true;

            // These counts are set before the empty check, so they are current even when nothing
            // is selected.
            GameState.SelectionCommonState.trapsSelectedCount = _selectedTrapsQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectionCommonState.buildingsSelectedCount = _selectedBuildingsQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectionCommonState.unitsSelectedCount = _selectedUnitsQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectionCommonState.attackUnitsSelectedCount = _selectedAttackUnitsQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectionCommonState.enemiesSelectedCount = _selectedEnemiesQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectionCommonState.hasRitualCircleSelected = !_sarangaRitualCirclesQuery.IsEmptyIgnoreFilter;
            GameState.SelectionCommonState.otherSelectedCount = _selectedOtherQuery.CalculateEntityCountWithoutFiltering();
            GameState.SelectionCommonState.hasCaravan = !_selectedCaravansQuery.IsEmptyIgnoreFilter;

            if (_selectedEntitiesQuery.IsEmpty)
            {
                GameState.SelectionCommonState.selectionType = SelectionType.None;

                if (oldHasSelection)
                {
                    GameState.UpdateFlag |= GameStateUpdateFlag.SelectedData;
                }

                return;
            }

            _selectedCommonStateReference.Value = GameState.SelectionCommonState;
            // The selection job fills the selection state through the reference. It is then copied
            // back before the selection type is chosen from it.
            UpdateCommonSelectionJob.Run(this, _selectedEntitiesQuery, _selectedCommonStateReference);
            GameState.SelectionCommonState = _selectedCommonStateReference.Value;

            if (!GameState.SelectionCommonState.HasSelection)
            {
                GameState.SelectionCommonState.selectionType = SelectionType.None;
            }
            else
            {
                // The type is chosen as follows: with no selection it is None, with one entity it
                // is Single, and with several it is MultipleSame when all share an id or
                // MultipleDifferent otherwise.
                if (!GameState.SelectionCommonState.MultipleSelection)
                {
                    GameState.SelectionCommonState.selectionType = SelectionType.Single;
                }
                else
                {
                    if (GameState.SelectionCommonState.sameId)
                    {
                        GameState.SelectionCommonState.selectionType = SelectionType.MultipleSame;
                    }
                    else
                    {
                        GameState.SelectionCommonState.selectionType = SelectionType.MultipleDifferent;
                    }
                }
            }

            // Cut selected types
            if (GameState.SelectionCommonState.SingleSelection || GameState.SelectionCommonState.MultipleSame)
            {
                // Reads the first entry of SelectedEntities, which was cleared at the start of
                // this method. It therefore depends on the selection job having added the selected
                // entities.
                if (HasComponent<ArmorData>(GameState.SelectedEntities[0]))
                {
                    GameState.SelectionCommonState.sameSelectionArmorType =
                        GetComponent<ArmorData>(GameState.SelectedEntities[0]).type;
                }
            }

            // Progress is shown only for a single selected entity that has a Progress component.
            GameState.SelectionCommonState.hasProgress = GameState.SelectionCommonState.SingleSelection &&
                                                         HasComponent<Progress>(GameState.SelectedEntities[0]);

            if (GameState.SelectionCommonState.hasProgress)
            {
                GameState.SelectionCommonState.progress = GetComponent<Progress>(GameState.SelectedEntities[0]).Value;
            }
        }

        #region Counters

        // The counting lambdas, with the filters of their generated queries; each runs on the main
        // thread and adds into a local that is handed back through the ref argument.

        private void CountAliveArmyUnits(ref int value)
        {
            // Lambdas cannot capture ref parameters, so each counter copies the value into a
            // local, runs the lambda on the main thread with Run, and writes the local back.
            var armyUnitsCount = value;
            Entities
                .WithAll<UnitBase>()
                .WithNone<Dead, Enemy, UndeadCitizen>()
                .ForEach((Entity e, in PriceBase priceBase, in ObjectId objectId) =>
                {
                    // Units with this ObjectId are not counted.
                    if (objectId.value == 330)
                    {
                        return;
                    }

                    // Each unit adds its people price rather than 1, so a unit priced at 2 people
                    // counts as 2.
                    armyUnitsCount += priceBase.Value(false).peoplePrice;
                }).Run();
            value = armyUnitsCount;
        }

        private void CountUnitsInTraining(ref int value)
        {
            var inTrainingCount = value;
            Entities.ForEach((Entity e, DynamicBuffer<UnitTrainingProcess> unitTrainingProcess) =>
            {
                for (int i = 0; i < unitTrainingProcess.Length; i++)
                {
                    // Each training entry counts once plus its ghosts. For example, entries with 0
                    // and 3 ghosts add 1 + 4 = 5.
                    inTrainingCount += 1 + unitTrainingProcess[i].GhostsLength;
                }
            }).Run();
            value = inTrainingCount;
        }

        private void SumSpiritProduction(ref float value)
        {
            var spiritProduceValue = value;
            Entities
                .WithNone<Dead, UndeadDisabled, InConstruction>()
                .WithNone<DelayedDestroy, BuildingDestroyRequest, CurrentBuildingForConstruction>()
                .ForEach((Entity e, in ProducerBase producer) =>
                {
                    if (producer.value.Value.type == ResourceType.Spirit)
                    {
                        // Adds minimumProduceCount divided by produceSpeed for each spirit
                        // producer that is alive, enabled and built.
                        spiritProduceValue += producer.value.Value.minimumProduceCount / producer.value.Value.produceSpeed;
                    }
                }).Run();
            value = spiritProduceValue;
        }

        private void SumArmyMaxLimit(ref int value)
        {
            var armyLimit = value;
            Entities
                .WithNone<Dead, UndeadDisabled, DelayedDestroy>()
                .WithNone<BuildingDestroyRequest, CurrentBuildingForConstruction, InConstruction>()
                .ForEach((Entity e, in UndeadArmyLimiter limiter) =>
                {
                    // Only finished, enabled buildings that are not being destroyed add capacity.
                    armyLimit += limiter.capacity;
                }).Run();
            value = armyLimit;
        }

        private void SumSpreaderMaxLimit(ref int value)
        {
            var spreaderLimit = value;
            Entities
                .WithNone<Dead, UndeadDisabled, InConstruction>()
                .WithNone<DelayedDestroy, BuildingDestroyRequest, CurrentBuildingForConstruction>()
                .ForEach((Entity e, in CursedSpreaderLimiter curseSpreaderLimit) =>
                {
                    // Uses the same exclusions as SumSpiritProduction, so disabled, dead or
                    // unfinished spreaders add no limit.
                    spreaderLimit += curseSpreaderLimit.Limit;
                }).Run();
            value = spreaderLimit;
        }

        private void SumSelectedArmyMaxLimit(ref int value)
        {
            var armyLimit = value;
            Entities
                .WithAll<Selected>()
                .WithNone<Dead, UndeadDisabled, DelayedDestroy>()
                .WithNone<BuildingDestroyRequest, CurrentBuildingForConstruction, InConstruction>()
                .ForEach((Entity e, in UndeadArmyLimiter limiter) =>
                {
                    // Matches SumArmyMaxLimit, with the added requirement that the entity is
                    // selected.
                    armyLimit += limiter.capacity;
                }).Run();
            value = armyLimit;
        }

        private void SumSelectedSpreaderMaxLimit(ref int value)
        {
            var spreaderLimit = value;
            // Unlike SumSpreaderMaxLimit, this query does not exclude UndeadDisabled, so selected
            // disabled spreaders still add their limit.
            Entities
                .WithAll<Selected>()
                .WithNone<Dead, DelayedDestroy, BuildingDestroyRequest>()
                .WithNone<CurrentBuildingForConstruction, InConstruction>()
                .ForEach((Entity e, in CursedSpreaderLimiter curseSpreaderLimit) =>
                {
                    spreaderLimit += curseSpreaderLimit.Limit;
                }).Run();
            value = spreaderLimit;
        }

        private void CountZombiePopulation(ref int value)
        {
            var populationCount = value;
            // Counts living undead citizens. Entities in training and ghost citizens are left out,
            // so they do not count toward population.
            Entities
                .WithAny<UndeadCitizen>()
                .WithNone<DelayedDestroy, Dead, Enemy>()
                .WithNone<InTraining, GhostCitizen>()
                .ForEach((Entity e) =>
                {
                    populationCount++;
                }).Run();
            value = populationCount;
        }

        #endregion
    }
}
