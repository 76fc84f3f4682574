/*
 * Drives gate entities between opened and closed. Commands on selected gates and "all gates"
 * commands start open/close processes, enemy gates start them on their own every two seconds
 * depending on whether player units are within range, and a timed process job finishes each
 * transition by flipping GateState and the wing's navigation entity. Every step is a job chained
 * through the system's Dependency, so scheduling order in OnUpdateSimulation is also execution
 * order. Structural changes go through ChangeCommandBuffer with the entity's query index as sort
 * key, while animation properties, GateState and in-flight processes are written directly through
 * component lookups. A persistent NativeReference carries one flag from a check job to the
 * all-gates command job within the same frame.
 */
using System.Runtime.CompilerServices;
using Attributes;
using Audio;
using Components;
using Components.Commands;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Transforms;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems
{
	/// <summary>
	/// Runs inside the transform group ahead of ParentSystem and only while the game-running,
	/// global-map-friendly and session-time singletons exist.
	/// </summary>
	[UpdateInGroup(typeof(TransformSystemGroup))]
	[UpdateBefore(typeof(ParentSystem))]
	public class GateSystem : SystemBaseSimulation
	{
		/// <summary>
		/// Countdown in seconds until the next enemy-gate scan; starts full, so the first scan
		/// happens one interval after enemy gates first appear.
		/// </summary>
		private float _enemyGatesCheck = ENEMY_GATES_CHECK_INTERVAL;
		private const float ENEMY_GATES_CHECK_INTERVAL = 2f;
		/// <summary>
		/// Search radius around an enemy gate's xz position, in the same units as Translation, used
		/// to look for player units in the spatial map.
		/// </summary>
		private const float ENEMY_GATES_CHECK_DISTANCE = 40f;

		/// <summary>
		/// Values written into the wing mesh's MmAnimationPropertyType; the open one is picked when
		/// a gate is or becomes opened, the close one otherwise.
		/// </summary>
		private const int OPEN_GATE_ANIMATION = 9;
		private const int CLOSE_GATE_ANIMATION = 10;

		/// <summary>
		/// Used only for a cheap IsEmptyIgnoreFilter early-out so the enemy scan timer does not run
		/// while no live enemy gates exist.
		/// </summary>
		private EntityQuery _enemyGatesQuery;

		/// <summary>
		/// Set by Gates_CheckAllCommands_Job when an unfinished all-gates process already moves in
		/// the requested direction; Gates_HandleAllGateOpenCloseCommand_Job then skips every gate.
		/// Reset to false by a job each time an all-gates command is handled.
		/// </summary>
		private NativeReference<bool> _allGatesCommandNotAllowed;

		private EntityQuery _handleEnemyGatesQuery;
		private EntityQuery _openCloseProcessQuery;
		private EntityQuery _immediateProcessQuery;
		private EntityQuery _handleGateToggleCommandQuery;
		private EntityQuery _checkAllCommandsQuery;
		private EntityQuery _handleAllGateOpenCloseCommandQuery;
		private EntityQuery _sessionTimeQuery;
		private EntityQuery _allGatesCommandQuery;

		/// <summary>
		/// Type handles are created once and refreshed with Update(this) right before each job that
		/// uses them, so their safety and version data match the current frame.
		/// </summary>
		private ComponentTypeHandle<GateState>            _gateStateReadHandle;
		private ComponentTypeHandle<Translation>          _translationReadHandle;
		private ComponentTypeHandle<OpenCloseGateProcess> _openCloseProcessWriteHandle;
		private ComponentTypeHandle<GateBase>             _gateBaseReadHandle;
		private ComponentTypeHandle<GateLeafReference>    _gateLeafReferenceReadHandle;
		/// <summary>
		/// A second, read-only handle for the same component lets the check job read processes
		/// without a write dependency, while the write handle above serves the process job.
		/// </summary>
		private ComponentTypeHandle<OpenCloseGateProcess> _openCloseProcessReadHandle;

		[ExcludeFromDocs]
		protected override void OnCreateSimulation()
		{
			// Without any of these singletons OnUpdateSimulation never runs, which also keeps the
			// session-time GetSingleton call further down from failing.
			RequireSingletonForUpdate<GameRunningSingleton>();
			RequireSingletonForUpdate<GlobalMapFriendlySingleton>();
			RequireSingletonForUpdate<CurrentSessionTimeSingleton>();

			// ClearMemory makes the flag start as false; it lives until OnDestroy disposes it.
			_allGatesCommandNotAllowed = new NativeReference<bool>(Allocator.Persistent, NativeArrayOptions.ClearMemory);

			// Excluding gates with a destroy request or delayed destroy keeps gates being removed
			// from counting toward the early-out.
			_enemyGatesQuery = GetEntityQuery(new EntityQueryDesc[]
			{
				new()
				{
					All  = new[] { ComponentType.ReadOnly<GateBase>(), ComponentType.ReadOnly<Enemy>() },
					None = new[] { ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<DelayedDestroy>() },
				},
			});
		}

		[ExcludeFromDocs]
		protected override void OnUpdateSimulation()
		{
			// One pair of lookups is shared by the immediate job and the process job; both write
			// to them, and the process job is scheduled later on the same Dependency chain, so it
			// sees the immediate job's writes.
			ComponentDataFromEntity<MmAnimationPropertyTime> animationsTimes = GetComponentDataFromEntity<MmAnimationPropertyTime>();
			ComponentDataFromEntity<MmAnimationPropertyType> animationsTypes = GetComponentDataFromEntity<MmAnimationPropertyType>();

			// All jobs record into this single parallel writer; their commands are applied when
			// the buffer is played back, not while these jobs run.
			EntityCommandBuffer.ParallelWriter parallelChangeBuffer = ChangeCommandBuffer.AsParallelWriter();
			GameStateArchetypesStorage gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();
			// Commands are handled first. New processes they add through the buffer are only seen
			// by the process job after playback, but reversals the all-gates job writes directly
			// into existing processes are already visible to TrackGatesOpenCloseProcess later this
			// frame.
			HandleToggleCommands(gameStateArchetypesStorage, parallelChangeBuffer);
			HandleAllGatesOpenCloseCommands(gameStateArchetypesStorage, parallelChangeBuffer);

			ProcessImmediateGateState(animationsTimes, animationsTypes, parallelChangeBuffer);

			TrackGatesOpenCloseProcess(gameStateArchetypesStorage, animationsTimes, animationsTypes, parallelChangeBuffer);
			ProcessEnemyGates(gameStateArchetypesStorage, parallelChangeBuffer);
		}

		private void ProcessEnemyGates(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter buffer)
		{
			// With no enemy gates the countdown is frozen rather than reset.
			if (_enemyGatesQuery.IsEmptyIgnoreFilter) return;

			// Example: at 0.5 s frames the value goes 1.5, 1.0, 0.5, 0.0 and still returns; the
			// fifth frame reaches -0.5, so the scan runs and the timer is set back to 2.
			_enemyGatesCheck -= Time.DeltaTime;
			if (_enemyGatesCheck >= 0f) return;

			_enemyGatesCheck = ENEMY_GATES_CHECK_INTERVAL;

			// Player units are looked up through this spatial map; its writer's dependency is
			// merged into Dependency before the job is scheduled, and the job is then registered
			// as a reader so later writers wait for it.
			SpatialSearchMap playersSpatialMap = this.GetContainer<SpatialSearchMap, PlayerUnitsSpatialMapSingleton>();
			Dependency = this.GetReadDependency<PlayerUnitsSpatialMapSingleton>(Dependency);
			Gates_HandleEnemyGates_Execute(gameStateArchetypesStorage, buffer, playersSpatialMap);
			this.AddReadDependency<PlayerUnitsSpatialMapSingleton>(Dependency);
		}

		private void TrackGatesOpenCloseProcess(GameStateArchetypesStorage gameStateArchetypesStorage, ComponentDataFromEntity<MmAnimationPropertyTime> animationsTimes,
												ComponentDataFromEntity<MmAnimationPropertyType> animationsTypes, EntityCommandBuffer.ParallelWriter buffer)
		{
			ComponentDataFromEntity<GateState> gatesState = GetComponentDataFromEntity<GateState>();
			// The process job uses session elapsed time, not frame time, as the base for animation
			// start values, and frame delta to advance each process.
			float time = _sessionTimeQuery.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
			float dt = Time.DeltaTime;
			Gates_OpenCloseProcess_Execute(gameStateArchetypesStorage, animationsTimes, animationsTypes, buffer, gatesState, time, dt);
		}

		private void ProcessImmediateGateState(ComponentDataFromEntity<MmAnimationPropertyTime> animationsTimes, ComponentDataFromEntity<MmAnimationPropertyType> animationsTypes,
											   EntityCommandBuffer.ParallelWriter buffer)
		{
			// Read-only Disabled lookup lets the immediate job decide whether the wing's
			// navigation entity needs InternalDisable added or removed.
			ComponentDataFromEntity<Disabled> disabled = GetComponentDataFromEntity<Disabled>(true);
			Gates_ImmediateProcess_Execute(animationsTimes, animationsTypes, buffer, disabled);
		}

		private void HandleToggleCommands(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter parallelChangeBuffer)
		{
			// Nothing is scheduled unless a GateToggleCommand singleton exists.
			if (!HasSingleton<GateToggleCommand>()) return;

			// The command's direction comes from the selection summary: if any selected gate is
			// opened, the toggle closes opened gates; otherwise it opens closed ones.
			bool opened = GameState.SelectedBuildingsState.state.Has(EnumsStorage.SelectedBuildingGameState.AnyGatesOpened);
			// Toggling is allowed only when both the open and close cooldowns have a zero y
			// component; when it is not, the job still runs and requests game-state updates but
			// starts no processes.
			bool allowToggleCommand = GameState.SelectedBuildingsState.closeGateCooldown.y == 0 && GameState.SelectedBuildingsState.openGateCooldown.y == 0;
			Gates_HandleGateToggleCommand_Execute(gameStateArchetypesStorage, parallelChangeBuffer, opened, allowToggleCommand);
		}

		private void HandleAllGatesOpenCloseCommands(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter parallelChangeBuffer)
		{
			if (!HasSingleton<GateAllOpenCloseCommand>()) return;

			// The command's CommandParameterData decides direction: 0 means open, any other value
			// means close.
			Entity gateCommand = _allGatesCommandQuery.GetSingletonEntity();
			int parameter = GetComponent<CommandParameterData>(gateCommand).parameter;

			bool toOpen = parameter == 0;

			ComponentDataFromEntity<OpenCloseGateProcess> openCloseGateProcesses = GetComponentDataFromEntity<OpenCloseGateProcess>();
			NativeReference<bool> reference = _allGatesCommandNotAllowed;

			// These three jobs must stay in this order on one Dependency chain: reset the shared
			// flag, let the check job possibly set it, then let the handle job read it.
			Gates_ResetAllCommandsCheck_Execute(reference);

			Gates_CheckAllCommands_Execute(toOpen, reference);

			Gates_HandleAllGateOpenCloseCommand_Execute(gameStateArchetypesStorage, parallelChangeBuffer, toOpen, openCloseGateProcesses, reference);
		}

		protected override void OnDestroy()
		{
			// Guards against double disposal or disposal of a reference never created.
			if (_allGatesCommandNotAllowed.IsCreated) _allGatesCommandNotAllowed.Dispose();
		}

		private void Gates_HandleEnemyGates_Execute(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter buffer, SpatialSearchMap playersSpatialMap)
		{
			// Refresh only the handles this job reads from chunks; the lookups are fetched fresh
			// as read-only.
			_gateStateReadHandle.Update(this);
			_translationReadHandle.Update(this);

			Gates_HandleEnemyGates_Job job = new Gates_HandleEnemyGates_Job
			{
				gameStateArchetypesStorage     = gameStateArchetypesStorage,
				buffer                         = buffer,
				playersSpatialMap              = playersSpatialMap,
				entityTypeHandle               = GetEntityTypeHandle(),
				threadIndex                    = 0,
				stateTypeHandle                = _gateStateReadHandle,
				translationTypeHandle          = _translationReadHandle,
				openCloseGateProcessFromEntity = GetComponentDataFromEntity<OpenCloseGateProcess>(true),
				translationFromEntity          = GetComponentDataFromEntity<Translation>(true),
			};
			// Parallel over live enemy gates; each entity only reads and records buffer commands,
			// so no entity writes data another one reads.
			Dependency = job.ScheduleParallel(_handleEnemyGatesQuery, Dependency);
		}

		private void Gates_OpenCloseProcess_Execute(GameStateArchetypesStorage gameStateArchetypesStorage, ComponentDataFromEntity<MmAnimationPropertyTime> animationsTimes,
													ComponentDataFromEntity<MmAnimationPropertyType> animationsTypes, EntityCommandBuffer.ParallelWriter buffer,
													ComponentDataFromEntity<GateState> gatesState, float time, float dt)
		{
			// The write handle must be refreshed because the job advances each process's time in
			// place.
			_openCloseProcessWriteHandle.Update(this);
			_gateBaseReadHandle.Update(this);
			_gateLeafReferenceReadHandle.Update(this);

			Gates_OpenCloseProcess_Job job = new Gates_OpenCloseProcess_Job
			{
				gameStateArchetypesStorage    = gameStateArchetypesStorage,
				animationsTimes               = animationsTimes,
				animationsTypes               = animationsTypes,
				buffer                        = buffer,
				gatesState                    = gatesState,
				time                          = time,
				dt                            = dt,
				entityTypeHandle              = GetEntityTypeHandle(),
				openCloseProcessTypeHandle    = _openCloseProcessWriteHandle,
				gateBaseTypeHandle            = _gateBaseReadHandle,
				gatePartsReferenceTypeHandle  = _gateLeafReferenceReadHandle,
			};
			// Schedule rather than ScheduleParallel keeps the job on one worker, which lets it
			// write GateState and the animation lookups at arbitrary entities.
			Dependency = job.Schedule(_openCloseProcessQuery, Dependency);
		}

		private void Gates_ImmediateProcess_Execute(ComponentDataFromEntity<MmAnimationPropertyTime> animationsTimes, ComponentDataFromEntity<MmAnimationPropertyType> animationsTypes,
													EntityCommandBuffer.ParallelWriter buffer, ComponentDataFromEntity<Disabled> disabled)
		{
			_gateLeafReferenceReadHandle.Update(this);
			_gateStateReadHandle.Update(this);

			Gates_ImmediateProcess_Job job = new Gates_ImmediateProcess_Job
			{
				animationsTimes              = animationsTimes,
				animationsTypes              = animationsTypes,
				buffer                       = buffer,
				disabled                     = disabled,
				entityTypeHandle             = GetEntityTypeHandle(),
				gatePartsReferenceTypeHandle = _gateLeafReferenceReadHandle,
				stateTypeHandle              = _gateStateReadHandle,
			};
			// Runs in parallel; each gate writes only its own wing mesh entity through lookups
			// marked to allow parallel writes.
			Dependency = job.ScheduleParallel(_immediateProcessQuery, Dependency);
		}

		private void Gates_HandleGateToggleCommand_Execute(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter parallelChangeBuffer, bool opened,
														   bool allowToggleCommand)
		{
			_gateStateReadHandle.Update(this);

			Gates_HandleGateToggleCommand_Job job = new Gates_HandleGateToggleCommand_Job
			{
				gameStateArchetypesStorage     = gameStateArchetypesStorage,
				parallelChangeBuffer           = parallelChangeBuffer,
				opened                         = opened,
				allowToggleCommand             = allowToggleCommand,
				entityTypeHandle               = GetEntityTypeHandle(),
				stateTypeHandle                = _gateStateReadHandle,
				openCloseGateProcessFromEntity = GetComponentDataFromEntity<OpenCloseGateProcess>(true),
			};
			// Parallel over selected own gates that are built and not being destroyed or placed.
			Dependency = job.ScheduleParallel(_handleGateToggleCommandQuery, Dependency);
		}

		private void Gates_CheckAllCommands_Execute(bool toOpen, NativeReference<bool> reference)
		{
			_openCloseProcessReadHandle.Update(this);

			Gates_CheckAllCommands_Job job = new Gates_CheckAllCommands_Job
			{
				toOpen            = toOpen,
				reference         = reference,
				entityTypeHandle  = GetEntityTypeHandle(),
				processTypeHandle = _openCloseProcessReadHandle,
			};
			// Single-threaded because every matching entity may write the one shared flag.
			Dependency = job.Schedule(_checkAllCommandsQuery, Dependency);
		}

		private void Gates_HandleAllGateOpenCloseCommand_Execute(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter parallelChangeBuffer, bool toOpen,
																 ComponentDataFromEntity<OpenCloseGateProcess> openCloseGateProcesses, NativeReference<bool> reference)
		{
			_gateStateReadHandle.Update(this);
			_gateBaseReadHandle.Update(this);

			Gates_HandleAllGateOpenCloseCommand_Job job = new Gates_HandleAllGateOpenCloseCommand_Job
			{
				gameStateArchetypesStorage = gameStateArchetypesStorage,
				parallelChangeBuffer       = parallelChangeBuffer,
				toOpen                     = toOpen,
				openCloseGateProcesses     = openCloseGateProcesses,
				reference                  = reference,
				entityTypeHandle           = GetEntityTypeHandle(),
				gateStateTypeHandle        = _gateStateReadHandle,
				gateBaseTypeHandle         = _gateBaseReadHandle,
			};
			// Parallel over own finished gates; the flag is only read here.
			Dependency = job.ScheduleParallel(_handleAllGateOpenCloseCommandQuery, Dependency);
		}

		private void Gates_ResetAllCommandsCheck_Execute(NativeReference<bool> reference)
		{
			Gates_ResetAllCommandsCheck_Job job = new Gates_ResetAllCommandsCheck_Job { reference = reference };
			// Scheduled on Dependency so the reset cannot overlap a previous frame's check or
			// handle job still using the flag.
			Dependency = job.Schedule(Dependency);
		}

		/// <summary>
		/// Builds every query and type handle the scheduling helpers use; the queries mirror the
		/// components each job reads or writes.
		/// </summary>
		protected override void OnCreateForCompiler()
		{
			base.OnCreateForCompiler();

			_handleEnemyGatesQuery = GetEntityQuery(new EntityQueryDesc[]
			{
				new()
				{
					All  = new[] { ComponentType.ReadOnly<GateState>(), ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<GateBase>(), ComponentType.ReadOnly<Enemy>() },
					None = new[] { ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<DelayedDestroy>() },
				},
			});

			_openCloseProcessQuery = GetEntityQuery(new EntityQueryDesc[]
			{
				new()
				{
					All = new[] { ComponentType.ReadOnly<GateBase>(), ComponentType.ReadOnly<GateLeafReference>(), ComponentType.ReadWrite<OpenCloseGateProcess>() },
				},
			});

			_immediateProcessQuery = GetEntityQuery(new EntityQueryDesc[]
			{
				new()
				{
					All = new[] { ComponentType.ReadOnly<GateLeafReference>(), ComponentType.ReadOnly<GateState>(), ComponentType.ReadOnly<GateStateImmediate>() },
				},
			});

			_handleGateToggleCommandQuery = GetEntityQuery(new EntityQueryDesc[]
			{
				new()
				{
					All  = new[] { ComponentType.ReadOnly<GateState>(), ComponentType.ReadOnly<GateBase>(), ComponentType.ReadOnly<Selected>() },
					None = new[]
					{
						ComponentType.ReadOnly<CurrentBuildingForConstruction>(), ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<DelayedDestroy>(),
						ComponentType.ReadOnly<InConstruction>(), ComponentType.ReadOnly<Enemy>(),
					},
				},
			});

			_checkAllCommandsQuery = GetEntityQuery(new EntityQueryDesc[]
			{
				new()
				{
					All = new[] { ComponentType.ReadOnly<OpenCloseGateProcess>() },
				},
			});

			_handleAllGateOpenCloseCommandQuery = GetEntityQuery(new EntityQueryDesc[]
			{
				new()
				{
					All  = new[] { ComponentType.ReadOnly<GateState>(), ComponentType.ReadOnly<GateBase>() },
					None = new[]
					{
						ComponentType.ReadOnly<CurrentBuildingForConstruction>(), ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<DelayedDestroy>(),
						ComponentType.ReadOnly<InConstruction>(), ComponentType.ReadOnly<Enemy>(),
					},
				},
			});

			_sessionTimeQuery = GetEntityQuery(new EntityQueryDesc[]
			{
				new()
				{
					All = new[] { ComponentType.ReadOnly<CurrentSessionTimeSingleton>() },
				},
			});

			_allGatesCommandQuery = GetEntityQuery(new EntityQueryDesc[]
			{
				new()
				{
					All = new[] { ComponentType.ReadOnly<GateAllOpenCloseCommand>() },
				},
			});

			// Only the process handle is writable; every other handle is read-only so parallel
			// jobs can share it.
			_gateStateReadHandle         = GetComponentTypeHandle<GateState>(true);
			_translationReadHandle       = GetComponentTypeHandle<Translation>(true);
			_openCloseProcessWriteHandle = GetComponentTypeHandle<OpenCloseGateProcess>(false);
			_gateBaseReadHandle          = GetComponentTypeHandle<GateBase>(true);
			_gateLeafReferenceReadHandle = GetComponentTypeHandle<GateLeafReference>(true);
			_openCloseProcessReadHandle  = GetComponentTypeHandle<OpenCloseGateProcess>(true);
		}

		/// <summary>
		/// Per enemy gate without a running process, opens it when no player unit is found near it
		/// and closes it when one is, recording a new process only if that changes its state.
		/// </summary>
		[BurstCompile]
		[NoAlias]
		internal struct Gates_HandleEnemyGates_Job : IJobEntityBatchWithIndex
		{
			public GameStateArchetypesStorage             gameStateArchetypesStorage;
			public EntityCommandBuffer.ParallelWriter      buffer;
			[ReadOnly] public SpatialSearchMap             playersSpatialMap;

			[ReadOnly] public EntityTypeHandle                           entityTypeHandle;
			[ReadOnly] public ComponentTypeHandle<GateState>             stateTypeHandle;
			[ReadOnly] public ComponentTypeHandle<Translation>           translationTypeHandle;
			[ReadOnly] public ComponentDataFromEntity<OpenCloseGateProcess> openCloseGateProcessFromEntity;
			[ReadOnly] public ComponentDataFromEntity<Translation>           translationFromEntity;

			/// <summary>
			/// Filled in by the job system for the running worker; the 0 set at scheduling is
			/// overwritten. The spatial map's parallel iteration calls are keyed by it.
			/// </summary>
			[NativeSetThreadIndex] internal int threadIndex;

			public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
			{
				NativeArray<Entity>     entities     = chunk.GetNativeArray(entityTypeHandle);
				NativeArray<GateState>  states       = chunk.GetNativeArray(stateTypeHandle);
				NativeArray<Translation> translations = chunk.GetNativeArray(translationTypeHandle);

				int count = chunk.Count;
				for (int i = 0; i != count; i++)
				{
					// Global index in the query, used as the buffer sort key so parallel commands
					// play back in a deterministic order.
					int originalEntityIndex = indexOfFirstEntityInQuery + i;
					this.ProcessEntity(entities[i], originalEntityIndex, threadIndex, states[i], translations[i]);
				}
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			private void ProcessEntity(Entity e, int entityInQueryIndex, int nativeThreadIndex, [NoAlias] in GateState state, [NoAlias] in Translation translation)
			{
				// A gate already opening or closing is left alone until that process ends.
				if (openCloseGateProcessFromEntity.HasComponent(e)) return;

				// Default is to open; an empty spatial map therefore opens every idle enemy gate.
				bool needSet = true;
				if (playersSpatialMap.CurrentDetailCount != 0)
				{
					// Searches the map around the gate's xz position within the check distance;
					// the 0f argument is passed as given.
					playersSpatialMap.BeginIterateParallel(translation.Value.xz, ENEMY_GATES_CHECK_DISTANCE, 0f, nativeThreadIndex);
					while (playersSpatialMap.IterateParallel(out bool isLast, out _, nativeThreadIndex))
					{
						Entity targetEntity = playersSpatialMap.GetCurrentEntityParallel(nativeThreadIndex);
						// Entries flagged isLast, null entities and entities without Translation
						// are skipped; the first other entity found is enough to decide.
						if (isLast || targetEntity == Entity.Null || !translationFromEntity.HasComponent(targetEntity)) continue;

						// A player unit is nearby, so the gate should be closed.
						needSet = false;
						break;
					}
				}

				// Example: a closed gate (opened false) with no unit nearby gives needSet true, so
				// it proceeds and gets an opening process; an opened gate in the same case returns
				// here.
				if (state.opened == needSet) return;

				// Added through the buffer, so the process appears after playback; fromAllCommand
				// keeps its default false, so enemy processes never block all-gates commands.
				this.buffer.AddComponent(entityInQueryIndex, e, new OpenCloseGateProcess { time = 0f, toOpen = needSet });
				gameStateArchetypesStorage.UpdateGameState( entityInQueryIndex, buffer, GameStateUpdateTaskType.Buildings);
			}
		}

		/// <summary>
		/// Advances each running open/close process by frame time, starts or restarts the wing
		/// animation when needed and, once the gate's openCloseTime is reached, finalizes the gate
		/// state.
		/// </summary>
		[BurstCompile]
		[NoAlias]
		internal struct Gates_OpenCloseProcess_Job : IJobEntityBatchWithIndex
		{
			public GameStateArchetypesStorage              gameStateArchetypesStorage;
			public ComponentDataFromEntity<MmAnimationPropertyTime> animationsTimes;
			public ComponentDataFromEntity<MmAnimationPropertyType> animationsTypes;
			public EntityCommandBuffer.ParallelWriter buffer;
			public ComponentDataFromEntity<GateState>              gatesState;
			public float                              time;
			public float                              dt;

			[ReadOnly]         public EntityTypeHandle                       entityTypeHandle;
			public             ComponentTypeHandle<OpenCloseGateProcess>     openCloseProcessTypeHandle;
			[ReadOnly]         public ComponentTypeHandle<GateBase>          gateBaseTypeHandle;
			[ReadOnly]         public ComponentTypeHandle<GateLeafReference> gatePartsReferenceTypeHandle;

			public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
			{
				NativeArray<Entity>              entities             = chunk.GetNativeArray(entityTypeHandle);
				NativeArray<OpenCloseGateProcess> openCloseProcesses  = chunk.GetNativeArray(openCloseProcessTypeHandle);
				NativeArray<GateBase>            gateBases            = chunk.GetNativeArray(gateBaseTypeHandle);
				NativeArray<GateLeafReference>   gateReferences       = chunk.GetNativeArray(gatePartsReferenceTypeHandle);

				int count = chunk.Count;
				for (int i = 0; i != count; i++)
				{
					int originalEntityIndex = indexOfFirstEntityInQuery + i;
					ProcessEntity(entities[i], originalEntityIndex, ref openCloseProcesses.ElementAt(i), in gateBases.ElementAt(i), in gateReferences.ElementAt(i));
				}
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			private void ProcessEntity(Entity e, int entityInQueryIndex, [NoAlias] ref OpenCloseGateProcess openCloseProcess, [NoAlias] in GateBase gateBase, [NoAlias] in GateLeafReference gatePartsReference)
			{
				float time = openCloseProcess.time;
				// Completion check uses the time stored before this frame's increment; the process
				// is removed, the nav entity is disabled for an opened gate or re-enabled for a
				// closed one, and GateState.opened takes the process direction.
				if (time >= gateBase.baseData.Value.openCloseTime)
				{
					this.buffer.RemoveComponent<OpenCloseGateProcess>(entityInQueryIndex, e);
					gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, buffer, GameStateUpdateTaskType.Buildings);
					if (openCloseProcess.toOpen) buffer.AddComponent<InternalDisable>(entityInQueryIndex, gatePartsReference.gateWingNavEntity);
					else this.buffer.RemoveComponent<InternalDisable>(entityInQueryIndex, gatePartsReference.gateWingNavEntity);

					// GateState is written directly, so it changes at once while the process
					// removal waits for buffer playback.
					GateState gateState = gatesState[e];
					gateState.opened = openCloseProcess.toOpen;
					gatesState[e] = gateState;
				}
				else if (openCloseProcess.time == 0f || openCloseProcess.needAnimationChange)
				{
					// Gates whose wing mesh has no animation time component still finish on time,
					// just without animation.
					if (animationsTimes.HasComponent(gatePartsReference.gateWingMeshEntity))
					{
						MmAnimationPropertyTime aTimeComp = animationsTimes[gatePartsReference.gateWingMeshEntity];
						MmAnimationPropertyType aTypeComp = animationsTypes[gatePartsReference.gateWingMeshEntity];

						// The animation value is session time minus progress already made.
						// Example: session time 100 and a reversed process at time 2 gives 98, as
						// if the motion began 2 seconds earlier.
						aTimeComp.Value = this.time - openCloseProcess.time;
						aTypeComp.Value = openCloseProcess.toOpen ? OPEN_GATE_ANIMATION : CLOSE_GATE_ANIMATION;

						animationsTimes[gatePartsReference.gateWingMeshEntity] = aTimeComp;
						animationsTypes[gatePartsReference.gateWingMeshEntity] = aTypeComp;
					}
				}

				// Runs on every branch, including the completing one, although the process is
				// removed on playback.
				openCloseProcess.time += dt;
			}
		}

		/// <summary>
		/// Once per gate carrying GateStateImmediate, snaps the wing animation and navigation to
		/// the current GateState without a transition, then removes the marker so it runs only
		/// once.
		/// </summary>
		[BurstCompile]
		[NoAlias]
		internal struct Gates_ImmediateProcess_Job : IJobEntityBatchWithIndex
		{
			/// <summary>
			/// Different gates write different wing mesh entities, so parallel writes through these
			/// lookups do not collide.
			/// </summary>
			[NativeDisableParallelForRestriction] public ComponentDataFromEntity<MmAnimationPropertyTime> animationsTimes;
			[NativeDisableParallelForRestriction] public ComponentDataFromEntity<MmAnimationPropertyType> animationsTypes;
			public                                       EntityCommandBuffer.ParallelWriter                buffer;
			[ReadOnly]                         public    ComponentDataFromEntity<Disabled>                 disabled;

			[ReadOnly] public EntityTypeHandle                  entityTypeHandle;
			[ReadOnly] public ComponentTypeHandle<GateLeafReference> gatePartsReferenceTypeHandle;
			[ReadOnly] public ComponentTypeHandle<GateState>         stateTypeHandle;

			public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
			{
				NativeArray<Entity>            entities             = chunk.GetNativeArray(entityTypeHandle);
				NativeArray<GateLeafReference> gateReferences       = chunk.GetNativeArray(gatePartsReferenceTypeHandle);
				NativeArray<GateState>         states               = chunk.GetNativeArray(stateTypeHandle);

				int count = chunk.Count;
				for (int i = 0; i != count; i++)
				{
					int originalEntityIndex = indexOfFirstEntityInQuery + i;
					ProcessEntity(entities[i], originalEntityIndex, in gateReferences.ElementAt(i), in states.ElementAt(i));
				}
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			private void ProcessEntity(Entity e, int entityInQueryIndex, [NoAlias] in GateLeafReference gatePartsReference, [NoAlias] in GateState state)
			{
				// Gates without an animated wing mesh keep the marker and are visited again on
				// later frames.
				if (!animationsTimes.HasComponent(gatePartsReference.gateWingMeshEntity)) return;

				MmAnimationPropertyTime aTimeComp = animationsTimes[gatePartsReference.gateWingMeshEntity];
				MmAnimationPropertyType aTypeComp = animationsTypes[gatePartsReference.gateWingMeshEntity];

				// Time 0 with the state's animation type sets the wing directly to the opened or
				// closed pose.
				aTimeComp.Value = 0;
				aTypeComp.Value = state.opened ? OPEN_GATE_ANIMATION : CLOSE_GATE_ANIMATION;

				animationsTimes[gatePartsReference.gateWingMeshEntity] = aTimeComp;
				animationsTypes[gatePartsReference.gateWingMeshEntity] = aTypeComp;

				// An opened gate's nav entity gets InternalDisable only if it is not already
				// Disabled; a closed gate's nav entity loses InternalDisable only if it is
				// Disabled, so matching states produce no command.
				if (state.opened && !disabled.HasComponent(gatePartsReference.gateWingNavEntity)) buffer.AddComponent<InternalDisable>(entityInQueryIndex,
																																	  gatePartsReference.gateWingNavEntity);
				else if (!state.opened && disabled.HasComponent(gatePartsReference.gateWingNavEntity)) buffer.RemoveComponent<InternalDisable>(entityInQueryIndex,
																																			   gatePartsReference.gateWingNavEntity);

				// Removing the marker through the buffer means it is still present until playback.
				this.buffer.RemoveComponent<GateStateImmediate>(entityInQueryIndex, e);
			}
		}

		/// <summary>
		/// For each selected own gate, starts a transition in the toggle's direction when the gate
		/// is idle, in the state being toggled away from, and cooldowns allow it.
		/// </summary>
		[BurstCompile]
		[NoAlias]
		internal struct Gates_HandleGateToggleCommand_Job : IJobEntityBatchWithIndex
		{
			public GameStateArchetypesStorage            gameStateArchetypesStorage;
			public EntityCommandBuffer.ParallelWriter    parallelChangeBuffer;
			public bool                                  opened;
			public bool                                  allowToggleCommand;

			[ReadOnly] public EntityTypeHandle                               entityTypeHandle;
			[ReadOnly] public ComponentTypeHandle<GateState>                 stateTypeHandle;
			[ReadOnly] public ComponentDataFromEntity<OpenCloseGateProcess>      openCloseGateProcessFromEntity;

			public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
			{
				NativeArray<Entity>     entities = chunk.GetNativeArray(entityTypeHandle);
				NativeArray<GateState>  states = chunk.GetNativeArray(stateTypeHandle);
				
				int count = chunk.Count;
				for (int i = 0; i != count; i++)
				{
					int originalEntityIndex = indexOfFirstEntityInQuery + i;
					ProcessEntity(entities[i], originalEntityIndex, in states.ElementAt(i));
				}
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			private void ProcessEntity(Entity e, int entityInQueryIndex, [NoAlias] in GateState state)
			{
				// Example: with opened true, opened selected gates get a closing process while
				// gates already closed or mid-process are unchanged.
				if (!openCloseGateProcessFromEntity.HasComponent(e) && state.opened == opened && allowToggleCommand)
				{
					// The process and a one-shot open or close event are added together, so each
					// started transition raises exactly one event.
					this.parallelChangeBuffer.AddComponent(entityInQueryIndex, e, new OpenCloseGateProcess { time = 0f, toOpen = !opened });
					this.parallelChangeBuffer.AddComponent(entityInQueryIndex, e, new OneShotEventTask { type = !opened ? MapOneShotEventType.GateOpen : MapOneShotEventType.GateClose });
				}

				// Requested for every selected gate, whether or not a process was added.
				gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, parallelChangeBuffer, GameStateUpdateTaskType.Buildings);
			}
		}

		/// <summary>
		/// Sets the shared flag when any running process moving in the requested direction was
		/// started by an all-gates command.
		/// </summary>
		[BurstCompile]
		[NoAlias]
		internal struct Gates_CheckAllCommands_Job : IJobEntityBatchWithIndex
		{
			public                          bool                                                toOpen;
			public                          NativeReference<bool>                               reference;
			[ReadOnly] public               EntityTypeHandle                                    entityTypeHandle;
			[ReadOnly] public               ComponentTypeHandle<OpenCloseGateProcess>           processTypeHandle;

			public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
			{
				NativeArray<Entity> entities = chunk.GetNativeArray(entityTypeHandle);
				NativeArray<OpenCloseGateProcess> processes = chunk.GetNativeArray(processTypeHandle);

				int count = chunk.Count;
				for (int i = 0; i != count; i++)
				{
					int originalEntityIndex = indexOfFirstEntityInQuery + i;
					ProcessEntity(entities[i], originalEntityIndex, processes.ElementAt(i));
				}
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			private void ProcessEntity(Entity e, int entityInQueryIndex, [NoAlias] in OpenCloseGateProcess process)
			{
				// Processes in the other direction are ignored, and once the flag is set the rest
				// of the entities do nothing.
				if (process.toOpen != toOpen || reference.Value) return;

				// Processes started by toggles or enemy logic never set the flag, even when they
				// move the same way.
				if (process.fromAllCommand) reference.Value = true;
			}
		}
		
		/// <summary>
		/// For each own built gate, reverses or keeps existing processes and starts new ones so
		/// every gate ends up moving toward the requested state, unless the check job set the flag.
		/// </summary>
		[BurstCompile]
		[NoAlias]
		internal struct Gates_HandleAllGateOpenCloseCommand_Job : IJobEntityBatchWithIndex
		{
			public GameStateArchetypesStorage            gameStateArchetypesStorage;
			public EntityCommandBuffer.ParallelWriter    parallelChangeBuffer;
			public bool                                  toOpen;
			/// <summary>
			/// Each entity reads and writes only its own process, so parallel writes do not
			/// collide.
			/// </summary>
			[NativeDisableParallelForRestriction]
			public ComponentDataFromEntity<OpenCloseGateProcess> openCloseGateProcesses;
			/// <summary>
			/// The flag was fully written by the single-threaded check job that precedes this one
			/// on the dependency chain.
			/// </summary>
			[ReadOnly]
			public NativeReference<bool> reference;

			[ReadOnly] public EntityTypeHandle      entityTypeHandle;
			[ReadOnly] public ComponentTypeHandle<GateState> gateStateTypeHandle;
			[ReadOnly] public ComponentTypeHandle<GateBase>  gateBaseTypeHandle;

			public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
			{
				NativeArray<Entity>     entities = chunk.GetNativeArray(entityTypeHandle);
				NativeArray<GateState>  states = chunk.GetNativeArray(gateStateTypeHandle);
				NativeArray<GateBase>   bases = chunk.GetNativeArray(gateBaseTypeHandle);
				
				int count = chunk.Count;
				for (int i = 0; i != count; i++)
				{
					int originalEntityIndex = indexOfFirstEntityInQuery + i;
					this.ProcessEntity(entities[i], originalEntityIndex, states[i], bases[i]);
				}
			}

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			private void ProcessEntity(Entity e, int entityInQueryIndex, [NoAlias] in GateState gateState, [NoAlias] in GateBase gateBase)
			{
				// A repeated all-gates command in a direction already being carried out by an
				// all-gates process changes nothing, not even game-state updates.
				if (reference.Value) return;

				float totalAnimationDuration;
				{
					BlobAssetReference<GateBaseData> baseGateDataReference = gateBase.baseData;
					totalAnimationDuration = baseGateDataReference.Value.openCloseTime;
				}
				
				// Existing processes are edited in place so the process job sees the change in the
				// same frame.
				if (openCloseGateProcesses.HasComponent(e))
				{
					OpenCloseGateProcess process = openCloseGateProcesses[e];
					if (process.toOpen != toOpen)
					{
						// Mirroring time keeps the motion continuous: with openCloseTime 3 and 1
						// second spent opening, closing restarts at 2, leaving 1 second to close.
						process.time = totalAnimationDuration - process.time;
						process.needAnimationChange = true;
					}
					// Set even when the direction already matches; fromAllCommand is left as it
					// was.
					process.toOpen = toOpen;
					openCloseGateProcesses[e] = process;
				}
				else
				{
					// Idle gates already in the requested state get nothing; others get a process
					// flagged fromAllCommand plus a one-shot event.
					if (gateState.opened != toOpen)
					{
						parallelChangeBuffer.AddComponent(entityInQueryIndex, e, new OpenCloseGateProcess { time = 0f, toOpen = toOpen, fromAllCommand = true });
						parallelChangeBuffer.AddComponent(entityInQueryIndex, e, new OneShotEventTask { type = toOpen ? MapOneShotEventType.GateOpen : MapOneShotEventType.GateClose });
					}
				}

				// Requested for every gate reached here, changed or not.
				gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, parallelChangeBuffer, GameStateUpdateTaskType.Buildings);
			}
		}

		/// <summary>
		/// Clears the shared flag on a worker so the reset is ordered with the jobs that read and
		/// write it.
		/// </summary>
		[BurstCompile]
		[NoAlias]
		private struct Gates_ResetAllCommandsCheck_Job : IJob
		{
			public NativeReference<bool> reference;

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			private void Reset()
			{
				reference.Value = false;
			}

			public void Execute()
			{
				this.Reset();
			}
		}
	}
}
