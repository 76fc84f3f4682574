/*
 * Watches gameplay state each frame and unlocks store achievements through
 * StoreAPI.StatsAndAchievements once their conditions are met. OnCreateSimulation builds the
 * queries for player buildings, live and killed units, destroyed enemy buildings and one-frame
 * trigger entities. OnUpdateSimulation checks the integration and mission settings, creates
 * AchievementsDataSingleton the first time it is needed, then runs each Process method and finally
 * destroys every trigger entity so each trigger is read in one update only. Most checks return
 * early when their achievements are already unlocked, and mission-specific checks filter by
 * hard-coded mission ids before scanning ObjectId values in Burst jobs run on the main thread.
 * AchievementsDataSingleton keeps counters between frames and owns a persistent list that
 * OnDestroy disposes.
 */
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Door407.Integrations.Runtime;
using ScriptableObjectDefinitions;
using Systems.ComponentSystemGroups;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Transforms;
using Utility;

namespace Systems
{
	/// <summary>
	/// The ordering puts this system at the end of initialization, after ChangeCommandBufferSystem
	/// and before DestroyCommandBufferSystem. This is the window in which it reads dead units,
	/// destroy requests and trigger entities.
	/// </summary>
	[UpdateInGroup(typeof(InitializationSystemGroup), OrderLast = true)]
    [UpdateAfter(typeof(ChangeCommandBufferSystem))]
    [UpdateBefore(typeof(DestroyCommandBufferSystem))]
    public class SteamIntegrationSystem : SystemBaseSimulation
    {
	    /// <summary>
	    /// Live units that are not enemies and carry an ObjectId. These are counted for the army
	    /// achievement and scanned for a specific id on a victory.
	    /// </summary>
	    private EntityQuery _playerUnitsQuery;
	    /// <summary>
	    /// Live enemy units with an ObjectId. They are scanned on a victory to see whether a given
	    /// enemy is still alive.
	    /// </summary>
	    private EntityQuery _enemyUnitsQuery;
	    /// <summary>
	    /// The building queries below come from GetBuilding, so they match only completed player
	    /// buildings that are not being destroyed.
	    /// </summary>
	    private EntityQuery _farmsQuery;
	    private EntityQuery _berryPickersQuery;
	    private EntityQuery _fisherHouseQuery;
	    private EntityQuery _tombstoneTrackerQuery;
	    private EntityQuery _barrackQuery;
	    /// <summary>
	    /// Player tombstone trackers that have a BuildingDestroyRequest. GetBuilding excludes that
	    /// request, so this query picks up the ones GetBuilding leaves out.
	    /// </summary>
	    private EntityQuery _demolishedCemeteryQuery;
	    /// <summary>
	    /// Enemy units already marked Dead but not yet DeadProcessed. A kill is seen in the frames
	    /// between those two marks.
	    /// </summary>
	    private EntityQuery _killedEnemyUnitQuery;
	    /// <summary>
	    /// Enemy buildings carrying a BuildingDestroyRequest and not under construction or delayed
	    /// destruction. Their ObjectIds are matched against mission-specific ids.
	    /// </summary>
	    private EntityQuery _destroyedEnemyBuildingQuery;
	    /// <summary>
	    /// Live inner mission event objects with an ObjectId. They are used for the caravan health
	    /// check.
	    /// </summary>
	    private EntityQuery _innerMissionEventObjectQuery;

	    /// <summary>
	    /// Each trigger query matches marker entities made elsewhere to signal an event.
	    /// OnUpdateSimulation destroys all matches at the end of every update that gets past the
	    /// settings checks.
	    /// </summary>
	    private EntityQuery _basaltPickedTriggerQuery;
	    private EntityQuery _goldPickedTriggerQuery;
	    private EntityQuery _granaryFullTriggerQuery;
	    private EntityQuery _citizenCuredTriggerQuery;
	    private EntityQuery _shipBuiltTriggerQuery;
	    private EntityQuery _ritualFinishedTriggerQuery;
	    private EntityQuery _allTrainedTriggerQuery;

	    /// <summary>
	    /// Builds every query once. OnUpdateSimulation and the Process methods reuse them each
	    /// frame instead of rebuilding them.
	    /// </summary>
	    protected override void OnCreateSimulation()
		{
			// Updates run only while a GameRunningSingleton exists, so no achievement is checked
			// outside a running game.
			RequireSingletonForUpdate<GameRunningSingleton>();

			// These queries pass only a component type to GetBuilding. Enemy, unfinished and
			// doomed buildings are filtered out by its None list.
			_farmsQuery = this.GetBuilding<Farm>();
			_berryPickersQuery = this.GetBuilding<BerryPickerHouse>();
			_fisherHouseQuery = this.GetBuilding<FisherHouse>();
			_barrackQuery = this.GetBuilding<Barraks>();
			_tombstoneTrackerQuery = this.GetBuilding<TombstoneTracker>();

			// Trigger queries need only the marker component. Emptiness is the only thing read
			// from them, through IsEmptyIgnoreFilter.
			_basaltPickedTriggerQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<BasaltPickedAchievementTrigger>()
				}
			});

			_goldPickedTriggerQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<GoldPickedAchievementTrigger>()
				}
			});

			_granaryFullTriggerQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<GranaryFullAchievementTrigger>()
				}
			});

			_citizenCuredTriggerQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<CitizenCuredAchievementTrigger>()
				}
			});

			_shipBuiltTriggerQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<ShipBuiltAchievementTrigger>()
				}
			});

			_ritualFinishedTriggerQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<RitualFinishedAchievementTrigger>()
				}
			});

			_allTrainedTriggerQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<AllTrainedAchievementTrigger>()
				}
			});

			// Dead and DelayedDestroy are excluded, so an event object that has been killed is not
			// found. It then cannot satisfy the caravan check.
			_innerMissionEventObjectQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<InnerMissionEventObject>(),
					ComponentType.ReadOnly<ObjectId>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<Dead>(),
					ComponentType.ReadOnly<DelayedDestroy>()
				},
			});

			// Enemy, unfinished and delayed-destroy buildings are excluded as in GetBuilding, but
			// BuildingDestroyRequest is required here rather than excluded.
			_demolishedCemeteryQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<TombstoneTracker>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<Enemy>(),
					ComponentType.ReadOnly<InConstruction>(),
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>()
				}
			});

			// Excluding Dead and DelayedDestroy keeps units that are dying out of both the
			// 300-unit count and the victory check for id 684.
			_playerUnitsQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Unit>(),
					ComponentType.ReadOnly<ObjectId>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<Dead>(),
					ComponentType.ReadOnly<Enemy>(),
					ComponentType.ReadOnly<DelayedDestroy>()
				}
			});

			// Enemy counterpart of the player unit query, with the same liveness filter.
			_enemyUnitsQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Enemy>(),
					ComponentType.ReadOnly<Unit>(),
					ComponentType.ReadOnly<ObjectId>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<Dead>(),
					ComponentType.ReadOnly<DelayedDestroy>()
				}
			});

			// DeadProcessed is excluded, so a killed enemy leaves this query once its death has
			// been processed.
			_killedEnemyUnitQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Dead>(),
					ComponentType.ReadOnly<Unit>(),
					ComponentType.ReadOnly<Enemy>(),
					ComponentType.ReadOnly<ObjectId>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DeadProcessed>()
				}
			});

			// Only enemy buildings qualify. Requiring BuildingDestroyRequest means the ObjectId is
			// seen while the destruction request is pending.
			_destroyedEnemyBuildingQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Enemy>(),
					ComponentType.ReadOnly<BuildingBase>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<ObjectId>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<InConstruction>(),
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>()
				}
			});
		}

		/// <summary>
		/// Shared query shape for a player building of type T. It matches any entity with T that is
		/// not an enemy, not in construction, not delayed-destroyed, not requested for destruction
		/// and not the current construction target.
		/// </summary>
		private EntityQuery GetBuilding<T>() where T : IComponentData
		{
			return GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<T>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<Enemy>(),
					ComponentType.ReadOnly<InConstruction>(),
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>()
				},
			});
		}
		
        /// <summary>
        /// Runs the gates in order, then every achievement check, then the trigger cleanup.
        /// Returning before the checks also skips the cleanup for that frame.
        /// </summary>
        protected override void OnUpdateSimulation()
        {
	        // If the project has no store integration, Enabled is set to false, which stops all
	        // further updates of this system.
	        if (!StoreAPI.IntegrationEnabledInProject)
	        {
		        Enabled = false;
		        return;
	        }
	        
	        // The integration exists but is not ready yet. The frame is skipped and the check
	        // repeats on the next update.
	        if (!StoreAPI.IntegrationEnabledAndReady)
	        {
		        return;
	        }

	        // The singleton is made lazily on the first ready frame. Its counters start at zero
	        // and the list gets an initial capacity of 15 with persistent allocation, which
	        // OnDestroy releases.
	        if (!HasSingleton<AchievementsDataSingleton>())
	        {
		        EntityManager.CreateEntity(typeof(AchievementsDataSingleton));
		        SetSingleton(new AchievementsDataSingleton()
		        {
			        trainedUnitTypesUnsafe = new UnsafeList<int>(15, Allocator.Persistent)
		        });
	        }
	        
	        // Mission settings supply the id and the difficulty data that several checks read.
	        var settings = this.GetSingleton<CurrentSettingsSingleton>();
	        // In missions that disallow achievements nothing else runs, so trigger entities are
	        // not destroyed by this system in those frames.
	        if (!settings.missionConfiguration.AchievementsAllowed)
	        {
		        return;
	        }
	        
	        // Every mission-specific check compares this id against fixed values. A mission
	        // outside a check's list never unlocks that achievement.
	        var missionId = settings.missionConfiguration.missionId;
	        
	        // ProcessDestroyedBuildings and ProcessGoldCollectedAchievement call GetSingleton on
	        // AchievementsDataSingleton, so they rely on the creation step above having run first.
	        ProcessKilledUnits(missionId);
	        ProcessDestroyedBuildings(missionId);
	        ProcessWinLoseInMission(settings, missionId);
	        ProcessResearchesAchievement(settings);
	        ProcessPlayerArmyAchievement();
	        ProcessDemolishedCemeteryAchievement();
	        ProcessCorpseBuriedAchievement();
	        ProcessBarracksAchievement();
	        ProcessFoodBuildingsAchievement();
	        ProcessGoldCollectedAchievement(settings);
	        // ProcessTriggers must come before the DestroyEntity calls below, or the triggers it
	        // reads would already be gone.
	        ProcessTriggers(missionId);
	        
	        // clear consumed achievement triggers
	        EntityManager.DestroyEntity(_basaltPickedTriggerQuery);
	        // A trigger is destroyed here whether or not it unlocked anything. For example, a gold
	        // trigger raised in a mission outside the gold list is dropped without effect.
	        EntityManager.DestroyEntity(_goldPickedTriggerQuery);
	        EntityManager.DestroyEntity(_granaryFullTriggerQuery);
	        EntityManager.DestroyEntity(_citizenCuredTriggerQuery);
	        EntityManager.DestroyEntity(_shipBuiltTriggerQuery);
	        EntityManager.DestroyEntity(_ritualFinishedTriggerQuery);
	        EntityManager.DestroyEntity(_allTrainedTriggerQuery);
        }

        /// <summary>
        /// Unlocks achievements signalled by trigger entities. Three triggers are honoured in any
        /// mission; the other four only in their own missions.
        /// </summary>
        private void ProcessTriggers(int missionId)
        {
	        // All seven unlocked states are read up front so the whole method can return at once
	        // when nothing is left to unlock.
	        var goldPicked    = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_GOLD_PICKED");
	        var basaltPicked  = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_BASALT_PICKED");
	        var shipBuilt     = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_SHIP_BUILT");
	        var ritualEnded   = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_SARRANGA_RITUAL_FINISHED");
	        var citizenCured  = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_CITIZEN_CURED");
	        var granaryFull   = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_GRANARY_FULL");
	        var allUnitTypes  = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_ALL_UNITS_TRAINED");

	        // When all seven are unlocked, no query or mission check is needed.
	        if (goldPicked && basaltPicked && shipBuilt && ritualEnded && citizenCured && granaryFull && allUnitTypes)
	        {
		        return;
	        }

	        // Citizen cured, granary full and all units trained do not depend on the mission. Any
	        // trigger entity of that kind unlocks them.
	        if (!citizenCured && !_citizenCuredTriggerQuery.IsEmptyIgnoreFilter)
	        {
		        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_CITIZEN_CURED");
	        }

	        if (!granaryFull && !_granaryFullTriggerQuery.IsEmptyIgnoreFilter)
	        {
		        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_GRANARY_FULL");
	        }

	        if (!allUnitTypes && !_allTrainedTriggerQuery.IsEmptyIgnoreFilter)
	        {
		        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_ALL_UNITS_TRAINED");
	        }

	        // checking for specific missions
	        if (!(missionId == -683937258 || 
	              missionId == -554986417 ||
	              missionId == 57808652 || 
	              missionId == 1740925034 ||
	              missionId == -597802395 ||
	              missionId == -900579389 ||
	              missionId == -619759290))
	        {
		        // Missions outside the combined list cannot unlock any of the four mission-bound
		        // trigger achievements, so the method stops.
		        return;
	        }

	        // Gold counts only in the two missions checked here. A gold trigger in any other
	        // listed mission, such as one only used for basalt, is ignored.
	        if (!goldPicked)
	        {
		        if (missionId == 57808652 || missionId == 1740925034)
		        {
			        if (!_goldPickedTriggerQuery.IsEmptyIgnoreFilter)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_GOLD_PICKED");
			        }
		        }
	        }

	        // Basalt counts only in its two missions, even though the trigger can exist in others.
	        if (!basaltPicked)
	        {
		        if (missionId == -683937258 || missionId == -554986417)
		        {
			        if (!_basaltPickedTriggerQuery.IsEmptyIgnoreFilter)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_BASALT_PICKED");
			        }
		        }
	        }

	        // A ship trigger unlocks only in its two listed missions.
	        if (!shipBuilt)
	        {
		        if (missionId == -597802395 || missionId == -900579389)
		        {
			        if (!_shipBuiltTriggerQuery.IsEmptyIgnoreFilter)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_SHIP_BUILT");
			        }
		        }
	        }

	        // The ritual trigger counts in a single mission.
	        if (!ritualEnded)
	        {
		        if (missionId == -619759290)
		        {
			        if (!_ritualFinishedTriggerQuery.IsEmptyIgnoreFilter)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_SARRANGA_RITUAL_FINISHED");
			        }
		        }
	        }
        }

        /// <summary>
        /// Unlocks kill achievements by finding particular enemy ObjectIds among units that died
        /// and are not yet processed. Each achievement has its own mission list and id list, and
        /// all of them scan the same array.
        /// </summary>
        private void ProcessKilledUnits(int missionId)
        {
	        // Ten unlocked states are read so the method can skip the array allocation when every
	        // kill achievement is done.
	        var skottKilled           = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_SKOTT_KILLED");
	        var srrangaArmyKilled     = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_SRRANGA_UNIT_KILL");
	        var undeadFirstKilled     = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_UNDEAD_FIRST_KILL");
	        var ozzyKilled            = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_OZZY_KILLED");
	        var rabbitKilled          = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_RABBIT_KILLED");
	        var elephantKilled        = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_ELEPHANT_KILLED");
	        var bugsQueenKilled       = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_BUGS_QUEEN_KILLED");
	        var waterCreatureKilled   = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_WATER_CREATURE_KILLED");
	        var undeadElephantKilled  = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_UNDEAD_ELEPHANT_KILLED");
	        var deathmachineKilled    = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_DEATHMACHINE_KILLED");

	        // With all ten unlocked, the query is never copied.
	        if (skottKilled && srrangaArmyKilled && undeadFirstKilled && ozzyKilled && rabbitKilled && elephantKilled &&
	            bugsQueenKilled && waterCreatureKilled && undeadElephantKilled && deathmachineKilled)
	        {
		        return;
	        }

	        // checking for specific missions to avoid checking same killed units
	        if (!(missionId == 1 ||
	              missionId == -2001413388 ||
	              missionId == -1686517888 ||
	              missionId == -554986417 ||
	              missionId == -619759290 ||
	              missionId == -226492927 ||
	              missionId == -440476210 ||
	              missionId == 1328922842 ||
	              missionId == -1473307584 ||
	              missionId == -707423721 ||
	              missionId == -2092694633 ||
	              missionId == -265554580 ||
	              missionId == -599707903 ||
	              missionId == 1212891547 ||
	              missionId == 155253258 ||
	              missionId == -499383026 ||
	              missionId == 57808652 ||
	              missionId == 1740925034))
	        {
		        // A mission outside the union of all kill lists returns before allocating the
		        // ObjectId array.
		        return;
	        }
	        
	        // Copied once and shared by every scan below, then disposed at the end of the method.
	        // An early return added between here and the Dispose would leave it allocated.
	        var killedUnits = _killedEnemyUnitQuery.ToComponentDataArray<ObjectId>(Allocator.TempJob);
	        
	        // skott killed
	        if (!skottKilled && missionId == 1)
	        {
		        // Run executes the Burst job synchronously on the main thread, and the captured
		        // local written inside it is copied back. hasKilled can therefore be read right
		        // after Run.
		        var hasKilled = false;
		        Job.WithBurst()
			        .WithCode(() =>
			        {
				        for (int i = 0; i < killedUnits.Length; i++)
				        {
					        if (killedUnits[i].value == 223)
					        {
						        hasKilled = true;
						        // Returning from the lambda ends the scan at the first match,
						        // because one matching kill is enough.
						        return;
					        }
				        }
			        })
			        .Run();

		        if (hasKilled)
		        {
			        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_SKOTT_KILLED");
		        }
	        }
	        
	        // srranga army killed
	        if (!srrangaArmyKilled)
	        {
		        // The ten ids below are checked only in these two missions. A match on any one of
		        // them unlocks the achievement.
		        if (missionId == -2001413388 || missionId == -1686517888)
		        {
			        var hasKilled = false;
			        Job.WithBurst()
				        .WithCode(() =>
				        {
					        for (int i = 0; i < killedUnits.Length; i++)
					        {
						        var objectId = killedUnits[i];
						        if (objectId.value == 306 || 
						            objectId.value == 1503594062 ||
						            objectId.value == 307 ||
						            objectId.value == 1767302737 ||
						            objectId.value == 309 ||
						            objectId.value == 1531400717 ||
						            objectId.value == 311 ||
						            objectId.value == 1604372016 ||
						            objectId.value == 308 ||
						            objectId.value == 987671085)
						        {
							        hasKilled = true;
							        return;
						        }
					        }
				        })
				        .Run();

			        if (hasKilled)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_SRRANGA_UNIT_KILL");
			        }
		        }
	        }

	        // undead army killed
	        if (!undeadFirstKilled)
	        {
		        // Undead kills are looked for in four missions. Any one of the five ids below is
		        // enough.
		        if (missionId == -554986417 || missionId == -619759290 ||
		            missionId == -226492927 || missionId == 1328922842)
		        {
			        var hasKilled = false;
			        Job.WithBurst()
				        .WithCode(() =>
				        {
					        for (int i = 0; i < killedUnits.Length; i++)
					        {
						        var objectId = killedUnits[i];
						        if (objectId.value == 675 ||
						            objectId.value == 679 ||
						            objectId.value == 83762365 ||
						            objectId.value == 676 ||
						            objectId.value == 678)
						        {
							        hasKilled = true;
							        return;
						        }
					        }
				        })
				        .Run();

			        if (hasKilled)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_UNDEAD_FIRST_KILL");
			        }
		        }
	        }

	        // ozzy killed
	        if (!ozzyKilled)
	        {
		        // Any of five ids counts in these three missions.
		        if (missionId == -226492927 || missionId == -440476210 ||
		            missionId == 1328922842)
		        {
			        var hasKilled = false;
			        Job.WithBurst()
				        .WithCode(() =>
				        {
					        for (int i = 0; i < killedUnits.Length; i++)
					        {
						        var objectId = killedUnits[i];
						        if (objectId.value == 1197 ||
						            objectId.value == 810185860 ||
						            objectId.value == 550629172 ||
						            objectId.value == 661962156 ||
						            objectId.value == 896952204)
						        {
							        hasKilled = true;
							        return;
						        }
					        }
				        })
				        .Run();

			        if (hasKilled)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_OZZY_KILLED");
			        }
		        }
	        }

	        // rabbit killed
	        if (!rabbitKilled)
	        {
		        // One id, one mission.
		        if (missionId == -1473307584)
		        {
			        var hasKilled = false;
			        Job.WithBurst()
				        .WithCode(() =>
				        {
					        for (int i = 0; i < killedUnits.Length; i++)
					        {
						        if (killedUnits[i].value == 1415033426)
						        {
							        hasKilled = true;
							        return;
						        }
					        }
				        })
				        .Run();

			        if (hasKilled)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_RABBIT_KILLED");
			        }
		        }
	        }

	        // elephant killed
	        if (!elephantKilled)
	        {
		        // The same single id is looked for in three missions.
		        if (missionId == -265554580 || missionId == -599707903 ||
		            missionId == 1212891547)
		        {
			        var hasKilled = false;
			        Job.WithBurst()
				        .WithCode(() =>
				        {
					        for (int i = 0; i < killedUnits.Length; i++)
					        {
						        if (killedUnits[i].value == 1762483749)
						        {
							        hasKilled = true;
							        return;
						        }
					        }
				        })
				        .Run();

			        if (hasKilled)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_ELEPHANT_KILLED");
			        }
		        }
	        }
	        
	        // bugs queen killed
	        if (!bugsQueenKilled)
	        {
		        // One id in two missions.
		        if (missionId == 155253258 || missionId == -499383026)
		        {
			        var hasKilled = false;
			        Job.WithBurst()
				        .WithCode(() =>
				        {
					        for (int i = 0; i < killedUnits.Length; i++)
					        {
						        if (killedUnits[i].value == 1418049301)
						        {
							        hasKilled = true;
							        return;
						        }
					        }
				        })
				        .Run();

			        if (hasKilled)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_BUGS_QUEEN_KILLED");
			        }
		        }
	        }

	        // water creature killed
	        if (!waterCreatureKilled)
	        {
		        // One id in two missions.
		        if (missionId == -707423721 || missionId == -2092694633)
		        {
			        var hasKilled = false;
			        Job.WithBurst()
				        .WithCode(() =>
				        {
					        for (int i = 0; i < killedUnits.Length; i++)
					        {
						        if (killedUnits[i].value == 1640249643)
						        {
							        hasKilled = true;
							        return;
						        }
					        }
				        })
				        .Run();

			        if (hasKilled)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_WATER_CREATURE_KILLED");
			        }
		        }
	        }
	        
	        // undead elephant killed
	        if (!undeadElephantKilled)
	        {
		        // Three ids count, only in this mission, which also appears in the elephant list
		        // above.
		        if (missionId == 1212891547)
		        {
			        var hasKilled = false;
			        Job.WithBurst()
				        .WithCode(() =>
				        {
					        for (int i = 0; i < killedUnits.Length; i++)
					        {
						        var objectId = killedUnits[i];
						        if (objectId.value == 1652133584 ||
						            objectId.value == 53685722 ||
						            objectId.value == 768899542)
						        {
							        hasKilled = true;
							        return;
						        }
					        }
				        })
				        .Run();

			        if (hasKilled)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_UNDEAD_ELEPHANT_KILLED");
			        }
		        }
	        }

	        // death machine killed
	        if (!deathmachineKilled)
	        {
		        // The same two missions are used for gold, ports and markets elsewhere in this
		        // system.
		        if (missionId == 57808652 || missionId == 1740925034)
		        {
			        var hasKilled = false;
			        Job.WithBurst()
				        .WithCode(() =>
				        {
					        for (int i = 0; i < killedUnits.Length; i++)
					        {
						        if (killedUnits[i].value == 632065162)
						        {
							        hasKilled = true;
							        return;
						        }
					        }
				        })
				        .Run();

			        if (hasKilled)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_DEATHMACHINE_KILLED");
			        }
		        }
	        }

	        // Releases the array copied at the top. Every path that passes the mission filter
	        // reaches this line.
	        killedUnits.Dispose();
        }

        /// <summary>
        /// Unlocks achievements for destroying particular enemy buildings, matched by ObjectId
        /// against mission-specific lists. Port and market destruction is counted across frames in
        /// AchievementsDataSingleton instead of being settled in one frame.
        /// </summary>
        private void ProcessDestroyedBuildings(int missionId)
        {
	        var srrangaTowerDestroyed = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_SRRANGA_TOWER_DESTROYED");
	        var spawnerDestroyed      = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_SARRANGA_SPAWNER_DESTROYED");
	        var skottFreed            = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_SCOTT_FREED");
	        var shanharFreed          = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_SHANHAR_FREED");
	        var shipDestroyed         = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_SHIP_DESTROYED");
	        var portDestroyed         = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_KING_PORT_AND_MARKET_DESTROYED");

	        // All six must be unlocked before the whole method is skipped.
	        if (srrangaTowerDestroyed && spawnerDestroyed && shanharFreed && shipDestroyed && portDestroyed && skottFreed)
	        {
		        return;
	        }

	        // checking for specific missions to avoid checking same destroyed buildings
	        if (!(missionId == -2001413388 ||
	              missionId == -1686517888 ||
	              missionId == 1171731732 ||
	              missionId == 428870644 ||
	              missionId == -707423721 ||
	              missionId == 57808652 || 
	              missionId == 1740925034))
	        {
		        // Returns before the copy for missions that none of the building checks cover.
		        return;
	        }
        
	        // Shared by every scan below and disposed at the end, as in ProcessKilledUnits.
	        var destroyedBuildings = _destroyedEnemyBuildingQuery.ToComponentDataArray<ObjectId>(Allocator.TempJob);
        
	        // sarranga towers destroyed
	        if (!srrangaTowerDestroyed)
	        {
		        if (missionId == -2001413388 || missionId == -1686517888)
		        {
			        var hasDestroyed = false;
			        Job.WithBurst()
				        .WithCode(() =>
				        {
					        for (int i = 0; i < destroyedBuildings.Length; i++)
					        {
						        var objectId = destroyedBuildings[i];
						        if (objectId.value == 1188 ||
						            objectId.value == 647540974 ||
						            objectId.value == 954627474 ||
						            objectId.value == 1189 ||
						            objectId.value == 510166969 ||
						            objectId.value == 1350296057 ||
						            objectId.value == 1190 ||
						            objectId.value == 50643634)
						        {
							        hasDestroyed = true;
							        // break ends the scan at the first match, with the same effect
							        // as the return used in the kill scans.
							        break;
						        }
					        }
				        })
				        .Run();

			        if (hasDestroyed)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_SRRANGA_TOWER_DESTROYED");
			        }
		        }
	        }
	        
	        // sarranga spawners destroyed
	        if (!spawnerDestroyed)
	        {
		        // Any one of the 24 ids below counts as a destroyed spawner in these two missions.
		        if (missionId == -2001413388 || missionId == -1686517888)
		        {
			        var hasDestroyed = false;
			        Job.WithBurst()
				        .WithCode(() =>
				        {
					        for (int i = 0; i < destroyedBuildings.Length; i++)
					        {
						        var objectId = destroyedBuildings[i];
						        if (objectId.value == 1265 ||
						            objectId.value == 1277 ||
						            objectId.value == 321850147 ||
						            objectId.value == 1678961164 ||
						            objectId.value == 1543134341 ||
						            objectId.value == 1662820706 ||
						            objectId.value == 888747929 ||
						            objectId.value == 1590181612 ||
						            objectId.value == 1183 ||
						            objectId.value == 1278 ||
						            objectId.value == 597911057 ||
						            objectId.value == 79740130 ||
						            objectId.value == 1802517685 ||
						            objectId.value == 2129679715 ||
						            objectId.value == 338060879 ||
						            objectId.value == 1583249312 ||
						            objectId.value == 1201 ||
						            objectId.value == 1279 ||
						            objectId.value == 702753006 ||
						            objectId.value == 394730023 ||
						            objectId.value == 1831400034 ||
						            objectId.value == 772136365 ||
						            objectId.value == 936596455 ||
						            objectId.value == 1815799075)
						        {
							        hasDestroyed = true;
							        break;
						        }
					        }
				        })
				        .Run();

			        if (hasDestroyed)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_SARRANGA_SPAWNER_DESTROYED");
			        }
		        }
	        }

	        // scott rescued
	        if (!skottFreed)
	        {
		        // Freeing is detected as the destruction of one enemy building with this id.
		        if (missionId == 1171731732)
		        {
			        var hasDestroyed = false;
			        Job.WithBurst()
				        .WithCode(() =>
				        {
					        for (int i = 0; i < destroyedBuildings.Length; i++)
					        {
						        if (destroyedBuildings[i].value == 1078788247)
						        {
							        hasDestroyed = true;
							        break;
						        }
					        }
				        })
				        .Run();

			        if (hasDestroyed)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_SCOTT_FREED");
			        }
		        }
	        }

	        // shanhar rescued
	        if (!shanharFreed)
	        {
		        // Same pattern as the previous check, for a different mission and building id.
		        if (missionId == 428870644)
		        {
			        var hasDestroyed = false;
			        Job.WithBurst()
				        .WithCode(() =>
				        {
					        for (int i = 0; i < destroyedBuildings.Length; i++)
					        {
						        if (destroyedBuildings[i].value == 925991453)
						        {
							        hasDestroyed = true;
							        break;
						        }
					        }
				        })
				        .Run();

			        if (hasDestroyed)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_SHANHAR_FREED");
			        }
		        }
	        }

	        // enemy ship destroyed
	        if (!shipDestroyed)
	        {
		        // The ship is matched as an enemy building with this id in one mission.
		        if (missionId == -707423721)
		        {
			        var hasDestroyed = false;
			        Job.WithBurst()
				        .WithCode(() =>
				        {
					        for (int i = 0; i < destroyedBuildings.Length; i++)
					        {
						        if (destroyedBuildings[i].value == 1002397503)
						        {
							        hasDestroyed = true;
							        break;
						        }
					        }
				        })
				        .Run();

			        if (hasDestroyed)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_SHIP_DESTROYED");
			        }
		        }
	        }

	        // markets and ports destroyed
	        if (!portDestroyed)
	        {
		        if (missionId == 57808652 || missionId == 1740925034)
		        {
			        // The counts start from the values stored in earlier frames. For example, two
			        // ports stored and one more seen now gives portsCount 3.
			        var achievementSingleton = GetSingleton<AchievementsDataSingleton>();
			        var portsCount = achievementSingleton.portsDestroyed;
			        var marketsCount = achievementSingleton.marketPartsDestroyed;
		     
			        Job.WithBurst()
				        .WithCode(() =>
				        {
					        for (int i = 0; i < destroyedBuildings.Length; i++)
					        {
						        var objectId = destroyedBuildings[i];
						        
						        // A matching id adds one for each match in this frame's array. One
						        // entity counts once per frame it is returned by the query.
						        if (objectId.value == 928967776 ||
						            objectId.value == 2018357666)
						        {
							        portsCount++;
						        }
						        
						        // The port and market tests are independent, so a single id can
						        // only raise the counter whose list it appears in.
						        if (objectId.value == 80574117 ||
						            objectId.value == 1962234736 ||
						            objectId.value == 779683225)
						        {
							        marketsCount++;
						        }
					        }
				        })
				        .Run();

			        // The singleton is written back only when a counter changed. The unlock test
			        // sits inside this block, so it runs only on frames that raise a count.
			        if (portsCount != achievementSingleton.portsDestroyed || marketsCount != achievementSingleton.marketPartsDestroyed)
			        {
				        achievementSingleton.portsDestroyed = portsCount;
				        achievementSingleton.marketPartsDestroyed = marketsCount;
				        SetSingleton(achievementSingleton);

				        // Both counters must reach three. For example, ports 3 and markets 2
				        // leaves it locked until a third market part is counted.
				        if (portsCount >= 3 && marketsCount >= 3)
				        {
					        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_KING_PORT_AND_MARKET_DESTROYED");
				        }
			        }
		        }
	        }
	        
	        destroyedBuildings.Dispose();
        }

        /// <summary>
        /// Handles achievements given for winning particular missions. Some are given for the win
        /// alone; others also check a unit still alive, elapsed time, or an object's health at the
        /// moment of victory.
        /// </summary>
        private void ProcessWinLoseInMission(CurrentSettingsSingleton settings, int missionId)
        {
	        var b3MissionCompleted   = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_SARRANGA_BRANCH_COMPLETE");
	        var b4MissionCompleted   = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_UNDEAD_BRANCH_COMPLETE");
	        var fordorSurvived       = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_FORDOR_SURVIVED");
	        var sarrangaRitualEnded  = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_TEMPLE_FINISHED");
	        var caravanHealth        = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_CARAVAN_50_HEALTH");
	        var undeadPacifist       = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_PACIFIST");
	        var populationInTime     = StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_POPULATION_REACHED");

	        // All seven unlocked skips everything, including the singleton lookup.
	        if (b3MissionCompleted && b4MissionCompleted && fordorSurvived && sarrangaRitualEnded && caravanHealth && undeadPacifist && populationInTime)
	        {
		        return;
	        }

	        // only for victory achievements
	        if (!HasSingleton<WinLoseSingleton>() || !GetSingleton<WinLoseSingleton>().isWin)
	        {
		        // Returns unless a WinLoseSingleton exists and reports a win. Losses and
		        // unfinished missions unlock nothing here.
		        return;
	        }
	        
	        // checking for specific missions to avoid checking same conditions
	        if (!(missionId == -709105325 ||
	              missionId == 975078832 ||
	              missionId == -1014087304 ||
	              missionId == 2 ||
	              missionId == -1286678774 ||
	              missionId == -1473307584 ||
	              missionId == -265554580 ||
	              missionId == -216410463))
	        {
		        return;
	        }

	        if (!b3MissionCompleted)
	        {
		        // Winning either of these two missions unlocks the branch achievement without any
		        // further condition.
		        if (missionId == -709105325 || missionId == 975078832)
		        {
			        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_SARRANGA_BRANCH_COMPLETE");
		        }
	        }

	        if (!b4MissionCompleted)
	        {
		        // Winning this mission alone is enough.
		        if (missionId == -1014087304)
		        {
			        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_UNDEAD_BRANCH_COMPLETE");
		        }
	        }

	        if (!fordorSurvived)
	        {
		        if (missionId == 2)
		        {
			        // Unlocks only if a live player unit with ObjectId 684 is still present when
			        // the mission is won.
			        var playerArmyIds = _playerUnitsQuery.ToComponentDataArray<ObjectId>(Allocator.TempJob);
			        var hasRequired = false;
			        Job.WithBurst()
				        .WithCode(() =>
				        {
					        for (int i = 0; i < playerArmyIds.Length; i++)
					        {
						        if (playerArmyIds[i].value == 684)
						        {
							        hasRequired = true;
							        return;
						        }
					        }
				        })
				        .Run();

			        // Disposed before the unlock call. This array is local to this branch, unlike
			        // the shared arrays of the kill and building scans.
			        playerArmyIds.Dispose();

			        if (hasRequired)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_FORDOR_SURVIVED");
			        }
		        }
	        }

	        if (!sarrangaRitualEnded)
	        {
				if (missionId == -1286678774)
				{
					// The time limit is 50 day cycles. For example, with dayCycleLength 60 the
					// limit is 3000, and an elapsedTime of 2999 at victory unlocks while 3001 does
					// not.
					var currentMissionTimeSingleton = GetSingleton<CurrentSessionTimeSingleton>();
					var requiredSecondsToFinishInTime = settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength * 50f;
					if (currentMissionTimeSingleton.elapsedTime <= requiredSecondsToFinishInTime)
					{
						StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_TEMPLE_FINISHED");
					}
				}
	        }

	        if (!caravanHealth)
	        {
		        if (missionId == -1473307584)
		        {
			        // ToEntityArray and ToComponentDataArray on the same query return entries in
			        // the same order, so index i in both arrays refers to the same entity.
			        var caravanMasterEntities = _innerMissionEventObjectQuery.ToEntityArray(Allocator.TempJob);
			        var caravanMasterObjectIds = _innerMissionEventObjectQuery.ToComponentDataArray<ObjectId>(Allocator.TempJob);
			        
			        var achieved = false;
			        Job.WithBurst().WithCode(() =>
			        {
				        for (int i = 0; i < caravanMasterEntities.Length; i++)
				        {
					        // Only the object with this ObjectId is tested. Its health lookups run
					        // only after a match.
					        if (caravanMasterObjectIds[i].value == 385579040)
					        {
						        // Read-only lookups made inside the lambda give the job access to
						        // Health and HealthBase for the matched entity.
						        var health = GetComponentDataFromEntity<Health>(true);
						        var healthBase = GetComponentDataFromEntity<HealthBase>(true);
						        var healthComponent = health[caravanMasterEntities[i]];
						        var healthBaseComponent = healthBase[caravanMasterEntities[i]];
						        // Compares current health against the maximum stored in the
						        // HealthBase blob. At least half remaining unlocks the
						        // achievement.
						        if (healthComponent.currentHealth / healthBaseComponent.value.Value.maxHealth >= 0.5f)
						        {
							        achieved = true;
							        break;
						        }
					        }
				        }
			        }).Run();

			        caravanMasterEntities.Dispose();
			        caravanMasterObjectIds.Dispose();

			        if (achieved)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_CARAVAN_50_HEALTH");
			        }
		        }
	        }
	        
	        if (!undeadPacifist)
	        {
		        if (missionId == -265554580)
		        {
			        // Unlocks when an enemy unit with ObjectId 1163 is still alive, not Dead, at
			        // the moment of victory.
			        var enemyUnitsIds = _enemyUnitsQuery.ToComponentDataArray<ObjectId>(Allocator.TempJob);
			        var achieved = false;
			        Job.WithBurst().WithCode(() =>
			        {
				        for (int i = 0; i < enemyUnitsIds.Length; i++)
				        {
					        if (enemyUnitsIds[i].value == 1163)
					        {
						        achieved = true;
						        return;
					        }
				        }
			        }).Run();

			        enemyUnitsIds.Dispose();

			        if (achieved)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_PACIFIST");
			        }
		        }
	        }

	        if (!populationInTime)
	        {
		        if (missionId == -216410463)
		        {
			        var currentMissionTimeSingleton = GetSingleton<CurrentSessionTimeSingleton>();
			        // Same rule as the temple check but with 43 day cycles. For example, with
			        // dayCycleLength 60 the limit is 2580.
			        var requiredSecondsToFinishInTime = settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength * 43f;
			        if (currentMissionTimeSingleton.elapsedTime <= requiredSecondsToFinishInTime)
			        {
				        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_POPULATION_REACHED");
			        }
		        }
	        }
        }

        /// <summary>
        /// Unlocks once the number of completed researches reaches the number configured for the
        /// current difficulty.
        /// </summary>
        private void ProcessResearchesAchievement(CurrentSettingsSingleton settings)
        {
	        if (StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_ALL_RESEARCHES"))
	        {
		        return;
	        }
	        
	        // A null or empty research list gives 0, and the method returns, so a mission without
	        // researches never unlocks this.
	        var researchesCount = settings.missionDifficultyConfiguration.researchConfig.researches?.Length ?? 0;
	        if (researchesCount <= 0)
	        {
		        return;
	        }
	        
	        // Completes the jobs that use the shared research container before it is read on the
	        // main thread.
	        SharedNativeContainersUtility.CompleteDependencies<ResearchContainerSingleton>(this);
	        var completedResearchCount = this.GetSingleton<ResearchContainerSingleton>().Container.CompleteResearches.Count();
	        
	        // Needs completed count to be at least the configured count. For example, 11 of 12
	        // returns, while 12 of 12 unlocks.
	        if (completedResearchCount < researchesCount)
	        {
		        return;
	        }

	        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_ALL_RESEARCHES");
        }

        /// <summary>
        /// Counts the live player units each frame and unlocks once there are at least 300.
        /// </summary>
        private void ProcessPlayerArmyAchievement()
        {
	        if (StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_300_ARMY"))
	        {
		        return;
	        }
	        
	        // The query has no change filters, so counting without filtering gives the full number
	        // of matching entities.
	        var playerSquadCount = _playerUnitsQuery.CalculateEntityCountWithoutFiltering();

	        if (playerSquadCount < 300)
	        {
		        return;
	        }

	        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_300_ARMY");
        }

        /// <summary>
        /// Unlocks when a player cemetery that holds at least one tombstone is marked for
        /// destruction by a request not flagged FromDamage.
        /// </summary>
        private void ProcessDemolishedCemeteryAchievement()
        {
	        if (StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_CEMETERY_DEMOLISHED"))
	        {
		        return;
	        }
	        
	        // Returning on an empty query avoids allocating the two arrays in most frames.
	        if (_demolishedCemeteryQuery.IsEmptyIgnoreFilter)
	        {
		        return;
	        }
	        
	        var tombstoneTrackerData = _demolishedCemeteryQuery.ToComponentDataArray<TombstoneTracker>(Allocator.TempJob);
	        // Both arrays come from the same query, so index i pairs a tracker with its own
	        // destroy request.
	        var destroyRequestData= _demolishedCemeteryQuery.ToComponentDataArray<BuildingDestroyRequest>(Allocator.TempJob);

	        for (int i = 0; i < tombstoneTrackerData.Length; i++)
	        {
		        // An empty cemetery never counts, even when demolished.
		        if (tombstoneTrackerData[i].tombstonesCount <= 0)
		        {
			        continue;
		        }

		        // Destruction caused by damage is skipped, so only requests without that flag
		        // qualify.
		        if (destroyRequestData[i].FromDamage)
		        {
			        continue;
		        }
		        
		        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_CEMETERY_DEMOLISHED");
		        // One qualifying cemetery is enough, and breaking avoids repeat unlock calls this
		        // frame.
		        break;
	        }

	        tombstoneTrackerData.Dispose();
	        destroyRequestData.Dispose();
        }

        /// <summary>
        /// Unlocks when any completed player cemetery that is not being destroyed holds at least
        /// one tombstone.
        /// </summary>
        private void ProcessCorpseBuriedAchievement()
        {
	        if (StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_CORPSE_BURIED"))
	        {
		        return;
	        }

	        if (_tombstoneTrackerQuery.IsEmptyIgnoreFilter)
	        {
		        return;
	        }
	        
	        var tombstoneTrackerData = _tombstoneTrackerQuery.ToComponentDataArray<TombstoneTracker>(Allocator.TempJob);

	        // Scans until the first tracker with a positive count; trackers with zero or fewer are
	        // passed over.
	        for (int i = 0; i < tombstoneTrackerData.Length; i++)
	        {
		        if (tombstoneTrackerData[i].tombstonesCount <= 0)
		        {
			        continue;
		        }

		        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_CORPSE_BURIED");
		        break;
	        }

	        tombstoneTrackerData.Dispose();
        }

        /// <summary>
        /// Any completed, non-enemy barracks that is not being destroyed unlocks this.
        /// </summary>
        private void ProcessBarracksAchievement()
        {
	        if (StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_BARRACKS_BUILT"))
	        {
		        return;
	        }

	        if (!_barrackQuery.IsEmptyIgnoreFilter)
	        {
		        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_BARRACKS_BUILT");
	        }
        }

        /// <summary>
        /// Needs a farm, a berry picker house and a fisher house all present at once, each
        /// completed and not being destroyed.
        /// </summary>
        private void ProcessFoodBuildingsAchievement()
        {
	        if (StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_ALL_FOOD_BUILDINGS_AT_ONCE"))
	        {
		        // already unlocked
		        return;
	        }

	        if (!_farmsQuery.IsEmptyIgnoreFilter &&
	            !_berryPickersQuery.IsEmptyIgnoreFilter &&
	            !_fisherHouseQuery.IsEmptyIgnoreFilter)
	        {
		        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_ALL_FOOD_BUILDINGS_AT_ONCE");
	        }
        }

        /// <summary>
        /// Adds up gold gained in campaign missions across frames and unlocks once the total
        /// reaches 50. Spending never lowers the total.
        /// </summary>
        private void ProcessGoldCollectedAchievement(CurrentSettingsSingleton settings)
        {
	        if (settings.missionConfiguration.type != MissionConfiguration.MissionType.Campaign ||
	            StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_50_GOLD"))
	        {
		        return;
	        }
	        
	        // The working copy is written back only when gold changed, which keeps lastGold and
	        // gatheredGold in step.
	        var achievementSingleton = GetSingleton<AchievementsDataSingleton>();

	        var currentGold = GetSingleton<CurrentMoney>().CurrentAmount();
	        // The change is measured against the last seen amount. With lastGold 20 and 35 now,
	        // gatheredGold grows by 15; dropping from 35 to 10 updates lastGold only.
	        if (currentGold != achievementSingleton.lastGold)
	        {
		        var moneyChanged = currentGold - achievementSingleton.lastGold;
		        if (moneyChanged > 0)
		        {
			        // Only increases add to the total. A spend followed by regaining the same gold
			        // counts the regained amount again.
			        achievementSingleton.gatheredGold += moneyChanged;
		        }
		        
		        // lastGold starts at zero when the singleton is created, so the gold held on the
		        // first counted frame is added in full.
		        achievementSingleton.lastGold = currentGold;
		        SetSingleton(achievementSingleton);
	        }

	        // The total is tested every frame, not only on frames where gold changes.
	        if (achievementSingleton.gatheredGold >= 50)
	        {
		        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_50_GOLD");
	        }
        }

        /// <summary>
        /// Releases the persistent list made in OnUpdateSimulation and removes the singleton
        /// entity, since the list is not freed anywhere else shown here.
        /// </summary>
        protected override void OnDestroy()
        {
	        // disposing achievements data
	        if (HasSingleton<AchievementsDataSingleton>())
	        {
		        var achievementsData = GetSingleton<AchievementsDataSingleton>();
		        // IsCreated guards against disposing a list that was never allocated.
		        if (achievementsData.trainedUnitTypesUnsafe.IsCreated)
		        {
			        achievementsData.trainedUnitTypesUnsafe.Dispose();
		        }
		        
		        // The entity is destroyed after the list is disposed, so the singleton no longer
		        // refers to released memory.
		        EntityManager.DestroyEntity(GetSingletonEntity<AchievementsDataSingleton>());
	        }
        }
    }
}
