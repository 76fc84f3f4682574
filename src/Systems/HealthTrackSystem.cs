/*
 * Applies queued health-change requests to their targets, then checks the health of each entity
 * with Health and HealthBase every simulation update, turning zero health into death, destruction,
 * loot and kill counting, and regenerating or auto-repairing damaged objects. Requests are grouped
 * by target in a multi-hash map and their entities destroyed. The distinct targets are sorted into
 * a list that a deferred parallel job walks one target per index, so only one thread writes a
 * given target's health. That job raises rate-limited under-attack events over a coarse grid of
 * map areas, whose cooldowns a small job counts down each update. Enemy deaths found by the health
 * check go into a counter that the next update adds to the killed-enemies singleton.
 */
using System.Collections.Generic;
using Attributes;
using Components;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Door407.Integrations.Runtime;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using Systems.GameStateSystems;
using Unity.Entities;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.NativeContainers;

using Random = Unity.Mathematics.Random;
using EnumsStorage = Utility.EnumsStorage;
namespace Systems
{
	public partial class HealthTrackSystem : SystemBaseSimulation
	{
		/// <summary>
		/// Divides the square playable map into square areas of underAttackRegionSize world units
		/// and maps a world position to a row-major area index; used as the key for per-area
		/// under-attack cooldowns.
		/// </summary>
		internal struct UnderAttackMapUtility
		{
			/// <summary>
			/// Number of areas in the grid, used as the tracker map's initial capacity.
			/// </summary>
			public int UnderAttackMapSizeSquared => _underAttackMapSizeSquared;

			private int _playableMapSize;
			private int _playableMapSizeHalf;
			private int _underAttackRegionSize;
			private int _underAttackMapSize;
			private int _underAttackMapSizeSquared;

			public void Init(int playableMapSize, int playableMapSizeHalf, int underAttackRegionSize)
			{
				_playableMapSize              = playableMapSize;
				_playableMapSizeHalf          = playableMapSizeHalf;
				_underAttackRegionSize        = underAttackRegionSize;
				// Integer division, so a map of 256 units with 32-unit areas gives an 8 x 8 grid
				// and 64 areas.
				_underAttackMapSize           = _playableMapSize / underAttackRegionSize;
				_underAttackMapSizeSquared    = _underAttackMapSize * _underAttackMapSize;
			}

			public int GetCellIndex(float2 worldPos)
			{
				// Shifts the centred world position so the map's corner is at zero, clamps it to
				// the map, and divides by the area size. With a 256 map and 32-unit areas, (10,
				// 50) becomes (138, 178), then cell (4, 5).
				var cellPos = (int2)(math.clamp(worldPos + _playableMapSizeHalf, 0, _playableMapSize) / _underAttackRegionSize);
				// Row-major index y * width + x; for cell (4, 5) on an 8-wide grid this is 5 * 8 +
				// 4 = 44.
				return math.mad(cellPos.y, _underAttackMapSize, cellPos.x);
			}
		}

		/// <summary>
		/// Filled by WithStoreEntityQueryInField on the request ForEach; its unfiltered count
		/// decides whether the request jobs are scheduled at all.
		/// </summary>
		private EntityQuery _changeRequestsQuery;
		/// <summary>
		/// Filled by the health-check ForEach; the system only updates while this query matches
		/// something.
		/// </summary>
		private EntityQuery _healthCheckQuery;

		/// <summary>
		/// Target entity to every pending change aimed at it, so one target hit several times in a
		/// frame gets one entry per hit. Cleared and re-filled on each update that has requests.
		/// </summary>
		private NativeParallelMultiHashMap<Entity, DamageMetadata> _changeCollectorMap;
		/// <summary>
		/// Distinct targets from the collector map, sorted; ProcessChangeToObject reads it as a
		/// deferred array, so its length is fixed only when the job runs.
		/// </summary>
		private NativeList<Entity>                                 _changeRequestsDeferred;
		/// <summary>
		/// Enemy deaths counted in parallel by the health-check job and drained on the main thread
		/// at the start of the next update.
		/// </summary>
		private NativeCounter                                      _enemyDeathsCounter;
		/// <summary>
		/// Area index to the seconds left before that area may raise another under-attack event; an
		/// entry exists only while the area is cooling down.
		/// </summary>
		private NativeParallelHashMap<int, float>                  _underAttackAreaTracker;

		private UnderAttackMapUtility _underAttackUtility;
		/// <summary>
		/// Makes the first update return at once; request entities present then stay in place and
		/// are processed on the next update.
		/// </summary>
		private bool                  _skipFirstRun;

		
		[ExcludeFromDocs]
		protected override void OnCreateSimulation()
		{
			// Updates only while a game is running and current settings exist, which
			// OnStartRunning reads to size the area grid.
			RequireSingletonForUpdate<GameRunningSingleton>();
			RequireSingletonForUpdate<CurrentSettingsSingleton>();

			RequireForUpdate(_healthCheckQuery);

			// Capacity 1 is a placeholder; the first job of each update with requests raises it to
			// the request count.
			_changeCollectorMap 		= new NativeParallelMultiHashMap<Entity, DamageMetadata>(1, Allocator.Persistent);
			_changeRequestsDeferred 	= new NativeList<Entity>(1, Allocator.Persistent);
			_enemyDeathsCounter 		= new NativeCounter(Allocator.Persistent);
			_skipFirstRun 				= true;
		}

		[ExcludeFromDocs]
		protected override void OnStartRunning()
		{
			// OnStartRunning can run again after the system stops, so the grid is sized and the
			// tracker allocated only on the first start; later starts keep that size.
			if (!_underAttackAreaTracker.IsCreated)
			{
				var settings             = GetSingleton<CurrentSettingsSingleton>();
				// Map size in world units, as the generator's playable map size times its cell
				// size.
				var playableMapSize      = settings.missionDifficultyConfiguration.mapGenerator.data.common.playableMapSize * settings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize;
				var playableMapSizeHalf  = playableMapSize / 2;
				_underAttackUtility.Init(playableMapSize, playableMapSizeHalf, settings.globalSettings.data.underAttackAreaSize);

				// Capacity equals the number of areas, so the parallel writer has room even when
				// every area is cooling down at once.
				_underAttackAreaTracker  = new NativeParallelHashMap<int, float>(_underAttackUtility.UnderAttackMapSizeSquared, Allocator.Persistent);
			}
		}

		[ExcludeFromDocs]
		protected override void OnDestroy()
		{
			// Each container is disposed only if it was allocated; the tracker does not exist if
			// the system never started running.
			if (_changeCollectorMap.IsCreated)
			{
				_changeCollectorMap.Dispose();
			}
			
			if (_changeRequestsDeferred.IsCreated)
			{
				_changeRequestsDeferred.Dispose();
			}

			if (_enemyDeathsCounter.IsCreated)
			{
				_enemyDeathsCounter.Dispose();
			}

			if (_underAttackAreaTracker.IsCreated)
			{
				_underAttackAreaTracker.Dispose();
			}
		}

		[ExcludeFromDocs]
		protected override void OnUpdateSimulation()
		{
			if (_skipFirstRun)
			{
				_skipFirstRun = false;
				return;
			}
			
			// Request entities are destroyed through one buffer; all other structural changes go
			// through the change buffer.
			var destroyBufferParallel 		= DestroyCommandBuffer.AsParallelWriter();
			var bufferParallel 				= ChangeCommandBuffer.AsParallelWriter();
			// Counted before any job runs, so it also sizes the collector map for this update's
			// parallel writes.
			var changeRequestsCount 		= _changeRequestsQuery.CalculateEntityCountWithoutFiltering();
			var globalMap 					= SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(this);
			var deltaTime 					= Time.DeltaTime;
			var elapsedTime 				= GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
			var showDamagedAlways 			= GetSingleton<DefaultSettingsSingleton>().сommonConfiguration.currentMainSettings.data.alwaysEnableDamagedBars;
			var researchAffect 				= GetComponentDataFromEntity<ResearchAffectedData>(true);
			var researchHealthAffect 		= GetComponentDataFromEntity<ResearchHealthAffectData>(true);
			var healthBarReferenceData 		= GetComponentDataFromEntity<HealthBarReference>(true);
			var hovered 					= GetComponentDataFromEntity<Hovered>(true);
			var barFillPercentData 			= GetComponentDataFromEntity<BarFillPercent>(false);
			var gameStatePool 				= GameStateUpdateTasksUtility.GetArchetypeStorage();
			var settings 					= GetSingleton<CurrentSettingsSingleton>();
			var containers 					= SharedNativeContainersUtility.GetContainer<SkillsContainer, SkillsContainerSingleton>(this);
			var skillUtility 				= SkillsUtility.InitializeRead(this, containers);
			// Deaths added by the health-check job scheduled in the previous update; this update's
			// job schedules later in this method.
			var enemyDeathsCount 			= _enemyDeathsCounter.Count;
			
			if (enemyDeathsCount > 0)
			{
				// New running total is the stored total plus the deaths just drained.
				var killedCounter = GetSingleton<KilledEnemiesCounterSingleton>().value + enemyDeathsCount;
				
				SetSingleton(new KilledEnemiesCounterSingleton{ value = killedCounter });
				// Reset before a fresh parallel writer is taken below, so this update's deaths are
				// counted from zero.
				_enemyDeathsCounter.Count = 0;
				// The achievement unlocks once the running kill total reaches 150, only when the
				// mission allows achievements, the store integration is ready and it is not
				// already unlocked.
				if (settings.missionConfiguration.AchievementsAllowed
					&& StoreAPI.IntegrationEnabledAndReady && 
				    !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_150_KILLS") &&
				    killedCounter >= 150)
				{
					StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_150_KILLS");
				}
			}

			var parallelEnemyDeathsCounter 	= _enemyDeathsCounter.AsParallelWriter();
			// Job lambdas capture locals, so the fields are copied into locals before scheduling.
			var underAttackAreaTracker 		= _underAttackAreaTracker;
			var underAttackAreaTrackerParal = _underAttackAreaTracker.AsParallelWriter();
			// Counts down every area cooldown by the frame time. With a 10-second cooldown at 0.02
			// s per frame an area is removed after 500 updates and may then raise a new
			// under-attack event.
			Job.WithCode(() =>
				{
					// Keys are copied first, so removing entries inside the loop does not disturb
					// the iteration.
					var keys = underAttackAreaTracker.GetKeyArray(Allocator.Temp);
					for (int i = 0; i < keys.Length; i++)
					{
						var value = underAttackAreaTracker[keys[i]];
						value -= deltaTime;
						underAttackAreaTracker[keys[i]] = value;
						if (value <= 0f)
						{
							underAttackAreaTracker.Remove(keys[i]);
						}
					}
				}).Schedule();

			var isUndeadMission = settings.missionConfiguration.faction == MissionConfiguration.GameFaction.Undead;

			// With no requests, the collector jobs and ProcessChangeToObject are skipped entirely.
			if (changeRequestsCount > 0)
			{
				var dataMapCollector 		= _changeCollectorMap;
				var dataMapCollectorParal 	= dataMapCollector.AsParallelWriter();
				var changeRequestsDeferred 	= _changeRequestsDeferred;
				Job.WithCode(() =>
					{
						// A parallel writer cannot grow the map, so after clearing last update's
						// data the capacity is raised to at least one slot per request before the
						// parallel Add below runs.
						dataMapCollector.Clear();
						changeRequestsDeferred.Clear();
						if (dataMapCollector.Capacity < changeRequestsCount)
						{
							dataMapCollector.Capacity = changeRequestsCount;
						}
					}).Schedule();

				Entities
					.WithStoreEntityQueryInField(ref _changeRequestsQuery)
					.ForEach((Entity e, int entityInQueryIndex, in HealthChangeRequest healthChangeRequest) =>
					{
						// Only requests whose target has Health or PinataComponent are collected;
						// the rest are dropped.
						if (HasComponent<Health>(healthChangeRequest.Target) ||
						    HasComponent<PinataComponent>(healthChangeRequest.Target))
						{
							dataMapCollectorParal.Add(healthChangeRequest.Target, new DamageMetadata
								{
									Value = healthChangeRequest.Value,
									AdditionalData = healthChangeRequest.AdditionalData,
									DamageSourcePosition = healthChangeRequest.DamageSourcePosition,
								}
							);
						}

						// Every request entity is destroyed, whether or not its target was valid,
						// so no request is applied twice.
						destroyBufferParallel.DestroyEntity(entityInQueryIndex, e);
					}).ScheduleParallel();

				// GetKeyArray returns a key once per stored value and in no set order. Sorting
				// groups equal keys so Unique can collapse them. Requests on A, B, A give [A, A,
				// B], a unique count of 2 and the list [A, B].
				Job.WithCode(() =>
					{
						var keys = dataMapCollector.GetKeyArray(Allocator.Temp);
						keys.Sort();
						var uniqueCount = keys.Unique();
						var uniqueKeys = keys.GetSubArray(0, uniqueCount);
						changeRequestsDeferred.AddRange(uniqueKeys);
					}).Schedule();

				// One Execute per distinct target, in batches of 8; the deferred array takes the
				// list length that the job above produced.
				Dependency = new ProcessChangeToObject
				{
					skillUtility = skillUtility,

					enemyTriggerSpawner = GetComponentDataFromEntity<EnemyTriggerSpawner>(false),

					healthDataFromEntity = GetComponentDataFromEntity<Health>(false),
					pinataComponent 	= GetComponentDataFromEntity<PinataComponent>(false),

					changeCollectorMap = dataMapCollector,

					changeRequestsDeferred = changeRequestsDeferred.AsDeferredJobArray(),

					elapsedTime 	      			= elapsedTime,
					healthBaseDataFromEntity = GetComponentDataFromEntity<HealthBase>(true),
					ResearchAffectedData = researchAffect,
					ResearchHealthAffectData = researchHealthAffect,
					regenerationFromEntity = GetComponentDataFromEntity<Regeneration>(false),

					barFillPercentData = barFillPercentData,
					healthBarReferenceData = healthBarReferenceData,
					hovered = hovered,

					buffer = bufferParallel,

					oilTrapTrigger 				= GetComponentDataFromEntity<OilTrapTrigger>(true),
					buildingData 				= GetComponentDataFromEntity<BuildingBase>(true),
					oilTrapBase 				= GetComponentDataFromEntity<OilTrapBase>(true),
					unitData 					= GetComponentDataFromEntity<UnitBase>(true),
					townhallData 				= GetComponentDataFromEntity<TownHall>(true),
					townhallAlternativeData 	= GetComponentDataFromEntity<TownHallAlternative>(true),
					translationData 			= GetComponentDataFromEntity<Translation>(true),
					damagedData 				= GetComponentDataFromEntity<Damaged>(true),
					spikeTrapBase 				= GetComponentDataFromEntity<SpikeTrapBase>(true),
					mineTrapBase 				= GetComponentDataFromEntity<MineTrapBase>(true),
					enemyData 					= GetComponentDataFromEntity<Enemy>(true),

					caravanData 				= GetComponentDataFromEntity<Caravan>(true),

					underAttackUtility          = _underAttackUtility,
					underAttackAreaTracker      = underAttackAreaTrackerParal,
					underAttackPerAreaEventCooldown = settings.globalSettings.data.underAttackPerAreaEventCooldown,

					worldToScreenUtility 		= WorldToScreen.Create(
									    			EntityManager.GetComponentObject<Camera>(
														GetSingleton<MainCameraRoot>().camera),
									    			1f
								    			),
					showDamagedAlways 			= showDamagedAlways,
					gameStateArchetypesStorage 	= gameStatePool,
					minCameraZoomForIndicators 	= GameState.Settings.globalSettings.data.minCameraZoomForMinimapIndicators,
					screenOffsetForIndicators 	= GameState.Settings.globalSettings.data.screenOffsetForIndicatorsTopBottomWidth,
					currentCameraZoom 			= -GetComponent<Translation>(GetSingleton<MainCameraRoot>().camera).Value.z,
					
					currentDisasterSingletonDataRO = GetComponentDataFromEntity<CurrentDisasterSingleton>(false),
					currentDisasterSingletonEntity = HasSingleton<CurrentDisasterSingleton>() ? GetSingletonEntity<CurrentDisasterSingleton>() : Entity.Null,
					
					damageAmountForReputation 	= settings.globalSettings.data.damageAmountForReputation,
					reputationAmountForDamage 	= settings.globalSettings.data.reputationAmountForDamage,

					oilTrapsResearched = HasSingleton<OilTrapSingleton>(),
					underAttackRepairDelay = settings.globalSettings.data.underAttackRepairDelay,
				}.Schedule(changeRequestsDeferred, 8, Dependency);
			}

			

			// Read by the health-check job to instantiate pickables and decide mana drops.
			var prefabsMap 			= GetSingleton<PrefabsMapSingleton>().prefabsMap;
			var manaSpawnDataMap 	= GetSingleton<ResearchContainerSingleton>().Container.PickableSpawnDataMap;
			var globalAutoRepairEnabled = GetSingleton<GlobalRepairSingleton>().globalAutoRepairEnabled;

			// Random state from a singleton, drawn on inside the health-check job for pickable
			// offsets and rotations.
			var random = GetSingleton<ThreadRandomSingleton>().Random;

			// Waits for pending writers of the shared global map and research container before the
			// job reads them.
			Dependency = SharedNativeContainersUtility.GetReadDependency<GlobalMapFriendlySingleton>(this, Dependency);
			Dependency = SharedNativeContainersUtility.GetReadDependency<ResearchContainerSingleton>(this, Dependency);
				
			// Entities already carrying Dead or BuildingDestroyRequest are skipped, so death
			// handling repeats only until the components added in this pass are played back.
			Entities
				.WithStoreEntityQueryInField(ref _healthCheckQuery)
				.WithNone<InTraining, GhostCitizen, Exploded>()
				.WithNone<Dead, BuildingDestroyRequest>()
				.WithReadOnly(globalMap)
				.WithReadOnly(researchAffect)
				.WithReadOnly(researchHealthAffect)
				.WithReadOnly(healthBarReferenceData)
				.WithReadOnly(hovered)
				.WithNativeDisableParallelForRestriction(barFillPercentData)
				.WithReadOnly(prefabsMap)
				.WithReadOnly(manaSpawnDataMap)
				.ForEach((Entity e, int entityInQueryIndex, ref Health healthData, in HealthBase healthBase) =>
				{
					// Taken by reference so each draw advances the generator's stored state.
					ref var rngData = ref random.GetRandomRef();
					var isBuilding = HasComponent<BuildingBase>(e);
					// Effective base values: a research effect's health data replaces the prefab
					// data when present, then the max-health multiplier is applied; a max of 100
					// with multiplier 1.5 becomes 150.
					var healthBaseData = healthBase.value.Value;
					Entity researchAffectEntity;
					if (researchAffect.HasComponent(e))
					{
						researchAffectEntity = researchAffect[e].affect;
						if (researchHealthAffect.HasComponent(researchAffectEntity))
						{
							healthBaseData = researchHealthAffect[researchAffectEntity].value;
						}
					}

					healthBaseData.maxHealth *= healthBase.GetMaxHealthMultiplier();
					
					// Auto-repair is queued only for non-enemy buildings that are not being built
					// or upgraded, whose under-attack timer has run out, that are below full
					// health and not already repairing or marked for repair.
					if (isBuilding &&
					    !HasComponent<Enemy>(e) &&
					    !HasComponent<InConstruction>(e) &&
						!HasComponent<InUpgrade>(e) &&
						healthData.underAttackTimerEnd <= elapsedTime &&
					    (healthData.currentHealth / healthBaseData.maxHealth < 1f && !HasComponent<InRepair>(e)) && 
					    !HasComponent<TriggerAutoRepair>(e))
					{
						// Needs either the building's own AutoRepair tag or the global auto-repair
						// switch.
						if (HasComponent<AutoRepair>(e) || globalAutoRepairEnabled)
						{
							bufferParallel.AddComponent<TriggerAutoRepair>(entityInQueryIndex, e);
						}
					}

					// A nonzero timer end means the building was hit; once it passes, the timer is
					// zeroed so the buildings game-state update fires only once per attack.
					if (isBuilding && healthData.underAttackTimerEnd > 0 && healthData.underAttackTimerEnd <= elapsedTime)
					{
						healthData.underAttackTimerEnd = 0;
						gameStatePool.UpdateGameState(
							entityInQueryIndex,
							bufferParallel,
							GameStateUpdateTaskType.Buildings
						);
					}

					// Health above the effective maximum, for example after the multiplier or
					// research values drop, is clamped down to it.
					var maxHealth = healthBaseData.maxHealth;
					if (healthData.currentHealth > maxHealth)
					{
						healthData.currentHealth = math.clamp(healthData.currentHealth, 0f, maxHealth);
					}

					// Zero or less is death. Moving entities get Dead, while buildings get a
					// destroy request.
					if (healthData.currentHealth <= 0f)
					{
						if (HasComponent<MoveHeading>(e))
						{
							bufferParallel.AddComponent(entityInQueryIndex, e, new Dead(elapsedTime));
							if (HasComponent<Enemy>(e))
							{
								// Drained into the killed-enemies singleton by the next update.
								parallelEnemyDeathsCounter.Increment();
								
								var position = GetComponent<Translation>(e).Value.xz;
								// Underground when the cell is not fully walkable and the position
								// has no region (negative id).
								var isUnderground = !UtilityMethods.IsAllBitSet(
										globalMap.GetFullMapCellValueByPos(position),
										EnumsStorage.GlobalMapCellFlags.Walkable
									)
									&& globalMap.GetRegionIdByPosition(position) < 0;
									
								// Corpse lifetime and delay before sinking, both longer on undead
								// missions.
								var delayedDestroyDelay = isUndeadMission ? 40f : 30f;
								var timeDelayBeforeMove = isUndeadMission ? 35f : 25f;
								var objectId = GetComponent<ObjectId>(e).value;
								if (HasComponent<UnitSizeBase>(e))
								{
									var unitSizeBaseData = GetComponent<UnitSizeBase>(e).value.Value;
									// Tall units stay longer: a height of 25 adds max(10, 15) = 15
									// seconds, and a height of 15 adds max(10, 5) = 10; heights of
									// 10 or less add nothing.
									delayedDestroyDelay += unitSizeBaseData.height > 10f ? math.max(10f, unitSizeBaseData.height - 10f) : 0f;
									// Only object ids with mana spawn data drop mana, in a square
									// of the unit's radius around its position.
									if (manaSpawnDataMap.ContainsKey(objectId))
									{
										var manaDropRequest = new ManaDropRequest
										{
											objectId = objectId,
											dropBound = new float4(position - unitSizeBaseData.radius, position + unitSizeBaseData.radius)
										};
										var manaDropRequestEntity = bufferParallel.CreateEntity(entityInQueryIndex);
										bufferParallel.AddComponent(entityInQueryIndex, manaDropRequestEntity, manaDropRequest);
									}
								}

								// Underground corpses vanish after 2 seconds, sink at 3 units per
								// second and start at once; others use the delays above and sink
								// at 0.5.
								bufferParallel.AddComponent(
									entityInQueryIndex,
									e,
									new DelayedDestroy
									{
										timeLeft = math.select(delayedDestroyDelay, 2f, isUnderground),
										undergroundMoveVelocity = math.select(0.5f, 3f, isUnderground),
										timeDelayBeforeMove = math.select(timeDelayBeforeMove, 0f, isUnderground)
									}
								);
							}
							else if (isUndeadMission)
							{
								// On undead missions dying non-enemy movers are also removed after
								// a short delay.
								bufferParallel.AddComponent(
									entityInQueryIndex,
									e,
									new DelayedDestroy
									{
										timeLeft = 2f,
										undergroundMoveVelocity = 3f,
										timeDelayBeforeMove = 1f
									}
								);
							}

							// Units, caravans and enemy citizens tied to a mission event play a
							// death voice and trigger a units game-state update.
							if (HasComponent<UnitBase>(e) || 
							    HasComponent<Caravan>(e) ||
							    (HasComponent<EnemyCitizen>(e) && HasComponent<InnerMissionEventObjectAdditional>(e)))
							{
								bufferParallel.AddComponent(
									entityInQueryIndex,
									e,
									new Unit3dVoiceAudioTask
									{
										type = EnumsStorage.Unit3dVoiceEventType.Die
									}
								);
								gameStatePool.UpdateGameState(
									entityInQueryIndex,
									bufferParallel,
									GameStateUpdateTaskType.Units
								);
							}
						}
						else if (isBuilding)
						{
							bufferParallel.AddComponent(
								entityInQueryIndex,
								e,
								new BuildingDestroyRequest
								{
									FromDamage = true,
									WithoutDust = HasComponent<SpikeTrapBase>(e) || HasComponent<MineTrapBase>(e)
								}
							);
							gameStatePool.UpdateGameState(
								entityInQueryIndex,
								bufferParallel,
								GameStateUpdateTaskType.Buildings
							);
						}

						if (HasComponent<PickableSpawnerOnDestroy>(e))
						{
							var spawnOnDestroyComponent = GetComponent<PickableSpawnerOnDestroy>(e);
							var objectPosition = GetComponent<Translation>(e).Value.xz.ToF3();
							ref var pickableData = ref spawnOnDestroyComponent.value.Value;
							// One pickable is spawned per entry in the blob array, each at its own
							// random offset.
							for (var i = 0; i < pickableData.Length; i++)
							{
								float2 pos;
								if (isBuilding)
								{
									// Buildings scatter pickables over a square with a half-side
									// of the larger of width and length.
									var buildingBaseData = GetComponent<BuildingBase>(e).value.Value;
									var radius = (float2)math.max(buildingBaseData.width, buildingBaseData.length);
									pos = rngData.NextFloat2(-radius, radius);
								}
								else if (HasComponent<UnitSizeBase>(e))
								{
									var rng = rngData;
									pos = UtilityMethods.GetRandomInCircle(rng, GetComponent<UnitSizeBase>(e).value.Value.radius);
								}
								else
								{
									// Objects without building or unit size data scatter within a
									// radius of 2.
									pos = UtilityMethods.GetRandomInCircle(rngData, 2f);
								}

								var pickableSpawnOnDestroyData = pickableData[i];
								var newEntityPickable = bufferParallel.Instantiate(entityInQueryIndex, prefabsMap[pickableSpawnOnDestroyData.prefab]);
								bufferParallel.SetComponent(entityInQueryIndex, newEntityPickable, new Translation
									{
										Value = objectPosition + pos.ToF3()
									}
								);
								// Each pickable gets a random yaw in the range 0 to 360 degrees.
								bufferParallel.SetComponent(
									entityInQueryIndex,
									newEntityPickable,
									new Rotation
									{
										Value = quaternion.Euler(
											0,
											math.radians(rngData.NextFloat(0, 360)),
											0
										)
									}
								);
								bufferParallel.AddComponent(
									entityInQueryIndex,
									newEntityPickable,
									new PickableResourceCustomValue
									{
										count = pickableSpawnOnDestroyData.count,
										isNonResourcePickable = pickableSpawnOnDestroyData.isNonResourcePickable,
										type = pickableSpawnOnDestroyData.type
									}
								);
							}
						}

						// A dead object no longer shows the damaged state.
						if (HasComponent<Damaged>(e))
						{
							bufferParallel.RemoveComponent<Damaged>(entityInQueryIndex, e);
						}
					}
					else if (healthData.currentHealth < maxHealth)
					{
						// Base regeneration runs once its start time, pushed back on each hit by
						// ProcessChangeToObject, has passed; magic regeneration runs until its end
						// time.
						var regenerationStarted =
							HasComponent<Regeneration>(e) &&
							elapsedTime >= GetComponent<Regeneration>(e).regenerationStartTime;
						var isMagicRegeneration = HasComponent<MagicRegeneration>(e) &&
						                          elapsedTime <=
						                          GetComponent<MagicRegeneration>(e).magicRegenerationEndTime;
						if (regenerationStarted || isMagicRegeneration)
						{
							float regenValue = regenerationStarted ? healthBaseData.regenerationValue : 0;
							float magicRegenValue =
								isMagicRegeneration ? GetComponent<MagicRegeneration>(e).regenerationValue : 0;
							// Both rates add and scale by frame time: rates of 2 and 3 per second
							// over 0.5 s add 2.5 health, clamped to the maximum.
							healthData.currentHealth =
								math.clamp(
									healthData.currentHealth + (regenValue + magicRegenValue) * deltaTime,
									0f,
									maxHealth
								);
							// Reaching full health while hovered refreshes the ray state.
							if (healthData.currentHealth >= maxHealth && hovered.HasComponent(e))
							{
								gameStatePool.UpdateGameState(
									entityInQueryIndex,
									bufferParallel,
									GameStateUpdateTaskType.Ray
								);
							}

							gameStatePool.UpdateGameState(
								entityInQueryIndex,
								bufferParallel,
								GameStateUpdateTaskType.Health
							);
						}
					}

					// Health fraction of the effective maximum, shared by the bar and the Damaged
					// check below.
					var healthBarPercentage = healthData.currentHealth / maxHealth;

					if (healthBarReferenceData.HasComponent(e))
					{
						var healthBarReferenceEntity = healthBarReferenceData[e].Bar;
						var bfp = barFillPercentData[healthBarReferenceEntity];
						// The bar is written only when it differs by more than 1%, so 0.503
						// against a shown 0.5 leaves it and skips the health game-state update.
						if (math.abs(healthBarPercentage - bfp.Value) > 0.01f)
						{
							bfp.Value = healthBarPercentage;
							barFillPercentData[healthBarReferenceEntity] = bfp;
							gameStatePool.UpdateGameState(
								entityInQueryIndex,
								bufferParallel,
								GameStateUpdateTaskType.Health
							);
						}
					}

					// The Damaged tag is managed here only when the always-show-damaged-bars
					// option is on.
					if (showDamagedAlways)
					{
						if (healthBarPercentage >= 1 && HasComponent<Damaged>(e))
						{
							bufferParallel.RemoveComponent<Damaged>(entityInQueryIndex, e);
							gameStatePool.UpdateGameState(
								entityInQueryIndex,
								bufferParallel,
								GameStateUpdateTaskType.Health
							);
						}
					}

					// Expired magic regeneration is removed; the regeneration step above has
					// already stopped using it.
					if (HasComponent<MagicRegeneration>(e) &&
					    elapsedTime >= GetComponent<MagicRegeneration>(e).magicRegenerationEndTime)
					{
						bufferParallel.RemoveComponent<MagicRegeneration>(entityInQueryIndex, e);
					}
				}).ScheduleParallel();
			
				SharedNativeContainersUtility.AddReadDependency<GlobalMapFriendlySingleton>(this, Dependency);
				SharedNativeContainersUtility.AddReadDependency<ResearchContainerSingleton>(this, Dependency);
		}

		/// <summary>
		/// Applies all changes aimed at one target per Execute, using the sorted distinct-target
		/// list and the multi-map. It updates health, bar fill, pinata damage totals and
		/// regeneration timing, and may raise one under-attack event per target per run.
		/// </summary>
		[BurstCompile]
		internal struct ProcessChangeToObject : IJobParallelForDefer
		{
			[ReadOnly] public Systems.GameStateSystems.GameStateArchetypesStorage gameStateArchetypesStorage;
			[ReadOnly] public bool showDamagedAlways;
			[ReadOnly] public float underAttackPerAreaEventCooldown;
			[ReadOnly] public float underAttackGlobalAudioCooldown;
			/// <summary>
			/// Parallel writer into the per-area cooldown map; TryAdd fails while an area is
			/// cooling down, which rate-limits events.
			/// </summary>
			public NativeParallelHashMap<int, float>.ParallelWriter underAttackAreaTracker;
			[ReadOnly] public float elapsedTime;
			/// <summary>
			/// Copied from the system so the job maps positions to the same area indices as the
			/// cooldown map.
			/// </summary>
			[ReadOnly] public UnderAttackMapUtility underAttackUtility;
			[ReadOnly] public WorldToScreen worldToScreenUtility;
			[ReadOnly] public SkillsUtility skillUtility;

			/// <summary>
			/// Each target is handled by exactly one index, so writes to these per-entity lookups
			/// never race.
			/// </summary>
			[NativeDisableParallelForRestriction] public ComponentDataFromEntity<EnemyTriggerSpawner> enemyTriggerSpawner;
			[NativeDisableParallelForRestriction] public ComponentDataFromEntity<Health> healthDataFromEntity;
			[NativeDisableParallelForRestriction] public ComponentDataFromEntity<PinataComponent> pinataComponent;
			[ReadOnly] public ComponentDataFromEntity<OilTrapTrigger> oilTrapTrigger;
			[ReadOnly] public ComponentDataFromEntity<BuildingBase> buildingData;
			[ReadOnly] public ComponentDataFromEntity<OilTrapBase> oilTrapBase;
			[ReadOnly] public ComponentDataFromEntity<UnitBase> unitData;
			[ReadOnly] public ComponentDataFromEntity<TownHall> townhallData;
			[ReadOnly] public ComponentDataFromEntity<TownHallAlternative> townhallAlternativeData;
			[ReadOnly] public ComponentDataFromEntity<Translation> translationData;
			[ReadOnly] public ComponentDataFromEntity<Damaged> damagedData;
			[ReadOnly] public ComponentDataFromEntity<SpikeTrapBase> spikeTrapBase;
			[ReadOnly] public ComponentDataFromEntity<MineTrapBase> mineTrapBase;
			[ReadOnly] public ComponentDataFromEntity<Enemy> enemyData;
			[ReadOnly] public ComponentDataFromEntity<Caravan> caravanData;
			/// <summary>
			/// Distinct targets, one per job index.
			/// </summary>
			[ReadOnly] public NativeArray<Entity> changeRequestsDeferred;
			/// <summary>
			/// All changes queued for each target this update.
			/// </summary>
			[ReadOnly] public NativeParallelMultiHashMap<Entity, DamageMetadata> changeCollectorMap;
			[NativeDisableParallelForRestriction] public ComponentDataFromEntity<BarFillPercent> barFillPercentData;
			[NativeDisableParallelForRestriction] public ComponentDataFromEntity<Regeneration> regenerationFromEntity;
			[ReadOnly] public ComponentDataFromEntity<HealthBase> healthBaseDataFromEntity;
			[ReadOnly] public ComponentDataFromEntity<ResearchAffectedData> ResearchAffectedData;
			[ReadOnly] public ComponentDataFromEntity<ResearchHealthAffectData> ResearchHealthAffectData;
			[ReadOnly] public ComponentDataFromEntity<HealthBarReference> healthBarReferenceData;
			[ReadOnly] public ComponentDataFromEntity<Hovered> hovered;
			public EntityCommandBuffer.ParallelWriter buffer;
			[ReadOnly] public ComponentDataFromEntity<CurrentDisasterSingleton> currentDisasterSingletonDataRO;
			/// <summary>
			/// Entity.Null when no disaster is active; the disaster lookup is read only when it is
			/// set.
			/// </summary>
			[ReadOnly] public Entity currentDisasterSingletonEntity;

			[ReadOnly] public float3 screenOffsetForIndicators;
			[ReadOnly] public float minCameraZoomForIndicators;
			[ReadOnly] public float underAttackRepairDelay;
			/// <summary>
			/// Negated camera z, so a larger value means the camera is farther out.
			/// </summary>
			[ReadOnly] public float currentCameraZoom;
			/// <summary>
			/// Pinata damage needed per reputation step.
			/// </summary>
			[ReadOnly] public int damageAmountForReputation;
			[ReadOnly] public int reputationAmountForDamage;
			[ReadOnly] public bool oilTrapsResearched;

			public void Execute(int index)
			{
				var changeRequestEntity = changeRequestsDeferred[index];
				var changeRequestValues = changeCollectorMap.GetValuesForKey(changeRequestEntity);
				var damaged = false;
				var showDestruction = false;
				var position = float3.zero;
				var inAttackAreaIndex = -1;
				// Enemies get no position or under-attack event; their position stays zero and
				// area index -1.
				if (translationData.HasComponent(changeRequestEntity) &&
				    !enemyData.HasComponent(changeRequestEntity))
				{
					position = translationData[changeRequestEntity].Value;
					var pos = position.ConvertWorldToScreenCoordinates(worldToScreenUtility);

					inAttackAreaIndex = underAttackUtility.GetCellIndex(position.xz);
					var screenSize = new float2(
						worldToScreenUtility.PixelWidth,
						worldToScreenUtility.PixelHeight
					);
					// Half the horizontal margin left by a centred box whose height spans the
					// screen between the top and bottom offsets and whose width is that height
					// times the z factor. For 1920 x 1080 with offsets 0.1 and 0.1 and factor 1.5
					// the box is 864 high and 1296 wide, so the margin is 312.
					var distanceX = (screenSize.x - screenOffsetForIndicators.z *
						(1f - screenOffsetForIndicators.x - screenOffsetForIndicators.y)
						* screenSize.y) / 2f;
					// Spike and mine traps never raise under-attack events.
					if (!mineTrapBase.HasComponent(changeRequestEntity) &&
						!spikeTrapBase.HasComponent(changeRequestEntity))
					{
						// An event is wanted when the camera is zoomed out past the threshold or
						// the target falls outside the centred box on screen.
						if (currentCameraZoom > minCameraZoomForIndicators ||
						    pos.y > (1f - screenOffsetForIndicators.x) * screenSize.y ||
						    pos.y < screenSize.y * screenOffsetForIndicators.y ||
						    pos.x > screenSize.x - distanceX || pos.x < distanceX)
						{
							showDestruction = true;
						}
					}
				}

				if (healthDataFromEntity.HasComponent(changeRequestEntity))
				{
					var healthData = healthDataFromEntity[changeRequestEntity];
					var needAddOilTrapTrigger = false;
					var needAddEnemyTriggerSpawn = false;
					while (changeRequestValues.MoveNext())
					{
						// Negative values are damage, positive values heal.
						if (changeRequestValues.Current.Value < 0) //damaged
						{
							damaged = true;
							// Needs no suppress-warning flag on this change, an eligible target,
							// and a free area; TryAdd also starts that area's cooldown.
							if (!UtilityMethods.HasFlag(
								    (byte)changeRequestValues.Current.AdditionalData,
								    (byte)HealthRequestFlags.RsnNoWarning
							    )
							    &&
							    showDestruction && underAttackAreaTracker.TryAdd(
								                        inAttackAreaIndex,
								                        underAttackPerAreaEventCooldown
							                        ))
							{
								// Cleared so further hits on the same target in this run raise no
								// second event.
								showDestruction = false;
								var isBuilding = buildingData.HasComponent(changeRequestEntity);
								var eventEntity = buffer.CreateEntity(index);
								// Walls, towers and gates do not count as civilian buildings; any
								// non-building that is not a unit or caravan does.
								var underAttackMessageData = new UnderAttackEventMessage
								{
									WorldPos = position.xz,
									IsBuilding = isBuilding,
									IsCivilian = (isBuilding &&
												buildingData[changeRequestEntity].value.Value.type != Utility.EnumsStorage.BuildingType.Wall &&
												buildingData[changeRequestEntity].value.Value.type != Utility.EnumsStorage.BuildingType.Tower &&
												buildingData[changeRequestEntity].value.Value.type != Utility.EnumsStorage.BuildingType.BigTower &&
												buildingData[changeRequestEntity].value.Value.type != Utility.EnumsStorage.BuildingType.SmallTower &&
												buildingData[changeRequestEntity].value.Value.type != Utility.EnumsStorage.BuildingType.Gate) ||
												(!isBuilding &&
												!unitData.HasComponent(changeRequestEntity) &&
												!caravanData.HasComponent(changeRequestEntity)),
									IsTownhall = townhallData.HasComponent(changeRequestEntity) &&
												!townhallAlternativeData.HasComponent(changeRequestEntity),
									IsWall = isBuilding &&
											buildingData[changeRequestEntity].value.Value.type ==
											Utility.EnumsStorage.BuildingType.Wall
								};
								buffer.AddComponent(index, eventEntity, underAttackMessageData);
							}

							// Every hit pushes the end of the under-attack period, which delays
							// auto-repair in the health-check job.
							healthData.underAttackTimerEnd = elapsedTime + underAttackRepairDelay;
							// The oil trap fires once per run, only if researched, not already
							// triggered and off cooldown.
							if (oilTrapsResearched &&
							    !needAddOilTrapTrigger &&
							    oilTrapBase.HasComponent(changeRequestEntity) &&
							    !oilTrapTrigger.HasComponent(changeRequestEntity) &&
							    oilTrapBase[changeRequestEntity].cooldownEndTime < elapsedTime)
							{
								needAddOilTrapTrigger = true;
								buffer.AddComponent<OilTrapTrigger>(index, changeRequestEntity);
							}

							// Only the first damage enumerated for this target sets the spawner's
							// trigger point.
							if (!needAddEnemyTriggerSpawn &&
							    enemyTriggerSpawner.HasComponent(changeRequestEntity))
							{
								needAddEnemyTriggerSpawn = true;
								var enemyTriggerSpawnerData = enemyTriggerSpawner[changeRequestEntity];
								enemyTriggerSpawnerData.triggerPoint = changeRequestValues.Current.DamageSourcePosition;
								enemyTriggerSpawner[changeRequestEntity] = enemyTriggerSpawnerData;
							}
						}
						
						// Heals and damage both add, and no clamp is applied here; the
						// health-check job clamps to the maximum and handles zero.
						healthData.currentHealth += changeRequestValues.Current.Value;
						
					}

					// Written once after all changes are summed.
					healthDataFromEntity[changeRequestEntity] = healthData;
					gameStateArchetypesStorage.UpdateGameState(
						index,
						buffer,
						GameStateUpdateTaskType.Health
					);
					gameStateArchetypesStorage.UpdateGameState(
						index,
						buffer,
						GameStateUpdateTaskType.GlobalRepair
					);
					if (hovered.HasComponent(changeRequestEntity))
					{
						gameStateArchetypesStorage.UpdateGameState(
							index,
							buffer,
							GameStateUpdateTaskType.Ray
						);
					}

					if (healthBarReferenceData.HasComponent(changeRequestEntity))
					{
						var healthBarEntity = healthBarReferenceData[changeRequestEntity].Bar;
						var bfp = barFillPercentData[healthBarEntity];
						// Same max-health derivation as the health-check job: research override,
						// then multiplier.
						var baseData = healthBaseDataFromEntity[changeRequestEntity];
						var maxHealth = baseData.value.Value.maxHealth;

						if (ResearchAffectedData.HasComponent(changeRequestEntity))
						{
							var affect = ResearchAffectedData[changeRequestEntity].affect;
							if (ResearchHealthAffectData.HasComponent(affect))
							{
								maxHealth = ResearchHealthAffectData[affect].value.maxHealth;
							}
						}

						maxHealth *= baseData.GetMaxHealthMultiplier();

						// Clamped first, so overkill shows an empty bar rather than a negative
						// fill.
						bfp.Value = math.clamp(healthData.currentHealth, 0, maxHealth) / maxHealth;
						barFillPercentData[healthBarEntity] = bfp;
						if (showDamagedAlways)
						{
							// Spike traps never get the Damaged tag from here.
							if (bfp.Value < 1 && !damagedData.HasComponent(changeRequestEntity) &&
							    !spikeTrapBase.HasComponent(changeRequestEntity))
							{
								buffer.AddComponent<Damaged>(index, changeRequestEntity);
							}
							else if (bfp.Value >= 1 && damagedData.HasComponent(changeRequestEntity))
							{
								buffer.RemoveComponent<Damaged>(index, changeRequestEntity);
							}
						}
					}
				}

				if (pinataComponent.HasComponent(changeRequestEntity))
				{
					var changed = false;
					var pinataComponentTmp = pinataComponent[changeRequestEntity];
					var savedDamageAmount = pinataComponentTmp.gatheredDamageAmount;
					// The health loop above has run the values' enumerator to its end.
					changeRequestValues = changeCollectorMap.GetValuesForKey(changeRequestEntity);
					while (changeRequestValues.MoveNext())
					{
						if (changeRequestValues.Current.Value >= 0)
						{
							continue;
						}

						// Only damage counts toward the pinata total, as a positive amount.
						pinataComponentTmp.gatheredDamageAmount += math.abs(changeRequestValues.Current.Value);
						changed = true;
					}

					if (currentDisasterSingletonEntity != Entity.Null
					    && currentDisasterSingletonDataRO[currentDisasterSingletonEntity].type == DisasterType.SarangaRituals
					    && translationData.HasComponent(changeRequestEntity))
					{
						// Reputation is granted per whole step crossed. With 100 damage per step,
						// a total going from 250 to 430 crosses from 2 to 4 steps, and at 5
						// reputation per step it grants 10.
						var previousReputationAmount = (int)math.floor(savedDamageAmount / damageAmountForReputation);
						var gainedReputationAmount = (int)math.floor(pinataComponentTmp.gatheredDamageAmount / damageAmountForReputation) - previousReputationAmount;
						if (gainedReputationAmount > 0)
						{
							var totalReputationGain = reputationAmountForDamage * gainedReputationAmount;
							buffer.AddComponent(index, buffer.CreateEntity(index), new PickableViewEvent(
									translationData[changeRequestEntity].Value.xz,
									totalReputationGain,
									PickableResourceType.SarangaPoints)
							);
							buffer.AddComponent(index, buffer.CreateEntity(index), new MissionPickableEvent
							{
								count = totalReputationGain
							});
						}
					}

					// The pinata is written back only if damage was added.
					if (changed)
					{
						pinataComponent[changeRequestEntity] = pinataComponentTmp;
					}
				}

				// Any damage this run restarts the regeneration delay: at elapsed time 100 with an
				// offset of 5, regeneration resumes at 105.
				if (regenerationFromEntity.HasComponent(changeRequestEntity) & damaged)
				{
					var regenStartOffset = healthBaseDataFromEntity[changeRequestEntity].value.Value.regenerationStartOffset;
					if (ResearchAffectedData.HasComponent(changeRequestEntity))
					{
						var researchEntity = ResearchAffectedData[changeRequestEntity].affect;
						if (ResearchHealthAffectData.HasComponent(researchEntity))
						{
							regenStartOffset = ResearchHealthAffectData[researchEntity].value.regenerationStartOffset;
						}
					}
					var regeneration = regenerationFromEntity[changeRequestEntity];
					regeneration.regenerationStartTime = elapsedTime +  regenStartOffset;
					regenerationFromEntity[changeRequestEntity] = regeneration;
				}
			}
		}
		
		

#region Структуры

		/// <summary>
		/// One health change aimed at a target, stored under that target in the collector map.
		/// </summary>
		internal struct DamageMetadata
		{
			public int2 DamageSourcePosition;
			/// <summary>
			/// Negative for damage, positive for healing; added directly to current health.
			/// </summary>
			public float Value;
			/// <summary>
			/// Flags checked per change, such as suppressing the under-attack warning.
			/// </summary>
			public HealthRequestFlags AdditionalData;
		}

#endregion
	}
}
