/*
 * Turns enemy corpses into undead units for the Undead faction through a unit skill, a player
 * command and a spell. Each update clears the shared set of corpses claimed this frame and
 * rebuilds a spatial map of eligible corpses. It then chains four jobs on Dependency: the skill
 * job spawns units for resurrectors already casting, the command job starts casts on selected
 * resurrectors with a corpse in range, the toggle job sets whether spawned units walk to a
 * converter building, and the spell job resurrects around a point. Corpse removal and spawning go
 * through deferred command buffers, so the shared set is what keeps one corpse from being used
 * twice in a frame. Free population slots cap how many units the skill and spell spawn.
 */
using Attributes;
using Audio;
using Components;
using Components.Commands;
using Components.Commands.SpellCommands;
using Components.Commands.UnitCommands;
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.UIComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Skills;
using Components.Structs;
using DefaultNamespace;
using static ScriptableObjectDefinitions.MissionConfiguration;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Systems.IndicatorsSystems;
using UI;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine.Serialization;
using Utility;
using Utility.EntityCommands;
using Utility.NativeContainers;
using static Components.Navigation;
using static Systems.GameStateSystems.GameState;
using Utility.EnumsStorage;
using HelpersStorage = UI.HelpersStorage;

namespace Systems.FightSystems.SkillSystems
{
	[FactionSystem(GameFaction.Undead)]
	[UpdateInGroup(typeof(FightGroup))]
	[UpdateAfter(typeof(AttackSearchSystem))]
	public class PlayerResurrectionSkillSystem : SystemBaseSimulation
	{
		/// <summary>
		/// Passed to the corpse map's LazyInitialize when the system starts running; the map's
		/// contents come from _corpsesQuery through _corpsesMapUtility.
		/// </summary>
		private const int SEARCH_RESOLUTION = 20;

		/// <summary>
		/// Resurrectors already casting this skill: they carry PlayerResurrectionSkillData,
		/// CastTarget and InCast and are not dead, exploded or pending destruction.
		/// </summary>
		private EntityQuery _query;
		/// <summary>
		/// Corpses eligible for resurrection: processed dead enemies with a position that are not
		/// parented, reserved, exploded, summoned or still dying.
		/// </summary>
		private EntityQuery _corpsesQuery;
		/// <summary>
		/// Selected living player resurrectors that are not already casting, because
		/// PlayerResurrectionSkillData is excluded; the command job starts casts only on these.
		/// </summary>
		private EntityQuery _selectedResurrectorQuery;
		/// <summary>
		/// Same filter as _selectedResurrectorQuery but without the PlayerResurrectionSkillData
		/// exclusion, so the auto-convert toggle also reaches resurrectors that are mid-cast.
		/// </summary>
		private EntityQuery _selectedResurrectorRawQuery;
		private EntityQuery _playerResurrectionCommandQuery;
		private EntityQuery _convertStateCommandQuery;
		/// <summary>
		/// Converter buildings that are finished and not being removed; the skill job uses one only
		/// when this query matches exactly one entity.
		/// </summary>
		private EntityQuery _undeadConvertersQuery;

		private SpatialSearchMap _corpsesMap;
		private SpatialMapUtilityData _corpsesMapUtility;

		/// <summary>
		/// Spawn candidates resolved from the settings' mainLichSpawnPrefabs in OnStartRunning;
		/// each resurrection picks one of them at random.
		/// </summary>
		private NativeArray<Entity> _cadaverPrefabs;
		/// <summary>
		/// Corpses claimed during the current update. A job clears it at the start of every update,
		/// and the skill and spell jobs fill it. Corpses are destroyed only when the destroy buffer
		/// plays back, so they stay in this frame's corpse map until then.
		/// </summary>
		private NativeParallelHashSet<Entity> _processedCorpses;

		private Navigation _navigationUtility;

		[ExcludeFromDocs]
		protected override void OnCreateSimulation()
		{
			RequireSingletonForUpdate<GameRunningSingleton>();
			RequireSingletonForUpdate<CurrentSettingsSingleton>();
			RequireSingletonForUpdate<CurrentSessionTimeSingleton>();

			var queryDesc = new EntityQueryDesc
			{
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<Exploded>(),
					ComponentType.ReadOnly<Dead>()
				},
				All = new ComponentType[]
				{
					ComponentType.ReadWrite<UnitFightState>(),
					ComponentType.ReadWrite<SkillsData>(),
					ComponentType.ReadOnly<AgentBase>(),
					ComponentType.ReadOnly<PlayerResurrectionSkillData>(),
					ComponentType.ReadOnly<PlayerResurrector>(),
					ComponentType.ReadOnly<CastTarget>(),
					ComponentType.ReadOnly<InCast>()
				}
			};

			_query = GetEntityQuery(queryDesc);

			_corpsesQuery = GetEntityQuery(
				new EntityQueryDesc
				{
					None = new ComponentType[]
					{
						ComponentType.ReadOnly<Parent>(),
						ComponentType.ReadOnly<Reserved>(),
						ComponentType.ReadOnly<Exploded>(),
						ComponentType.ReadOnly<Summoned>(),
						ComponentType.ReadOnly<DeadInProgress>()
					},
					All = new ComponentType[]
					{
						ComponentType.ReadOnly<Enemy>(),
						ComponentType.ReadOnly<DeadProcessed>(),
						ComponentType.ReadOnly<Translation>()
					}
				});

			var playerResurrectionCommandDesc = new EntityQueryDesc
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<UnitPlayerResurrectionCommand>()
				}
			};

			_playerResurrectionCommandQuery = GetEntityQuery(playerResurrectionCommandDesc);

			var convertStateCommandDesc = new EntityQueryDesc
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<TogglePlayerResurrectAutoConvertCommand>()
				}
			};

			_convertStateCommandQuery = GetEntityQuery(convertStateCommandDesc);

			_selectedResurrectorQuery = GetEntityQuery(
				new EntityQueryDesc
				{
					None = new ComponentType[]
					{
						ComponentType.ReadWrite<PlayerResurrectionSkillData>(),
						ComponentType.ReadWrite<DelayedDestroy>(),
						ComponentType.ReadWrite<Enemy>(),
						ComponentType.ReadWrite<Dead>()
					},
					All = new ComponentType[]
					{
						ComponentType.ReadOnly<Unit>(),
						ComponentType.ReadOnly<PlayerResurrector>(),
						ComponentType.ReadOnly<SkillsData>(),
						ComponentType.ReadOnly<ObjectId>(),
						ComponentType.ReadOnly<Selected>()
					}
				});

			var selectedResurrectorRawDesc = new EntityQueryDesc
			{
				None = new ComponentType[]
				{
					ComponentType.ReadWrite<DelayedDestroy>(),
					ComponentType.ReadWrite<Enemy>(),
					ComponentType.ReadWrite<Dead>()
				},
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Unit>(),
					ComponentType.ReadOnly<PlayerResurrector>(),
					ComponentType.ReadOnly<SkillsData>(),
					ComponentType.ReadOnly<ObjectId>(),
					ComponentType.ReadOnly<Selected>()
				}
			};

			_selectedResurrectorRawQuery = GetEntityQuery(selectedResurrectorRawDesc);

			// A query built from several descriptions matches entities that fit any one of them.
			// The system therefore updates when there is a casting resurrector, a resurrection
			// command, the spell singleton, a toggle command or a selected resurrector.
			RequireForUpdate(GetEntityQuery(new[]
			{
				queryDesc, playerResurrectionCommandDesc,
				new EntityQueryDesc
				{
					All = new ComponentType[]
					{
						ComponentType.ReadOnly<SpellUndeadResurrection>()
					}
				},
				convertStateCommandDesc,
				selectedResurrectorRawDesc
			}));

			_undeadConvertersQuery = GetEntityQuery(new[]
			{
				new EntityQueryDesc
				{
					None = new ComponentType[]
					{
						ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
						ComponentType.ReadOnly<BuildingDestroyRequest>(),
						ComponentType.ReadOnly<DelayedDestroy>()
					},
					All = new ComponentType[]
					{
						ComponentType.ReadOnly<UndeadConverterBase>(),
						ComponentType.ReadOnly<BuildingBase>(),
						ComponentType.ReadOnly<Translation>()
					}
				}
			});

			// The map utility is bound to _corpsesQuery here, but the map itself is initialized
			// later in OnStartRunning.
			_corpsesMapUtility = SpatialMapUtilityData.Initialize(_corpsesQuery);
			_navigationUtility = Navigation.Initialize(this);

			// Persistent, with a starting capacity of 100, and reused across updates; OnDestroy
			// releases it.
			_processedCorpses = new NativeParallelHashSet<Entity>(100, Allocator.Persistent);
		}

		[ExcludeFromDocs]
		protected override void OnStartRunning()
		{
			// Called on every start and placed before the prefab guard, so the guard's early
			// return does not skip it.
			_corpsesMap.LazyInitialize(this, SEARCH_RESOLUTION);

			// The prefab array is built only once, so later restarts keep the prefabs resolved the
			// first time.
			if (_cadaverPrefabs.IsCreated)
			{
				return;
			}

			var globalSettings = GetSingleton<CurrentSettingsSingleton>().globalSettings;
			var prefabsEntitiesMapping = GetSingleton<PrefabsMapSingleton>().prefabsMap;
			var mainLichSpawnPrefabs = globalSettings.data.mainLichSpawnPrefabs;

			_cadaverPrefabs = new NativeArray<Entity>(mainLichSpawnPrefabs.Length, Allocator.Persistent);

			for (var i = 0; i < mainLichSpawnPrefabs.Length; i++)
			{
				// Each settings id is translated to its prefab entity through the prefabs map
				// singleton.
				_cadaverPrefabs[i] = prefabsEntitiesMapping[mainLichSpawnPrefabs[i]];
			}
		}

		[ExcludeFromDocs]
		protected override void OnDestroy()
		{
			_corpsesMap.SafeDispose();
			_corpsesMapUtility.SafeDispose();

			if (_cadaverPrefabs.IsCreated)
			{
				_cadaverPrefabs.Dispose();
			}

			if (_processedCorpses.IsCreated)
			{
				_processedCorpses.Dispose();
			}
		}

		[ExcludeFromDocs]
		protected override void OnUpdateSimulation()
		{
			// Refreshes the navigation helper for this frame before copies of it go into the
			// command and skill jobs.
			_navigationUtility.Update(this);

			var gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();
			// Copied to a local so the Job.WithCode lambda captures the container and not the
			// system.
			var processedCorpses = _processedCorpses;

			// Waits for writers of the global map and the skills container before any job reads
			// them; AddReadDependency at the end registers this frame's jobs as readers.
			Dependency = this.GetReadDependency<GlobalMapFriendlySingleton>(Dependency);
			var globalMap = this.GetContainer<GlobalMap, GlobalMapFriendlySingleton>();
			Dependency = this.GetReadDependency<SkillsContainerSingleton>(Dependency);
			var skillsContainer = this.GetContainer<SkillsContainer, SkillsContainerSingleton>();
			var skillsUtility = SkillsUtility.InitializeRead(this, skillsContainer);

			// Clearing runs as a job in the chain, so it happens after earlier jobs on Dependency
			// and before this frame's corpse searches.
			Dependency = Job.WithCode(() => { processedCorpses.Clear(); }).Schedule(Dependency);

			// Rebuilds the corpse spatial map that all four jobs search; it is chained before them
			// on Dependency.
			Dependency = _corpsesMap.PopulateSpatialMapDeferredPointParallel(this, Dependency, LastSystemVersion,
				_corpsesMapUtility);

			// The skill job is scheduled before the spell job, so the spell skips corpses the
			// skill claims. Each job takes its own population snapshot from GameState.CommonState
			// when it is scheduled.
			ProcessResurrectionSkill(processedCorpses, gameStateArchetypesStorage, skillsUtility, globalMap);
			// Casts started here take effect through ChangeCommandBuffer, so the skill job,
			// already scheduled for this frame, first processes them on a later update.
			ProcessResurrectionCommand(gameStateArchetypesStorage, ChangeCommandBuffer, skillsUtility, globalMap);
			ProcessConvertStateCommand(gameStateArchetypesStorage, ChangeCommandBuffer, skillsUtility, globalMap);
			ProcessResurrectionSpell(processedCorpses, gameStateArchetypesStorage, globalMap);

			this.AddReadDependency<SkillsContainerSingleton>(Dependency);
			this.AddReadDependency<GlobalMapFriendlySingleton>(Dependency);
		}

		private void ProcessResurrectionSkill(NativeParallelHashSet<Entity> processedCorpses,
			GameStateArchetypesStorage gameStateArchetypesStorage, SkillsUtility skillsUtility, GlobalMap globalMap)
		{
			// IsEmptyIgnoreFilter skips scheduling when no entity is casting, without evaluating
			// any change filters.
			if (_query.IsEmptyIgnoreFilter)
			{
				return;
			}

			Dependency = PlayerResurrectionSkillJob.Schedule(this, _query, Dependency, ChangeCommandBuffer,
				DestroyCommandBuffer, _corpsesMap, _cadaverPrefabs, processedCorpses, gameStateArchetypesStorage,
				skillsUtility,
				globalMap);
		}
		
		private void ProcessConvertStateCommand(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer changeBuffer,
			SkillsUtility skillsUtility, GlobalMap globalMap)
		{
			if (_convertStateCommandQuery.IsEmptyIgnoreFilter ||
			    _selectedResurrectorRawQuery.IsEmptyIgnoreFilter)
			{
				return;
			}

			var entity = GetSingletonEntity<TogglePlayerResurrectAutoConvertCommand>();
			// A parameter of 1 turns sending to the converter on; any other value turns it off.
			var toSend = GetComponent<CommandParameterData>(entity).parameter == 1;

			Dependency = PlayerResurrectionAutoConvertCommandJob.Schedule(this, _selectedResurrectorRawQuery, Dependency, gameStateArchetypesStorage, changeBuffer,
				toSend);
		}

		private void ProcessResurrectionCommand(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer changeBuffer,
			SkillsUtility skillsUtility, GlobalMap globalMap)
		{
			// No command job runs when there is no command, no eligible selected resurrector, or
			// no free population slot. For example, a max of 40 and a current value of 40 leave 0
			// and skip.
			if (_playerResurrectionCommandQuery.IsEmptyIgnoreFilter ||
			    _selectedResurrectorQuery.IsEmptyIgnoreFilter ||
			    GameState.CommonState.populationMaxValue - GameState.CommonState.populationValue <= 0)
			{
				return;
			}

			// Gets the member _processedCorpses, which is the same set the skill job fills, so the
			// search ignores corpses already claimed this frame.
			Dependency = PlayerResurrectionCommandJob.Schedule(this, _selectedResurrectorQuery, Dependency,
				gameStateArchetypesStorage, changeBuffer, skillsUtility, _navigationUtility, _corpsesMap,
					_processedCorpses, globalMap);
		}

		private void ProcessResurrectionSpell(NativeParallelHashSet<Entity> processedCorpses,
			GameStateArchetypesStorage gameStateArchetypesStorage, GlobalMap globalMap)
		{
			// The spell arrives as a singleton command entity, which the job destroys, so each
			// spell resolves once.
			if (!HasSingleton<SpellUndeadResurrection>())
			{
				return;
			}

			// The singleton's position becomes the search centre; the job reads the range and
			// effect from global settings.
			var settings = GetSingleton<SpellUndeadResurrection>();
			var entity = GetSingletonEntity<SpellUndeadResurrection>();

			Dependency = SpellResurrectionCommandJob.Schedule(this, Dependency, entity, settings.position,
				ChangeCommandBuffer, DestroyCommandBuffer, _corpsesMap, _cadaverPrefabs, processedCorpses,
				gameStateArchetypesStorage, globalMap);
		}

		[BurstCompile]
		internal struct PlayerResurrectionAutoConvertCommandJob : IJobEntityBatch
		{
			/// <summary>
			/// Read-write handle, because the job rewrites sendToConvert in place in the chunk.
			/// </summary>
			private ComponentTypeHandle<PlayerResurrector> _playerResurrectorHandleRW;

			private GameStateArchetypesStorage _gameStateArchetypesStorage;
			private EntityCommandBuffer _changeBuffer;
			private bool _setAutoCast;

			public static JobHandle Schedule(SystemBase system, EntityQuery query, JobHandle dependency,
				GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer changeBuffer, bool setAutoCast)
			{
				dependency = new PlayerResurrectionAutoConvertCommandJob
				{
					_playerResurrectorHandleRW = system.GetComponentTypeHandle<PlayerResurrector>(),
					_gameStateArchetypesStorage = gameStateArchetypesStorage,
					_changeBuffer = changeBuffer,
					_setAutoCast = setAutoCast
				}.Schedule(query, dependency);

				return dependency;
			}

			/// <summary>
			/// Sets every resurrector in the batch to the requested flag and requests a units
			/// game-state update only when at least one value changed, so repeating the same toggle
			/// causes no update.
			/// </summary>
			public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
			{
				var playerResurrectorNativeArray = batchInChunk.GetNativeArray(_playerResurrectorHandleRW);

				var hasChanges = false;
				
				for (int i = 0; i < playerResurrectorNativeArray.Length; i++)
				{
					var playerResurrector = playerResurrectorNativeArray[i];

					if (playerResurrector.sendToConvert != _setAutoCast)
					{
						playerResurrector.sendToConvert = _setAutoCast;
						hasChanges = true;
						playerResurrectorNativeArray[i] = playerResurrector;
					}
				}

				if (hasChanges)
				{
					_gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Units);
				}
			}
		}

		[BurstCompile]
		internal struct PlayerResurrectionCommandJob : IJobEntityBatch
		{
			/// <summary>
			/// When a cast starts, navigation target and status are overwritten with a forced stop;
			/// other entities get their own values written back unchanged.
			/// </summary>
			private ComponentTypeHandle<AgentStatus> _agentStatusHandleRW;
			private ComponentTypeHandle<AgentTarget> _agentTargetHandleRW;
			
			[ReadOnly]
			private ComponentDataFromEntity<Translation> _translationDataRO;
			[ReadOnly]
			private EntityTypeHandle _entityTypeHandleRO;
			[ReadOnly]
			private ComponentTypeHandle<UnitSizeBase> _unitSizeBaseHandleRO;
			[ReadOnly]
			private SpatialSearchMap _corpsesMap;
			[ReadOnly]
			private GlobalMap _globalMap;

			private NativeParallelHashSet<Entity> _processedCorpses;
			private UnitFightState.Accessor _unitFightStateAccessor;
			private GameStateArchetypesStorage _gameStateArchetypesStorage;
			private EntityCommandBuffer _changeBuffer;
			private SkillsUtility _skillsUtility;
			private Navigation _navigationUtility;

			public static JobHandle Schedule(SystemBase system, EntityQuery query, JobHandle dependency,
				GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer changeBuffer,
				SkillsUtility skillsUtility, Navigation navigationUtility,
				SpatialSearchMap corpsesMap, NativeParallelHashSet<Entity> processedCorpses, GlobalMap globalMap)
			{
				dependency = new PlayerResurrectionCommandJob
				{
					_agentStatusHandleRW = system.GetComponentTypeHandle<AgentStatus>(),
					_agentTargetHandleRW = system.GetComponentTypeHandle<AgentTarget>(),
					_translationDataRO = system.GetComponentDataFromEntity<Translation>(isReadOnly: true),
					_entityTypeHandleRO = system.GetEntityTypeHandle(),
					_unitSizeBaseHandleRO = system.GetComponentTypeHandle<UnitSizeBase>(isReadOnly: true),

					_globalMap = globalMap,
					_processedCorpses = processedCorpses,
					_unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(system),
					_corpsesMap = corpsesMap,
					_navigationUtility = navigationUtility,
					_gameStateArchetypesStorage = gameStateArchetypesStorage,
					_skillsUtility = skillsUtility,
					_changeBuffer = changeBuffer
				}.Schedule(query, dependency);

				return dependency;
			}

			/// <summary>
			/// For each selected resurrector that has the skill enabled and no fight-state switch
			/// pending, looks for one corpse in cast range. If it finds one, it starts the cast: it
			/// adds the cast components, switches the fight state to casting and defending, and
			/// stops movement.
			/// </summary>
			public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
			{
				// An empty corpse map means no cast can start for any entity in the batch.
				if (_corpsesMap.CurrentDetailCount == 0)
				{
					return;
				}

				var hasChangeWithSettings = false;

				var entities = batchInChunk.GetNativeArray(_entityTypeHandleRO);
				var unitSizeBasesNativeArray = batchInChunk.GetNativeArray(_unitSizeBaseHandleRO);
				var statusAgentNativeArray = batchInChunk.GetNativeArray(_agentStatusHandleRW);
				var agentTargetNativeArray = batchInChunk.GetNativeArray(_agentTargetHandleRW);

				for (int i = 0; i < entities.Length; i++)
				{
					var entity = entities[i];

					var agentStatus = statusAgentNativeArray[i];
					var agentTarget = agentTargetNativeArray[i];

					if (!_skillsUtility.HasEnabledSkill(entity, UnitSkillType.PlayerResurrection))
					{
						continue;
					}

					if (_unitFightStateAccessor.StateSwitchInProgress(entity))
					{
						continue;
					}

					var position = _translationDataRO[entity].Value.xz;
					
					_skillsUtility.GetSkillData(entity, out PlayerResurrectionSkill skillData);
						
					// Range is counted from the unit's edge: a castRangeMax of 5 with a radius of
					// 0.5 gives 5.5, which is 30.25 when squared for the distance test.
					var castRangeMax = skillData.castRangeMax + unitSizeBasesNativeArray[i].value.Value.radius;
					var castRangeMaxSq = math.pow(castRangeMax, 2f);

					_corpsesMap.BeginIterate(position, castRangeMax);

					var corpseFound = false;

					// Each candidate from the map is checked again below against the exact squared
					// radius.
					while (_corpsesMap.Iterate(out var changed, out var endHash))
					{
						var closestEntity = _corpsesMap.GetCurrentEntitySingle();
						// Skips flagged entries, empty slots, entities without Translation, and
						// corpses another job claimed this frame.
						if (changed || closestEntity == Entity.Null ||
						    !_translationDataRO.HasComponent(closestEntity) ||
						    _processedCorpses.Contains(closestEntity))
						{
							continue;
						}

						var tp = _translationDataRO[closestEntity].Value.xz;
						// Corpses on water cells are never resurrected; the skill and spell jobs
						// use the same filter.
						if (_globalMap.GetFullMapCellValueByPos(tp).IsAllBitSet(GlobalMapCellFlags.Water) ||
						    math.distancesq(tp, position) > castRangeMaxSq)
						{
							continue;
						}

						// Only the existence of a corpse matters here. The corpse is not claimed,
						// so the skill job picks its targets again when the cast fires.
						corpseFound = true;
						break;
					}

					if (corpseFound)
					{
						hasChangeWithSettings = true;

						// Built from the skill's cooldown; adding it moves the unit into _query,
						// where the skill job drives the rest of the cast.
						var resurrectionSkillData =
							new PlayerResurrectionSkillData(skillData.cooldown);

						_changeBuffer.AddComponent(entity, resurrectionSkillData);

						_changeBuffer.AddComponent(entity,
							new Unit2dVoiceAudioTask { type = Unit2dVoiceEventType.SkillPlayerResurrection });

						_changeBuffer.AddComponent(entity, new CastTarget(entity, UnitSkillType.PlayerResurrection));
						_changeBuffer.AddComponent<InCast>(entity);
						_changeBuffer.AddComponent<InDefend>(entity, InDefend.Null);

						// Between BeginStateSwitch and EndStateSwitch the state is edited as a
						// copy; entities with a switch already in progress were skipped above.
						var unitFightState = _unitFightStateAccessor.BeginStateSwitch(entity);

						unitFightState.AddState(UnitFightStates.InCast | UnitFightStates.InDefend |
						                        UnitFightStates.WithCastTarget);
						unitFightState.RemoveState(UnitFightStates.InFight | UnitFightStates.InPatrol |
						                           UnitFightStates.InForceMove | UnitFightStates.InForceCast |
						                           UnitFightStates.InForceAttack | UnitFightStates.InAttackPoint |
						                           UnitFightStates.InAttackInMove | UnitFightStates.WithFightTarget |
						                           UnitFightStates.WithCommandQueue);

						_unitFightStateAccessor.EndStateSwitch(entity, ref unitFightState, false);
						
						// Overwrites the local agent values, and the loop writes them back to the
						// chunk just after.
						_navigationUtility.ForceStop(out agentTarget, out agentStatus);
					}

					statusAgentNativeArray[i] = agentStatus;
					agentTargetNativeArray[i] = agentTarget;
				}

				// At most one game-state update per batch, and only when a cast started.
				if (hasChangeWithSettings)
				{
					_gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Units);
				}
			}
		}

		[BurstCompile]
		internal struct PlayerResurrectionSkillJob : IJobEntityBatch
		{
			private ComponentTypeHandle<MmAnimationPropertyTime> _mmAnimationPropertyTimeHandleRW;
			private ComponentTypeHandle<MmAnimationPropertyType> _mmAnimationPropertyTypeHandleRW;
			private ComponentTypeHandle<SkillsData> _skillsDataHandleRW;
			private ComponentTypeHandle<Rotation> _rotationHandleRW;

			[ReadOnly]
			private ComponentDataFromEntity<BuildingBase> _buildingBaseDataRO;
			[ReadOnly]
			private ComponentDataFromEntity<Translation> _translationDataRO;
			[ReadOnly]
			private EntityTypeHandle _entityTypeHandleRO;
			[ReadOnly]
			private ComponentTypeHandle<PlayerResurrectionSkillData> _resurrectionSkillDataHandleRO;
			[ReadOnly]
			private ComponentTypeHandle<Translation> _translationHandleRO;
			[ReadOnly]
			private ComponentTypeHandle<UnitSizeBase> _unitSizeBaseHandleRO;
			[ReadOnly]
			private ComponentTypeHandle<PlayerResurrector> _playerResurrectorHandleRO;
			[ReadOnly]
			private ComponentTypeHandle<CastTarget> _castTargetHandleRO;
			
			[ReadOnly]
			private NativeParallelHashMap<int, Entity> _prefabsMap;
			[ReadOnly]
			private UnitSpawnUtility.JobThread _unitSpawnUtility;
			[ReadOnly]
			private SpatialSearchMap _corpsesMap;
			[ReadOnly]
			private NativeArray<Entity> _cadaverPrefabs;
			[ReadOnly]
			private GlobalMap _globalMap;
			
			private NativeReference<UndeadResourcesStatisticContainer> _currentResourcesStatisticContainer;
			private GameStateArchetypesStorage _gameStateArchetypesStorage;

			private NativeParallelHashSet<Entity> _processedCorpses;
			
			private EntityCommandBuffer _changeBuffer;
			private EntityCommandBuffer _destroyBuffer;

			private UnitFightState.Accessor _unitFightStateAccessor;
			private Navigation _navigationUtility;
			private SkillsUtility _skillsUtility;

			/// <summary>
			/// Null unless exactly one converter building exists; spawned units are sent to a
			/// converter only when this is set.
			/// </summary>
			private Entity _converterEntity;

			private float _elapsedTime;
			private float _deltaTime;

			/// <summary>
			/// Population snapshots taken at scheduling. _populationValue is raised for each spawn,
			/// so later casts in the same batch see fewer free slots.
			/// </summary>
			private int _populationValue;
			private int _populationMaxValue;
			
			[NativeDisableContainerSafetyRestriction]
			private NativeHeap<AStarTopLevelNode> _openSet;
			[NativeDisableContainerSafetyRestriction]
			private NativeParallelHashMap<int, AStarTopLevelNode> _closedSet;

			public static JobHandle Schedule(
				PlayerResurrectionSkillSystem system,
				EntityQuery query,
				JobHandle dependency,
				EntityCommandBuffer changeBuffer,
				EntityCommandBuffer destroyBuffer,
				SpatialSearchMap corpsesMap,
				NativeArray<Entity> cadaverPrefabs,
				NativeParallelHashSet<Entity> processedCorpses,
				GameStateArchetypesStorage gameStateArchetypesStorage,
				SkillsUtility skillsUtility,
				GlobalMap globalMap)
			{
				var prefabsEntitiesMapping =
					system.GetSingleton<PrefabsMapSingleton>().prefabsMap;
				var currentSettings =
					system.GetSingleton<CurrentSettingsSingleton>();

				// CalculateEntityCount runs on the main thread during scheduling; two or more
				// converters, like none, leave _converterEntity as Null.
				dependency =
					new PlayerResurrectionSkillJob
					{
						_mmAnimationPropertyTimeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyTime>(),
						_mmAnimationPropertyTypeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyType>(),
						_skillsDataHandleRW = system.GetComponentTypeHandle<SkillsData>(),
						_rotationHandleRW = system.GetComponentTypeHandle<Rotation>(),

						_converterEntity = system._undeadConvertersQuery.CalculateEntityCount() == 1
							? system._undeadConvertersQuery.GetSingletonEntity()
							: Entity.Null,
						_buildingBaseDataRO = system.GetComponentDataFromEntity<BuildingBase>(isReadOnly: true),
						_translationDataRO = system.GetComponentDataFromEntity<Translation>(isReadOnly: true),
						_entityTypeHandleRO = system.GetEntityTypeHandle(),
						_resurrectionSkillDataHandleRO = system.GetComponentTypeHandle<PlayerResurrectionSkillData>(isReadOnly: true),
						_translationHandleRO = system.GetComponentTypeHandle<Translation>(isReadOnly: true),
						_unitSizeBaseHandleRO = system.GetComponentTypeHandle<UnitSizeBase>(isReadOnly: true),
						_playerResurrectorHandleRO = system.GetComponentTypeHandle<PlayerResurrector>(isReadOnly: true),
						_castTargetHandleRO = system.GetComponentTypeHandle<CastTarget>(isReadOnly: true),

						_prefabsMap = prefabsEntitiesMapping,
						_unitSpawnUtility = UnitSpawnUtility.JobThread.Init(system, prefabsEntitiesMapping,
							currentSettings),
						_corpsesMap = corpsesMap,
						_globalMap = globalMap,
						_cadaverPrefabs = cadaverPrefabs,
						_currentResourcesStatisticContainer = CurrentUndeadResourcesStatisticRef,
						_gameStateArchetypesStorage = gameStateArchetypesStorage,
						_processedCorpses = processedCorpses,
						_changeBuffer = changeBuffer,
						_destroyBuffer = destroyBuffer,
						_unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(system),
						_navigationUtility = system._navigationUtility,
						_skillsUtility = skillsUtility,
						_elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
						_deltaTime = system.Time.DeltaTime,
						_populationValue = GameState.CommonState.populationValue,
						_populationMaxValue = GameState.CommonState.populationMaxValue
					}.Schedule(query, dependency);
				return dependency;
			}

			public void Execute(ArchetypeChunk chunk, int batchIndex)
			{
				// The A* containers are made at the start of each batch and disposed at its end.
				// The safety restriction is turned off because they are job-local scratch
				// fields and not inputs.
				if (!_openSet.IsCreated)
				{
					_openSet = new NativeHeap<AStarTopLevelNode>(10, Allocator.TempJob);
				}

				if (!_closedSet.IsCreated)
				{
					_closedSet = new NativeParallelHashMap<int, AStarTopLevelNode>(10, Allocator.TempJob);
				}

				// CurrentInfo caches this chunk's component arrays and seeds one Random for the
				// batch.
				var currentInfo = new CurrentInfo(chunk, this, batchIndex);
				var hasChangeWithSettings = false;

				for (int i = 0; i < chunk.Count; i++)
				{
					currentInfo.InitPerEntityData(i, this);

					// Entities casting another skill are left untouched, and their cached values
					// are not written back.
					if (currentInfo.CastTarget.skillType == UnitSkillType.PlayerResurrection)
					{
						if (ProcessCast(ref currentInfo))
						{
							hasChangeWithSettings = true;
						}

						// Writes back only the read-write components (animation, skills data and
						// rotation), including any changes ProcessCast made.
						currentInfo.WriteEntityDataBack();
					}
				}

				// Disposing and resetting to default make the next batch allocate fresh containers
				// in the IsCreated checks above.
				if (_openSet.IsCreated)
				{
					_openSet.Dispose();
					_openSet = default;
				}

				if (_closedSet.IsCreated)
				{
					_closedSet.Dispose();
					_closedSet = default;
				}
				
				if (!hasChangeWithSettings)
				{
					return;
				}

				// Requested once per batch, and only when some cast in the batch spawned a unit.
				_gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Population);
			}

			/// <summary>
			/// Every call that passes the state check reaches EndCast, so a cast can end on a frame
			/// where nothing spawned. The skill animation is set only on a frame that spawned.
			/// </summary>
			private bool ProcessCast(ref CurrentInfo currentInfo)
			{
				if (_unitFightStateAccessor.StateSwitchInProgress(currentInfo.Entity))
				{
					return false;
				}

				_skillsUtility.GetSkillData(currentInfo.Entity, out PlayerResurrectionSkill resurrectionSkill);

				var hasChangeWithSettings = DoCast(ref currentInfo, resurrectionSkill);

				if (hasChangeWithSettings)
				{
					SetAnimationStates(ref currentInfo, resurrectionSkill.animationType);
				}

				EndCast(ref currentInfo, resurrectionSkill);

				return hasChangeWithSettings;
			}

			private bool DoCast(ref CurrentInfo currentInfo,
				in PlayerResurrectionSkill resurrectionSkill)
			{
				// Fires only on the frame where the countdown crosses cooldown minus applyDelay.
				// With a cooldown of 10 and an applyDelay of 1 the threshold is 9: a
				// cooldownTimeLeft of 9.02 with a delta of 0.03 passes (8.99 ≤ 9 and 9.02 > 9),
				// while 9.10 or 8.95 does not. This job only reads cooldownTimeLeft.
				if (!(currentInfo.ResurrectionSkillData.cooldownTimeLeft - _deltaTime <= resurrectionSkill.cooldown - resurrectionSkill.applyDelay &&
				      currentInfo.ResurrectionSkillData.cooldownTimeLeft >
				      resurrectionSkill.cooldown - resurrectionSkill.applyDelay))
				{
					return false;
				}
				
				if (_corpsesMap.CurrentDetailCount == 0)
				{
					return false;
				}

				var hasChangeWithSettings = false;
				// Free slots bound the spawns per cast: a max of 30 and a current value of 28
				// allow two corpses, and zero or a negative value stops the loop before any spawn.
				var maxAttempts = _populationMaxValue - _populationValue;

				_corpsesMap.BeginIterate(currentInfo.Translation.Value.xz, currentInfo.CastRangeMax);

				while (_corpsesMap.Iterate(out var changed, out var endHash) && maxAttempts > 0)
				{
					var closestEntity = _corpsesMap.GetCurrentEntitySingle();
					if (changed || closestEntity == Entity.Null || !_translationDataRO.HasComponent(closestEntity) ||
					    _processedCorpses.Contains(closestEntity))
					{
						continue;
					}

					var tp = _translationDataRO[closestEntity].Value.xz;
					if (_globalMap.GetFullMapCellValueByPos(tp).IsAllBitSet(GlobalMapCellFlags.Water) ||
					    math.distancesq(tp, currentInfo.Translation.Value.xz) >
					    currentInfo.CastRangeMaxSq)
					{
						continue;
					}

					// Claims and destroys the corpse and picks the prefab before the effect and
					// the unit are spawned at the corpse's position.
					var prefabToSpawn = ProcessCorpseBeforeResurrection(ref currentInfo,
						out var targetPosition, closestEntity);

					SpawnCastEffect(targetPosition, resurrectionSkill);
					
					SpawnUnitPrefabs(ref currentInfo, prefabToSpawn, targetPosition);

					hasChangeWithSettings = true;

					maxAttempts--;
					// Keeps the snapshot current so the next resurrector in this batch gets fewer
					// free slots.
					_populationValue++;
				}

				return hasChangeWithSettings;
			}

			private void SpawnUnitPrefabs(ref CurrentInfo currentInfo, Entity prefabToSpawn,
				float2 targetPosition)
			{
				// Statistics count only prefabs that the spawn utility reports as undead citizens.
				if(_unitSpawnUtility.IsUndeadCitizen(prefabToSpawn))
				{
					var stats = _currentResourcesStatisticContainer.Value;
					stats.zombiesByCorpses++;
					_currentResourcesStatisticContainer.Value = stats;
				}
				
				// The area of the corpse position, passed on to GetFirstFreePosition when choosing
				// a destination near the converter.
				var areaId = _globalMap.GetAreaIdByPosition(targetPosition);
				// When send-to-convert applies and a destination is found, the unit spawns as an
				// undead citizen with a forced move to that point. Otherwise it spawns through the
				// plain spawn call with different flag values.
				if (ProcessSendToConvert(ref currentInfo, targetPosition.ToF3(), areaId, out var p))
				{
					var entity = _unitSpawnUtility.Spawn(
						currentInfo.Entity,
						prefabToSpawn,
						targetPosition.ToF3(),
						quaternion.identity,
						false,
						false,
						false,
						_changeBuffer,
						ref currentInfo.Random);

					// converterReference links the citizen to the single converter found at
					// scheduling.
					_changeBuffer.AddComponent(entity, new UndeadCitizen()
					{
						converterReference = _converterEntity
					});
					
					_changeBuffer.AddComponent<ToInside>(entity);
					_changeBuffer.AddComponent<InForceMove>(entity);
					_changeBuffer.AddComponent<InDefend>(entity, InDefend.Null);

					// The navigation request replaces the spawned unit's target and status, and
					// the fight state added below keeps it defending while force-moving.
					_navigationUtility.ForceRequest(p, out var agentTarget, out var agentStatus);
					_changeBuffer.SetComponent(entity, agentTarget);
					_changeBuffer.SetComponent(entity, agentStatus);
					
					_changeBuffer.AddComponent(entity, new UnitFightState(
						UnitFightStates.InDefend |
						UnitFightStates.InForceMove
					));
				}
				else
				{
					_unitSpawnUtility.Spawn(currentInfo.Entity, prefabToSpawn,
						targetPosition.ToF3(), quaternion.identity,
						true, true, false, _changeBuffer,
						ref currentInfo.Random);
				}
			}

			private Entity ProcessCorpseBeforeResurrection(ref CurrentInfo currentInfo,
				out float2 targetPosition, Entity corpseEntity)
			{
				targetPosition = float2.zero;

				IndicatorsUtility.RemoveUiIndicator(new CommandBufferCommands(_changeBuffer, Entity.Null),
					HelpersStorage.UIIndicatorType.Corpses, corpseEntity,
					IndicatorChangedValues.CorpseResurrect);

				_destroyBuffer.DestroyEntity(corpseEntity);
				// Added immediately so later candidates in this job and in the spell job this
				// frame skip the corpse, even though its destruction waits for the destroy buffer.
				_processedCorpses.Add(corpseEntity);

				// Uniform pick over all cadaver prefabs; NextInt's upper bound is exclusive.
				var prefabToSpawn = _cadaverPrefabs[currentInfo.Random.NextInt(0, _cadaverPrefabs.Length)];
				// Translation is still readable because DestroyEntity was only recorded in the
				// buffer.
				targetPosition = _translationDataRO[corpseEntity].Value.xz;

				return prefabToSpawn;
			}

			private void SpawnCastEffect(float2 targetPosition, in PlayerResurrectionSkill resurrectionSkill)
			{
				// No effect spawns when the effect id is zero or negative or the lifetime is
				// negative; a lifetime of exactly zero still spawns one.
				if (resurrectionSkill.effect <= 0 || resurrectionSkill.effectLifetime < 0f)
				{
					return;
				}

				// The effect is instantiated from the prefabs map by id, started at the current
				// session time, placed at the corpse, and removed after effectLifetime through
				// DelayedDestroy.
				var effectEntity = _changeBuffer.Instantiate(_prefabsMap[resurrectionSkill.effect]);

				_changeBuffer.AddComponent(effectEntity, new ShaderStartTime(_elapsedTime));
				_changeBuffer.AddComponent(effectEntity, new Translation
				{
					Value = targetPosition.ToF3()
				});

				_changeBuffer.AddComponent<DelayedDestroy>(effectEntity, new DelayedDestroy
				{
					timeLeft = resurrectionSkill.effectLifetime
				});
				
				_changeBuffer.AddComponent(effectEntity, new OneShotEventTask()
				{
					type = MapOneShotEventType.ResurrectFromSkill
				});
			}

			/// <summary>
			/// Ends the cast once cooldownTimeLeft falls to cooldown minus castDuration or below: a
			/// cooldown of 10 with a castDuration of 2 ends it at 8 or less. Until then the unit
			/// stays in InCast.
			/// </summary>
			private void EndCast(ref CurrentInfo currentInfo, in PlayerResurrectionSkill resurrectionSkill)
			{
				if (currentInfo.ResurrectionSkillData.cooldownTimeLeft >
				    resurrectionSkill.cooldown - resurrectionSkill.castDuration)
				{
					return;
				}

				if (_unitFightStateAccessor.StateSwitchInProgress(currentInfo.Entity))
				{
					return;
				}

				// Restarts the gap before the next skill cast from its base value.
				currentInfo.SkillsData.castBetweenSkillsCooldown =
					currentInfo.SkillsData.castBetweenSkillsCooldownBase;

				var unitFightState = _unitFightStateAccessor.BeginStateSwitch(currentInfo.Entity);

				// Only the cast flags are cleared; the InDefend set when the cast began stays on.
				unitFightState.RemoveState(UnitFightStates.InCast | UnitFightStates.WithCastTarget);

				_unitFightStateAccessor.EndStateSwitch(currentInfo.Entity, ref unitFightState, false);

				// Goes through SetAnimationStates, so the time stamp changes only if the animation
				// type differs.
				SetAnimationStates(ref currentInfo, AnimationType.Idle1);
			}

			private void SetAnimationStates(ref CurrentInfo currentInfo, AnimationType type)
			{
				// Skipping an unchanged type keeps the original start time, so a running animation
				// is not restarted.
				if (currentInfo.MmAnimationPropertyType.Value == (int)type)
				{
					return;
				}

				currentInfo.MmAnimationPropertyType.Value = (int)type;
				currentInfo.MmAnimationPropertyTime.Value = _elapsedTime;
			}

			private bool ProcessSendToConvert(ref CurrentInfo currentInfo, float3 position, int unitAreaId,
				out float2 targetPoint)
			{
				targetPoint = float2.zero;
				// Sending needs both the resurrector's flag and a single converter building.
				if (!currentInfo.PlayerResurrector.sendToConvert || _converterEntity == Entity.Null)
				{
					return false;
				}

				var buildingBase = _buildingBaseDataRO[_converterEntity];
				if (!GetClosestPoint(position.xz, buildingBase, ref currentInfo.Random, out targetPoint))
				{
					return false;
				}

				// No send when the corpse is already within 0.5 units of the target point, which
				// is 0.25 squared.
				if (math.lengthsq(targetPoint - position.xz) <= 0.25f)
				{
					return false;
				}

				// The point is replaced by the first free position the map finds in the unit's
				// area; if the map returns false, the unit takes the plain spawn.
				return _globalMap.GetFirstFreePosition(targetPoint, out targetPoint, unitAreaId);
			}

			/// <summary>
			/// Chooses a point beside the converter. When the grid line to it is free, this is the
			/// nearest spot on its bounds grown by 0.25 on each side; otherwise it is one of up to
			/// four edge points.
			/// </summary>
			private bool GetClosestPoint(float2 targetPoint, BuildingBase buildingBase,
				ref Random rnd, out float2 point)
			{
				point = float2.zero;
				var bounds = buildingBase.currentMapWorldBounds;

				var unitRegionId = _globalMap.GetAreaIdByPosition(targetPoint);
				var hasEdgePoint = _globalMap.GetBuildingEdgePoints(bounds,
					out var edgePoints, out var linkIds, out var regionIndices,
					unitRegionId);

				// No usable edge point for the unit's area means there is no destination.
				if (!math.any(hasEdgePoint))
				{
					return false;
				}

				var closestPointOnRect = UtilityMethods.ClosestPointOnRect((float2)bounds.xy - 0.25f, (float2)bounds.zw + 0.25f,
					targetPoint);

				if (_globalMap.GridTraversalFree(targetPoint, closestPointOnRect))
				{
					point = closestPointOnRect;
					return true;
				}

				// A random usable edge point is the fallback when no region path call below
				// reports success.
				point = edgePoints.GetRandomByBoolMask(hasEdgePoint, ref rnd);

				var startRegionId = _globalMap.GetRegionIdByPosition(targetPoint);
				var minTotalCost = int.MaxValue;
				
				// Each of the four edges reuses the A* scratch containers, cleared first, and
				// minTotalCost is shared by ref across the calls. Every successful call overwrites
				// point, so the last edge reporting success is used.
				for (var i = 0; i < 4; i++)
				{
					_openSet.Clear();
					_closedSet.Clear();
					if (!hasEdgePoint[i])
					{
						continue;
					}

					var endRegionId = regionIndices[i];
					
					UtilityMethods.FindRegionsPath(ref minTotalCost, _globalMap.Regions, _globalMap.Links, _closedSet, _openSet, startRegionId,
						endRegionId, out var success);

					if (success)
					{
						point = edgePoints[i];
					}
				}

				return true;
			}

			/// <summary>
			/// Per-entity working copy. The public fields are read-write values that
			/// WriteEntityDataBack stores; the private fields behind getters are inputs that are
			/// never written to the chunk.
			/// </summary>
			private struct CurrentInfo
			{
				public MmAnimationPropertyTime MmAnimationPropertyTime;
				public MmAnimationPropertyType MmAnimationPropertyType;
				public SkillsData SkillsData;
				public Rotation Rotation;
				public Random Random;

				private PlayerResurrectionSkillData _resurrectionSkillData;
				private Translation _translation;
				private float _castRangeMaxSq;
				private float _castRangeMax;
				private CastTarget _castTarget;
				private PlayerResurrector _playerResurrector;
				
				private Entity _entity;
				private int _entityIndex;
				private int _batchIndex;
			
				private NativeArray<MmAnimationPropertyTime> _mmAnimationPropertyTimes;
				private NativeArray<MmAnimationPropertyType> _mmAnimationPropertyTypes;
				private NativeArray<SkillsData> _skillsDatas;
				private NativeArray<Rotation> _rotations;

				private NativeArray<CastTarget> _castTargets;
				private NativeArray<PlayerResurrector> _playerResurrectors;
				private NativeArray<Translation> _translations;
				private NativeArray<UnitSizeBase> _unitSizeBases;
				private NativeArray<PlayerResurrectionSkillData> _resurrectionSkillDatas;
				private NativeArray<Entity> _entities;

				public PlayerResurrectionSkillData ResurrectionSkillData => _resurrectionSkillData;
				public Translation Translation => _translation;
				public float CastRangeMaxSq => _castRangeMaxSq;
				public float CastRangeMax => _castRangeMax;
				public CastTarget CastTarget => _castTarget;
				public PlayerResurrector PlayerResurrector => _playerResurrector;
				public Entity Entity => _entity;
				public int BatchIndex => _batchIndex;
				
				public CurrentInfo(in ArchetypeChunk chunk, in PlayerResurrectionSkillJob job, int batchIndex)
				{
					_batchIndex = batchIndex;
					_entities = chunk.GetNativeArray(job._entityTypeHandleRO);
					_mmAnimationPropertyTimes = chunk.GetNativeArray(job._mmAnimationPropertyTimeHandleRW);
					_mmAnimationPropertyTypes = chunk.GetNativeArray(job._mmAnimationPropertyTypeHandleRW);
					_skillsDatas = chunk.GetNativeArray(job._skillsDataHandleRW);
					_rotations = chunk.GetNativeArray(job._rotationHandleRW);
					_castTargets = chunk.GetNativeArray(job._castTargetHandleRO);
					_playerResurrectors = chunk.GetNativeArray(job._playerResurrectorHandleRO);
					_translations = chunk.GetNativeArray(job._translationHandleRO);
					_unitSizeBases = chunk.GetNativeArray(job._unitSizeBaseHandleRO);
					_resurrectionSkillDatas = chunk.GetNativeArray(job._resurrectionSkillDataHandleRO);
					// The seed is 1 plus elapsed time plus the batch index, truncated to uint: an
					// elapsed time of 12.7 in batch 2 gives 15.7, so 15. This one Random serves
					// every entity in the batch.
					Random = Random.CreateFromIndex((uint)(1 + job._elapsedTime + batchIndex));
					
					_resurrectionSkillData = default;
					_translation = default;
					_castRangeMaxSq = 0f;
					_castRangeMax = 0f;
					_castTarget = default;
					_playerResurrector = default;
					_entity = Entity.Null;
					// Stays -1 until InitPerEntityData runs, so WriteEntityDataBack must only
					// follow that call.
					_entityIndex = -1;
					MmAnimationPropertyTime = default;
					MmAnimationPropertyType = default;
					SkillsData = default;
					Rotation = default;
				}

				public void InitPerEntityData(int index, in PlayerResurrectionSkillJob job)
				{
					_entityIndex = index;

					MmAnimationPropertyTime = _mmAnimationPropertyTimes[index];
					MmAnimationPropertyType = _mmAnimationPropertyTypes[index];
					SkillsData = _skillsDatas[index];
					Rotation = _rotations[index];
					
					_resurrectionSkillData = _resurrectionSkillDatas[index];
					_translation = _translations[index];
					_playerResurrector = _playerResurrectors[index];
					_castTarget = _castTargets[index];
					_entity = _entities[index];
					
					var unitSizeBase = _unitSizeBases[index];
					job._skillsUtility.GetSkillData(_entity, out PlayerResurrectionSkill playerResurrectionSkill);
					// Same range rule as the command job: the skill range plus the unit's radius.
					_castRangeMax = playerResurrectionSkill.castRangeMax + unitSizeBase.value.Value.radius;
					_castRangeMaxSq = math.pow(_castRangeMax, 2f);
				}

				public void WriteEntityDataBack()
				{
					_mmAnimationPropertyTimes[_entityIndex] = MmAnimationPropertyTime;
					_mmAnimationPropertyTypes[_entityIndex] = MmAnimationPropertyType;
					_skillsDatas[_entityIndex] = SkillsData;
					_rotations[_entityIndex] = Rotation;
				}
			}
		}

		/// <summary>
		/// Single-threaded job that resolves one resurrection spell around a point, using the
		/// shared corpse map and the claimed-corpse set.
		/// </summary>
		[BurstCompile]
		private struct SpellResurrectionCommandJob : IJob
		{
			[ReadOnly]
			private ComponentDataFromEntity<Translation> _translationDataRO;
			[ReadOnly]
			private NativeParallelHashMap<int, Entity> _prefabsMap;
			[ReadOnly]
			private UnitSpawnUtility.JobThread _unitSpawnUtility;
			[ReadOnly]
			private SpatialSearchMap _corpsesMap;
			[ReadOnly]
			private NativeArray<Entity> _cadaverPrefabs;
			[ReadOnly]
			private GlobalMap _globalMap;
			
			private NativeReference<UndeadResourcesStatisticContainer> _currentResourcesStatisticContainer;
			private GameStateArchetypesStorage _gameStateArchetypesStorage;
			
			private NativeParallelHashSet<Entity> _processedCorpses;
			
			private EntityCommandBuffer _changeBuffer;
			private EntityCommandBuffer _destroyBuffer;

			private float _elapsedTime;

			private int _populationValue;
			private int _populationMaxValue;

			private float3 _targetPosition;
			
			private Random _random;
			
			private UndeadResurrectionSpellData _spellData;
			private float _castRangeMaxSq;
			private Entity _commandEntity;

			public static JobHandle Schedule(
				SystemBase system,
				JobHandle dependency,
				Entity commandEntity,
				float3 position,
				EntityCommandBuffer changeBuffer,
				EntityCommandBuffer destroyBuffer,
				SpatialSearchMap corpsesMap,
				NativeArray<Entity> cadaverPrefabs,
				NativeParallelHashSet<Entity> processedCorpses,
				GameStateArchetypesStorage gameStateArchetypesStorage,
				GlobalMap globalMap)
			{
				var prefabsEntitiesMapping =
					system.GetSingleton<PrefabsMapSingleton>().prefabsMap;
				var currentSettings =
					system.GetSingleton<CurrentSettingsSingleton>();
				var elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;

				// Spell data and range come from global Settings at scheduling. The squared range
				// is computed once for the distance test, and the seed is 1 plus elapsed time,
				// truncated.
				dependency =
					new SpellResurrectionCommandJob
					{
						_translationDataRO = system.GetComponentDataFromEntity<Translation>(isReadOnly: true),
					
						_prefabsMap = prefabsEntitiesMapping,
						_unitSpawnUtility = UnitSpawnUtility.JobThread.Init(system, prefabsEntitiesMapping,
							currentSettings),
						_corpsesMap = corpsesMap,
						_globalMap = globalMap,
						_cadaverPrefabs = cadaverPrefabs,
						_currentResourcesStatisticContainer = CurrentUndeadResourcesStatisticRef,
						_gameStateArchetypesStorage = gameStateArchetypesStorage,
						_processedCorpses = processedCorpses,
						_changeBuffer = changeBuffer,
						_destroyBuffer = destroyBuffer,
						_elapsedTime = elapsedTime,
						_populationValue = GameState.CommonState.populationValue,
						_populationMaxValue = GameState.CommonState.populationMaxValue,
						_commandEntity = commandEntity,
						_targetPosition = position,
						_spellData = Settings.globalSettings.data.undeadResurrectionSpellData,
						_random = Random.CreateFromIndex((uint)(1 + elapsedTime)),
						_castRangeMaxSq = math.pow(Settings.globalSettings.data.undeadResurrectionSpellData.range, 2f)
					}.Schedule(dependency);
				return dependency;
			}

			public void Execute()
			{
				// The command entity is destroyed first, so the spell is consumed even when no
				// corpse is found.
				_destroyBuffer.DestroyEntity(_commandEntity);
				
				// With no corpses the job returns before the population update at the end.
				if (_corpsesMap.CurrentDetailCount == 0)
				{
					return;
				}

				var maxAttempts = _populationMaxValue - _populationValue;
				_corpsesMap.BeginIterate(_targetPosition.xz, _spellData.range);
				while (_corpsesMap.Iterate(out var changed, out var endHash))
				{
					// When no slot is left, one limit warning is posted to the UI and the search
					// stops. The warning appears only if the map still yields a candidate after
					// the slots run out; for example, a max of 20 and a current value of 19
					// resurrect one corpse, then warn on the next candidate.
					if (maxAttempts <= 0)
					{
						var entity = _changeBuffer.CreateEntity();
						_changeBuffer.AddComponent(entity, new UIBridgeCommandPredefinedWarning()
						{
							messageType = PredefinedWarningMessageType.UndeadResurrectionLimit
						});
						break;
					}

					var closestEntity = _corpsesMap.GetCurrentEntitySingle();
					if (changed || closestEntity == Entity.Null || !_translationDataRO.HasComponent(closestEntity) ||
					    _processedCorpses.Contains(closestEntity))
					{
						continue;
					}

					var tp = _translationDataRO[closestEntity].Value.xz;
					if (_globalMap.GetFullMapCellValueByPos(tp).IsAllBitSet(GlobalMapCellFlags.Water) ||
					    math.distancesq(tp, _targetPosition.xz) > _castRangeMaxSq)
					{
						continue;
					}

					var prefabToSpawn = ProcessCorpseBeforeResurrection(out var targetPosition, closestEntity);
					SpawnCastEffect(targetPosition);
					
					SpawnUnitPrefabs(prefabToSpawn, targetPosition);

					maxAttempts--;
					_populationValue++;
				}
				
				// Requested whenever the search ran, even if nothing spawned.
				_gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Population);
			}
			private void SpawnUnitPrefabs(Entity prefabToSpawn,
				float2 targetPosition)
			{
				if (_unitSpawnUtility.IsUndeadCitizen(prefabToSpawn))
				{
					var stats = _currentResourcesStatisticContainer.Value;
					stats.zombiesByCorpses++;
					_currentResourcesStatisticContainer.Value = stats;
				}
				
				// Spell units have no caster entity and always take the plain spawn, never the
				// converter path.
				_unitSpawnUtility.Spawn(Entity.Null, prefabToSpawn,
					targetPosition.ToF3(), quaternion.identity,
					true, true, false, _changeBuffer,
					ref _random);
			}

			private Entity ProcessCorpseBeforeResurrection(out float2 targetPosition, Entity corpseEntity)
			{
				targetPosition = float2.zero;

				IndicatorsUtility.RemoveUiIndicator(new CommandBufferCommands(_changeBuffer, Entity.Null),
					HelpersStorage.UIIndicatorType.Corpses, corpseEntity,
					IndicatorChangedValues.CorpseResurrect);

				_destroyBuffer.DestroyEntity(corpseEntity);
				_processedCorpses.Add(corpseEntity);

				var prefabToSpawn = _cadaverPrefabs[_random.NextInt(0, _cadaverPrefabs.Length)];
				targetPosition = _translationDataRO[corpseEntity].Value.xz;

				return prefabToSpawn;
			}

			private void SpawnCastEffect(float2 targetPosition)
			{
				// The spell effect has no id check and a fixed one-second lifetime, unlike the
				// skill effect, whose lifetime comes from skill data.
				var effectEntity = _changeBuffer.Instantiate(_prefabsMap[_spellData.spawnEffect]);

				_changeBuffer.AddComponent(effectEntity, new ShaderStartTime(_elapsedTime));
				_changeBuffer.AddComponent(effectEntity, new Translation()
				{
					Value = targetPosition.ToF3()
				});

				_changeBuffer.AddComponent<DelayedDestroy>(effectEntity, new DelayedDestroy
				{
					timeLeft = 1f
				});
				
				_changeBuffer.AddComponent(effectEntity, new OneShotEventTask()
				{
					type = MapOneShotEventType.ResurrectFromSkill
				});
			}
		}
	}
}
