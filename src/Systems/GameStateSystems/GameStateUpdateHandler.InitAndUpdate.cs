/*
 * Sets up the shared GameState when a session starts, refreshes it every simulation frame, and
 * frees its native containers when the system is destroyed. StartInitState loads settings, shop
 * train data, squad priorities, prefab prices and building data, map sizes, time and statistics,
 * calling InitBuildingShop only after every building type's limit has been set to int.MaxValue.
 * OnUpdateSimulation rebuilds GameState.UpdateFlag from None each frame by testing a set of entity
 * queries, and returns early when no bit is set. Otherwise it completes job dependencies, runs
 * only the state updates whose flag bits are present, and then clears the queries. OnDestroy
 * disposes the references and GameState containers, checking IsCreated first for several of them.
 */
using System;
using System.Linq;
using Components;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using ScriptableObjectDefinitions;
using Systems.ComponentSystemGroups;
using Systems.ConstructionSystems;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Random = Unity.Mathematics.Random;

namespace Systems.GameStateSystems {
	public partial class GameStateUpdateHandler : SystemBaseSimulation {

		public void StartInitState() {
			// Set to -1, a value no array index can have, so no building category counts as
			// current at session start.
			GameState.UIState.currentBuildingCategoryIndex = -1;
			GameState.Settings = GetSingleton<CurrentSettingsSingleton>();
			GameState.DefaultSettings = GetSingleton<DefaultSettingsSingleton>();
			GameState.ObjectsUIDataMap = GetSingleton<ObjectsUIDataMapSingleton>().ObjectsUIDataMap;
			GameState.PrefabsMap = GetSingleton<PrefabsMapSingleton>().prefabsMap;
			// Wave and disaster configs are reset to their default struct values rather than read
			// from settings here.
			GameState.WavesConfig = default(WavesConfigNative);
			GameState.DisastersConfig = default(DisastersConfigNative);
			GameState.GameStarted = true;
			// The sandbox spawn cheat starts switched off with a zero radius, and its spawn map is
			// emptied but not recreated; OnDestroy disposes that map.
			GameState.SandboxCheatState.isSpawnEnable = false;
			GameState.SandboxCheatState.spawnRadius.Value = 0;
			GameState.SandboxCheatState.spawnMap.Clear();

			ResearchSettingsDefinition resSetting = GameState.Settings.missionDifficultyConfiguration.researchConfig;
			// Allocated with Allocator.Persistent, so it lives until OnDestroy disposes it.
			GameState.ResearchesState = new ResearchesState(resSetting, Allocator.Persistent);

			_cameraControllerSystem = World.GetOrCreateSystem<CameraControllerSystem>();

			// Enum.GetValues yields every GameStateUpdateTaskType value, ordered by underlying
			// value, so each task type gets one UpdateGameState call.
			foreach (GameStateUpdateTaskType taskType in Enum.GetValues(typeof(GameStateUpdateTaskType))) {
				GameStateUpdateTasksUtility.UpdateGameState(EntityManager, taskType);
			}

			// A temporary copy of all prefab entities, used both for the price loop and for the
			// wall lookup below, and disposed once both are done.
			var prefabs = GameState.PrefabsMap.GetValueArray(Allocator.Temp);
			// For every shop chain, every shop in it and every item in each shop, a TrainItemState
			// is stored under the unit id in the state map for that chain's type. researchLockId
			// is -1 when the unit prefab has no ResearchObjectLockId.
			foreach (var shopChain in GameState.Settings.missionDifficultyConfiguration.unitsShopConfig
						.unitShopChains) {
				var barrackChainStates = GameState.GetShopStatesByType(shopChain.type);
				foreach (var barrackData in shopChain.unitShops) {
					foreach (var trainingData in barrackData.unitShopItems) {
						var entity = GameState.PrefabsMap[trainingData.UnitId];
						barrackChainStates.Add(trainingData.UnitId,
							new TrainItemState() {
								researchLockId = HasComponent<ResearchObjectLockId>(entity)
									? GetComponent<ResearchObjectLockId>(entity).ResearchId
									: -1,
								buildingIdForTrain = barrackData.objectId,
								timeToTrain = trainingData.TimeToTrain,
								panelIndex = trainingData.PanelIndex
							});
					}
				}
			}

			// The same reset that runs before UpdateSquadStateJob in frames with the Squads flag,
			// done here before the priority map is filled.
			CleanupSquadState();

			// Building priorities take their array index as priority. With three entries the
			// values are 0, 1 and 2.
			for (int i = 0;
				i < GameState.Settings.globalSettings.data.uiSettings.squadBuildingsPriorities.Length;
				i++) {
				var squadBuildingsPriority =
					GameState.Settings.globalSettings.data.uiSettings.squadBuildingsPriorities[i];
				GameState.SquadPriorityMap[squadBuildingsPriority] = i;
			}

			// Unit priorities are offset by the building count minus one, so the first unit
			// priority shares the last building's value. With three building entries the units get
			// 2, 3, 4 and so on. With no building entries the shift is -1 and units start at -1. A
			// key in both arrays keeps its unit value, because that loop runs second.
			var shift = GameState.Settings.globalSettings.data.uiSettings.squadBuildingsPriorities.Length - 1;
			for (int i = 0;
				i < GameState.Settings.globalSettings.data.uiSettings.squadUnitsPriorities.Length;
				i++) {
				var squadUnitsPriority = GameState.Settings.globalSettings.data.uiSettings.squadUnitsPriorities[i];
				GameState.SquadPriorityMap[squadUnitsPriority] = i + shift;
			}

			// Every building type starts with an int.MaxValue limit. This must come before
			// InitBuildingShop, which lowers only the types the shop gives a positive maxCount; in
			// the other order, those shop limits would be overwritten.
			foreach (BuildingType type in Enum.GetValues(typeof(BuildingType))) {
				GameState.ObjectsDataState.BuildingsMaxCountsByType[(byte)type] = int.MaxValue;
			}

			GameState.CurrentBuildingsShop = GameState.Settings.missionDifficultyConfiguration.buildingsShopConfig;
			InitBuildingShop();

			// Price base values go into PricesById keyed by object id, and only for prefabs that
			// have PriceBase.
			foreach (var prefab in prefabs) {
				var objectId = GetComponent<ObjectId>(prefab).value;
				if (HasComponent<PriceBase>(prefab)) {
					// The flag passed to Value is true only in a Sandbox mission that has a
					// sandbox override with freeConstructionAndTrain on, and only for prefabs that
					// are buildings or units.
					GameState.ObjectsDataState.PricesById.Add(objectId,
						GetComponent<PriceBase>(prefab).Value(GameState.Settings.missionConfiguration.type ==
							ScriptableObjectDefinitions.MissionConfiguration.MissionType.Sandbox &&
							GameState.Settings.sandboxOverride != null &&
							GameState.Settings.sandboxOverride.GetValueOrDefault().cheats.freeConstructionAndTrain &&
							(HasComponent<BuildingBase>(prefab) || HasComponent<UnitBase>(prefab))));
				}

				// Every building prefab's base data is stored, including ids InitBuildingShop has
				// already written.
				if (HasComponent<BuildingBase>(prefab)) {
					var buildingBaseData = GetComponent<BuildingBase>(prefab).value.Value;
					GameState.ObjectsDataState.BuildingsBaseData[objectId] = buildingBaseData;

					// Each wall maps to the object id of the first wall prefab in the prefab array
					// that has the same level, so all walls of one level share one id. First
					// always finds a match, because the wall being handled qualifies itself. Which
					// wall becomes the shared id depends on the order of the value array.
					if (buildingBaseData.type == BuildingType.Wall) {
						var level = buildingBaseData.level;
						GameState.ObjectsDataState.SameTypeIds[objectId] = GetComponent<ObjectId>(prefabs.First(w => {
							if (HasComponent<BuildingBase>(w) &&
								GetComponent<BuildingBase>(w).value.Value.type == BuildingType.Wall &&
								GetComponent<BuildingBase>(w).value.Value.level == level) {
								return true;
							}

							return false;
						})).value;
					}
				}
			}

			prefabs.Dispose();

			// Map sizes come from the friendly GlobalMap container.
			var globalMap =
				this.GetContainer<GlobalMap, GlobalMapFriendlySingleton>();
			GameState.CommonState.worldToScreen = new WorldToScreen();
			GameState.CommonState.cellSize = globalMap.CellSize;
			GameState.CommonState.playableMapCellSize = globalMap.PlayableMapCellSize;
			GameState.CommonState.playableMapRealSize = globalMap.PlayableMapRealSize;
			// One zeroed byte per playable cell in a square map. For example, a
			// PlayableMapCellSize of 128 gives 16384 bytes. OnDestroy disposes it after an
			// IsCreated check.
			GameState.RadiusCells = new NativeArray<byte>(
				globalMap.PlayableMapCellSize * globalMap.PlayableMapCellSize, Allocator.Persistent,
				NativeArrayOptions.ClearMemory);
			GameState.CommonState.playableMapIterationsCount = 400;
			GameState.CommonState.towerOutIndex = -1;

			// Run executes the job at once on the main thread, so completed buildings are handled
			// before the townhall position is read.
			StartCompleteBuildingsJob.Run(this, _completeBuildingQuery);


			// The position comes from the TownHall singleton entity's Translation when one exists,
			// and otherwise from the configured initial player position.
			if (HasSingleton<TownHall>()) {
				GameState.CommonState.townhallPosition
					= GetComponent<Translation>(GetSingletonEntity<TownHall>()).Value;
			}
			else {
				GameState.CommonState.townhallPosition = GameState.Settings.missionDifficultyConfiguration
					.playerInitialDataConfig.initialPosition.ToF3();
			}

			// If several missionPickable entries share this mission id, the first one wins.
			// Because First uses the same predicate that Any confirmed, it cannot fail. When
			// nothing matches, CurrentPickableData is not assigned here.
			GameState.CommonState.hasMissionCustomPickable =
				GameState.Settings.globalSettings.data.innerMissionEventsSettings.missionPickable.Any(p =>
					p.missionId == GameState.Settings.missionConfiguration.missionId);

			if (GameState.CommonState.hasMissionCustomPickable) {
				GameState.CurrentPickableData =
					GameState.Settings.globalSettings.data.innerMissionEventsSettings.missionPickable.First(p =>
						p.missionId == GameState.Settings.missionConfiguration.missionId);
			}

			// Must run before the day count below, which divides elapsedTime by the day cycle
			// length.
			UpdateTimeState();

			// The mission type is checked when the task runs two frames later, not now.
			UI.New.UIUpdater.CreateDelayedTaskForFrames(() => {
				if (GameState.Settings.missionConfiguration.type ==
					ScriptableObjectDefinitions.MissionConfiguration.MissionType.Endless) {
					UI.EndlessGameLeaderboard.UpdateData(false);
				}
			}, 2);

			// The current day is recorded now so the first update does not treat it as a new day.
			// For example, an elapsedTime of 750 with a cycle length of 300 gives day 2, with the
			// cast truncating 2.5.
			GameState.CommonState.dayCount = (int)(GameState.CommonState.elapsedTime /
										GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig
											.dayCycleLength);
			// Fresh statistic containers for living and undead resources, with the last-day values
			// taken from them.
			GameState.CurrentResourcesStatisticRef.Value = new UI.ResourcesStatisticContainer();
			GameState.LastDayResourcesStatistic = GameState.CurrentResourcesStatistic;
			GameState.CurrentUndeadResourcesStatisticRef.Value = new UI.UndeadResourcesStatisticContainer();
			GameState.LastDayUndeadResourcesStatistic = GameState.CurrentUndeadResourcesStatistic;
			// Forces the UI bit into the flag on the first OnUpdateSimulation even when the UI
			// query is empty.
			GameState.UpdateFromUI = true;
			InitializeFormationState();
			GameState.CommonState.predefinedMessageCharacterType = PredefinedMessagesCharacter.Default;
		}
		
		/// <summary>
		/// Walks the building types of all categories in CurrentBuildingsShop, storing each listed
		/// unique id's base data from its prefab. It replaces a type's limit only when maxCount is
		/// positive; zero or negative keeps the existing limit, which is int.MaxValue after
		/// StartInitState. A missing unique id in PrefabsMap fails at the indexer.
		/// </summary>
		public void InitBuildingShop() {
			foreach (BuildingTypeContainer type in GameState.CurrentBuildingsShop.Categories.SelectMany(category => category.types)) {
				foreach (int uniqueId in type.buildingUniqueIds) {
					GameState.ObjectsDataState.BuildingsBaseData[uniqueId] =
						GetComponent<BuildingBase>(GameState.PrefabsMap[uniqueId]).value.Value;
				}

				if (type.maxCount > 0) {
					GameState.ObjectsDataState.BuildingsMaxCountsByType[(byte)type.type] = type.maxCount;
				}
			}
		}
		

		/// <summary>
		/// UpdateFlag is rebuilt from None each frame, so only bits set during this call drive the
		/// updates below.
		/// </summary>
		protected override void OnUpdateSimulation() {
			GameState.UpdateFlag = GameStateUpdateFlag.None;
			// The world-to-screen data is recreated each frame from the main camera's component
			// object.
			var mainCameraRoot = GetSingleton<MainCameraRoot>();
			var camera = EntityManager.GetComponentObject<UnityEngine.Camera>(mainCameraRoot.camera);
			GameState.CommonState.worldToScreen = WorldToScreen.Create(camera);

			UpdateTimeState();
			UpdateSpawnCheatState();

			// A new day is signalled when the computed day differs from the stored one and is not
			// 0. With a 300 cycle, elapsed moving from 299 to 300 changes day 0 to 1, so the
			// notification plays and DayState is set. Day 0 never triggers.
			var dayCount = (int)(GameState.CommonState.elapsedTime /
								GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength);
			if (dayCount != GameState.CommonState.dayCount && dayCount != 0) {
				Audio.AudioManager.TryPlayNotification(GameState.IsUndead 
					? Audio.NotificationAudioEventType.NewDayUndead 
					: Audio.NotificationAudioEventType.NewDay);
				GameState.UpdateFlag |= GameStateUpdateFlag.DayState;
			}

			GameState.CommonState.dayCount = dayCount;
			// True while _inConstructionQuery matches any entity.
			GameState.CommonState.inConstruction = !_inConstructionQuery.IsEmpty;

			// Each query below acts as a marker: when it matches anything, its bit is added. The
			// matches are cleared by ClearUpdateQueries at the end of this method.
			if (!_stateUpdateProgressQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.Progress;
			}

			if (!_stateUpdateHealthQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.Health;
			}

			if (!_stateUpdateUnitsQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.Units;
			}

			if (!_stateUpdateBuildingsQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.Buildings;
			}

			if (!_stateUpdateOtherQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.Other;
			}

			if (!_stateUpdateSelectionQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.Selection;
			}

			if (!_stateUpdateResourcesQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.Resources;
			}

			if (!_stateUpdateGlobalRepairQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.GlobalRepair;
			}

			if (!_stateUpdateSearchFilterQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.SearchFilter;
			}

			if (!_stateUpdateTimeScaleQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.TimeScale;
			}

			if (!_stateUpdateSpellsQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.Spells;
			}

			if (!_stateUpdateWorkersQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.Workers;
			}

			if (!_stateUpdatePopulationQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.Population;
			}

			if (!_stateUpdateLocalizationQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.Localization;
			}

			if (!_stateUpdateSquadsQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.Squads;
			}

			if (!_stateUpdateResearchesQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.Researches;
			}

			if (!_stateUpdateCameraQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.Camera;
			}

			if (!_stateUpdateMinimapQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.Minimap;
			}

			// UI also comes from UpdateFromUI, which is reset right after these checks, so each
			// request adds the UI bit in one frame only.
			if (!_stateUpdateUIQuery.IsEmpty || GameState.UpdateFromUI) {
				GameState.UpdateFlag |= GameStateUpdateFlag.UI;
			}

			if (!_stateUpdateOverlayQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.Overlay;
			}

			if (!_stateUpdateLinkFlagQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.LinkFlag;
			}

			if (!_stateRayUpdateQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.Ray;
			}

			if (!_stateUpdateGrassQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.Grass;
			}

			if (!_stateUpdateIndicatorsQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.Indicators;
			}

			if (!_stateUpdateResearchProgressQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.ResearchesProgress;
			}

			if (!_stateUpdateHotkeySettingsQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.HotkeySettings;
			}

			if (!_stateUpdatePlayerInputStateQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.PlayerInputState;
			}
			
			if (!_stateDailyStatisticUpdateQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.DailyStatisticUpdate;
			}

			if (!_stateArmyLimitUpdateQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.ArmyLimiterUpdate;
			}
			
			if (!_towerPlacementUpdateQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.TowerPlacement;
			}
			
			if (!_formationOrderUpdateQuery.IsEmpty) {
				GameState.UpdateFlag |= GameStateUpdateFlag.FormationOrder;
			}

			GameState.UpdateFromUI = false;

			// With no bits set every query was empty, so skipping ClearUpdateQueries leaves
			// nothing pending.
			if (GameState.UpdateFlag == GameStateUpdateFlag.None) {
				return;
			}

			// The spawner state is reset and copied into the reference so UpdateSelectedSpawnerJob
			// can write to it; the result is then copied back into GameState.
			if (GameState.UpdateFlag.HasAnyFlags(GameStateUpdateFlag.AnyRayStateUpdate)) {
				GameState.RayState.Value = UpdateRayState();
				UpdateRayTargetState();

				GameState.SelectedBuildingsState.spawnerState = default;
				_selectedBuildingsStateReference.Value = GameState.SelectedBuildingsState;
				UpdateSelectedSpawnerJob.Run(this, _selectedEnemySpawnerQuery, _selectedBuildingsStateReference,
					ChangeCommandBuffer);
				GameState.SelectedBuildingsState = _selectedBuildingsStateReference.Value;
			}

			if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Camera)) {
				GameState.CommonState.cameraRotation = _cameraControllerSystem.CameraRotation;
			}

			// Army allowance is recalculated only when its limiter query matched this frame.
			if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.ArmyLimiterUpdate)) {
				UpdateArmyMaxAllowance();
			}
			
			//Deps only here
			Dependency.Complete();

			// These calls follow the Dependency.Complete above, so they read the results of jobs
			// scheduled before it.
			UpdateCommonState();
			UpdateResourcesState();
			UpdateIndicatorsState();

			// Research state is recomputed when buildings, resources, researches or research
			// progress changed.
			if (GameState.UpdateFlag.HasAnyFlags(GameStateUpdateFlag.Buildings | GameStateUpdateFlag.Resources |
												GameStateUpdateFlag.Researches |
												GameStateUpdateFlag.ResearchesProgress)) {
				UpdateResearchesState();
			}

			// Snapshots taken before any selection update; the comparison below uses them to
			// decide on SelectedData.
			_previousSelectionCommonState = GameState.SelectionCommonState;
			_previousSelectedUnitsState = GameState.SelectedUnitsState;
			_previousSelectedOtherState = GameState.SelectedOtherState;
			_previousSelectedBuildingsState = GameState.SelectedBuildingsState;
			var selectedUpdated = false;
			// The squad state is cleared and rebuilt together, so removed squads do not remain.
			if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Squads)) {
				CleanupSquadState();
				UpdateSquadStateJob.Run(this, _squadUpdateQuery);
			}

			// Each block below recomputes one part of the selection only for the bits that affect
			// it, and marks that a recompute happened.
			if (GameState.UpdateFlag.HasAnyFlags(GameStateUpdateFlag.Units | GameStateUpdateFlag.Buildings |
												GameStateUpdateFlag.Selection | GameStateUpdateFlag.Health |
												GameStateUpdateFlag.Progress | GameStateUpdateFlag.Other |
												GameStateUpdateFlag.LinkFlag)) {
				UpdateSelectedCommonState();
				selectedUpdated = true;
			}

			if (GameState.UpdateFlag.HasAnyFlags(GameStateUpdateFlag.Buildings | GameStateUpdateFlag.Selection |
												GameStateUpdateFlag.GlobalRepair |
												GameStateUpdateFlag.Population | GameStateUpdateFlag.Researches |
												GameStateUpdateFlag.LinkFlag | GameStateUpdateFlag.PlayerInputState)) {
				UpdateSelectedBuildingsState();
				selectedUpdated = true;
			}

			if (GameState.UpdateFlag.HasAnyFlags(GameStateUpdateFlag.Units | GameStateUpdateFlag.Selection |
												GameStateUpdateFlag.Researches)) {
				UpdateSelectedUnitsState();
				selectedUpdated = true;
			}

			if (GameState.UpdateFlag.HasAnyFlags(GameStateUpdateFlag.Units | GameStateUpdateFlag.Buildings |
												GameStateUpdateFlag.Selection | GameStateUpdateFlag.GlobalRepair |
												GameStateUpdateFlag.Researches | GameStateUpdateFlag.LinkFlag |
												GameStateUpdateFlag.PlayerInputState)) {
				// The last argument is true only when the selection holds at least one tower and
				// at least one unit.
				GameState.SelectedSkillStateMerged.Merge(GameState.SelectedBuildingsState.selectedSkillState,
					GameState.SelectedUnitsState.selectedSkillState,
					GameState.SelectedBuildingsState.towersCount > 0 &&
					GameState.SelectionCommonState.unitsSelectedCount > 0);
				selectedUpdated = true;
			}

			if (GameState.UpdateFlag.HasAnyFlags(GameStateUpdateFlag.Selection | GameStateUpdateFlag.Other)) {
				UpdateSelectedOtherState();
				selectedUpdated = true;
			}

			if (GameState.UpdateFlag.HasAnyFlags(GameStateUpdateFlag.Buildings | GameStateUpdateFlag.Selection |
												GameStateUpdateFlag.GlobalRepair)) {
				var queueEntity = GetSingletonEntity<ConstructionQueueBuffer>();
				var queue = GetBuffer<ConstructionQueueBuffer>(queueEntity);
				// One-based position of the single selected building in the construction queue,
				// used only while it is building, upgrading or repairing; otherwise -1. An entity
				// at queue index 2 gives 3, and a missing entity gives IndexOf -1 plus 1, which is
				// 0.
				GameState.SelectedBuildingsState.currentBuildingQueueIndex = GameState.SelectionCommonState.SingleSelection
																			&& GameState.SelectionCommonState.buildingsSelectedCount == 1
																			&& queue.Length > 0
																			&& (GameState.SelectedBuildingsState.HasInBuild
																				|| GameState.SelectedBuildingsState.HasInUpgrade
																				|| GameState.SelectedBuildingsState.HasInRepair)
					? queue.AsNativeArray().IndexOf(GameState.SelectedEntities[0]) + 1
					: -1;
			}

			// SelectedData is added only when a recompute actually changed one of the four
			// selection structs compared with its snapshot.
			if (selectedUpdated) {
				if (!_previousSelectionCommonState.Equals(GameState.SelectionCommonState) ||
					!_previousSelectedUnitsState.Equals(GameState.SelectedUnitsState) || 
					!_previousSelectedOtherState.Equals(GameState.SelectedOtherState) ||
					!_previousSelectedBuildingsState.Equals(GameState.SelectedBuildingsState)) {
					GameState.UpdateFlag |= GameStateUpdateFlag.SelectedData;
				}
			}

			if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Selection) ||
				GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Overlay)) {
				UpdateOverlay();
			}

			// TownhallLevel and ObeliskLevel are not set by the query checks in this method, so
			// they count only if one of the update calls above adds them this frame.
			if (GameState.UpdateFlag.HasAnyFlags(GameStateUpdateFlag.Resources | GameStateUpdateFlag.GlobalRepair | GameStateUpdateFlag.Spells |
												GameStateUpdateFlag.Population | GameStateUpdateFlag.Researches | GameStateUpdateFlag.SelectedData |
												GameStateUpdateFlag.TownhallLevel | GameStateUpdateFlag.ObeliskLevel | GameStateUpdateFlag.UI)) {
				UpdatePlayerActionState();
			}

			// Undead allowance and spreader data are refreshed only for the Undead faction, and
			// only when units changed.
			if (GameState.Settings.missionConfiguration.faction ==
				ScriptableObjectDefinitions.MissionConfiguration.GameFaction.Undead &&
				GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Units)) {
				UpdateAllowanceDataJob.Run(this, _undeadAllowanceQuery);
				UpdateSpreaderDataJob.Run(this, _undeadSpreaderQuery);
			}

			// Clears the marker query matches so the same changes do not set flags again next
			// frame.
			ClearUpdateQueries();
		}

		/// <summary>
		/// Releases the system's references and GameState's native containers. Containers that may
		/// never have been allocated are guarded with IsCreated.
		/// </summary>
		protected override void OnDestroy() {
			_updateFlagReference.Dispose();
			_commonStateReference.Dispose();
			_resourceStateReference.Dispose();
			_selectedCommonStateReference.Dispose();
			_selectedOtherStateReference.Dispose();
			_selectedUnitsStateReference.Dispose();
			_selectedBuildingsStateReference.Dispose();

			if (GameState.SelectedSpawnerBatchValues.IsCreated) {
				GameState.SelectedSpawnerBatchValues.Dispose();
			}
			
			if (_attackRangeRequests.IsCreated) {
				_attackRangeRequests.Dispose();
			}

			// Releases the research state allocated in StartInitState.
			GameState.ResearchesState.Dispose();
			GameState.RayState.Dispose();
			_intRef.Dispose();
			GameStateUpdateTasksUtility.DisposeArchetypesStorage();

			GameState.SelectedEntities.Dispose();
			GameState.FormationAvailableState.Dispose();
			GameState.FormationDefaultState.Dispose();
			GameState.SelectedEntitiesObjectIdsCounts.Dispose();
			GameState.SelectedEntitiesHealthValues.Dispose();
			GameState.SelectedEntitiesHealthMaxValues.Dispose();
			GameState.AllowedUpgradeBuildings.Dispose();
			GameState.SelectedTowerPlacesData.Dispose();
			GameState.WorkersCountByTypes.Dispose();
			GameState.WorkersTypesAvailability.Dispose();
			GameState.CurrentResourcesStatisticRef.Dispose();
			GameState.CurrentUndeadResourcesStatisticRef.Dispose();
			GameState.ObjectsDataState.Dispose();

			GameState.PlayerActionState.Dispose();

			if (GameState.SquadState.IsCreated) {
				GameState.SquadState.Dispose();
			}

			if (GameState.SquadPriorityMap.IsCreated) {
				GameState.SquadPriorityMap.Dispose();
			}

			if (GameState.UnitAreaMap.IsCreated) {
				GameState.UnitAreaMap.Dispose();
			}

			GameState.EntitiesForTrainByUnitID.Dispose();
			GameState.BarracksShopStates.Dispose();
			GameState.SarangaBarracksShopStates.Dispose();
			GameState.EngineerShopStates.Dispose();
			GameState.StablesShopStates.Dispose();
			GameState.PogostShopStates.Dispose();
			GameState.GhostShopStates.Dispose();
			GameState.ZergShopStates.Dispose();
			GameState.CadaverShopStates.Dispose();
			GameState.EngeneerShopStates.Dispose();
			GameState.LichShopStates.Dispose();
			GameState.ExplodeShopStates.Dispose();
			GameState.EpicShopStates.Dispose();
			GameState.SelectedTrainerProcesses.Dispose();
			GameState.IndicatorsState.Dispose();
			// RadiusCells is created in StartInitState, so it is checked before disposal.
			if (GameState.RadiusCells.IsCreated) {
				GameState.RadiusCells.Dispose();
			}

			GameState.PlayerActionByButtonsGridIndex.Dispose();
			GameState.AlternativePlayerActionByButtonsGridIndex.Dispose();

			_workerQueryByType.Dispose();
			_workerBuildingQueryByWorkerType.Dispose();

			if (GameState.MinimapPixelArray.IsCreated) {
				GameState.MinimapPixelArray.Dispose();
			}

			if (GameState.OverlayPixelArray.IsCreated) {
				GameState.OverlayPixelArray.Dispose();
			}

			if (GameState.SelectedSkillDataContainer.IsCreated) {
				GameState.SelectedSkillDataContainer.Dispose();
			}

			if (GameState.SandboxCheatState.spawnMap.IsCreated) {
				GameState.SandboxCheatState.spawnMap.Dispose();
			}

			if (GameState.SandboxCheatState.spawnRadius.IsCreated) {
				GameState.SandboxCheatState.spawnRadius.Dispose();
			}

			// Mission targets, the started flag and the pickable data are reset so a later
			// StartInitState begins from empty values.
			GameState.missionTargets.Clear();
			GameState.GameStarted = false;
			GameState.CurrentPickableData = null;
			if (GameState.AllowanceDataByIdMap.IsCreated) {
				GameState.AllowanceDataByIdMap.Dispose();
			}


			if (GameState.SpreaderDataByIdMap.IsCreated) {
				GameState.SpreaderDataByIdMap.Dispose();
			}

			// The undead allowance and spreader calculation containers are disposed only if they
			// exist.
			if (GameState.UndeadAllowanceCalculation.IsCreated) {
				GameState.UndeadAllowanceCalculation.Dispose();
			}

			if (GameState.UndeadSpreaderCalculation.IsCreated) {
				GameState.UndeadSpreaderCalculation.Dispose();
			}

			if (GameState.UndeadSpreaderEnabledCalculation.IsCreated) {
				GameState.UndeadSpreaderEnabledCalculation.Dispose();
			}
		}
	}
}
