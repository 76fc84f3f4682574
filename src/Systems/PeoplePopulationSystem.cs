/*
 * Keeps citizens housed and grows the population on a timed tick. Each update it chains jobs on
 * Dependency: leaving or dead citizens are unlinked from their buildings, residents of destroyed
 * houses become homeless with a random grace time, homeless citizens whose time ran out die, and
 * the survivors fill free room. Houses over capacity push out their last residents. When the tick
 * is due, or on the first run or a max-population cheat, newborns are spread over houses through
 * shared NativeReference counters and a free-room map, which a final job resets.
 */
using System;
using System.Runtime.CompilerServices;
using AOT;
using Attributes;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Components.Structs;
using Components.SystemStateComponents;
using ScriptableObjectDefinitions;
using static ScriptableObjectDefinitions.MissionConfiguration;
using ScriptableObjectDefinitions.Structs;
using Systems.GameStateSystems;
using Systems.IndicatorsSystems;
using Systems.WorkersDistribution;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EntityCommands;
using Utility.EnumsStorage;
using Random = Unity.Mathematics.Random;

namespace Systems
{
	/// <summary>
	/// Population logic tagged for GameFaction.Default; the native containers below are shared by
	/// several chained jobs within an update, so those jobs must stay linked through Dependency.
	/// </summary>
	[FactionSystem(GameFaction.Default)]
	public class PeoplePopulationSystem : SystemBaseSimulation
	{
		/// <summary>
		/// True until the seeding tick of a new game has been scheduled; while set, the tick
		/// ignores its timer, spawns the mission's initialPeople instead of the born coefficient,
		/// and skips per-house born coefficients. A loaded game clears it in OnStartRunning.
		/// </summary>
		private bool _initialRun = true;

		/// <summary>
		/// Counts houses and drives both spawn passes of a tick; built in OnCreateSimulation.
		/// </summary>
		private EntityQuery _housesQuery;
		/// <summary>
		/// Set in OnCreateForCompiler to the very query the house-destroy job runs on, so the
		/// emptiness check and the job see the same houses.
		/// </summary>
		private EntityQuery _destroyedHousesQuery;
		private EntityQuery _evictedCitizensQuery;
		/// <summary>
		/// Same query as the homeless-check job: homeless citizens that still hold
		/// ParentBuildingState and are neither Dead nor delayed-destroyed.
		/// </summary>
		private EntityQuery _homelessQuery;
		/// <summary>
		/// Matches MaxPopulationCheatCommand entities; any match makes the next tick fill the
		/// population up to its maximum.
		/// </summary>
		private EntityQuery _populationCheatCommandQuery;

		/// <summary>
		/// Births that did not fit in the house they were meant for during a tick;
		/// PeopleFinalizePopulationJob places them in houses with leftover room, and
		/// ClearAfterPopulationJob zeroes whatever is left.
		/// </summary>
		private NativeReference<int> _citizensDebtFromPreviousBuildings;
		/// <summary>
		/// Per-house share of the tick's births, ceil(total / houses), lowered to the remaining
		/// total as houses are processed.
		/// </summary>
		private NativeReference<int> _averageCitizensPerBuilding;
		/// <summary>
		/// Births still to hand out during a tick; it drops by one full share per house that takes
		/// part and is zeroed after the tick.
		/// </summary>
		private NativeReference<int> _totalAmountToBorn;
		/// <summary>
		/// Living homeless citizens, rebuilt each update by LambdaJob_6 and consumed by the
		/// populate job; persistent so the two jobs can share it across the chain.
		/// </summary>
		private NativeList<Entity> _homelessList;
		/// <summary>
		/// Used as a set: keys are the homeless citizens kept alive this update, filled in parallel
		/// by the homeless-check job; the bool value carries no meaning.
		/// </summary>
		private NativeParallelHashMap<Entity, bool> _aliveHomeless;
		/// <summary>
		/// Maps a house to the room it has left after the average pass of a tick; only rooms above
		/// zero are entered, the finalize pass reads them and the clear job empties the map.
		/// </summary>
		private NativeParallelHashMap<Entity, int> _freePlaceInBuildings;

		/// <summary>
		/// Supplies the view references that select the man and woman citizen prefabs; created on
		/// first start and disposed in OnDestroy.
		/// </summary>
		private CitizensViewUtility _citizensViewUtility;

		/// <summary>
		/// Set when a saved game starts; while true the homeless check and populate steps are
		/// skipped, and the overflow step clears it, so exactly one update runs without those three
		/// steps.
		/// </summary>
		private bool _afterLoadRun;
		/// <summary>
		/// Number of updates a new game lets pass before any population work; reset to 3 in
		/// OnDestroy.
		/// </summary>
		private int _waitingForModifiersCounter = 3;

		[ExcludeFromDocs]
		protected override void OnCreateSimulation()
		{
			// Finished, standing houses that have a housemates buffer and a position; houses under
			// construction, queued for destruction or delayed-destroyed never receive births or
			// debt.
			_housesQuery = GetEntityQuery(new EntityQueryDesc
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<House>(),
					ComponentType.ReadOnly<HouseBase>(),
					ComponentType.ReadOnly<Housemate>(),
					ComponentType.ReadOnly<Translation>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<InConstruction>()
				}
			});

			// Two descriptions joined as a union: citizens still linked to a building but no
			// longer carrying Citizen, and linked citizens already marked DeadProcessed. Either
			// kind must be removed from its building's housemates.
			_evictedCitizensQuery = GetEntityQuery(
				new EntityQueryDesc
				{
					All = new ComponentType[] { ComponentType.ReadOnly<ParentBuildingState>() },
					None = new ComponentType[] { ComponentType.ReadOnly<Citizen>() }
				},
				new EntityQueryDesc
				{
					All = new ComponentType[] { ComponentType.ReadOnly<ParentBuildingState>(), ComponentType.ReadOnly<DeadProcessed>() }
				}
			);

			// The update does not run until all five singletons exist, so the GetSingleton calls
			// in the update can rely on them.
			RequireSingletonForUpdate<CurrentSettingsSingleton>();
			RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
			RequireSingletonForUpdate<GameRunningSingleton>();
			RequireSingletonForUpdate<PrefabsMapSingleton>();
			RequireSingletonForUpdate<PopulationTickSingleton>();

			// Persistent because these values outlive a frame and are passed between the jobs of a
			// tick; each one is disposed in OnDestroy.
			_citizensDebtFromPreviousBuildings = new NativeReference<int>(Allocator.Persistent);
			_averageCitizensPerBuilding = new NativeReference<int>(Allocator.Persistent);
			_totalAmountToBorn = new NativeReference<int>(Allocator.Persistent);

			// Initial capacity of 1 only; the list grows through AddRange and the alive map is
			// enlarged by LambdaJob_5 to the homeless count.
			_homelessList = new NativeList<Entity>(1, Allocator.Persistent);
			_aliveHomeless = new NativeParallelHashMap<Entity, bool>(1, Allocator.Persistent);

			_freePlaceInBuildings = new NativeParallelHashMap<Entity, int>(1, Allocator.Persistent);
		}
		[ExcludeFromDocs]
		protected override void OnStartRunning()
		{
			// Guarded so that starting the system again reuses the existing utility instead of
			// creating a second one.
			if (!_citizensViewUtility.IsCreated)
			{
				_citizensViewUtility = CitizensViewUtility.Initialize(this);
			}

			var settings = this.GetSingleton<CurrentSettingsSingleton>();

			// A new game keeps _initialRun true so the first tick seeds initialPeople; a loaded
			// game falls through to mark the after-load pass instead.
			if (settings.isNewGame)
			{

				return;
			}

			// A loaded game already has its citizens, so seeding is turned off and one update
			// skips homeless handling and overflow.
			_afterLoadRun = true;
			_initialRun = false;
		}
		[ExcludeFromDocs]
		protected override void OnDestroy()
		{
			// Each container is disposed only if IsCreated reports it allocated.
			if (_averageCitizensPerBuilding.IsCreated)
			{
				_averageCitizensPerBuilding.Dispose();
			}

			if (_totalAmountToBorn.IsCreated)
			{
				_totalAmountToBorn.Dispose();
			}

			if (_citizensDebtFromPreviousBuildings.IsCreated)
			{
				_citizensDebtFromPreviousBuildings.Dispose();
			}

			if (_freePlaceInBuildings.IsCreated)
			{
				_freePlaceInBuildings.Dispose();
			}

			if (_homelessList.IsCreated)
			{
				_homelessList.Dispose();
			}

			if (_aliveHomeless.IsCreated)
			{
				_aliveHomeless.Dispose();
			}

			if (_citizensViewUtility.IsCreated)
			{
				_citizensViewUtility.Dispose();
			}

			// Flags return to their starting values, so a later run begins the way a new game
			// does.
			_afterLoadRun = false;
			_initialRun = true;
			_waitingForModifiersCounter = 3;
		}
		[ExcludeFromDocs]
		protected override void OnUpdateSimulation()
		{
			// A new game waits three updates: with the counter at 3, updates one to three each
			// decrement and return, and the fourth proceeds.
			if (_initialRun && _waitingForModifiersCounter > 0)
			{
				_waitingForModifiersCounter -= 1;
				return;
			}

			// Once the wait is over the counter stays at zero for every later update.
			_waitingForModifiersCounter = 0;

			// Read-only modifier lookup shared by the populate, overflow and tick jobs through
			// GetBuildingCapacity.
			var housesMaxCitizensModifierULTIMATEBufferData = GetBufferFromEntity<MaxHousematesModifier>(true);

			// One change command buffer serves every step; parallel jobs write through its
			// parallel writer, single-threaded jobs through the buffer itself.
			var eventChangeCommandBuffer = ChangeCommandBuffer;
			var eventChangeCommandBufferParallel = eventChangeCommandBuffer.AsParallelWriter();

			var gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();

			// One ThreadRandom from the singleton is handed to every job that draws random
			// numbers.
			var random = _threadRandomQuery.GetSingleton<ThreadRandomSingleton>().Random;

			// Order matters: buildings are unlinked from leavers first, destroyed houses evict
			// residents, the homeless check builds the list the populate step consumes, overflow
			// sees buffers the populate step already extended, and the birth tick runs last.
			// Changes made through command buffers stay invisible to later steps until playback.
			HandleEvictedCitizens(eventChangeCommandBuffer, gameStateArchetypesStorage);
			HandleHouseDestroy(eventChangeCommandBufferParallel, random);
			HomelessCitizensCheck(eventChangeCommandBufferParallel, _homelessList);
			HandleHomelessPopulate(eventChangeCommandBufferParallel, _homelessList, housesMaxCitizensModifierULTIMATEBufferData);
			HandlePopulationOverflow(eventChangeCommandBufferParallel, housesMaxCitizensModifierULTIMATEBufferData, random);
			HandlePopulationTick(gameStateArchetypesStorage, random);
		}
		
		/// <summary>
		/// Capacity is the base peopleCapacity plus the single largest modifier, not their sum;
		/// maxValue starts at 0, so negative modifiers never lower it. E.g. base 4 with modifiers
		/// 1, 3 and 2 gives 7, while no buffer or an empty buffer gives 4.
		/// </summary>
		private static int GetBuildingCapacity(Entity houseEntity, in HouseBase houseBaseData, BufferFromEntity<MaxHousematesModifier> maxHousematesModifiersBuffersRO)
		{
			if (!maxHousematesModifiersBuffersRO.HasComponent(houseEntity))
			{
				return houseBaseData.value.Value.peopleCapacity;
			}

			var maxValue = 0;

			for (int i = 0; i < maxHousematesModifiersBuffersRO[houseEntity].Length; i++)
			{
				if (maxValue < maxHousematesModifiersBuffersRO[houseEntity][i].Value)
				{
					maxValue = maxHousematesModifiersBuffersRO[houseEntity][i].Value;
				}
			}

			return houseBaseData.value.Value.peopleCapacity + maxValue;
		}
		
		private void HandleEvictedCitizens(EntityCommandBuffer changeBuffer, GameStateArchetypesStorage gameStateArchetypesStorage)
		{
			if (_evictedCitizensQuery.IsEmptyIgnoreFilter)
			{
				return;
			}
			
			// Scheduled single-threaded with the plain ChangeCommandBuffer; the job also writes
			// building housemates buffers directly through BufferFromEntity.
			Dependency = HandleEvictedCitizensJob.Schedule(_evictedCitizensQuery, this, gameStateArchetypesStorage, Dependency, changeBuffer);
		}


		private void HandleHouseDestroy(EntityCommandBuffer.ParallelWriter changeBufferParallel, ThreadRandom random)
		{
			if (_destroyedHousesQuery.IsEmptyIgnoreFilter)
			{
				return;
			}
			var settings = GameState.Settings;
			var elapsedTime = GameState.CommonState.elapsedTime;
			// The grace time is drawn between homelessRange.x and homelessRange.y from the
			// mission's citizens lifecycle config.
			var homelessRange = settings.missionDifficultyConfiguration.citizensLifecycleConfig.homelessRange;
			this.Population_Handle_House_Destroy_Execute(changeBufferParallel, random, elapsedTime, homelessRange);
		}
		private void HomelessCitizensCheck(EntityCommandBuffer.ParallelWriter changeBufferParallel, NativeList<Entity> homelessList)
		{
			// Nothing to check when no one is homeless, and the first update after loading skips
			// the check entirely.
			if (_homelessQuery.IsEmptyIgnoreFilter || _afterLoadRun)
			{
				return;
			}

			var settingsData = this.GetSingleton<CurrentSettingsSingleton>();
			// In a sandbox game the check also waits until the seeding tick has run.
			if (settingsData.sandboxOverride.HasValue && _initialRun)
			{
				return;
			}

			// Three chained jobs: LambdaJob_5 clears the alive set and sizes it, the check job
			// fills it in parallel, and LambdaJob_6 copies its keys into homelessList. Sizing must
			// come first because a parallel writer cannot grow the map.
			var aliveHomelessBuffer = _aliveHomeless;
			var aliveHomelessBufferParallel = _aliveHomeless.AsParallelWriter();

			// Counted on the main thread before scheduling; it is the largest number of keys the
			// check job can add.
			var homelessCount = _homelessQuery.CalculateEntityCountWithoutFiltering();

			this.PeoplePopulationSystem_LambdaJob_5_Execute(aliveHomelessBuffer, homelessCount);

			var elapsedTime = GameState.CommonState.elapsedTime;

			this.Population_Homeless_Citizens_Check_Execute(changeBufferParallel, aliveHomelessBufferParallel, elapsedTime);

			this.PeoplePopulationSystem_LambdaJob_6_Execute(homelessList, aliveHomelessBuffer);
		}

		// Used for filling houses with leftover free space with homeless citizens
		private void HandleHomelessPopulate(EntityCommandBuffer.ParallelWriter changeBufferParallel, NativeList<Entity> homelessList, BufferFromEntity<MaxHousematesModifier> maxHousematesModifiersBuffersRO)
		{
			// Consumes the homelessList that HomelessCitizensCheck scheduled just before, so it
			// must follow that step in the same update; both skip on an empty query and after a
			// load.
			if (_homelessQuery.IsEmptyIgnoreFilter || _afterLoadRun)
			{
				return;
			}

			// Scheduled single-threaded because every house draws from the same shared list.
			this.Population_Homeless_Populate_Execute(changeBufferParallel, homelessList, maxHousematesModifiersBuffersRO);
			
		}
		
		// Remove citizens from houses that exceed their capacity
		private void HandlePopulationOverflow(EntityCommandBuffer.ParallelWriter changeBufferParallel, BufferFromEntity<MaxHousematesModifier> maxHousematesModifiersBuffersRO, ThreadRandom random)
		{
			// After a load this is the last step that reads the flag, so clearing it here ends the
			// skip after exactly one update.
			if (_afterLoadRun)
			{
				_afterLoadRun = false;
				return;
			}

			var settings = GameState.Settings;
			
			var elapsedTime = GameState.CommonState.elapsedTime;
			var homelessRange = settings.missionDifficultyConfiguration.citizensLifecycleConfig.homelessRange;
			
			// Residents above capacity become homeless with a grace time from homelessRange, just
			// as residents of destroyed houses do.
			this.Population_Remove_Overflow_Execute(changeBufferParallel, maxHousematesModifiersBuffersRO, random, elapsedTime, homelessRange);
		}
		private void HandlePopulationTick(GameStateArchetypesStorage gameStateArchetypesStorage, ThreadRandom random)
		{
			var sessionTime = _currentSessionTimeQuery.GetSingleton<CurrentSessionTimeSingleton>();
			var populationTicksTime = _populationTickQuery.GetSingleton<PopulationTickSingleton>();

			bool maxPopulationFromCheat = false;

			// Runs the cheat job at once on the main thread so its flag is known before the tick
			// decision; cheat entities are queued for destruction.
			if (!_populationCheatCommandQuery.IsEmptyIgnoreFilter)
			{
				var destroyBuffer = DestroyCommandBuffer;
				this.PeoplePopulationSystem_LambdaJob_4_Execute(ref maxPopulationFromCheat, ref destroyBuffer);
			}

			// Normal ticks wait for tickTime; the seeding run and a cheat bypass the timer.
			if (populationTicksTime.tickTime > sessionTime.elapsedTime && !_initialRun && !maxPopulationFromCheat)
			{
				return;
			}

			// A cheat tick leaves the schedule alone. Otherwise tickTime advances by one
			// populationTick from its old value, not from now: tickTime 30, tick 10 and elapsed 31
			// run once and set 40.
			if (!maxPopulationFromCheat)
			{
				populationTicksTime.tickTime += GameState.Settings.missionDifficultyConfiguration.citizensLifecycleConfig.populationTick;
				_populationTickWriteQuery.SetSingleton(populationTicksTime);
			}
			
			var settingsData = this.GetSingleton<CurrentSettingsSingleton>();
			var prefabMap = this.GetSingleton<PrefabsMapSingleton>().prefabsMap;
			
			// Newborns use the unemployed views, one prefab per gender, resolved through the
			// prefabs map.
			var citizenPrefabSet = new CitizenPrefabSet
			{
				manPrefab = prefabMap[_citizensViewUtility.GetViewReference(CitizenType.Unemployed, true)],
				womanPrefab = prefabMap[_citizensViewUtility.GetViewReference(CitizenType.Unemployed, false)],
			};

			var citizensLifecycleData = _citizensLifecycleQuery.GetSingleton<CitizensLifecycleSingleton>();

			var housesAmount = _housesQuery.CalculateEntityCountWithoutFiltering();

			var totalAmountToBorn = 0f;

			// Births this tick: a cheat asks for the gap up to populationMaxValue, the seeding run
			// for initialPeople, any other tick for the lifecycle bornCoefficient.
			if (maxPopulationFromCheat)
			{
				totalAmountToBorn = GameState.CommonState.populationMaxValue - GameState.CommonState.populationValue;
			}
			else
			{
				totalAmountToBorn = _initialRun
					? settingsData.missionDifficultyConfiguration.playerInitialDataConfig.initialPeople
					: citizensLifecycleData.bornCoefficient;
			}

			// Share per house, rounded up: 10 births over 4 houses gives ceil(2.5) = 3, so later
			// houses may get less as the total runs out.
			_averageCitizensPerBuilding.Value = (int)math.ceil(totalAmountToBorn / housesAmount);
			// The cast truncates toward zero, so a fractional coefficient of 2.7 yields 2 births.
			_totalAmountToBorn.Value = (int)totalAmountToBorn;

			// Three jobs in order: the average pass spawns each house's share and records debt and
			// leftover room, the finalize pass spends the debt on that room, and the clear job
			// resets the shared state. They share the NativeReferences and the map, so they must
			// stay chained.
			Dependency = PeopleAveragePopulationJob.Schedule(this, _freePlaceInBuildings, _citizensDebtFromPreviousBuildings,
				_averageCitizensPerBuilding, _totalAmountToBorn, citizenPrefabSet, _initialRun, _housesQuery, gameStateArchetypesStorage,
				ChangeCommandBuffer, Dependency, random);
			Dependency =
				PeopleFinalizePopulationJob.Schedule(this, _freePlaceInBuildings, _citizensDebtFromPreviousBuildings, citizenPrefabSet,
					_housesQuery, gameStateArchetypesStorage, ChangeCommandBuffer, Dependency, random);
			Dependency = ClearAfterPopulationJob.Schedule(_citizensDebtFromPreviousBuildings, _totalAmountToBorn, _freePlaceInBuildings, Dependency);

			// Cleared only after the seeding jobs are scheduled, so every earlier update treats
			// the tick as the seeding one.
			_initialRun = false;
		}

		/// <summary>
		/// Builds the house-destroy job with this update's handles and schedules it in parallel
		/// over houses carrying BuildingDestroyRequest.
		/// </summary>
		private void Population_Handle_House_Destroy_Execute(EntityCommandBuffer.ParallelWriter changeBufferParallel, ThreadRandom random, float elapsedTime, float2 homelessRange)
		{
			var job = new Population_Handle_House_Destroy_Job
			{
				changeBufferParallel = changeBufferParallel,
				random = random,
				elapsedTime = elapsedTime,
				homelessRange = homelessRange,
				__eTypeHandle = GetEntityTypeHandle(),
				__housematesTypeHandle = GetBufferTypeHandle<Housemate>(true),
				__Components_UnitBase_FromEntity = GetComponentDataFromEntity<UnitBase>(true),
				__Components_RawComponents_InTraining_FromEntity = GetComponentDataFromEntity<InTraining>(true),
				__Components_RawComponents_GhostCitizen_FromEntity = GetComponentDataFromEntity<GhostCitizen>(true)
			};

			Dependency = job.ScheduleParallel(Population_Handle_House_Destroy_Query, Dependency);
		}

		private void Population_Homeless_Citizens_Check_Execute(EntityCommandBuffer.ParallelWriter changeBufferParallel, NativeParallelHashMap<Entity, bool>.ParallelWriter aliveHomelessParallel, float elapsedTime)
		{
			// A cached type handle has to be refreshed with Update before each use in an update.
			__Components_RawComponents_Homeless_RO_ComponentTypeHandle.Update(this);

			var job = new Population_Homeless_Citizens_Check_Job
			{
				changeBufferParallel = changeBufferParallel,
				aliveHomelessParallel = aliveHomelessParallel,
				elapsedTime = elapsedTime,
				__entityTypeHandle = GetEntityTypeHandle(),
				__homelessDataTypeHandle = __Components_RawComponents_Homeless_RO_ComponentTypeHandle,
				__Components_Unit_FromEntity = GetComponentDataFromEntity<Unit>(true),
				__Components_RawComponents_InTraining_FromEntity = GetComponentDataFromEntity<InTraining>(true),
				__Components_RawComponents_GhostCitizen_FromEntity = GetComponentDataFromEntity<GhostCitizen>(true)
			};

			// Parallel, since each homeless citizen is judged alone and results go through
			// parallel writers.
			Dependency = job.ScheduleParallel(Population_Homeless_Citizens_Check_Query, Dependency);
		}

		private void Population_Homeless_Populate_Execute(EntityCommandBuffer.ParallelWriter changeBufferParallel, NativeList<Entity> homelessList, BufferFromEntity<MaxHousematesModifier> maxHousematesModifiersBuffersRO)
		{
			__Components_HouseBase_RO_ComponentTypeHandle.Update(this);

			var job = new Population_Homeless_Populate_Job
			{
				changeBufferParallel = changeBufferParallel,
				homelessList = homelessList,
				maxHousematesModifiersBuffersRO = maxHousematesModifiersBuffersRO,
				__eTypeHandle = GetEntityTypeHandle(),
				__housematesDataTypeHandle = GetBufferTypeHandle<Housemate>(false),
				__houseBaseDataTypeHandle = __Components_HouseBase_RO_ComponentTypeHandle,
				__Components_UnitBase_FromEntity = GetComponentDataFromEntity<UnitBase>(true),
				__Components_RawComponents_InTraining_FromEntity = GetComponentDataFromEntity<InTraining>(true),
				__Components_RawComponents_GhostCitizen_FromEntity = GetComponentDataFromEntity<GhostCitizen>(true)
			};

			Dependency = job.Schedule(Population_Homeless_Populate_Query, Dependency);
		}

		private void Population_Remove_Overflow_Execute(EntityCommandBuffer.ParallelWriter changeBufferParallel, BufferFromEntity<MaxHousematesModifier> maxHousematesModifiersBuffersRO, ThreadRandom random, float elapsedTime, float2 homelessRange)
		{
			// Same cached-handle refresh as the homeless check; the populate step refreshed it
			// too, but this job schedules separately.
			__Components_HouseBase_RO_ComponentTypeHandle.Update(this);

			var job = new Population_Remove_Overflow_Job
			{
				changeBufferParallel = changeBufferParallel,
				maxHousematesModifiersBuffersRO = maxHousematesModifiersBuffersRO,
				random = random,
				elapsedTime = elapsedTime,
				homelessRange = homelessRange,
				__eTypeHandle = GetEntityTypeHandle(),
				__housematesDataTypeHandle = GetBufferTypeHandle<Housemate>(false),
				__houseBaseDataTypeHandle = __Components_HouseBase_RO_ComponentTypeHandle,
				__Components_UnitBase_FromEntity = GetComponentDataFromEntity<UnitBase>(true),
				__Components_RawComponents_GhostCitizen_FromEntity = GetComponentDataFromEntity<GhostCitizen>(true),
				__Components_RawComponents_InTraining_FromEntity = GetComponentDataFromEntity<InTraining>(true)
			};

			// Parallel over houses; each house edits only its own housemates buffer.
			Dependency = job.ScheduleParallel(Population_Remove_Overflow_Query, Dependency);
		}

		private void PeoplePopulationSystem_LambdaJob_4_Execute(ref bool maxPopulationFromCheat, ref EntityCommandBuffer destroyBuffer)
		{
			var job = new PeoplePopulationSystem_LambdaJob_4_Job
			{
				maxPopulationFromCheat = maxPopulationFromCheat,
				destroyBuffer = destroyBuffer,
				__eTypeHandle = GetEntityTypeHandle()
			};

			// Pending jobs must finish before the query is iterated synchronously on the main
			// thread.
			CompleteDependency();

			// Uses the Burst-compiled function pointer when the job compiler is on, otherwise the
			// plain delegate; both are assigned in OnCreateForCompiler.
			var runDelegate = JobsUtility.JobCompilerEnabled
				? PeoplePopulationSystem_LambdaJob_4_Job.FunctionPtrFieldBurst
				: PeoplePopulationSystem_LambdaJob_4_Job.FunctionPtrFieldNoBurst;

			InternalCompilerInterface.UnsafeRunJobEntityBatch(ref job, PeoplePopulationSystem_LambdaJob_4_Query, runDelegate);

			// The run works on the local job struct, so the flag and buffer are copied back to the
			// caller's refs.
			maxPopulationFromCheat = job.maxPopulationFromCheat;
			destroyBuffer = job.destroyBuffer;
		}

		private void PeoplePopulationSystem_LambdaJob_5_Execute(NativeParallelHashMap<Entity, bool> aliveHomeless, int homelessCount)
		{
			var job = new PeoplePopulationSystem_LambdaJob_5_Job
			{
				aliveHomeless = aliveHomeless,
				homelessCount = homelessCount
			};

			// Single-threaded job; the check job chained after it relies on the resized map.
			Dependency = job.Schedule(Dependency);
		}

		private void PeoplePopulationSystem_LambdaJob_6_Execute(NativeList<Entity> homelessList, NativeParallelHashMap<Entity, bool> aliveHomeless)
		{
			var job = new PeoplePopulationSystem_LambdaJob_6_Job
			{
				homelessList = homelessList,
				aliveHomeless = aliveHomeless
			};

			// Chained after the check job so it copies the finished alive set.
			Dependency = job.Schedule(Dependency);
		}

        /// <summary>
        /// For each leaving citizen: drops ParentBuildingState through the command buffer and
        /// removes the first Housemate entry naming it from its building's buffer, written
        /// directly. A parent of Entity.Null or a building without the buffer is skipped.
        /// </summary>
        [BurstCompile]
        internal struct HandleEvictedCitizensJob : IJobEntityBatch
        {
            private BufferFromEntity<Housemate> _housemateBufferDataRW;
            
            [ReadOnly]
            private EntityTypeHandle _entityHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<ParentBuildingState> _parentBuildingStateHandleRO;
            
            [ReadOnly]
            private GameStateArchetypesStorage _gameStateArchetypesStorage;
            
            private EntityCommandBuffer _changeBuffer;

            public static JobHandle Schedule(EntityQuery query, SystemBase system, GameStateArchetypesStorage gameStateArchetypesStorage, JobHandle dependency, EntityCommandBuffer changeBuffer)
            {
                var job = new HandleEvictedCitizensJob()
                {
                    _housemateBufferDataRW = system.GetBufferFromEntity<Housemate>(false),
                    
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _parentBuildingStateHandleRO = system.GetComponentTypeHandle<ParentBuildingState>(true),
                    
                    _gameStateArchetypesStorage = gameStateArchetypesStorage,
                    
                    _changeBuffer = changeBuffer
                };

                return job.Schedule(query, dependency);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var entityNativeArray = batchInChunk.GetNativeArray(_entityHandleRO);
                var parentBuildingStateNativeArray = batchInChunk.GetNativeArray(_parentBuildingStateHandleRO);
                
                for (int i = 0; i < entityNativeArray.Length; i++)
                {
                    _changeBuffer.RemoveComponent<ParentBuildingState>(entityNativeArray[i]);

                    // HasComponent is false for Entity.Null or a building lacking the buffer, so
                    // those citizens only lose their link.
                    if (_housemateBufferDataRW.HasComponent(parentBuildingStateNativeArray[i].value))
                    {
                        var housemates = _housemateBufferDataRW[parentBuildingStateNativeArray[i].value];
                        
                        for (var it = 0; it < housemates.Length; it++)
                        {
                            var housemate = housemates[it];

                            // Stops at the first match; the index loop is only valid because it
                            // breaks right after RemoveAt.
                            if (housemate.citizen.Equals(entityNativeArray[i]))
                            {
                                housemates.RemoveAt(it);
                                break;
                            }
                        }
                    }
                    
                }
                
                // Queues the population game-state update once per run, from the first batch.
                if (batchIndex == 0)
                {
                    _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Population);
                }
            }
        }
        /// <summary>
        /// First spawn pass of a tick. Scheduled single-threaded, so batches run one after another
        /// and the shared counters and map change without races. Each house gets its own
        /// bornCoefficient births when not seeding, then its share of the total; what does not fit
        /// becomes debt and leftover room is recorded.
        /// </summary>
        [BurstCompile]
        internal struct PeopleAveragePopulationJob : IJobEntityBatch
        {
            [ReadOnly]
            private EntityTypeHandle _entityHandleRO;
            [ReadOnly]
            private BufferTypeHandle<Housemate> _housemateBufferHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<Translation> _translationHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<HouseBase> _houseBaseHandleRO;
            [ReadOnly]
            private BufferFromEntity<MaxHousematesModifier> _maxHousematesModifierDataRO;

            /// <summary>
            /// Shared with the finalize and clear jobs that run after this one in the chain.
            /// </summary>
            private NativeParallelHashMap<Entity, int> _freePlaceInBuildings;
            private NativeReference<int> _citizensDebtFromPreviousBuildings;
            private NativeReference<int> _averageCitizensPerBuilding;
            private NativeReference<int> _totalAmountToBorn;

            private EntityCommandBuffer _changeBuffer;
            private ThreadRandom _random;
            [ReadOnly]
            private ComponentDataFromEntity<CurrentDisasterSingleton> _currentDisasterSingletonDataRO;

            [ReadOnly]
            private GameStateArchetypesStorage _gameStateArchetypesStorage;
            [ReadOnly]
            private CitizenPrefabSet _citizenPrefabSet;
            /// <summary>
            /// True on the seeding tick; per-house born coefficients are ignored then.
            /// </summary>
            [ReadOnly]
            private bool _initialPopulationTick;

            /// <summary>
            /// Entity.Null when no disaster is active, which lets every batch spawn.
            /// </summary>
            [ReadOnly]
            private Entity _currentDisasterSingletonEntity;

            public static JobHandle Schedule(
                SystemBase system,
                NativeParallelHashMap<Entity, int> freePlaceInBuildings,
                NativeReference<int> citizensDebtFromPreviousBuildings,
                NativeReference<int> averageCitizensPerBuilding,
                NativeReference<int> totalAmountToBorn,
                CitizenPrefabSet citizenPrefabSet,
                bool initialPopulationTick,
                EntityQuery query,
                GameStateArchetypesStorage gameStateArchetypesStorage,
                EntityCommandBuffer changeBuffer,
                JobHandle dependency,
                ThreadRandom random)
            {
                var job = new PeopleAveragePopulationJob()
                {
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _housemateBufferHandleRO = system.GetBufferTypeHandle<Housemate>(true),
                    _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                    _houseBaseHandleRO = system.GetComponentTypeHandle<HouseBase>(true),
                    _maxHousematesModifierDataRO = system.GetBufferFromEntity<MaxHousematesModifier>(true),
                    
                    _freePlaceInBuildings = freePlaceInBuildings,
                    _citizensDebtFromPreviousBuildings = citizensDebtFromPreviousBuildings,
                    _totalAmountToBorn = totalAmountToBorn,
                    
                    _changeBuffer = changeBuffer,
                    
                    _gameStateArchetypesStorage = gameStateArchetypesStorage,
                    
                    _citizenPrefabSet = citizenPrefabSet,
                    _averageCitizensPerBuilding = averageCitizensPerBuilding,
                    
                    _initialPopulationTick = initialPopulationTick,
                    
                    _random = random,

                    _currentDisasterSingletonDataRO = system.GetComponentDataFromEntity<CurrentDisasterSingleton>(true),
                    _currentDisasterSingletonEntity = system.HasSingleton<CurrentDisasterSingleton>() ? system.GetSingletonEntity<CurrentDisasterSingleton>() : Entity.Null
                };

                dependency = job.Schedule(query, dependency);
                return dependency;
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // A blocking disaster stops all spawning: no debt or room is recorded, so the
                // finalize pass returns early and the clear job resets the counters, and that tick
                // produces no births.
                if (!DisasterCheck())
                {
                    return;
                }
                
                ref var random = ref _random.GetRandomRef();


                var entityNativeArray = batchInChunk.GetNativeArray(_entityHandleRO);
                var translationNativeArray = batchInChunk.GetNativeArray(_translationHandleRO);
                var houseBaseNativeArray = batchInChunk.GetNativeArray(_houseBaseHandleRO);
                var housematesBufferAccessor = batchInChunk.GetBufferAccessor(_housemateBufferHandleRO);

                var hasSpawnedCitizens = false;

                for (var i = 0; i < entityNativeArray.Length; i++)
                {
                    ProcessHouse(entityNativeArray[i], translationNativeArray[i], houseBaseNativeArray[i], housematesBufferAccessor[i], ref random, ref hasSpawnedCitizens);
                }

                // The game-state update is queued once per batch and only when something spawned.
                if (hasSpawnedCitizens)
                {
                   _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Population); 
                }
            }

            /// <summary>
            /// Only DroughtAndPestilence blocks births; DeadlyCold and SarangaRituals allow them,
            /// and any other type throws ArgumentOutOfRangeException.
            /// </summary>
            private bool DisasterCheck()
            {
                if (_currentDisasterSingletonEntity == Entity.Null)
                {
                    return true;
                }

                var currentDisasterData = _currentDisasterSingletonDataRO[_currentDisasterSingletonEntity];

                switch (currentDisasterData.type)
                {
                    case DisasterType.DeadlyCold:
                        return true;
                    case DisasterType.SarangaRituals:
                        return true;

                    case DisasterType.DroughtAndPestilence:
                        return false;
                    
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            private void ProcessHouse(Entity houseEntity, Translation buildingTranslation, HouseBase houseBase, DynamicBuffer<Housemate> housemates, ref Random random, ref bool hasSpawnedCitizens)
            {
                // Keeps the share within what is left: with 3 per house and 2 remaining, this
                // house's share becomes 2, and later ones get 0 once the total is spent.
                if (_averageCitizensPerBuilding.Value > _totalAmountToBorn.Value)
                {
                    _averageCitizensPerBuilding.Value = _totalAmountToBorn.Value;
                }

                int buildingCapacity = GetBuildingCapacity(houseEntity, houseBase, _maxHousematesModifierDataRO);
                int currentLivingCount = housemates.Length;

                // Full or overfull houses take no births; their shares turn into debt instead.
                if (currentLivingCount < buildingCapacity)
                {
                    ProcessPopulateHouse(buildingCapacity, currentLivingCount, houseEntity, buildingTranslation, houseBase, ref random, ref hasSpawnedCitizens);
                }
                else
                {
                    ProcessNotEnoughSpaceToSpawnInHouse(houseBase);
                }
            }

            private void ProcessPopulateHouse(int buildingCapacity, int currentLivingCount, Entity houseEntity, Translation buildingTranslation, HouseBase houseBase, ref Random random, ref bool hasSpawnedCitizens)
            {
                var freePlaceInBuilding = buildingCapacity - currentLivingCount;

                // Per-house births come on top of the global share and are skipped when seeding
                // and for coefficients below 1. E.g. coefficient 3 with 2 free places spawns 2 and
                // adds 1 to debt.
                if (!_initialPopulationTick && houseBase.value.Value.bornCoefficient >= 1)
                {
                    var citizensToBorn = houseBase.value.Value.bornCoefficient;

                    if (freePlaceInBuilding < citizensToBorn)
                    {
                        _citizensDebtFromPreviousBuildings.Value +=
                            math.clamp(citizensToBorn - freePlaceInBuilding, 0, int.MaxValue);

                        citizensToBorn = freePlaceInBuilding;
                    }

                    freePlaceInBuilding -= citizensToBorn;

                    SpawnNewCitizens(citizensToBorn, _changeBuffer, _citizenPrefabSet, houseEntity, buildingTranslation, ref random);

                    if (citizensToBorn > 0)
                    {
                        hasSpawnedCitizens = true;
                    }
                }

                // Global share: with a share of 3 and 2 free places, 2 are born here, the missing
                // 1 moves to debt, and the total drops by the full 3.
                if (_totalAmountToBorn.Value > 0)
                {
                    var randomBornCoef = freePlaceInBuilding < _averageCitizensPerBuilding.Value
                        ? freePlaceInBuilding
                        : _averageCitizensPerBuilding.Value;

                    var missingAmount = math.clamp(_averageCitizensPerBuilding.Value - randomBornCoef, 0, int.MaxValue);

                    _totalAmountToBorn.Value = _totalAmountToBorn.Value - randomBornCoef - missingAmount;
                    _citizensDebtFromPreviousBuildings.Value += missingAmount;
                    freePlaceInBuilding -= randomBornCoef;

                    SpawnNewCitizens(randomBornCoef, _changeBuffer, _citizenPrefabSet, houseEntity, buildingTranslation, ref random);

                    if (randomBornCoef > 0)
                    {
                        hasSpawnedCitizens = true;
                    }
                }

                // Only houses with room left after both steps enter the map for the finalize pass.
                if (freePlaceInBuilding > 0)
                {
                    _freePlaceInBuildings.Add(houseEntity, freePlaceInBuilding);
                }
            }

            /// <summary>
            /// Full house: its own coefficient and its whole global share move to debt, so the
            /// finalize pass can place them elsewhere.
            /// </summary>
            private void ProcessNotEnoughSpaceToSpawnInHouse(HouseBase houseBase)
            {
                if (!_initialPopulationTick && houseBase.value.Value.bornCoefficient >= 1)
                {
                    _citizensDebtFromPreviousBuildings.Value += houseBase.value.Value.bornCoefficient;
                }

                if (_totalAmountToBorn.Value <= 0)
                {
                    return;
                }

                // ProcessHouse capped the share at the remaining total beforehand, so this
                // subtraction never takes the total below zero.
                _totalAmountToBorn.Value -= _averageCitizensPerBuilding.Value;
                _citizensDebtFromPreviousBuildings.Value += _averageCitizensPerBuilding.Value;
            }

            /// <summary>
            /// Queues spawnCount citizens, each of a random gender, placed up to 1.5 units from the
            /// house on x and z, linked by ParentBuildingState and appended to its housemates
            /// buffer at playback. A count of zero or less spawns nothing.
            /// </summary>
            public static void SpawnNewCitizens(int spawnCount, EntityCommandBuffer changeBuffer, CitizenPrefabSet citizenPrefabSet, Entity buildingEntity, Translation translationData, ref Random random)
            {
                for (int i = 0; i < spawnCount; i++)
                {
                    var male = random.NextBool();

                    var entity = changeBuffer.Instantiate(citizenPrefabSet.GetPrefab(male));

                    var spawnPosition = translationData.Value.xz + random.NextFloat2(-1.5f, 1.5f);
                    
                    changeBuffer.SetComponent(entity, new Translation { Value = spawnPosition.ToF3() });
                    changeBuffer.AddComponent(entity, new ParentBuildingState { value = buildingEntity });
                    changeBuffer.SetComponent(entity, new LocalToWorld { Value = float4x4.TRS(spawnPosition.ToF3(), quaternion.identity, 1f) });
                    // Appended through the command buffer, so housemates.Length read during this
                    // tick does not include these newborns; each house is visited once per pass,
                    // so the count is not read again.
                    changeBuffer.AppendToBuffer(buildingEntity, new Housemate { citizen = entity });
                }
            }
        }
        /// <summary>
        /// Second spawn pass: walks the same houses and gives each one found in
        /// _freePlaceInBuildings up to its recorded room from the debt. E.g. debt 5 with rooms 2, 1
        /// and 4 spawns 2, 1 and 2; debt that finds no room is dropped by ClearAfterPopulationJob.
        /// </summary>
        [BurstCompile]
        internal struct PeopleFinalizePopulationJob : IJobEntityBatch
        {
            [ReadOnly]
            private EntityTypeHandle _entityHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<Translation> _translationHandleRO;

            private NativeParallelHashMap<Entity, int> _freePlaceInBuildings;
            private NativeReference<int> _citizensDebtFromPreviousBuildings;

            private EntityCommandBuffer _changeBuffer;
            private ThreadRandom _random;

            [ReadOnly]
            private GameStateArchetypesStorage _gameStateArchetypesStorage;
            [ReadOnly]
            private CitizenPrefabSet _citizenPrefabSet;

            public static JobHandle Schedule(
                SystemBase system,
                NativeParallelHashMap<Entity, int> freePlaceInBuildings,
                NativeReference<int> citizensDebtFromPreviousBuildings,
                CitizenPrefabSet citizenPrefabSet,
                EntityQuery query,
                GameStateArchetypesStorage gameStateArchetypesStorage,
                EntityCommandBuffer changeBuffer,
                JobHandle dependency,
                ThreadRandom random)
            {
                var job = new PeopleFinalizePopulationJob()
                {
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),

                    _freePlaceInBuildings = freePlaceInBuildings,
                    _citizensDebtFromPreviousBuildings = citizensDebtFromPreviousBuildings,

                    _changeBuffer = changeBuffer,

                    _gameStateArchetypesStorage = gameStateArchetypesStorage,

                    _citizenPrefabSet = citizenPrefabSet,

                    _random = random,
                };

                dependency = job.Schedule(query, dependency);
                return dependency;
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // Nothing to hand out, or nowhere to put it.
                if (_citizensDebtFromPreviousBuildings.Value == 0 || _freePlaceInBuildings.Count() == 0)
                {
                    return;
                }

                ref var random = ref _random.GetRandomRef();

                var entityNativeArray = batchInChunk.GetNativeArray(_entityHandleRO);
                var translationNativeArray = batchInChunk.GetNativeArray(_translationHandleRO);

                var hasSpawnedCitizens = false;

                for (var i = 0; i < entityNativeArray.Length; i++)
                {
                    ProcessHouse(entityNativeArray[i], translationNativeArray[i], ref random, ref hasSpawnedCitizens);
                }

                if (hasSpawnedCitizens)
                {
                    _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Population);
                }
            }

            private void ProcessHouse(Entity houseEntity, Translation houseTranslation, ref Random random, ref bool hasSpawnedCitizens)
            {
                if (!_freePlaceInBuildings.ContainsKey(houseEntity))
                {
                    return;
                }

                var freeSpace = _freePlaceInBuildings[houseEntity];

                var spawnAmount = 0;

                // The smaller of the house's room and the remaining debt.
                spawnAmount = freeSpace < _citizensDebtFromPreviousBuildings.Value ? freeSpace : _citizensDebtFromPreviousBuildings.Value;
                
                _citizensDebtFromPreviousBuildings.Value -= spawnAmount;

                // Once the debt reaches zero, the remaining houses take nothing.
                if (spawnAmount < 1)
                {
                    return;
                }

                hasSpawnedCitizens = true;

                PeopleAveragePopulationJob.SpawnNewCitizens(spawnAmount, _changeBuffer, _citizenPrefabSet, houseEntity, houseTranslation, ref random);
            }
        }
        /// <summary>
        /// Runs after both spawn passes and resets the counters and the map, so no debt, total or
        /// room carries into the next tick; unspent debt is lost.
        /// </summary>
        [BurstCompile]
        private struct ClearAfterPopulationJob : IJob
        {
            private NativeReference<int> _citizensDebtFromPreviousBuildings;
            private NativeReference<int> _totalAmountToBorn;
            private NativeParallelHashMap<Entity, int> _freePlaceInBuildings;

            public static JobHandle Schedule(NativeReference<int> citizensDebtFromPreviousBuildings, NativeReference<int> totalAmountToBorn, NativeParallelHashMap<Entity, int> freePlaceInBuildings, JobHandle dependency)
            {
                var job = new ClearAfterPopulationJob()
                {
                    _citizensDebtFromPreviousBuildings = citizensDebtFromPreviousBuildings,
                    _totalAmountToBorn = totalAmountToBorn,
                    _freePlaceInBuildings = freePlaceInBuildings
                };

                return job.Schedule(dependency);
            }

            public void Execute()
            {
                _citizensDebtFromPreviousBuildings.Value = 0;
                _totalAmountToBorn.Value = 0;

                _freePlaceInBuildings.Clear();
            }
        }

        /// <summary>
        /// For each house with a destroy request, every resident is unlinked and made homeless.
        /// Homeless indicators are added only for residents without UnitBase, InTraining or
        /// GhostCitizen. The housemates buffer is not changed here.
        /// </summary>
        [NoAlias]
        [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
        internal struct Population_Handle_House_Destroy_Job : IJobEntityBatchWithIndex
        {
            public EntityCommandBuffer.ParallelWriter changeBufferParallel;
            public ThreadRandom random;
            public float elapsedTime;
            public float2 homelessRange;

            [ReadOnly]
            public EntityTypeHandle __eTypeHandle;
            public BufferTypeHandle<Housemate> __housematesTypeHandle;
            [ReadOnly]
            public ComponentDataFromEntity<UnitBase> __Components_UnitBase_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<InTraining> __Components_RawComponents_InTraining_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<GhostCitizen> __Components_RawComponents_GhostCitizen_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody(Entity e, int entityInQueryIndex, DynamicBuffer<Housemate> housemates)
            {
                ref var randomRef = ref random.GetRandomRef();

                // Built from the parallel writer and this house's query index; all commands for
                // its residents go through it.
                var changeBuffer = new CommandBufferParallelCommands(changeBufferParallel, entityInQueryIndex);

                for (var i = 0; i < housemates.Length; i++)
                {
                    changeBuffer.SetComponent(housemates[i].citizen, new ParentBuildingState
                    {
                        value = Entity.Null
                    });

                    changeBuffer.AddComponent(housemates[i].citizen, new Homeless
                    {
                        timeLeft = elapsedTime + randomRef.NextFloat(homelessRange.x, homelessRange.y)
                    });
                    
                    if (!__Components_UnitBase_FromEntity.HasComponent(housemates[i].citizen) &&
                        !__Components_RawComponents_InTraining_FromEntity.HasComponent(housemates[i].citizen) &&
                        !__Components_RawComponents_GhostCitizen_FromEntity.HasComponent(housemates[i].citizen))
                    {
                        IndicatorsUtility.AddIndicator(changeBuffer, IndicatorType.Homeless, housemates[i].citizen);
                        IndicatorsUtility.AddUiIndicator(changeBuffer, UI.HelpersStorage.UIIndicatorType.Homeless, housemates[i].citizen);
                    }
                }
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var chunkEntityArrayPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                
                var chunkBufferAccessor = chunk.GetBufferAccessor(__housematesTypeHandle);
                
                for (var entityIndexInChunk = 0; entityIndexInChunk < chunk.Count; entityIndexInChunk++)
                {
                    // The chunk's first query index plus the position in the chunk gives each
                    // house a distinct index across the query.
                    var entityQueryIndex = indexOfFirstEntityInQuery + entityIndexInChunk;
                    OriginalLambdaBody(InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(chunkEntityArrayPtr, entityIndexInChunk), entityQueryIndex, chunkBufferAccessor[entityIndexInChunk]);
                }
            }
        }

        /// <summary>
        /// Decides each homeless citizen's fate: while elapsedTime is below timeLeft, or while it
        /// has Unit, InTraining or GhostCitizen, it is kept in the alive set; otherwise it gets
        /// Dead stamped with the current time.
        /// </summary>
        [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
        [NoAlias]
        internal struct Population_Homeless_Citizens_Check_Job : IJobEntityBatchWithIndex
        {
            public EntityCommandBuffer.ParallelWriter changeBufferParallel;
            public NativeParallelHashMap<Entity, bool>.ParallelWriter aliveHomelessParallel;
            public float elapsedTime;
            
            [ReadOnly]
            public EntityTypeHandle __entityTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<Homeless> __homelessDataTypeHandle;
            [ReadOnly]
            public ComponentDataFromEntity<Unit> __Components_Unit_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<InTraining> __Components_RawComponents_InTraining_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<GhostCitizen> __Components_RawComponents_GhostCitizen_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody(Entity entity, int entityInQueryIndex, [NoAlias] in Homeless homelessData)
            {
                if (elapsedTime < homelessData.timeLeft || __Components_Unit_FromEntity.HasComponent(entity) ||
                    __Components_RawComponents_InTraining_FromEntity.HasComponent(entity) ||
                    __Components_RawComponents_GhostCitizen_FromEntity.HasComponent(entity))
                {
                    // TryAdd ignores a key already present, so each citizen appears in the set
                    // once.
                    aliveHomelessParallel.TryAdd(entity, true);
                    return;
                }

                // Dead citizens stay out of the alive set, so they cannot be housed this update.
                changeBufferParallel.AddComponent(entityInQueryIndex, entity, new Dead(elapsedTime, false));
            }
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var chunkEntityArrayPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __entityTypeHandle);
                
                var chunkHomelessDataPtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __homelessDataTypeHandle);
                
                for (var entityIndexInChunk = 0; entityIndexInChunk < chunk.Count; entityIndexInChunk++)
                {
                    var entityQueryIndex = indexOfFirstEntityInQuery + entityIndexInChunk;
                    OriginalLambdaBody(InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(chunkEntityArrayPtr, 
                        entityIndexInChunk), 
                        entityQueryIndex, 
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Homeless>(chunkHomelessDataPtr, entityIndexInChunk));
                }
            }
        }
        
        /// <summary>
        /// Moves homeless citizens into houses with room. The housemate entry is added to the
        /// buffer at once, while removing Homeless and setting the new ParentBuildingState wait for
        /// playback.
        /// </summary>
        [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
        [NoAlias]
        internal struct Population_Homeless_Populate_Job : IJobEntityBatchWithIndex
        {
            public EntityCommandBuffer.ParallelWriter changeBufferParallel;
            /// <summary>
            /// Consumed by each house in turn, which relies on this job running single-threaded.
            /// </summary>
            public NativeList<Entity> homelessList;
            [ReadOnly]
            public BufferFromEntity<MaxHousematesModifier> maxHousematesModifiersBuffersRO;
            
            [ReadOnly]
            public EntityTypeHandle __eTypeHandle;
            public BufferTypeHandle<Housemate> __housematesDataTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<HouseBase> __houseBaseDataTypeHandle;
            [ReadOnly]
            public ComponentDataFromEntity<UnitBase> __Components_UnitBase_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<InTraining> __Components_RawComponents_InTraining_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<GhostCitizen> __Components_RawComponents_GhostCitizen_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody(Entity e, int entityInQueryIndex, DynamicBuffer<Housemate> housematesData, [NoAlias] in HouseBase houseBaseData)
            {
                var maxHousematesAmount = GetBuildingCapacity(e, houseBaseData, maxHousematesModifiersBuffersRO);
                var housemateCount = housematesData.Length;
                
                var freeSpaceInHouse = maxHousematesAmount - housemateCount;
                
                // A full house stops here; an overfull one has negative room, so the min below is
                // negative and the loop does not run.
                if (freeSpaceInHouse == 0 || homelessList.Length <= 0)
                {
                    return;
                }

                var changeBuffer = new CommandBufferParallelCommands(changeBufferParallel, entityInQueryIndex);

                // E.g. 3 free places and 5 homeless moves 3; 3 free places and 1 homeless moves 1.
                var housesPopulateAmount = math.min(freeSpaceInHouse, homelessList.Length);

                while (housesPopulateAmount > 0)
                {
                    var citizensEntity = homelessList[0];
                    housesPopulateAmount--;

                    // RemoveAtSwapBack moves the last element into index 0, so the next pick is
                    // the citizen that was last in the list.
                    homelessList.RemoveAtSwapBack(0);

                    // Written directly so the overflow job later in the update already counts the
                    // new resident.
                    housematesData.Add(new Housemate
                    {
                        citizen = citizensEntity,
                    });

                    changeBuffer.RemoveComponent<Homeless>(citizensEntity);
                    changeBuffer.SetComponent(citizensEntity, new ParentBuildingState
                    {
                        value = e
                    });

                    // Indicators are removed only for the citizens that would have received them.
                    if (!__Components_UnitBase_FromEntity.HasComponent(citizensEntity) &&
                        !__Components_RawComponents_InTraining_FromEntity.HasComponent(citizensEntity) &&
                        !__Components_RawComponents_GhostCitizen_FromEntity.HasComponent(citizensEntity))
                    {
                        IndicatorsUtility.RemoveIndicator(changeBuffer, IndicatorType.Homeless, citizensEntity);
                        IndicatorsUtility.RemoveUiIndicator(changeBuffer, UI.HelpersStorage.UIIndicatorType.Homeless, citizensEntity);
                    }
                }
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var chunkEntityArrayPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);

                var chunkBufferAccessor = chunk.GetBufferAccessor(__housematesDataTypeHandle);

                var houseBasePtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __houseBaseDataTypeHandle);
                for (var entityIndexInChunk = 0; entityIndexInChunk < chunk.Count; entityIndexInChunk++)
                {
                    var entityQueryIndex = indexOfFirstEntityInQuery + entityIndexInChunk;
                    OriginalLambdaBody(InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(chunkEntityArrayPtr, entityIndexInChunk), 
                        entityQueryIndex, 
                        chunkBufferAccessor[entityIndexInChunk],
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<HouseBase>(houseBasePtr, entityIndexInChunk));
                }
            }
        }
        /// <summary>
        /// Trims each house above capacity by removing residents from the end of its buffer, the
        /// most recently appended ones. E.g. 7 residents with capacity 5 removes the last 2,
        /// unlinks them and makes them homeless with a random grace time.
        /// </summary>
        [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
        [NoAlias]
        internal struct Population_Remove_Overflow_Job : IJobEntityBatchWithIndex
        {
            public EntityCommandBuffer.ParallelWriter changeBufferParallel;
            [ReadOnly]
            public BufferFromEntity<MaxHousematesModifier> maxHousematesModifiersBuffersRO;
            public ThreadRandom random;
            public float elapsedTime;
            public float2 homelessRange;
            
            [ReadOnly]
            public EntityTypeHandle __eTypeHandle;
            public BufferTypeHandle<Housemate> __housematesDataTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<HouseBase> __houseBaseDataTypeHandle;
            [ReadOnly]
            public ComponentDataFromEntity<UnitBase> __Components_UnitBase_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<GhostCitizen> __Components_RawComponents_GhostCitizen_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<InTraining> __Components_RawComponents_InTraining_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias] ref House houseData, DynamicBuffer<Housemate> housematesData, [NoAlias] in HouseBase houseBaseData)
            {
                var maxHousematesAmount = GetBuildingCapacity(e, houseBaseData, maxHousematesModifiersBuffersRO);
                // Houses at or below capacity are left untouched, and random is only fetched when
                // a house overflows.
                if (housematesData.Length <= maxHousematesAmount)
                {
                    return;
                }
                
                ref var randomRef = ref random.GetRandomRef();

                var housematesToRemove = housematesData.Length - maxHousematesAmount;

                var changeBuffer = new CommandBufferParallelCommands(changeBufferParallel, entityInQueryIndex);

                for (var i = 0; i < housematesToRemove; i++)
                {
                    // Reads the last entry before removing it, so the remaining residents keep
                    // their order.
                    var citizenEntityForRemove = housematesData[housematesData.Length - 1].citizen;

                    housematesData.RemoveAt(housematesData.Length - 1);

                    changeBuffer.SetComponent(citizenEntityForRemove, new ParentBuildingState
                    {
                        value = Entity.Null
                    });

                    changeBuffer.AddComponent(citizenEntityForRemove, new Homeless
                    {
                        timeLeft = elapsedTime + randomRef.NextFloat(homelessRange.x, homelessRange.y)
                    });
                    
                    if (!__Components_UnitBase_FromEntity.HasComponent(citizenEntityForRemove) &&
                        !__Components_RawComponents_GhostCitizen_FromEntity.HasComponent(citizenEntityForRemove) &&
                        !__Components_RawComponents_InTraining_FromEntity.HasComponent(citizenEntityForRemove))
                    {
                        IndicatorsUtility.AddIndicator(changeBuffer, IndicatorType.Homeless, citizenEntityForRemove);
                        IndicatorsUtility.AddUiIndicator(changeBuffer, UI.HelpersStorage.UIIndicatorType.Homeless, citizenEntityForRemove);
                    }
                }
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var chunkEntityArrayPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);

                var chunkBufferAccessor = chunk.GetBufferAccessor(__housematesDataTypeHandle);

                var houseBasePtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __houseBaseDataTypeHandle);
                for (var entityIndexInChunk = 0; entityIndexInChunk < chunk.Count; entityIndexInChunk++)
                {
                    var entityQueryIndex = indexOfFirstEntityInQuery + entityIndexInChunk;
                    var houseData = default(House);
                    OriginalLambdaBody(InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(chunkEntityArrayPtr, entityIndexInChunk), 
                        entityQueryIndex, 
                        ref houseData,
                        chunkBufferAccessor[entityIndexInChunk],
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<HouseBase>(houseBasePtr, entityIndexInChunk));
                }
            }
        }
        
/*
 *
 * SYSTEM JOBS
 *
 */
        [NoAlias]
        [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
        internal struct PeoplePopulationSystem_LambdaJob_4_Job : IJobEntityBatch
        {
            /// <summary>
            /// Two ways to run the job synchronously, a plain delegate and its Burst-compiled form,
            /// both assigned in OnCreateForCompiler.
            /// </summary>
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldBurst;

            /// <summary>
            /// Output read back by the caller after the run; set as soon as any cheat command
            /// exists.
            /// </summary>
            public bool maxPopulationFromCheat;
            public EntityCommandBuffer destroyBuffer;
            [ReadOnly]
            public EntityTypeHandle __eTypeHandle;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody(Entity e)
            {
                // Every cheat entity is queued for destruction, so one command causes one
                // max-population tick.
                maxPopulationFromCheat = true;
                destroyBuffer.DestroyEntity(e);
            }
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var chunkEntityArrayPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                
                for (var i = 0; i < chunk.Count; i++)
                {
                    OriginalLambdaBody(InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(chunkEntityArrayPtr, i));
                }
            }

            [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
            [MonoPInvokeCallback(typeof(InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate))]
            public static void RunWithoutJobSystem(ref ArchetypeChunkIterator archetypeChunkIterator, IntPtr jobPtr)
            {
                JobEntityBatchExtensions.RunWithoutJobsInternal(ref InternalCompilerInterface.UnsafeAsRef<PeoplePopulationSystem_LambdaJob_4_Job>(jobPtr), ref archetypeChunkIterator);
            }
        }
        /// <summary>
        /// Clears the alive set and grows it to hold every homeless citizen, because the parallel
        /// writer used next cannot resize the map.
        /// </summary>
        [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
        [NoAlias]
        private struct PeoplePopulationSystem_LambdaJob_5_Job : IJob
        {
            public NativeParallelHashMap<Entity, bool> aliveHomeless;
            public int homelessCount;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody()
            {
                aliveHomeless.Clear();
                
                // Capacity only grows; a smaller count keeps the larger capacity.
                if (aliveHomeless.Capacity < homelessCount)
                    aliveHomeless.Capacity = homelessCount;
            }
            public void Execute()
            {
                OriginalLambdaBody();
            }
        }
        /// <summary>
        /// Rebuilds homelessList from the alive set's keys; an empty set leaves the list empty, and
        /// the order follows the map rather than the query.
        /// </summary>
        [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
        [NoAlias]
        private struct PeoplePopulationSystem_LambdaJob_6_Job : IJob
        {
            public NativeList<Entity> homelessList;
            public NativeParallelHashMap<Entity, bool> aliveHomeless;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody()
            {
                homelessList.Clear();
                
                if (aliveHomeless.IsEmpty)
                    return;
                
                // The key array is a Temp allocation, released when the job ends.
                homelessList.AddRange(aliveHomeless.GetKeyArray(Allocator.Temp));
            }
            public void Execute()
            {
                OriginalLambdaBody();
            }
        }
        
/*
 *
 * SYSTEM QUERIES
 *
 */
        private EntityQuery Population_Handle_House_Destroy_Query;
        private EntityQuery Population_Homeless_Citizens_Check_Query;
        private EntityQuery Population_Homeless_Populate_Query;
        private EntityQuery Population_Remove_Overflow_Query;
        private EntityQuery PeoplePopulationSystem_LambdaJob_4_Query;
        /// <summary>
        /// Singleton queries read during the update; the read-write tick query exists so
        /// SetSingleton can write PopulationTickSingleton.
        /// </summary>
        private EntityQuery _threadRandomQuery;
        private EntityQuery _currentSessionTimeQuery;
        private EntityQuery _populationTickQuery;
        private EntityQuery _populationTickWriteQuery;
        private EntityQuery _citizensLifecycleQuery;
        
/*
 *
 * COMPONENT TYPE HANDLES
 *
 */
        private ComponentTypeHandle<Homeless> __Components_RawComponents_Homeless_RO_ComponentTypeHandle;
        /// <summary>
        /// Cached read-only handles, refreshed with Update before each use.
        /// </summary>
        private ComponentTypeHandle<HouseBase> __Components_HouseBase_RO_ComponentTypeHandle;
        /// <summary>
        /// Builds the job queries, assigning several to the fields the update checks, caches the
        /// type handles and prepares the cheat job's function pointers.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            // Houses with a destroy request that are not yet delayed-destroyed.
            _destroyedHousesQuery = Population_Handle_House_Destroy_Query = GetEntityQuery(new EntityQueryDesc
            {
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>()
                }, 
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Housemate>(),
                    ComponentType.ReadOnly<House>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<HouseBase>()
                }
            });
            // Also serves as _homelessQuery, so the emptiness check in the update matches what the
            // check job iterates.
            _homelessQuery = Population_Homeless_Citizens_Check_Query = GetEntityQuery(new EntityQueryDesc
            {
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<Dead>(),
                    ComponentType.ReadOnly<DelayedDestroy>()
                }, 
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Homeless>(),
                    ComponentType.ReadOnly<ParentBuildingState>()
                }
            });
            // Same exclusions as _housesQuery but with no Translation requirement; Housemate is
            // read-write because residents are added.
            Population_Homeless_Populate_Query = GetEntityQuery(new EntityQueryDesc
            {
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>()
                }, 
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<HouseBase>(),
                    ComponentType.ReadOnly<House>(),
                    ComponentType.ReadWrite<Housemate>()
                }
            });
            // Only destroy-related tags are excluded here, so houses under construction are also
            // trimmed to capacity.
            Population_Remove_Overflow_Query = GetEntityQuery(new EntityQueryDesc
            {
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>()
                }, 
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<House>(),
                    ComponentType.ReadOnly<HouseBase>(),
                    ComponentType.ReadWrite<Housemate>()
                }
            });
            _populationCheatCommandQuery = PeoplePopulationSystem_LambdaJob_4_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<MaxPopulationCheatCommand>()
                }
            });
            _threadRandomQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<ThreadRandomSingleton>()
                }
            });
            _currentSessionTimeQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentSessionTimeSingleton>()
                }
            });
            _populationTickQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<PopulationTickSingleton>()
                }
            });
            _populationTickWriteQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadWrite<PopulationTickSingleton>()
                }
            });
            _citizensLifecycleQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<CitizensLifecycleSingleton>()
                }
            });
            __Components_RawComponents_Homeless_RO_ComponentTypeHandle = GetComponentTypeHandle<Homeless>(true);
            __Components_HouseBase_RO_ComponentTypeHandle = GetComponentTypeHandle<HouseBase>(true);
            PeoplePopulationSystem_LambdaJob_4_Job.FunctionPtrFieldNoBurst = PeoplePopulationSystem_LambdaJob_4_Job.RunWithoutJobSystem;
            // Burst-compiles the plain delegate once; each update picks between the two.
            PeoplePopulationSystem_LambdaJob_4_Job.FunctionPtrFieldBurst = InternalCompilerInterface.BurstCompile(PeoplePopulationSystem_LambdaJob_4_Job.FunctionPtrFieldNoBurst);
        }
    }
}
