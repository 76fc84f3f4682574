/*
 * Finishes loading a mission. It rebuilds the ECS singletons from saved data (resources, ticks,
 * tutorial, camera slots, disasters and achievements) and rasterizes navigation obstacles into the
 * friendly and enemy global maps in batches over repeated calls. It then hands RunGame to the
 * loading bar, which destroys the loader's singletons and queues the game scene loads.
 * GameObstaclesProcessing keeps its snapshot arrays and a processed-obstacle counter in fields
 * between calls, and it sets the load state to Finished only after the last batch and the
 * region-link build. PrepareSystems and PrepareShaderState switch systems and a shader keyword on
 * the current mission faction.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Attributes;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Door407.Integrations.Runtime;
using FMODUnity;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using Systems.GameStateSystems;
using UI;
using Unity.Burst;
using Unity.Burst.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Collections.NotBurstCompatible;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Services.Analytics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;
using Utility;
using Utility.NativeContainers;
using static ScriptableObjectDefinitions.Structs.GameConstants;
using Utility.EnumsStorage;

namespace Systems
{
	public partial class GameWorldLoaderSystem : SystemBase
	{
		/// <summary>
		/// Creates the achievements singleton only when the store integration is enabled and the
		/// save carries achievement data; otherwise no entity is created at all.
		/// </summary>
		private void LoadAchievements()
		{
			if (StoreAPI.IntegrationEnabledInProject == false ||
				_loadData.LoadedData.achievementsSaveData == null)
			{
				return;
			}

			// The trained-unit list is allocated with a fixed capacity of 15, and AddNoResize
			// never grows it, so the saved trainedUnitTypes array must hold at most 15 entries.
			var achievements = EntityManager.CreateEntity(typeof(AchievementsDataSingleton));
			AchievementsDataSingleton achievementsData =
				new AchievementsDataSingleton
				{
					gatheredGold = _loadData.LoadedData.achievementsSaveData.gatheredGold,
					lastGold = _loadData.LoadedData.achievementsSaveData.lastGold,
					siegeMachineWasTrained = _loadData.LoadedData.achievementsSaveData.siegeMachineWasTrained,
					portsDestroyed = _loadData.LoadedData.achievementsSaveData.portsDestroyed,
					marketPartsDestroyed = _loadData.LoadedData.achievementsSaveData.marketPartsDestroyed,
					trainedUnitTypesUnsafe =
						new UnsafeList<int>(15,
							Allocator.Persistent, NativeArrayOptions.UninitializedMemory),
				};

			if (_loadData.LoadedData.achievementsSaveData.trainedUnitTypes != null)
			{
				for (int i = 0; i < _loadData.LoadedData.achievementsSaveData.trainedUnitTypes.Length; i++)
				{
					achievementsData.trainedUnitTypesUnsafe.AddNoResize(_loadData.LoadedData.achievementsSaveData
						.trainedUnitTypes[i]);
				}
			}

			// Written only after the loop, because the component holds the UnsafeList struct by
			// value; storing it before the adds would keep a length of zero.
			EntityManager.SetComponentData(achievements, achievementsData);
		}

		/// <summary>
		/// Each singleton entity is created first and then filled through its cached query, because
		/// SetSingleton needs exactly one matching entity to exist. Several values are converted
		/// here according to saveVersion.
		/// </summary>
		private void LoadInitializeSingletons(
			ref GlobalMap result,
			ref GlobalMap enemyResult)
		{
			// The shared cache containers are sized from the friendly map's real playable size and
			// cell size, so the friendly map passed in must already be built.
			SharedContainersSystem.InitializeCacheSharedContainers(this,
				result.PlayableMapRealSize,
				result.CellSize,
				1,
				_currentSettings.globalSettings.data.armyMoveSettings.formationFactor);

			int saveVersion = _loadData.LoadedData.saveVersion;

			// Session Time
			EntityManager.CreateEntity(ComponentType.ReadWrite<CurrentSessionTimeSingleton>());
			// Saves that recorded no unscaled time reuse the scaled value. For example,
			// elapsedTime 3600 with elapsedTimeUnscaled 0 leaves both at 3600.
			if (_loadData.LoadedData.sessionTime.elapsedTimeUnscaled == 0)
			{
				_loadData.LoadedData.sessionTime.elapsedTimeUnscaled =
					_loadData.LoadedData.sessionTime.elapsedTime;
			}

			__query_1.SetSingleton(_loadData.LoadedData.sessionTime);

			// Tick of Population
			EntityManager.CreateEntity(ComponentType.ReadWrite<PopulationTickSingleton>());
			__query_2.SetSingleton(_loadData.LoadedData.populationTick);

			// Tick of Food Consuming
			EntityManager.CreateEntity(ComponentType.ReadWrite<FoodConsumingTickSingleton>());
			__query_3.SetSingleton(_loadData.LoadedData.foodConsumingTick);

			//Custom Resource
			EntityManager.CreateEntity(ComponentType.ReadWrite<CustomResourceSingleton>());
			__query_10.SetSingleton(_loadData.LoadedData.customResource);

			// Create resources and read saved data if this is save game
			EntityManager.CreateEntity(ComponentType.ReadWrite<CurrentFood>());

			// Saves older than version 4 stored each resource as a single value, which is wrapped
			// into CurrentResources(value, 0, 0). For example, a saved food value of 250 becomes
			// CurrentResources(250, 0, 0). Version 4 and later restore the full struct. The same
			// rule is repeated for money, wood, stone, iron and souls.
			if (saveVersion < 4)
			{
				__query_4.SetSingleton(
					new CurrentFood
					{
						valueContainer = new CurrentResources(_loadData.LoadedData.currentFood.value, 0, 0),
					});
			}
			else
			{
				__query_4.SetSingleton(_loadData.LoadedData.currentFood);
			}

			EntityManager.CreateEntity(ComponentType.ReadWrite<CurrentMoney>());

			if (saveVersion < 4)
			{
				__query_5.SetSingleton(
					new CurrentMoney
					{
						valueContainer = new CurrentResources(_loadData.LoadedData.currentMoney.value, 0, 0),
					});
			}
			else
			{
				__query_5.SetSingleton(_loadData.LoadedData.currentMoney);
			}

			EntityManager.CreateEntity(ComponentType.ReadWrite<CurrentWood>());

			if (saveVersion < 4)
			{
				__query_6.SetSingleton(
					new CurrentWood
					{
						valueContainer = new CurrentResources(_loadData.LoadedData.currentWood.value, 0, 0),
					});
			}
			else
			{
				__query_6.SetSingleton(_loadData.LoadedData.currentWood);
			}

			EntityManager.CreateEntity(ComponentType.ReadWrite<CurrentStone>());

			if (saveVersion < 4)
			{
				__query_7.SetSingleton(
					new CurrentStone
					{
						valueContainer = new CurrentResources(_loadData.LoadedData.currentStone.value, 0, 0),
					});
			}
			else
			{
				__query_7.SetSingleton(_loadData.LoadedData.currentStone);
			}

			EntityManager.CreateEntity(ComponentType.ReadWrite<CurrentIron>());

			if (saveVersion < 4)
			{
				__query_8.SetSingleton(
					new CurrentIron
					{
						valueContainer = new CurrentResources(_loadData.LoadedData.currentIron.value, 0, 0),
					});
			}
			else
			{
				__query_8.SetSingleton(_loadData.LoadedData.currentIron);
			}

			EntityManager.CreateEntity(ComponentType.ReadWrite<CurrentSouls>());

			if (saveVersion < 4)
			{
				__query_9.SetSingleton(
					new CurrentSouls
					{
						valueContainer = new CurrentResources(_loadData.LoadedData.currentSouls.value, 0, 0),
					});
			}
			else
			{
				__query_9.SetSingleton(_loadData.LoadedData.currentSouls);
			}

			// Bones and spirit have no version branch and are restored as saved.
			EntityManager.CreateEntity(ComponentType.ReadWrite<CurrentBones>());
			__query_11.SetSingleton(_loadData.LoadedData.currentBones);

			EntityManager.CreateEntity(ComponentType.ReadWrite<CurrentSpirit>());
			__query_12.SetSingleton(_loadData.LoadedData.currentSpirit);

			// The pattern is false both for a null array and for an empty one. Each saved day stat
			// is appended to the ResourceStatSingleton container, which must already exist or
			// GetSingleton throws.
			if (_loadData.LoadedData.resourceStat is { Length: > 0 })
			{
				var config = GetSingleton<ResourceStatSingleton>().Container.DayStats;
				for (int i = 0; i < _loadData.LoadedData.resourceStat.Length; i++)
				{
					config.Add(ref _loadData.LoadedData.resourceStat[i]);
				}
			}

			if (_loadData.LoadedData.tutorial != null)
			{
				EntityManager.CreateEntity(ComponentType.ReadWrite<Tutorial>());
				var tutorial = _loadData.LoadedData.tutorial.Value;
				tutorial.InitialStep = true; // it can not be crafted on load, that's why we need to set it here
				__query_17.SetSingleton(tutorial);
			}

			EntityManager.CreateEntity(ComponentType.ReadWrite<KilledEnemiesCounterSingleton>());
			__query_18.SetSingleton(_loadData.LoadedData.deathCounter);
			EntityManager.CreateEntity(ComponentType.ReadWrite<GlobalRepairSingleton>());
			__query_19.SetSingleton(_loadData.LoadedData.globalRepairSingleton);

			// Both maps are published as shared containers here; GameObstaclesProcessing later
			// fetches them by the same singleton types.
			SharedNativeContainersUtility.CreateSharedContainer<GlobalMap, GlobalMapFriendlySingleton>(EntityManager, result);
			SharedNativeContainersUtility.CreateSharedContainer<GlobalMap, GlobalMapEnemySingleton>(EntityManager, enemyResult);

			PermanentModifiersSingleton.Initialize(this, _currentSettings);
			// For research, formation and mana, Instantiate runs before LoadGameInitialize, so the
			// loaded state is applied to a container that already exists.
			ResearchContainerSingleton.Instantiate(this, _prefabsMap, _currentSettings);
			ResearchContainerSingleton.LoadGameInitialize(this,
				_prefabsMap,
				_currentSettings,
				ref _loadData);

			FormationEnvironmentSingleton.Instantiate(this, _currentSettings);
			FormationEnvironmentSingleton.LoadGameInitialize(this,
				_loadData.LoadedData.formationSaveData,
				_prefabsMap,
				_currentSettings);

			ManaCounterSingleton.Instantiate(this, _prefabsMap);
			ManaCounterSingleton.LoadGameInitialize(this, ref _loadData);

			EntityManager.CreateEntity(typeof(ConstructionQueueBuffer));
			EntityManager.CreateEntity(typeof(WorkersDistributionPriority));

			// The formation direction arrow is spawned from the prefab map and given the arrow
			// data and two view color components.
			Entity cameraDirectionArrow =
				EntityManager.Instantiate(_prefabsMap[_currentSettings.globalSettings.data.formationDirectionArrow]);
			EntityManager.AddComponent<FormationArrowData>(cameraDirectionArrow);
			EntityManager.AddComponent<FormationViewMainColor>(cameraDirectionArrow);
			EntityManager.AddComponent<FormationViewBackColor>(cameraDirectionArrow);

			World.GetExistingSystem<GameStateUpdateHandler>().StartInitState();

			// Saves before version 3 carry delivered-resource data, while version 3 and later
			// carry resource statistics; only the matching one is applied.
			if (saveVersion < 3)
			{
				_loadData.LoadedData.resourcesDeliveredSaveData.ToState();
			}
			else
			{
				_loadData.LoadedData.resourcesStatisticSaveData.ToState();
			}

			Entity camera = EntityManager.CreateEntity(typeof(CameraSingleton));
			var cameraSlots = EntityManager.AddBuffer<CameraSlot>(camera);
			// A missing or empty slot array gives four uninitialized camera slots. Otherwise the
			// saved slots are copied as they are, whatever their count.
			if (_loadData.LoadedData.cameraSlots == null || _loadData.LoadedData.cameraSlots.Length == 0)
			{
				cameraSlots.Add(new CameraSlot { isInitialized = false });
				cameraSlots.Add(new CameraSlot { isInitialized = false });
				cameraSlots.Add(new CameraSlot { isInitialized = false });
				cameraSlots.Add(new CameraSlot { isInitialized = false });
			}
			else
			{
				cameraSlots.CopyFrom(_loadData.LoadedData.cameraSlots);
			}

			World.GetExistingSystem<CaravanSystem>().LoadWaypoints(_loadData.LoadedData.genericWaypoints);
			// The disasters config is loaded before the checks below, because each disaster
			// singleton depends on GameState.DisastersConfig being created.
			World.GetExistingSystem<DisastersSystem>().Load(_loadData.LoadedData.disastersConfigSaveData);

			// Each disaster singleton is created only when the config exists, the save is version
			// 7 or later, and that particular saved value is present; the three checks are
			// independent.
			if (GameState.DisastersConfig.IsCreated && saveVersion >= 7 &&
				_loadData.LoadedData.currentDisasterSaveData != null)
			{
				var currentDisasterSingleton = EntityManager.CreateEntity(typeof(CurrentDisasterSingleton));
				EntityManager.SetComponentData(currentDisasterSingleton,
					_loadData.LoadedData.currentDisasterSaveData.Value);
			}

			if (GameState.DisastersConfig.IsCreated && saveVersion >= 7 &&
				_loadData.LoadedData.startDisasterSaveData != null)
			{
				var startDisasterSingleton = EntityManager.CreateEntity(typeof(StartDisasterSingleton));
				EntityManager.SetComponentData(startDisasterSingleton,
					_loadData.LoadedData.startDisasterSaveData.Value);
			}

			if (GameState.DisastersConfig.IsCreated && saveVersion >= 7 &&
				_loadData.LoadedData.endDisasterSaveData != null)
			{
				var endDisasterSingleton = EntityManager.CreateEntity(typeof(EndDisasterSingleton));
				EntityManager.SetComponentData(endDisasterSingleton,
					_loadData.LoadedData.endDisasterSaveData.Value);
			}
		}

		/// <summary>
		/// Called repeatedly while loading. Each call rasterizes one batch of obstacles into both
		/// maps and the nav obstacle cache, and the call after the last batch frees the arrays and
		/// finalizes the maps. All jobs are completed first so the maps and component data are not
		/// read or written while jobs still use them.
		/// </summary>
		private void GameObstaclesProcessing()
		{
			EntityManager.CompleteAllJobs();

			var gridMapFriendlyQuery = GetEntityQuery(typeof(GlobalMapFriendlySingleton));

			// Without a friendly map singleton there is nothing to rasterize, and loading is
			// marked finished at once.
			if (gridMapFriendlyQuery.IsEmpty == false)
			{
				GlobalMap mapFriendly = SharedNativeContainersUtility
					.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(this);
				GlobalMap mapEnemy = SharedNativeContainersUtility
					.GetContainer<GlobalMap, GlobalMapEnemySingleton>(this);
				NavObstacleCacheSingleton navObstacleCacheSingleton = GetSingleton<NavObstacleCacheSingleton>();
				NavObstacleCacheContainer navObstacleCacheContainer =
					navObstacleCacheSingleton.Container;
				// On the first call, the obstacles, their matrices and their entities are
				// snapshotted from one query into persistent arrays, so index i refers to the same
				// obstacle in all three.
				if (!_obstacles.IsCreated)
				{
					var query = GetEntityQuery(typeof(NavigationObstacleBase), typeof(LocalToWorld));
					_obstacles = query.ToComponentDataArray<NavigationObstacleBase>(Allocator.Persistent);
					_matrices = query.ToComponentDataArray<LocalToWorld>(Allocator.Persistent);
					_entities = query.ToEntityArray(Allocator.Persistent);
					// The cache capacity is the entity count rounded up to a power of two; for
					// example, 300 obstacles give 512.
					navObstacleCacheSingleton.capacity = math.ceilpow2(_entities.Length);
					// resize the navigation obstacle cache ecs collection for near 2x grow explosion
					navObstacleCacheContainer.Cache.Resize(navObstacleCacheSingleton.capacity);
					navObstacleCacheContainer.MultiBoundLayout.Resize(navObstacleCacheSingleton.capacity);
				}

				if (_totalProcessedObstacles < _obstacles.Length)
				{
					// Takes the remaining count, capped at ProcessObstaclesPerStep. With 1000
					// obstacles and a step of 200, successive calls handle 0–199, 200–399 and so
					// on, and the sixth call takes the else branch.
					int toProcess =
						math.clamp(_obstacles.Length - _totalProcessedObstacles, 0,
							ProcessObstaclesPerStep);

					var parents = GetComponentDataFromEntity<Parent>(true);
					var enemies = GetComponentDataFromEntity<Enemy>(true);
					var decos = GetComponentDataFromEntity<Decoration>(true);
					var gates = GetComponentDataFromEntity<GateState>(true);
					var gateLeafs = GetComponentDataFromEntity<GateLeafReference>(true);
					NativeSlice<NavigationObstacleBase> activeObstaclesSlice =
						_obstacles.Slice(_totalProcessedObstacles, toProcess);
					NativeSlice<LocalToWorld> activeMatricesSlice =
						_matrices.Slice(_totalProcessedObstacles, toProcess);
					NativeSlice<Entity> activeEntitiesSlice = _entities.Slice(_totalProcessedObstacles, toProcess);
					mapFriendly.RasterizeObstacleBlockCellsToMapParallel
					(activeObstaclesSlice, activeMatricesSlice, activeEntitiesSlice,
						parents, gates, enemies, decos, gateLeafs, EntityManager, false);

					// The lookups are fetched again before the enemy-map pass. The final true
					// argument marks this pass as the enemy map, while the friendly pass above
					// used false.
					parents = GetComponentDataFromEntity<Parent>(true);
					enemies = GetComponentDataFromEntity<Enemy>(true);
					gates = GetComponentDataFromEntity<GateState>(true);
					decos = GetComponentDataFromEntity<Decoration>(true);
					gateLeafs = GetComponentDataFromEntity<GateLeafReference>(true);
					mapEnemy.RasterizeObstacleBlockCellsToMapParallel
					(activeObstaclesSlice, activeMatricesSlice, activeEntitiesSlice,
						parents, gates, enemies, decos, gateLeafs, EntityManager, true);

					// Structural changes requested while caching the batch are recorded in the
					// command buffer, then played back and freed within this call.
					EntityCommandBuffer cmdbuff = new EntityCommandBuffer(Allocator.TempJob);

					SpaceCacheSystem.CacheNavObstacleOnLoad
					(this, activeEntitiesSlice, activeMatricesSlice, activeObstaclesSlice, enemies, parents,
						cmdbuff.AsParallelWriter());

					cmdbuff.Playback(EntityManager);
					cmdbuff.Dispose();

					_totalProcessedObstacles += toProcess;
				}
				else
				{
					// Reached once every obstacle has been processed. The counter is reset so a
					// later load starts from zero.
					_totalProcessedObstacles = 0;

					if (!_obstacles.IsCreated)
					{
						return;
					}

					_obstacles.Dispose();
					_matrices.Dispose();
					_entities.Dispose();

					// Region links are built only now, after every obstacle batch has been written
					// into both maps.
					mapFriendly.BuildInitialRegionsLinksAreas();

					mapEnemy.BuildInitialRegionsLinksAreas();

					_worldLoadState = WorldLoadState.Finished;
				}
			}
			else
			{
				_worldLoadState = WorldLoadState.Finished;
			}
		}

		/// <summary>
		/// Returns true when there are no cutscene handles or every handle has succeeded. Any
		/// pending or failed handle keeps it false. The loop visits all handles so each failure is
		/// logged on every call.
		/// </summary>
		private bool ProcessCutscenesLoad()
		{
			if (_cutScenesHandles.Count == 0) return true;

			bool result = true;
			for (int i = 0; i < _cutScenesHandles.Count; i++)
			{
				var status = _cutScenesHandles[i].Status;
				if (status == AsyncOperationStatus.Failed)
				{
					DNOLogger.Log("Failed to load cutscene");
				}

				if (status != AsyncOperationStatus.Succeeded)
				{
					result = false;
				}
			}

			return result;
		}

		/// <summary>
		/// Shows full progress and passes RunGame to the loading bar as the callback for its start
		/// text.
		/// </summary>
		private void WorldLoadingFinished()
		{
			LoadingProgressBar.ChangeProgress(1f);
			LoadingProgressBar.ShowStartText(RunGame);
		}

		/// <summary>
		/// On the first call, every world system is scanned by reflection for
		/// FactionSystemAttribute (inherited attributes included). Only the systems whose faction
		/// matches the mission are enabled, and each attributed system is cached with its faction.
		/// Later calls reuse the cache instead of reflecting again. Systems without the attribute
		/// are left untouched.
		/// </summary>
		private void PrepareSystems()
		{
			var faction = GetSingleton<CurrentSettingsSingleton>().missionConfiguration.faction;
			if (_cachedFactionSystems == null)
			{
				_cachedFactionSystems = new();
				foreach (var system in World.Systems)
				{
					var attr = system.GetType().GetCustomAttribute<FactionSystemAttribute>(true);
					if (attr != null)
					{
						system.Enabled = attr.Faction == faction;
						_cachedFactionSystems.Add(system, attr.Faction);
					}
				}
			}
			else
			{
				foreach (var kv in _cachedFactionSystems)
				{
					kv.Key.Enabled = kv.Value == faction;
				}
			}
		}

		/// <summary>
		/// The faction keyword is enabled only for the Undead faction and disabled for every other
		/// faction.
		/// </summary>
		private void PrepareShaderState()
		{
			var faction =
				GetSingleton<CurrentSettingsSingleton>().missionConfiguration.faction ==
				MissionConfiguration.GameFaction.Undead;
			Shader.SetKeyword(ref _factionKeyword, faction);
		}

		/// <summary>
		/// Method that launches the game after loading is completed
		/// </summary>
		private void RunGame()
		{
			// Remove load system
			if (HasSingleton<LoadData>())
			{
				// The LoadData and RestartData singletons are removed only if present. The third
				// query's singleton is destroyed unconditionally, so exactly one such entity must
				// exist or GetSingletonEntity throws.
				EntityManager.DestroyEntity(__query_20.GetSingletonEntity());
			}

			if (HasSingleton<RestartData>())
			{
				EntityManager.DestroyEntity(__query_21.GetSingletonEntity());
			}

			EntityManager.DestroyEntity(__query_22.GetSingletonEntity());

			// Load game scene
			Entity entity = EntityManager.CreateEntity(typeof(LoadSceneData));
			// The game scene is requested in Single mode, and the cutscene and level scenes are
			// requested as Additive, to be loaded on top of it.
			EntityManager.SetComponentData(entity, new LoadSceneData
			{
				sceneIndex = (int)SceneList.Game, sceneLoadMode = LoadSceneMode.Single,
			});

			// Load cutscene scenes
			if (_currentSettings.missionDifficultyConfiguration.HasCutScenes)
			{
				entity = EntityManager.CreateEntity(typeof(Components.RawComponents.LoadSceneData));
				EntityManager.SetComponentData(entity, new Components.RawComponents.LoadSceneData
				{
					sceneIndex = (int)SceneList.CutScenes, sceneLoadMode = LoadSceneMode.Additive,
				});
			}

			// Undead missions load MissionLevel2; every other faction loads MissionLevel.
			int levelSceneIndex =
				GetSingleton<CurrentSettingsSingleton>().missionConfiguration.faction ==
				MissionConfiguration.GameFaction.Undead
					? (int)SceneList.MissionLevel2
					: (int)SceneList.MissionLevel;

			entity = EntityManager.CreateEntity(typeof(LoadSceneData));
			EntityManager.SetComponentData(entity, new LoadSceneData
			{
				sceneIndex = levelSceneIndex, sceneLoadMode = LoadSceneMode.Additive,
			});

			// Settings are re-read from the singleton so the analytics event and the log use
			// current values. New games report mission_start, and loaded saves report
			// mission_load.
			_currentSettings = GetSingleton<CurrentSettingsSingleton>();
			string analyticsEvent = _currentSettings.isNewGame ? "mission_start" : "mission_load";
			AnalyticsService.Instance.CustomData(analyticsEvent,
				new Dictionary<string, object>
				{
					{ "mission_id", _currentSettings.missionConfiguration.missionId },
					{ "difficulty_id", _currentSettings.difficultyIndex }
				}
			);

			DNOLogger.Log(
				$"Started: {_currentSettings.missionConfiguration.missionId}, Mission Type: {_currentSettings.missionConfiguration.type}, Is New Game: {_currentSettings.isNewGame}");
		}

		/// <summary>
		/// Sets required data for the further systems work after loading was complete
		/// </summary>
		private unsafe void SetGlobalShaderProperties()
		{
			// Both build offsets are set to -1 when the mission loads.
			Shader.SetGlobalFloat(BuildOffsetW, -1f);
			Shader.SetGlobalFloat(BuildOffsetL, -1f);

			Shader.SetGlobalFloat(TerrainSize, _currentSettings.missionDifficultyConfiguration.GlobalFieldSize);
			Shader.SetGlobalFloat(TerrainHalf, _currentSettings.missionDifficultyConfiguration.GlobalFieldSizeHalf);

			int width = _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.mapWidth;
			int height = _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.mapHeight;
			Shader.SetGlobalFloat(CellSize,
				_currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize);

			Shader.SetGlobalFloat(MapFullCellSize, width);
			Shader.SetGlobalFloat(MapFullSizeHalf,
				_currentSettings.missionDifficultyConfiguration.FullGlobalFieldSize / 2f);

			// One int per map cell; for example, a 256 by 256 map gives 65536 entries. Any earlier
			// buffer is released first so repeated loads do not keep old GPU buffers.
			int result = width * height;
			if (_freeRangeGrassBuffer != null)
			{
				_freeRangeGrassBuffer.Release();
				_freeRangeGrassBuffer.Dispose();
			}

			_freeRangeGrassBuffer = new ComputeBuffer(result,
				UnsafeUtility.SizeOf<int>(),
				ComputeBufferType.Default,
				ComputeBufferMode.SubUpdates);

			// The whole buffer is mapped, and every cell is set to 0 by replicating a single zero
			// int before any free ranges are applied.
			var coveredGrassData = _freeRangeGrassBuffer.BeginWrite<int>(0, result);
			int noCoverGrass = 0;
			UnsafeUtility.MemCpyReplicate(coveredGrassData.GetUnsafePtr(), &noCoverGrass, UnsafeUtility.SizeOf<int>(),
				result);
			var noCoverGrassData = _currentSettings.missionDifficultyConfiguration.mapGenerator.data.freeRangeGrassCells;
			// Free ranges are applied only when the generator lists some cells. Width is passed so
			// the ranges can be placed into the flat width by height buffer. The temporary list is
			// freed right after.
			if (noCoverGrassData != null && noCoverGrassData.Count > 0)
			{
				NativeList<FreeRangeCell> noFreeRangeGrassData =
					new NativeList<FreeRangeCell>(Allocator.TempJob);

				noFreeRangeGrassData.CopyFromNBC(_currentSettings.missionDifficultyConfiguration.mapGenerator.data
					.freeRangeGrassCells.ToArray());

				ApplyGrassFreeRanges(ref width, ref coveredGrassData, ref noFreeRangeGrassData);

				noFreeRangeGrassData.Dispose();
			}

			// EndWrite commits all the cells written since BeginWrite, and the buffer is then
			// bound globally for shaders.
			_freeRangeGrassBuffer.EndWrite<int>(result);

			Shader.SetGlobalBuffer(GrassFreeCells, _freeRangeGrassBuffer);
		}

		private void ProcessProgressBar(float maxValue)
		{
			// Progress grows by 0.05 per second of frame time and is clamped to maxValue; for
			// example, 10 seconds adds 0.5.
			_generationProgress += Time.DeltaTime * 0.05f;
			LoadingProgressBar.ChangeProgress(math.clamp(_generationProgress, 0f, maxValue));
		}

		/// <summary>
		/// Checks if the bounding box of the obstacle is inside the map
		/// </summary>
		private static bool BoundFitToMap(int2 minCell,
			int2 maxCell,
			int playableMapSizeHalf,
			int playableMapSize,
			int fullMapSizeHalf,
			int fullMapSize,
			int nonBuildBufferSize,
			NativeParallelHashSet<int> processedListInner,
			NativeParallelHashMap<int, bool> unitedBlockedCells,
			NativeParallelHashSet<int> optionalBlockedCells,
			NativeParallelHashMap<int, int> tempCellMap,
			GlobalMap map,
			bool withFitCheck,
			int cellsOffsetFromOtherObstacles,
			bool ignoreInnerIntersections,
			bool allowPlacementOnlyInConstructableArea)
		{
			// With withFitCheck off, the bound always fits and no sets are touched.
			if (withFitCheck == false)
			{
				return true;
			}

			// The offset is at least 1, so the scan always includes a ring of neighbor cells. With
			// min (10,10), max (12,12) and offset 1, x and y run from 9 to 12, giving 16 cells
			// around a 2 by 2 main area.
			cellsOffsetFromOtherObstacles = math.max(1, cellsOffsetFromOtherObstacles);

			// WITH INTERSECTION CHECK
			for (int y = minCell.y - cellsOffsetFromOtherObstacles;
				y < maxCell.y + cellsOffsetFromOtherObstacles;
				y++)
			{
				for (int x = minCell.x - cellsOffsetFromOtherObstacles;
					x < maxCell.x + cellsOffsetFromOtherObstacles;
					x++)
				{
					// The intersection check is requested only for cells inside the bounding box,
					// and only when inner intersections are not ignored. Margin cells are always
					// checked without it.
					bool mainArea = x >= minCell.x &&
						y >= minCell.y &&
						x < maxCell.x &&
						y < maxCell.y;
					if (ObjectFitToMap(x, y, playableMapSizeHalf,
							playableMapSize,
							fullMapSizeHalf, fullMapSize,
							nonBuildBufferSize,
							processedListInner,
							unitedBlockedCells,
							optionalBlockedCells,
							map,
							!ignoreInnerIntersections && mainArea,
							allowPlacementOnlyInConstructableArea, out int index) ==
						false)
					{
						// The first failing cell ends the scan. Main-area cells added before that
						// point stay in processedListInner.
						return false;
					}

					if (mainArea)
					{
						// Only main-area cells are recorded as processed; margin cells are checked
						// but never added.
						processedListInner.Add(index);
					}
				}
			}

			return true;
		}
	}
}
