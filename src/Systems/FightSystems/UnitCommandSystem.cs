/*
 * Turns player command singletons (move, attack-move, patrol, tower exit, attack, zombie convert,
 * to-tower, hold toggle, heal cast) into per-unit command queues, then advances those queues into
 * navigation requests and fight-state changes each frame. OnUpdateSimulation handles at most one
 * command per frame through a fixed priority chain. Formation commands first fill the shared
 * NativeFormationUtility with a target slot per selected unit, and the result is packed into an
 * EnqueueCommand. QueueCommandJob appends that command to each selected unit's queue and picks the
 * next feasible queued command for idle units. Units inside selected towers are handled by
 * separate tower jobs. Structural changes go through the context's command buffers, and fight
 * states change only inside UnitFightState.Accessor Begin/End pairs.
 */
using System.Runtime.CompilerServices;
using Attributes;
using Components;
using Components.Commands;
using Components.Commands.UnitCommands;
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.ResearchComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Skills;
using Components.Structs;
using ScriptableObjectDefinitions;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Random = Unity.Mathematics.Random;
using static Components.Navigation;
using static Unity.Entities.ComponentType;
using UnityEngine;

namespace Systems.FightSystems
{
	[UpdateInGroup(typeof(FightGroup))]
	[UpdateBefore(typeof(AttackSearchSystem))]
	public class UnitCommandSystem : SystemBaseSimulation
	{
		/// <summary>
		/// Added component-wise to a building's bounds before ClosestPointOnRect. The first two
		/// components drop by 0.1 and the last two rise by 0.1, so a rect stored as min corner then
		/// max corner grows by 0.1 on every side.
		/// </summary>
		private static readonly float4 BOUNDS_OFFSET = new float4(-0.1f, -0.1f, 0.1f, 0.1f);
		
		/// <summary>
		/// Describes the one new player order for this frame, which QueueCommandJob turns into a
		/// queue entry for every selected unit it visits. The Default value has HasCommand false;
		/// the job then only advances existing queues and enemy navigation.
		/// </summary>
		internal struct EnqueueCommand
		{
			public bool               HasCommand;
			/// <summary>
			/// True when the command's parameter was nonzero. EnqueueUnitCommand then appends to
			/// the unit's existing queue instead of replacing it, unless the queue is empty or ends
			/// in a patrol.
			/// </summary>
			public bool               IsEnqueue;
			/// <summary>
			/// Entity.Null for ground orders. For Attack, UnitToTower, ZombiesConvert and Cast,
			/// this entity's Translation supplies the order point in EnqueueUnitCommand.
			/// </summary>
			public Entity             CommandTarget;
			public UnitSkillType      SourceSkill;
			public UnitQueueCommandType CommandType;
			
			/// <summary>
			/// All fields are zero, so HasCommand is false and QueueCommandJob uses the query
			/// without selected units.
			/// </summary>
			public static EnqueueCommand Default => default;

			/// <summary>
			/// Ground-order form: there is no target entity, and the point is filled in later per
			/// unit from its formation slot.
			/// </summary>
			public static EnqueueCommand Create(bool isEnqueue, UnitSkillType sourceSkill, UnitQueueCommandType commandType)
			{
				return new EnqueueCommand {HasCommand = true, IsEnqueue = isEnqueue, CommandTarget = Entity.Null, SourceSkill = sourceSkill, CommandType = commandType};
			}
			
			/// <summary>
			/// Targeted form used by attack, to-tower, zombie convert and heal cast orders.
			/// </summary>
			public static EnqueueCommand Create(bool isEnqueue, Entity target, UnitSkillType sourceSkill, UnitQueueCommandType commandType)
			{
				return new EnqueueCommand
				{
					HasCommand   = true, 
					IsEnqueue    = isEnqueue, 
					CommandTarget  = target, 
					SourceSkill = sourceSkill, 
					CommandType  = commandType
				};
			}
			
			/// <summary>
			/// Combines the frame-wide order fields with per-unit data into the buffer element
			/// stored on a unit. The data are the formation group id read from the container, the
			/// world point and an optional facing direction (zero when there is none).
			/// </summary>
			public Components.RawComponents.FightComponents.UnitQueueCommand AsQueueCommand(int groupId, float2 worldPosition, float2 direction = default)
			{
				return new Components.RawComponents.FightComponents.UnitQueueCommand
				{
					groupId         = groupId,
					point           = worldPosition,
					direction       = direction,
					sourceSkill     = SourceSkill,
					entity          = CommandTarget,
					commandType     = CommandType
				};
			}
		}

		/// <summary>
		/// Counts living non-enemy units for the formation's maxUnitCount in GetSettings; no other
		/// method reads it.
		/// </summary>
		private EntityQuery _playerUnitQueue;
		/// <summary>
		/// Selected friendly units with size, position, heading and id. PrepareFormationJob pushes
		/// these into the formation, and an empty query makes ProcessFormationCommand return
		/// Default.
		/// </summary>
		private EntityQuery _unitsQueue;
		/// <summary>
		/// When this query is empty, the formation view is initialized through ChangeEcb at the
		/// start of the update.
		/// </summary>
		private EntityQuery _drawCursorQueue;

		/// <summary>
		/// Units with a command queue, plus enemies that are navigating by attack-move or patrol.
		/// QueueCommandJob uses this query on frames without a new order.
		/// </summary>
		private EntityQuery _processUnitQueue;
		/// <summary>
		/// Same as above plus selected units. This lets a selected unit that has no queue buffer
		/// yet receive the new order.
		/// </summary>
		private EntityQuery _processUnitWithSelectedQueue;

		/// <summary>
		/// Selected tower places that are not dead, being destroyed or being demolished. The tower
		/// jobs run over this query and return early when it is empty.
		/// </summary>
		private EntityQuery _towerQueue;
		/// <summary>
		/// Selected friendly units that are not on a tower. Attack and heal orders produce an
		/// EnqueueCommand only when this query is non-empty; garrisoned units are ordered by the
		/// tower jobs instead.
		/// </summary>
		private EntityQuery _selectedUnitQueue;

		/// <summary>
		/// Created in OnStartRunning and disposed in OnDestroy. Formation jobs write to it through
		/// AsParallelWriter; QueueCommandJob and TowerFormationOutJob read slot positions, area and
		/// direction from it through AsReader.
		/// </summary>
		private NativeFormationUtility _formationUtility;
		private Navigation             _navigationUtility;

		private NativeParallelHashMap<int, FormationGroupObject> _presetOrderMap;

		[ExcludeFromDocs]
		protected override void OnCreateSimulation()
		{
			_unitsQueue               = GetEntityQuery(new EntityQueryDesc[]
			{
				new EntityQueryDesc
				{
					// Units in formation need all of these components, which PrepareFormationJob
					// and the formation utility read.
					All  = new ComponentType[] {ReadOnly<Selected>(), ReadOnly<UnitBase>(), ReadOnly<UnitSizeBase>(), ReadOnly<Translation>(), ReadOnly<MoveHeading>(), ReadOnly<ObjectId>()},
					None = new ComponentType[] {ReadOnly<Enemy>()}
				}
			});

			// Any living unit that carries a UnitQueueCommand buffer.
			var unitQueueDesc  = new EntityQueryDesc
			{
				All  = new ComponentType[] {ReadOnly<UnitQueueCommand>(), ReadOnly<UnitBase>()},
				None = new ComponentType[] {ReadOnly<Dead>(), ReadOnly<DelayedDestroy>()}
			};
			// Units on towers are excluded because tower jobs order them directly from the tower's
			// place buffer.
			var selectUnitDesc = new EntityQueryDesc
			{
				All  = new ComponentType[] {ReadOnly<Selected>(), ReadOnly<UnitBase>()},
				None = new ComponentType[] {ReadOnly<Enemy>(), ReadOnly<Dead>(), ReadOnly<DelayedDestroy>(), ReadOnly<UnitOnTower>() }
			};

			// Enemies held by a wave holder are left out, so only free enemies with attack-move or
			// patrol data are advanced here.
			var enemyDesc = new EntityQueryDesc
			{
				All = new ComponentType[] { ReadOnly<Enemy>() },
				Any = new ComponentType[] { ReadOnly<InAttackInMove>(), ReadOnly<EnemyPatrolData>() },
				None = new ComponentType[] { ReadOnly<Dead>(), ReadOnly<WaveHolderReference>(), ReadOnly<DelayedDestroy>()}
			};
			
			_playerUnitQueue = GetEntityQuery(new EntityQueryDesc[]
			{
				new EntityQueryDesc
				{
					All  = new ComponentType[] {ReadOnly<UnitBase>()},
					None = new ComponentType[] {ReadOnly<Enemy>(), ReadOnly<Dead>()}
				}
			});

			_towerQueue = GetEntityQuery(new EntityQueryDesc[]
			{
				new EntityQueryDesc
				{
					All = new ComponentType[] { ReadOnly<TowerPlace>(), ReadOnly<Selected>() },
					None = new ComponentType[] { ReadOnly<Dead>(), ReadOnly<DelayedDestroy>(), ReadOnly<BuildingDestroyRequest>() }
				}
			});
			
			// A query built from several descriptions matches entities that satisfy any one of
			// them, so this is the union of queued units and navigating enemies.
			_processUnitQueue         = GetEntityQuery(unitQueueDesc, enemyDesc);
			_processUnitWithSelectedQueue = GetEntityQuery(unitQueueDesc, enemyDesc, selectUnitDesc);
			_selectedUnitQueue            = GetEntityQuery(selectUnitDesc);
			_drawCursorQueue          = GetEntityQuery(typeof(FormationViewPriority));
			
			// This utility is refreshed in every Context constructor before QueueCommandJob copies
			// it.
			_navigationUtility        = Navigation.Initialize(this);
			_presetOrderMap           = new NativeParallelHashMap<int, FormationGroupObject>(128, Allocator.Persistent);

			// The system does not update until these four singletons exist; OnStartRunning and
			// OnUpdateSimulation read them without checks.
			RequireSingletonForUpdate<CurrentSettingsSingleton>();
			RequireSingletonForUpdate<PrefabsMapSingleton>();
			RequireSingletonForUpdate<GameRunningSingleton>();
			RequireSingletonForUpdate<FormationEnvironmentSingleton>();
		}

		protected override void OnDestroy()
		{
			// The IsCreated checks are needed because the formation utility is allocated only once
			// the system first starts running.
			if (_formationUtility.IsCreated) _formationUtility.Dispose();
			if (_presetOrderMap.IsCreated) _presetOrderMap.Dispose();
		}

		protected override void OnStartRunning()
		{
			// OnStartRunning can run again after the system stops and restarts, so this guard
			// keeps a single persistent allocation.
			if (_formationUtility.IsCreated) return;

			var globalSettings = this.GetSingleton<CurrentSettingsSingleton>().globalSettings.data;
			
			var formationContainer = this.GetSingleton<FormationEnvironmentSingleton>().Container;
			// The unit type count sizes the formation data. The four colors tint the move and
			// attack previews in their main and back parts, and the query lets the utility find
			// its view entities.
			var initData = new NativeFormationUtility.InitializeData
			{
				maxUnitTypeCount = formationContainer.UnitTypeCount,

				mainMoveColor   = globalSettings.formationMoveMainColor.ToFloat4(),
				backMoveColor   = globalSettings.formationMoveBackColor.ToFloat4(),
				mainAttackColor = globalSettings.formationAttackMainColor.ToFloat4(),
				backAttackColor = globalSettings.formationAttackBackColor.ToFloat4(),
				
				DrawCursorQueue = _drawCursorQueue
			};
			_formationUtility = new NativeFormationUtility(initData, Allocator.Persistent);
		}

		protected override void OnUpdateSimulation()
		{
			// A fresh Context each frame refreshes the navigation utility and tower place
			// accessors that the jobs copy.
			var           context       = new Context(this);
			EnqueueCommand enqueueCommand = EnqueueCommand.Default;

			// Creates the formation view entities through ChangeEcb before any command needs them.
			if (_drawCursorQueue.IsEmptyIgnoreFilter) Dependency = _formationUtility.InitializeFormationView(this, context.ChangeEcb, Dependency);

			// Presets are applied outside the else-if chain below, so a preset and a move order
			// can both be handled in the same frame.
			if (HasSingleton<ApplyFormationPresetCommand>()) ProcessFormationPresetCommand();
			
			// Only the first command singleton present in this order is handled in a frame. For
			// example, if UnitMoveCommand and UnitAttackCommand both exist, only the move is
			// processed.
			if (HasSingleton<UnitMoveCommand>())
			{
				var entity = GetSingletonEntity<UnitMoveCommand>();
				enqueueCommand = ProcessFormationCommand(context, UnitQueueCommandType.ForceMove, entity);
			}
			else if (HasSingleton<UnitMoveAttackCommand>())
			{
				var entity = GetSingletonEntity<UnitMoveAttackCommand>();
				enqueueCommand = ProcessFormationCommand(context, UnitQueueCommandType.AttackInMove, entity);
			}
			else if (HasSingleton<UnitPatrolCommand>())
			{
				var entity = GetSingletonEntity<UnitPatrolCommand>();
				enqueueCommand = ProcessFormationCommand(context, UnitQueueCommandType.Patrol, entity);
			}
			else if (HasSingleton<UnitOutTowerCommand>())
			{
				// Tower exit returns no EnqueueCommand; TowerFormationOutJob writes the exiting
				// units' queues and states through the command buffer itself.
				ProcessTowerOut(context);
			}
			else if (HasSingleton<UnitAttackCommand>())
			{
				enqueueCommand = ProcessAttackCommand(context);
			}
			else if (HasSingleton<ZombiesToConvertCommand>())
			{
				enqueueCommand = ProcessZombiesConvertCommand();
			}
			else if (HasSingleton<UnitToTowerCommand>())
			{
				enqueueCommand = ProcessToTowerCommand();
			}
			else if (HasSingleton<UnitToggleHoldCommand>())
			{
				enqueueCommand = ProcessToggleHoldCommand();
			}
			else if (HasSingleton<UnitCastHealCommand>())
			{
				enqueueCommand = ProcessCastHealCommand(context);
			}

			// Scheduled every frame, even with Default, because existing queues and enemy patrols
			// still need advancing when no new order arrives.
			Dependency = QueueCommandJob.ScheduleParallel(context, enqueueCommand, Dependency);
		}

		private EnqueueCommand ProcessFormationCommand(Context context, UnitQueueCommandType commandType, Entity trigger)
		{
			// With no selected formation units there is nothing to lay out, so QueueCommandJob
			// runs without a new order.
			if (_unitsQueue.IsEmptyIgnoreFilter) return EnqueueCommand.Default;
			
			var formationSettings = GetSettings(trigger);
			// Every formation command except AttackInMove, including Patrol, is flagged as a move
			// command in the formation settings.
			formationSettings.isMoveCommand = commandType != UnitQueueCommandType.AttackInMove;
			
			// Clears the previous frame's slots before PrepareFormationJob pushes the current
			// units.
			_formationUtility.ResetStates(formationSettings);
			// Any nonzero parameter means append to the queue.
			var isEnqueue = GetComponent<CommandParameterData>(trigger).parameter != 0;

			// Passing !isEnqueue makes a replacing order lay out the formation from the units'
			// current positions. An appended order starts from each unit's last queued point
			// instead.
			Dependency = PrepareFormationJob.ScheduleParallel(context, !isEnqueue, Dependency);
			Dependency = _formationUtility.ProcessFormations(this, context.ChangeEcb, context.ChangeEcbParallel, Dependency);

			// View-only updates refresh the preview without giving orders. The group id job and
			// the unit commands are skipped.
			if (formationSettings.isViewOnly) return EnqueueCommand.Default;

			// Produces the new group id that QueueCommandJob reads from the container's GroupId
			// reference and writes into every queued command.
			Dependency = FormationEnvironmentContainer.GetGroupIdJob.Schedule(this, Dependency);

			return EnqueueCommand.Create(isEnqueue, UnitSkillType.None, commandType);
		}
		
		/// <summary>
		/// Has three modes. With a target building, units move from the tower to it. With a ground
		/// position, units form up and walk out to their slots. With neither, each unit steps to a
		/// random exit point. outIndex -1 means every place of the tower; a value of 0 or more
		/// picks one place.
		/// </summary>
		private void ProcessTowerOut(Context context)
		{
			
			var towerOut = GetSingletonEntity<UnitOutTowerCommand>();
			var outIndex = -1;
			if (HasComponent<CommandParameterData>(towerOut))
			{
				outIndex = GetComponent<CommandParameterData>(towerOut).parameter;
			}

			if (HasComponent<CommandTargetData>(towerOut))
			{
				var target = GetComponent<CommandTargetData>(towerOut).value;
				// A null or dying target cancels the exit entirely; no unit leaves.
				if (target == Entity.Null) return;

				if (HasComponent<Dead>(target) ||
				    HasComponent<DelayedDestroy>(target)) return;

				// Target mode does not lay out a formation, because BetweenTowerCommand sends each
				// unit to the target's entry point.
				Dependency = TowerFormationOutJob.ScheduleParallel(context, true, outIndex, target, Dependency);
			}
			else if (HasComponent<CommandGroundPositionData>(towerOut))
			{
				// GetSettings reads CommandGroundPositionData, which this branch has just
				// confirmed is present.
				var formationSettings = GetSettings(towerOut);
				formationSettings.isMoveCommand = true;
				
				_formationUtility.ResetStates(formationSettings);

				// Pushes the garrisoned units at their current positions, so the formation slots
				// are assigned from the towers.
				Dependency = PrepareTowerFormationOutJob.ScheduleParallel(context, outIndex, Dependency);
				Dependency = _formationUtility.ProcessFormations(this, context.ChangeEcb, context.ChangeEcbParallel, Dependency);

				if (formationSettings.isViewOnly) return;
				
				Dependency = FormationEnvironmentContainer.GetGroupIdJob.Schedule(this, Dependency);

				// With withMove true and no target, each unit gets MoveOutCommand and reads its
				// slot from the formation just processed.
				Dependency = TowerFormationOutJob.ScheduleParallel(context, true, outIndex, Entity.Null, Dependency);
			}
			else
			{
				// With withMove false, units leave through OutCommand to a random point at the
				// tower edge and defend there.
				Dependency = TowerFormationOutJob.ScheduleParallel(context, false, outIndex, Entity.Null, Dependency);
			}
		}

		private void ProcessFormationPresetCommand()
		{
			var formationPresetCommand = GetSingletonEntity<ApplyFormationPresetCommand>();
			// The parameter carries the preset id handed to ApplyFormationPreset.
			var formationPresetId = GetComponent<CommandParameterData>(formationPresetCommand).parameter;
			
			var formation = this.GetSingleton<FormationEnvironmentSingleton>();
			Dependency = formation.ApplyFormationPreset(formation, formationPresetId, Dependency);
		}

		private EnqueueCommand ProcessAttackCommand(Context context)
		{
			var attackCommand = GetSingletonEntity<UnitAttackCommand>();
			var attackTarget  = GetComponent<CommandTargetData>(attackCommand).value;
			// Dead or dying targets give no order and no cursor.
			if (HasComponent<Dead>(attackTarget) ||
			    HasComponent<DelayedDestroy>(attackTarget)) return EnqueueCommand.Default;
			
			// The target must be an Enemy. A building without Health is also rejected, because it
			// cannot be attacked.
			if (!HasComponent<Enemy>(attackTarget) ||
			    (!HasComponent<Health>(attackTarget) && HasComponent<BuildingBase>(attackTarget))) return EnqueueCommand.Default;
			
			var hasSelection = !_selectedUnitQueue.IsEmptyIgnoreFilter;
			var hasTowers = !_towerQueue.IsEmptyIgnoreFilter;
				
			// Towers get the attack order directly in a job, independent of whether free units are
			// selected.
			if (hasTowers) Dependency = TowerAttackTargetJob.ScheduleParallel(context, attackTarget, Dependency);
			// The cursor is drawn when either free units or towers will act on the order.
			if (hasSelection | hasTowers) DrawAttackCursor(context, attackTarget);

			var isEnqueue = GetComponent<CommandParameterData>(attackCommand).parameter != 0;

			// Returns Default when no free selected units exist; the tower job above already
			// covers garrisoned units.
			if (!hasSelection) return EnqueueCommand.Default;

			return EnqueueCommand.Create(isEnqueue, attackTarget, UnitSkillType.None, UnitQueueCommandType.Attack);
		}
		
		private EnqueueCommand ProcessToTowerCommand()
		{
			var toTowerCommand = GetSingletonEntity<UnitToTowerCommand>();
			// No target validation here; ToTowerIsFeasible and ToTowerCommand check the target per
			// unit when the command is reached.
			var towerTarget   = GetComponent<CommandTargetData>(toTowerCommand).value;

			var isEnqueue = GetComponent<CommandParameterData>(toTowerCommand).parameter != 0;
			
			return EnqueueCommand.Create(isEnqueue, towerTarget, UnitSkillType.None, UnitQueueCommandType.UnitToTower);
		}
		
		private EnqueueCommand ProcessToggleHoldCommand()
		{
			var toggleHoldCommand = GetSingletonEntity<UnitToggleHoldCommand>();
			var isEnqueue       = GetComponent<CommandParameterData>(toggleHoldCommand).parameter != 0;

			return EnqueueCommand.Create(isEnqueue, UnitSkillType.None, UnitQueueCommandType.HoldToggle);
		}

		private EnqueueCommand ProcessCastHealCommand(Context context)
		{
			var castHealCommand = GetSingletonEntity<UnitCastHealCommand>();
			var healTarget      = GetComponent<CommandTargetData>(castHealCommand).value;
			// Heal needs a living, non-enemy target; otherwise no one receives the order.
			if (healTarget == Entity.Null) return EnqueueCommand.Default;
			if (HasComponent<Dead>(healTarget) ||
			    HasComponent<DelayedDestroy>(healTarget)) return EnqueueCommand.Default;

			if (HasComponent<Enemy>(healTarget)) return EnqueueCommand.Default;

			var hasSelection = !_selectedUnitQueue.IsEmptyIgnoreFilter;
			var hasTowers = !_towerQueue.IsEmptyIgnoreFilter;
				
			// Garrisoned healers in selected towers start casting directly; TowerCastHealJob skips
			// ship towers.
			if (hasTowers) Dependency = TowerCastHealJob.ScheduleParallel(context, healTarget, Dependency);
			// Heal reuses the move cursor, placed at the target's position.
			if (hasSelection | hasTowers) DrawMoveToCursor(context, healTarget);
			
			var isEnqueue = GetComponent<CommandParameterData>(castHealCommand).parameter != 0;
			
			if (!hasSelection) return EnqueueCommand.Default;
			
			// Queued as a Cast with Heal as the source skill, which CastCommand copies into
			// CastTarget and InForceCast.
			return EnqueueCommand.Create(isEnqueue, healTarget, UnitSkillType.Heal, UnitQueueCommandType.Cast);
		}
		
		private EnqueueCommand ProcessZombiesConvertCommand()
		{
			var convertCommand = GetSingletonEntity<ZombiesToConvertCommand>();
			// The target is not checked here; ZombiesConvertIsFeasible checks it per unit.
			var convertTarget   = GetComponent<CommandTargetData>(convertCommand).value;

			var isEnqueue = GetComponent<CommandParameterData>(convertCommand).parameter != 0;
			
			return EnqueueCommand.Create(isEnqueue, convertTarget, UnitSkillType.None, UnitQueueCommandType.ZombiesConvert);
		}

		/// <summary>
		/// Builds formation settings from the trigger entity, which must carry
		/// CommandGroundPositionData because it is read unconditionally. The factor and density
		/// adjustments are read only for view-only preview updates.
		/// </summary>
		private Utility.NativeContainers.NativeFormationUtility.Settings GetSettings(in Entity trigger)
		{
			var result = new Utility.NativeContainers.NativeFormationUtility.Settings
			{
				isViewOnly             = HasComponent<CommandViewUpdateTag>(trigger),
				hasDirection           = HasComponent<CommandGroundDirectionData>(trigger),
				maxUnitCount           = _playerUnitQueue.CalculateEntityCountWithoutFiltering(),
				targetPosition         = GetComponent<CommandGroundPositionData>(trigger).value
			};

			// Without CommandGroundDirectionData, targetDirection keeps its default value.
			if (result.hasDirection) result.targetDirection = GetComponent<CommandGroundDirectionData>(trigger).value;

			if (!result.isViewOnly) return result;

			// Factor and density update singletons are checked only during previews, so these
			// changes apply while the player is adjusting the layout.
			result.updateFormationFactor  = TryGetSingletonEntity<UpdateFormationFactorCommand>(out var formationFactorCommandEntity);
			result.updateFormationDensity = TryGetSingletonEntity<UpdateFormationDensityCommand>(out var formationDensityCommandEntity);

			if (!result.updateFormationFactor && !result.updateFormationDensity) return result;
			
			// If both update commands exist, the factor command's parameter wins.
			var updateEntity = result.updateFormationFactor ? formationFactorCommandEntity : formationDensityCommandEntity;
			var directionParameter = GetComponent<CommandParameterData>(updateEntity).parameter;
			
			var settings = GameState.Settings.globalSettings.data.armyMoveSettings;
			result.densityChangeStep    = settings.formationDensityStep;
			// The command parameter is cast straight to the direction enum, so its integer must
			// match one of that enum's values.
			result.formationFactorDirection = (DirectionActionType) directionParameter;

			return result;
		}

		/// <summary>
		/// Runs as a single scheduled job that reads the target's Translation when it executes,
		/// then instantiates the attack cursor prefab at the target's xz position through
		/// ChangeEcb.
		/// </summary>
		private void DrawAttackCursor(Context context, Entity target)
		{
			var ecb = context.ChangeEcb;
			var prefabMap = this.GetSingleton<PrefabsMapSingleton>().prefabsMap;
			var attackGroundCursorId = this.GetSingleton<CurrentSettingsSingleton>().globalSettings.data.attackGroundCursor;
			
			Job
				.WithName("draw_attack_cursor")
				.WithReadOnly(prefabMap)
				.WithCode(() =>
				{
					var position = GetComponent<Translation>(target).Value.xz;
					var cursor   = ecb.Instantiate(prefabMap[attackGroundCursorId]);
					ecb.SetComponent(cursor, new Translation {Value = position.ToF3()});
				}).Schedule();
		}
		
		/// <summary>
		/// Same as DrawAttackCursor, but spawns the moveGroundCursor prefab.
		/// </summary>
		private void DrawMoveToCursor(Context context, Entity target)
		{
			var ecb = context.ChangeEcb;
			var prefabMap = this.GetSingleton<PrefabsMapSingleton>().prefabsMap;
			var attackGroundCursorId = this.GetSingleton<CurrentSettingsSingleton>().globalSettings.data.moveGroundCursor;
			
			Job
				.WithName("draw_move_to_cursor")
				.WithReadOnly(prefabMap)
				.WithCode(() =>
				{
					var position = GetComponent<Translation>(target).Value.xz;
					var cursor   = ecb.Instantiate(prefabMap[attackGroundCursorId]);
					ecb.SetComponent(cursor, new Translation {Value = position.ToF3()});
				}).Schedule();
		}
		
		/// <summary>
		/// Feeds every selected formation unit into the formation utility with its ObjectId value
		/// as group id and a start position. NativeFormationUtility.ProcessFormations then assigns
		/// slots from these positions.
		/// </summary>
		[BurstCompile(FloatMode = FloatMode.Default, CompileSynchronously = false)]
		internal struct PrepareFormationJob : IJobEntityBatch
		{
			/// <summary>
			/// True for replacing orders, which start from the current position; false for appended
			/// orders, which start from the last queued point.
			/// </summary>
			[ReadOnly] private bool _refreshWayPoint;

			[ReadOnly] private EntityTypeHandle _entityTypeHandle;
			
			[ReadOnly] private ComponentTypeHandle<ObjectId>      _objectIdHandle;
			[ReadOnly] private ComponentTypeHandle<Translation>   _translationHandle;
			[ReadOnly] private BufferTypeHandle<UnitQueueCommand> _unitQueueCommandHandle;

			private NativeFormationUtility.ParallelWriter _formationUtility;
			
			public static JobHandle ScheduleParallel(Context context, bool refreshWayPoint, JobHandle jobHandle)
			{
				var formationContainer = context.System.GetSingleton<FormationEnvironmentSingleton>().Container;

				var job = new PrepareFormationJob
				{
					_refreshWayPoint       = refreshWayPoint,
							
					_entityTypeHandle      = context.System.GetEntityTypeHandle(),
					
					_objectIdHandle        = context.System.GetComponentTypeHandle<ObjectId>(true),
					_translationHandle     = context.System.GetComponentTypeHandle<Translation>(true),
					_unitQueueCommandHandle = context.System.GetBufferTypeHandle<UnitQueueCommand>(true),
					
					_formationUtility      = context.System._formationUtility.AsParallelWriter(formationContainer)
				};

				jobHandle   = context.System.GetReadDependency<FormationEnvironmentSingleton>(jobHandle);
				jobHandle = job.ScheduleParallel(context.System._unitsQueue, jobHandle);
				context.System.AddReadDependency<FormationEnvironmentSingleton>(jobHandle);
				
				return jobHandle;
			}
						
			public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
			{
				var entities               = batchInChunk.GetNativeArray(_entityTypeHandle);
				var unitIdObjects          = batchInChunk.GetNativeArray(_objectIdHandle);
				var translations           = batchInChunk.GetNativeArray(_translationHandle);
				var unitQueueCommandBuffer = batchInChunk.GetBufferAccessor(_unitQueueCommandHandle);
				
				for (var i = 0; i < entities.Length; i++)
				{
					var entity = entities[i];
					var groupId = unitIdObjects[i].value;
							
					float2 startPosition = translations[i].Value.xz;
					
					// The Length check skips chunks whose buffer accessor holds no entries.
					if (!_refreshWayPoint && unitQueueCommandBuffer.Length > 0)
					{
						var unitCommands = unitQueueCommandBuffer[i];
						// Walks the queue from newest to oldest and skips HoldToggle, because it
						// carries no meaningful point. For a queue [Move A, Move B, HoldToggle]
						// the start is B; if every entry is HoldToggle, the current position
						// stays.
						for (int j = 0; j < unitCommands.Length; j++)
						{
							UnitQueueCommand unitCommand = unitCommands[unitCommands.Length - 1 - j];
							if (unitCommand.commandType == UnitQueueCommandType.HoldToggle) continue;
									
							startPosition = unitCommand.point;
							break;
						}
					}
							
					_formationUtility.Push(entity, groupId, startPosition);
				}
			}
		}
		
		/// <summary>
		/// Pushes units garrisoned in selected towers into the formation at their current
		/// positions, so a ground-targeted tower exit gets formation slots. Towers under
		/// construction are skipped.
		/// </summary>
		[BurstCompile(FloatMode = FloatMode.Default, CompileSynchronously = false)]
		internal struct PrepareTowerFormationOutJob : IJobEntityBatch
		{
			[ReadOnly] private int    _towerOutIndex;
			
			[ReadOnly] private EntityTypeHandle _entityTypeHandle;
			[ReadOnly] private ComponentTypeHandle<InConstruction> _inConstructionHandle;
			
			[ReadOnly] private ComponentDataFromEntity<Dead>      _dead;
			[ReadOnly] private ComponentDataFromEntity<ObjectId>    _objectId;
			[ReadOnly] private ComponentDataFromEntity<Translation> _translation;
			
			private TowerPlacesUtility.PlacesRWMetadataRW _towerPlacesUtility;
			
			private NativeFormationUtility.ParallelWriter _formationUtility;
			
			public static JobHandle ScheduleParallel(Context context, int outIndex, JobHandle jobHandle)
			{
				var towerQueue = context.System._towerQueue;
				// With no selected tower there is nothing to push, and the returned handle is
				// unchanged.
				if (towerQueue.IsEmptyIgnoreFilter) return jobHandle;
				
				var formationContainer = context.System.GetSingleton<FormationEnvironmentSingleton>().Container;
				
				var job = new PrepareTowerFormationOutJob
				{
					_towerOutIndex = outIndex,
					
					_entityTypeHandle  = context.System.GetEntityTypeHandle(),
					_inConstructionHandle = context.System.GetComponentTypeHandle<InConstruction>(true),
					
					_dead = context.System.GetComponentDataFromEntity<Dead>(true),
					_objectId = context.System.GetComponentDataFromEntity<ObjectId>(true),
					_translation = context.System.GetComponentDataFromEntity<Translation>(true),
					
					_towerPlacesUtility = context.towerPlacesUtility,
					
					_formationUtility = context.System._formationUtility.AsParallelWriter(formationContainer)
				};

				jobHandle   = context.System.GetReadDependency<FormationEnvironmentSingleton>(jobHandle);
				jobHandle = job.ScheduleParallel(context.System._towerQueue, jobHandle);
				context.System.AddReadDependency<FormationEnvironmentSingleton>(jobHandle);
				
				return jobHandle;
			}
						
			public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
			{
				var entities     = batchInChunk.GetNativeArray(_entityTypeHandle);
				
				// A whole chunk of towers under construction contributes no units.
				if(batchInChunk.Has(_inConstructionHandle)) return;
				
				for (var i = 0; i < entities.Length; i++)
				{
					var tower = entities[i];
					if (_towerPlacesUtility.IsEmpty(tower)) continue;

					var placesBuffer = _towerPlacesUtility.GetWritablePlacesBuffer(tower);
					// A specific index beyond the tower's place count is logged, and that tower is
					// skipped; -1 means all places.
					if (_towerOutIndex >= 0 && _towerOutIndex >= placesBuffer.Length)
					{
						Debug.LogError($"Tower out index is out of buffer size for entity '{tower.Index}:{tower.Version}'.");
						continue;
					}
					
					for (var j = 0; j < placesBuffer.Length; j++)
					{
						if(_towerOutIndex >= 0 && _towerOutIndex != j) continue;
						
						var unit = placesBuffer[j].Unit;
						if (unit == Entity.Null) continue;
						
						// Empty places, entities without Translation and dead units get no slot,
						// so MoveOutCommand will not find a position for them.
						if (!_translation.HasComponent(unit) || _dead.HasComponent(unit)) continue;

						var groupId    = _objectId[unit].value;
									
						float2 startPosition = _translation[unit].Value.xz;
						
						_formationUtility.Push(unit, groupId, startPosition);
					}
				}
			}
		}
		
		/// <summary>
		/// Empties tower places of selected towers and hands each leaving unit its next order. With
		/// a target building the order is UnitToTower at the target's entry point; with a ground
		/// move it is ForceMove to the unit's formation slot; otherwise the unit defends a random
		/// exit point. Freed places are cleared in the place buffer and metadata, and game state
		/// update tasks are raised once per batch when any unit left.
		/// </summary>
		[BurstCompile(FloatMode = FloatMode.Default, CompileSynchronously = false)]
		internal struct TowerFormationOutJob : IJobEntityBatch
		{
			[ReadOnly] private int    _towerOutIndex;
			[ReadOnly] private bool   _withMove;
			[ReadOnly] private Entity _target;
			/// <summary>
			/// Seeds the BatchIterator's random edge point choice.
			/// </summary>
			[ReadOnly] private float  _elapsedTime;
			
			[ReadOnly] private GlobalMap          _globalMap;
			[ReadOnly] private ObjectSelectionSystem.SelectionUtility _selectionUtility;
			/// <summary>
			/// Group id produced by GetGroupIdJob; every UnitQueueCommand created here is tagged
			/// with it.
			/// </summary>
			[ReadOnly] private NativeReference<int> _groupId;
			[ReadOnly] private NativeFormationUtility.Reader _formationUtility;
			[ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
			
			[ReadOnly] private EntityTypeHandle _entityTypeHandle;
			
			[ReadOnly] private ComponentTypeHandle<TowerPlace>     _towerPlaceHandle; 
			[ReadOnly] private ComponentTypeHandle<Translation>      _translationHandle;
			[ReadOnly] private ComponentTypeHandle<InConstruction> _inConstructionHandle;
			[ReadOnly] private ComponentTypeHandle<BuildingBase>     _buildingBaseHandle;
			
			[ReadOnly] private ComponentDataFromEntity<Dead>        _dead;
			[ReadOnly] private ComponentDataFromEntity<ObjectId>      _objectId;
			[ReadOnly] private ComponentDataFromEntity<UnitBase>      _unitBase;
			[ReadOnly] private ComponentDataFromEntity<BuildingBase>  _buildingBase;
			[ReadOnly] private ComponentDataFromEntity<Translation>   _translation;
			
			[ReadOnly] private BufferFromEntity<UnitQueueCommand> _unitQueueCommand;
			
			private LayersConstantsUtility _layers;
			
			[NativeDisableParallelForRestriction]
			private UnitFightState.Accessor _unitFightStateAccessor;
			
			[WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;
			
			private TowerPlacesUtility.PlacesRWMetadataRW _towerPlacesUtility;
			
			public static JobHandle ScheduleParallel(Context context, bool hasMove, int outIndex, Entity target, JobHandle jobHandle)
			{
				var system             = context.System;
				var globalMap          = system.GetSingleton<GlobalMapFriendlySingleton>().Container;
				var formationContainer = system.GetSingleton<FormationEnvironmentSingleton>().Container;
				
				var job            = new TowerFormationOutJob
				{
					_target                   = target,
					_towerOutIndex            = outIndex,
					
					_withMove                 = hasMove,
					_elapsedTime              = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
					_globalMap                = globalMap,
					
					_selectionUtility          = new ObjectSelectionSystem.SelectionUtility(context.System),
					
					_groupId                  = formationContainer.GroupId,
					_formationUtility         = system._formationUtility.AsReader(),
					
					_gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
					
					_entityTypeHandle         = system.GetEntityTypeHandle(),
					
					_inConstructionHandle       = system.GetComponentTypeHandle<InConstruction>(true),
					_buildingBaseHandle       = system.GetComponentTypeHandle<BuildingBase>(true),
					_translationHandle        = system.GetComponentTypeHandle<Translation>(true),
					_towerPlaceHandle        = system.GetComponentTypeHandle<TowerPlace>(true),

					_dead                     = system.GetComponentDataFromEntity<Dead>(true),
					_objectId                 = system.GetComponentDataFromEntity<ObjectId>(true),
					_unitBase                 = system.GetComponentDataFromEntity<UnitBase>(true),
					_buildingBase             = system.GetComponentDataFromEntity<BuildingBase>(true),
					_translation              = system.GetComponentDataFromEntity<Translation>(true),
					
					_unitQueueCommand          = system.GetBufferFromEntity<UnitQueueCommand>(true),
					
					_layers = LayersConstantsUtility.Init(),
					
					_unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(system, false),

					_ecb = context.ChangeEcbParallel,
					
					_towerPlacesUtility = context.towerPlacesUtility
				};

				jobHandle  = system.GetReadDependency<GlobalMapFriendlySingleton>(jobHandle);
				jobHandle  = system.GetReadDependency<FormationEnvironmentSingleton>(jobHandle);
				
				jobHandle = job.ScheduleParallel(context.System._towerQueue, jobHandle);
				
				system.AddReadDependency<GlobalMapFriendlySingleton>(jobHandle);
				system.AddReadDependency<FormationEnvironmentSingleton>(jobHandle);
				
				return jobHandle;
			}
						
			public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
			{
				var hasTarget          = _target != Entity.Null;
				// Only true in target mode; it makes the job compute entry and exit points per
				// tower.
				var queueMoveToFormation = _withMove && hasTarget;
				var success            = false;
				
				var isAllOut = _towerOutIndex < 0;
				var iterator = new BatchIterator(this, batchInChunk, batchIndex);
				while (iterator.Next())
				{
					// When every place is emptied, the tower itself is deselected. This happens
					// before the construction check, so towers under construction are deselected
					// too.
					if(isAllOut) _selectionUtility.Deselect(iterator.Entity, batchIndex, _ecb);
					
					if (iterator.InConstruction.Has) continue;
					if (_towerPlacesUtility.IsEmpty(iterator.Entity)) continue;

					var placesBuffer = _towerPlacesUtility.GetWritablePlacesBuffer(iterator.Entity);
					if (!isAllOut && _towerOutIndex >= placesBuffer.Length)
					{
						Debug.LogError($"Tower out index is out of buffer size for entity '{iterator.Entity.Value.Index}:{iterator.Entity.Value.Version}'.");
						continue;
					}

					var inPoint  = float2.zero;
					var outPoint = float2.zero;
					// Outside target mode the points are unused and the check passes. In target
					// mode, a tower without entry and exit points is skipped.
					var targetInBetween = !queueMoveToFormation || GetBetweenTowerPoints(ref iterator, out inPoint, out outPoint);
					if (!targetInBetween) continue;
					
					var placesMetadata = _towerPlacesUtility.GetPlacesMetadata(iterator.Entity);
					var hasSuccessOut  = false;
					
					for (var j = 0; j < placesBuffer.Length; j++)
					{
						var buildingPlace = placesBuffer[j];
						var unit = buildingPlace.Unit;
						if (!isAllOut && j != _towerOutIndex) continue;
						
						if (unit == Entity.Null || !_translation.HasComponent(unit) || _dead.HasComponent(unit)) continue;
						// Exactly one of the three exit orders runs. A false result leaves the
						// unit in its place.
						bool queued;
						if (queueMoveToFormation) queued = BetweenTowerCommand(ref iterator, unit, inPoint, outPoint);
						else if (_withMove) queued = MoveOutCommand(ref iterator, unit);
						else queued = OutCommand(ref iterator, unit);

						if (!queued) continue;
						
						var tower = iterator.TowerPlace.Value;
						// Ship towers also mark their units IsInside, so that tag is removed as
						// they leave.
						if (tower.Blob.Value.towerType == PlacesPatternType.Ship) _ecb.RemoveComponent<IsInside>(batchIndex, unit);
						LayerSwitchRequest.SwitchFriendlyLayer(_ecb, batchIndex, unit, true, _layers);

						_ecb.RemoveComponent<UnitOnTower>(batchIndex, unit);
						_ecb.AddComponent<UpdateFogAffectTask>(batchIndex, unit);

						var unitBase = _unitBase[unit];
						// Units with a tower-specific view model (id above 0) request a switch
						// back to their normal view.
						if (unitBase.value.Value.towerViewObjectId > 0) _ecb.AddComponent(j, unit, new ViewSwitchRequest(_objectId[unit].value));

						// placesMetadata is a local copy; the count and cleared places are written
						// back through SetPlacesMetadata and the writable buffer.
						placesMetadata.UnitOnTowerCount--;
						buildingPlace.Unit = Entity.Null;
						placesBuffer[j] = buildingPlace;
						success = true;
						hasSuccessOut = true;
					}

					if (!hasSuccessOut) continue;
					
					// Once the metadata reports no units left, the size class is reset to Non and
					// the place buffer is emptied.
					if (placesMetadata.IsEmpty)
					{
						placesMetadata.UnitTowerSize = UnitTowerSize.Non;
						placesBuffer.Clear();
					}
					
					_towerPlacesUtility.SetPlacesMetadata(iterator.Entity, placesMetadata);
				}
				
				// Game state update tasks are raised once per batch, not per unit, and only if at
				// least one unit left.
				if(!success) return;

				_gameStateArchetypesStorage.UpdateGameState(batchIndex, _ecb, GameStateUpdateTaskType.UI);
				_gameStateArchetypesStorage.UpdateGameState(batchIndex, _ecb, GameStateUpdateTaskType.Buildings);
				_gameStateArchetypesStorage.UpdateGameState(batchIndex, _ecb, GameStateUpdateTaskType.TowerPlacementUpdate);
			}
							
			/// <summary>
			/// In target mode, asks the edge utility for an entry point at the target building and
			/// an exit point at this tower; false when the tower is empty or no pair exists.
			/// </summary>
			private bool GetBetweenTowerPoints(ref BatchIterator iterator, out float2 inPoint, out float2 outPoint)
			{
				inPoint  = default;
				outPoint = default;
				if(_towerPlacesUtility.IsEmpty(iterator.Entity)) return false;

				var targetBase = _buildingBase[_target];
				var edge       = iterator.BuildingBase.Value;
				var result     = iterator.EdgeUtility.GetBetweenPoints(targetBase, edge, out inPoint, out outPoint);
				
				return result;
			}
			
			/// <summary>
			/// Replaces the unit's queue with one UnitToTower command to the target's entry point
			/// and moves the unit to the tower's exit point. Removing the buffer before adding it
			/// gives an empty buffer at playback, so only this command remains.
			/// </summary>
			private bool BetweenTowerCommand(ref BatchIterator iterator, Entity unit, float2 inPoint, float2 outPoint)
			{
				var command = UnitQueueCommand.Create(_groupId.Value, UnitQueueCommandType.UnitToTower, UnitSkillType.None, _target, inPoint);
				
				if(_unitQueueCommand.HasComponent(unit)) _ecb.RemoveComponent<UnitQueueCommand>(iterator.BatchIndex, unit);
				
				_ecb.AddBuffer<UnitQueueCommand>(iterator.BatchIndex, unit);
				_ecb.AppendToBuffer(iterator.BatchIndex, unit, command);
				_ecb.SetComponent(iterator.BatchIndex, unit, new Translation {Value = outPoint.ToF3()});

				// When a whole tower empties, its units are selected in its place, so the player
				// keeps control of the group.
				if (_towerOutIndex < 0)
				{
					_selectionUtility.Select(unit, iterator.BatchIndex, _ecb);
					_gameStateArchetypesStorage.UpdateGameState(iterator.BatchIndex, _ecb, GameStateUpdateTaskType.Selection);
				}
				
				var fightState = _unitFightStateAccessor.BeginStateSwitch(unit);
				// WithCommandQueue is set and every fight, cast, patrol and force state is
				// cleared, so the queued command is what drives the unit next.
				fightState.AddState(UnitFightStates.WithCommandQueue);
				fightState.RemoveState(UnitFightStates.InCast | UnitFightStates.InHold | UnitFightStates.InFight |
				                       UnitFightStates.InPatrol | UnitFightStates.InForceMove | UnitFightStates.InForceCast |
				                       UnitFightStates.InForceAttack | UnitFightStates.InAttackPoint | UnitFightStates.InAttackInMove |
				                       UnitFightStates.WithCastTarget | UnitFightStates.WithFightTarget);
				_unitFightStateAccessor.EndStateSwitch(unit, ref fightState);
				
				return true;
			}
			
			private bool MoveOutCommand(ref BatchIterator iterator, Entity unit)
			{
				// A unit whose fight state is already being switched this frame is left on the
				// tower.
				if(_unitFightStateAccessor.StateSwitchInProgress(unit)) return false;
				if(!_formationUtility.TryGetUnitPosition(unit, out var unitPosition))
				{
					Debug.LogError($"Missing formation position for unit '{unit.Index}:{unit.Version}'.");
					return false;
				}

				// Edge points of the tower footprint give the sector and area candidates; none at
				// all means the unit has no way out.
				var hasEdgePoints = _globalMap.GetBuildingEdgePoints(iterator.BuildingBase.Value.currentMapWorldBounds, out _, out var sectorId, out var edgePoints);
				if (!math.any(hasEdgePoints))
				{
					Debug.LogError($"Can't get out point for tower '{iterator.Entity.Value.Index}:{iterator.Entity.Value.Version}'.");
					return false;
				}
				
				var areaId = _formationUtility.GetAreaId();
				// If the formation has no area (-1), the first area that has an edge point is
				// used.
				if (areaId == -1) areaId = edgePoints.GetFirstByBoolMask(hasEdgePoints);
				
				// Moves the slot into a free cell of that area if one exists; otherwise the raw
				// slot position is kept.
				if(_globalMap.GetFirstFreePosition(unitPosition, out var target, areaId))
					unitPosition = target;
				
				// The unit appears at the tower edge point closest to its slot, then walks to the
				// slot under the ForceMove command.
				if(!iterator.EdgeUtility.GetClosestPoint(unitPosition, iterator.BuildingBase.Value, out var outPoint))
				{
					Debug.LogError($"Can't get out point for tower '{iterator.Entity.Value.Index}:{iterator.Entity.Value.Version}'.");
					return false;
				}
				
				var command = UnitQueueCommand.Create(_groupId.Value, UnitQueueCommandType.ForceMove, UnitSkillType.None, 
					unitPosition, _formationUtility.GetTargetDirection());
				
				if(_unitQueueCommand.HasComponent(unit)) _ecb.RemoveComponent<UnitQueueCommand>(iterator.BatchIndex, unit);
				
				_ecb.AddBuffer<UnitQueueCommand>(iterator.BatchIndex, unit);
				_ecb.AppendToBuffer(iterator.BatchIndex, unit, command);
				_ecb.SetComponent(iterator.BatchIndex, unit, new Translation {Value = outPoint.ToF3()});

				if (_towerOutIndex < 0)
				{
					_selectionUtility.Select(unit, iterator.BatchIndex, _ecb);
					_gameStateArchetypesStorage.UpdateGameState(iterator.BatchIndex, _ecb, GameStateUpdateTaskType.Selection);
				}
				
				var fightState = _unitFightStateAccessor.BeginStateSwitch(unit);
				fightState.AddState(UnitFightStates.WithCommandQueue);
				fightState.RemoveState(UnitFightStates.InCast | UnitFightStates.InHold | UnitFightStates.InFight |
				                       UnitFightStates.InPatrol | UnitFightStates.InForceMove | UnitFightStates.InForceCast |
				                       UnitFightStates.InForceAttack | UnitFightStates.InAttackPoint | UnitFightStates.InAttackInMove |
				                       UnitFightStates.WithCastTarget | UnitFightStates.WithFightTarget);
				_unitFightStateAccessor.EndStateSwitch(unit, ref fightState);
				
				return true;
			}

			/// <summary>
			/// Plain exit: the unit is placed at a random point on the tower edge, defends it with
			/// no facing, and loses any queue. WithCommandQueue is cleared, and the patrol, force
			/// move and attack-move states are dropped.
			/// </summary>
			private bool OutCommand(ref BatchIterator iterator, Entity unit)
			{
				var translation = iterator.Translation.Value;
				var position = translation.Value.xz;

				if(!iterator.EdgeUtility.GetRandomOutPoint(position, iterator.BuildingBase.Value, out var outPoint))
				{
					Debug.LogError($"Can't get random out point for tower '{iterator.Entity.Value.Index}:{iterator.Entity.Value.Version}'.");
					return false;
				}

				_ecb.AddComponent(iterator.BatchIndex, unit, new InDefend(outPoint, float2.zero));
				
				translation = default;
				translation.Value = outPoint.ToF3();
				
				_ecb.SetComponent(iterator.BatchIndex, unit, translation);
				
				if(_unitQueueCommand.HasComponent(unit)) _ecb.RemoveComponent<UnitQueueCommand>(iterator.BatchIndex, unit);
				
				var fightState = _unitFightStateAccessor.BeginStateSwitch(unit);
				fightState.AddState(UnitFightStates.InDefend);
				fightState.RemoveState(UnitFightStates.InPatrol | UnitFightStates.InForceMove | 
				                       UnitFightStates.InAttackInMove | UnitFightStates.WithCommandQueue);
				_unitFightStateAccessor.EndStateSwitch(unit, ref fightState);

				return true;
			}
			
			/// <summary>
			/// Walks the towers of one batch with per-chunk accessors.
			/// </summary>
			private struct BatchIterator
			{
				private ChunkBatch _batch;

				public ChunkEntity                                            Entity;
				
				public readonly ChunkTag<InConstruction>           InConstruction;
				
				public ChunkComponent<TowerPlace>          TowerPlace;
				public ChunkComponent<Translation>           Translation;
				public ChunkComponent<BuildingBase>          BuildingBase;

				public BuildingEdgeUtility EdgeUtility;

				public int BatchIndex => _batch.BatchIndex;
				
				public BatchIterator(TowerFormationOutJob job, ArchetypeChunk batchInChunk, int batchIndex)
				{
					_batch                   = new ChunkBatch(batchInChunk, batchIndex);
					Entity                   = new ChunkEntity(_batch, job._entityTypeHandle);
					TowerPlace                    = new ChunkComponent<TowerPlace>(_batch, job._towerPlaceHandle);
					Translation                    = new ChunkComponent<Translation>(_batch, job._translationHandle);
					BuildingBase                    = new ChunkComponent<BuildingBase>(_batch, job._buildingBaseHandle);
					InConstruction                    = new ChunkTag<InConstruction>(_batch, job._inConstructionHandle);

					// The seed is elapsed time plus batch index, truncated to uint: 12.7 s in
					// batch 3 gives 15, and 12.2 s also gives 15. Different batches in one frame
					// therefore get different seeds.
					var random               = Random.CreateFromIndex((uint)(job._elapsedTime + batchIndex));
					EdgeUtility = new BuildingEdgeUtility(random, job._globalMap, Allocator.Temp);
				}

				public bool Next() => _batch.Next();
			}
		}

		/// <summary>
		/// Orders every living healer inside selected, finished, non-ship towers to cast Heal on
		/// the target while staying in place. The order is a CastTarget and InForceCast with a null
		/// InDefend, and any unit queue is dropped from the fight state.
		/// </summary>
		[BurstCompile(FloatMode = FloatMode.Default, CompileSynchronously = false)]
		internal struct TowerCastHealJob : IJobEntityBatch
		{
			[ReadOnly] private Entity _target;

			[ReadOnly] private EntityTypeHandle _entityTypeHandle;
			
			[ReadOnly] private ComponentTypeHandle<TowerPlace>      _towerPlaceHandle;
			[ReadOnly] private ComponentTypeHandle<InConstruction> _inConstructionHandle;
			
			[ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
			
			[ReadOnly] private ComponentDataFromEntity<Dead>			 _dead;
			[ReadOnly] private ComponentDataFromEntity<UnitBase>		 _unitBase;
			[ReadOnly] private ComponentDataFromEntity<Healer>			 _healer;
			[ReadOnly] private ComponentDataFromEntity<DelayedDestroy>	 _delayedDestroy;
			
			[NativeDisableParallelForRestriction]
			private ComponentDataFromEntity<UnitSearchFilterState>		 _unitSearchFilterState;
			
			[NativeDisableParallelForRestriction]
			private UnitFightState.Accessor _unitFightStateAccessor;
			
			[WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;
			
			private TowerPlacesUtility.PlacesRWMetadataRW _towerPlacesUtility;

			public static JobHandle ScheduleParallel(Context context, Entity target, JobHandle jobHandle)
			{

				var towerQueue = context.System._towerQueue;
				if (towerQueue.IsEmptyIgnoreFilter) return jobHandle;

				var system = context.System;
				var job = new TowerCastHealJob
				{
					_target                   = target,
					
					_entityTypeHandle         = system.GetEntityTypeHandle(),
					_towerPlaceHandle        = system.GetComponentTypeHandle<TowerPlace>(true),
					_inConstructionHandle       = system.GetComponentTypeHandle<InConstruction>(true),
					
					_gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),

					_dead                     = system.GetComponentDataFromEntity<Dead>(true),
					_unitBase                 = system.GetComponentDataFromEntity<UnitBase>(true),
					_healer                   = system.GetComponentDataFromEntity<Healer>(true),
					_delayedDestroy           = system.GetComponentDataFromEntity<DelayedDestroy>(true),

					_unitSearchFilterState    = system.GetComponentDataFromEntity<UnitSearchFilterState>(false),
					
					_unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(system, false),
					
					_ecb = context.ChangeEcbParallel,
					
					_towerPlacesUtility = context.towerPlacesUtility
				};

				jobHandle = job.ScheduleParallel(context.System._towerQueue, jobHandle);

				return jobHandle;
			}
						
			public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
			{
				var success = false;

				var entities   = batchInChunk.GetNativeArray(_entityTypeHandle);
				
				if(batchInChunk.Has(_inConstructionHandle)) return;
				
				var towerPlaces               = batchInChunk.GetNativeArray(_towerPlaceHandle);
				
				for (var i = 0; i < entities.Length; i++)
				{
					if(_towerPlacesUtility.IsEmpty(entities[i])) continue;

					var tower = towerPlaces[i];
					if (tower.Blob.Value.towerType == PlacesPatternType.Ship) continue;
					
					var placesBuffer = _towerPlacesUtility.GetWritablePlacesBuffer(entities[i]);
					
					for (var j = 0; j < placesBuffer.Length; j++)
					{
						var placeElement = placesBuffer[j];
						var unit = placeElement.Unit;
						
						if (InvalidUnit(unit)) continue;
						
						_ecb.AddComponent(batchIndex, unit, new CastTarget(_target, UnitSkillType.Heal));
						_ecb.AddComponent(batchIndex, unit, new InForceCast(_target, UnitSkillType.Heal));
						_ecb.AddComponent(batchIndex, unit, InDefend.Null);
						
						// Resetting searchTimer to 0 restarts the unit's search filter countdown
						// with the new target.
						if(_unitSearchFilterState.HasComponent(unit))
						{
							var filterData = _unitSearchFilterState[unit];
							filterData.searchTimer = 0;
							_ecb.SetComponent(batchIndex, unit, filterData);
						}

						var fightState = _unitFightStateAccessor.BeginStateSwitch(unit);
						fightState.AddState(UnitFightStates.InDefend | UnitFightStates.InForceCast | UnitFightStates.WithCastTarget);
						fightState.RemoveState(UnitFightStates.InCast | UnitFightStates.InFight | UnitFightStates.InPatrol | 
						                       UnitFightStates.InForceMove | UnitFightStates.InForceAttack | UnitFightStates.InAttackPoint | 
						                       UnitFightStates.InAttackInMove | UnitFightStates.WithFightTarget | UnitFightStates.WithCommandQueue);
						_unitFightStateAccessor.EndStateSwitch(unit, ref fightState);
						
						success = true;
					}
				}

				// One Units game state update per batch, only when at least one healer received
				// the order.
				if (success) _gameStateArchetypesStorage.UpdateGameState(batchIndex, _ecb, GameStateUpdateTaskType.Units);
			}
			
			/// <summary>
			/// Rejects null places, non-units, non-healers, dead or dying units, and units whose
			/// fight state is already mid-switch this frame.
			/// </summary>
			private bool InvalidUnit(Entity e)
			{
				if(e == Entity.Null) return true;
				
				if(!_unitBase.HasComponent(e) || 
				   !_healer.HasComponent(e)) return true;
				
				if(_dead.HasComponent(e) || 
				   _delayedDestroy.HasComponent(e)) return true;
				
				return _unitFightStateAccessor.StateSwitchInProgress(e);
			}
		}
		
		/// <summary>
		/// Like TowerCastHealJob, but orders every garrisoned unit except cast-only ones to
		/// force-attack the target. It also plays an attack voice line and drops any pickup target.
		/// </summary>
		[BurstCompile(FloatMode = FloatMode.Default, CompileSynchronously = false)]
		internal struct TowerAttackTargetJob : IJobEntityBatch
		{
			[ReadOnly] private Entity _target;

			[ReadOnly] private EntityTypeHandle _entityTypeHandle;
			
			[ReadOnly] private ComponentTypeHandle<TowerPlace>      _towerPlaceHandle;
			[ReadOnly] private ComponentTypeHandle<InConstruction> _inConstructionHandle;
			
			[ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
			
			[ReadOnly] private ComponentDataFromEntity<Dead>			_dead;
			[ReadOnly] private ComponentDataFromEntity<UnitBase>			_unitBase;
			[ReadOnly] private ComponentDataFromEntity<CastOnlyUnit>		_castOnlyUnitData;
			[ReadOnly] private ComponentDataFromEntity<DelayedDestroy> 	_delayedDestroy;
			[ReadOnly] private ComponentDataFromEntity<PickupTarget>  	_pickupTarget;

			[NativeDisableParallelForRestriction]
			private UnitFightState.Accessor _unitFightStateAccessor;
			
			[WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;
			
			private TowerPlacesUtility.PlacesRWMetadataRW _towerPlacesUtility;

			public static JobHandle ScheduleParallel(Context context, Entity target, JobHandle jobHandle)
			{

				var towerQueue = context.System._towerQueue;
				if (towerQueue.IsEmptyIgnoreFilter) return jobHandle;

				var system = context.System;
				var job = new TowerAttackTargetJob
				{
					_target                   = target,
					
					_entityTypeHandle         = system.GetEntityTypeHandle(),
					_towerPlaceHandle        = system.GetComponentTypeHandle<TowerPlace>(true),
					_inConstructionHandle       = system.GetComponentTypeHandle<InConstruction>(true),
					
					_gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
					
					_dead                     = system.GetComponentDataFromEntity<Dead>(true),
					_unitBase                 = system.GetComponentDataFromEntity<UnitBase>(true),
					_castOnlyUnitData         = system.GetComponentDataFromEntity<CastOnlyUnit>(true),
					_delayedDestroy           = system.GetComponentDataFromEntity<DelayedDestroy>(true),
					_pickupTarget             = system.GetComponentDataFromEntity<PickupTarget>(true),
					
					_unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(system, false),
					
					_ecb = context.ChangeEcbParallel,
					
					_towerPlacesUtility = context.towerPlacesUtility
				};

				jobHandle = job.ScheduleParallel(context.System._towerQueue, jobHandle);
				return jobHandle;
			}
			
			public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
			{
				var success = false;

				var entities   = batchInChunk.GetNativeArray(_entityTypeHandle);
				
				if(batchInChunk.Has(_inConstructionHandle)) return;
				
				var towerPlaces               = batchInChunk.GetNativeArray(_towerPlaceHandle);
				
				for (var i = 0; i < entities.Length; i++)
				{
					if(_towerPlacesUtility.IsEmpty(entities[i])) continue;

					var tower = towerPlaces[i];
					if (tower.Blob.Value.towerType == PlacesPatternType.Ship) continue;
					
					var placesBuffer = _towerPlacesUtility.GetWritablePlacesBuffer(entities[i]);
					
					for (var j = 0; j < placesBuffer.Length; j++)
					{
						var placeElement = placesBuffer[j];
						var unit = placeElement.Unit;

						if (InvalidUnit(unit)) continue;

						if(_castOnlyUnitData.HasComponent(unit)) continue;

						_ecb.AddComponent(batchIndex, unit, new Unit2dVoiceAudioTask
						{
							type = Unit2dVoiceEventType.Attack
						});
						
						_ecb.AddComponent(batchIndex, unit, new FightTarget(_target));
						_ecb.AddComponent(batchIndex, unit, new InForceAttack(_target));
						_ecb.AddComponent(batchIndex, unit, InDefend.Null);
						
						if(_pickupTarget.HasComponent(unit)) _ecb.RemoveComponent<PickupTarget>(batchIndex, unit);
						
						var fightState = _unitFightStateAccessor.BeginStateSwitch(unit);
						fightState.AddState(UnitFightStates.InDefend | UnitFightStates.InForceAttack | UnitFightStates.WithFightTarget);
						fightState.RemoveState(UnitFightStates.InCast | UnitFightStates.InFight | UnitFightStates.InPatrol | 
						                       UnitFightStates.InForceMove | UnitFightStates.InForceCast | UnitFightStates.InAttackPoint | 
						                       UnitFightStates.InAttackInMove | UnitFightStates.WithCastTarget | UnitFightStates.WithCommandQueue);
						_unitFightStateAccessor.EndStateSwitch(unit, ref fightState);
						
						success = true;
					}
				}
				
				if (success) _gameStateArchetypesStorage.UpdateGameState(batchIndex, _ecb, GameStateUpdateTaskType.Units);
			}
			
			/// <summary>
			/// Same rejection rules as the heal job's InvalidUnit, except no Healer component is
			/// required.
			/// </summary>
			private bool InvalidUnit(Entity e)
			{
				if(e == Entity.Null) return true;
				
				if(!_unitBase.HasComponent(e)) return true;
				
				if(_dead.HasComponent(e) || 
				   _delayedDestroy.HasComponent(e)) return true;
				
				return _unitFightStateAccessor.StateSwitchInProgress(e);
			}
		}
		
		/// <summary>
		/// Per-frame command processor. It advances enemy patrol and attack-move navigation,
		/// appends the frame's new order to selected units, and for each idle unit picks and
		/// applies the first feasible queued command, rewriting the unit's queue buffer through the
		/// command buffer.
		/// </summary>
		[BurstCompile(FloatMode = FloatMode.Default, CompileSynchronously = false)]
		internal struct QueueCommandJob : IJobEntityBatch
		{
			/// <summary>
			/// True when Unity's time scale is zero or below; while paused, units heading into a
			/// tower or building keep their current order.
			/// </summary>
			[ReadOnly] private bool                _isInPause;
			[ReadOnly] private float               _deltaTime;
			[ReadOnly] private float               _elapsedTime;
			
			[ReadOnly] private EnqueueCommand                    _enqueueCommand;
			
			[ReadOnly] private GlobalMap                         _globalMapFriendly;
			[ReadOnly] private GlobalMap                         _globalMapEnemy;
			
			/// <summary>
			/// Holds what the cursor ray hits; ForceMoveCommand uses it to decide resource pickup.
			/// </summary>
			[ReadOnly] private NativeReference<RayState>         _rayState;
			[ReadOnly] private NativeReference<int>              _groupId;
			[ReadOnly] private NativeFormationUtility.Reader     _formationUtility;
			
			/// <summary>
			/// Enemy patrol routes keyed by the EnemyPatrolData waypoint id.
			/// </summary>
			[ReadOnly] private NativeParallelHashMap<int, UnsafeList<WaypointData>> _waypoints;
			
			[ReadOnly] private ResearchAffectUtility<ResearchUnitAffectData, UnitBase, UnitBaseData> _unitAffectUtility;
			
			[ReadOnly] private EntityTypeHandle _entityTypeHandle;
			
			[ReadOnly] private ComponentTypeHandle<Enemy>            _enemyHandle;
			[ReadOnly] private ComponentTypeHandle<InFight>          _inFightHandle;
			[ReadOnly] private ComponentTypeHandle<InCast>           _inCastHandle;
			[ReadOnly] private ComponentTypeHandle<InHold>           _inHoldHandle;
			[ReadOnly] private ComponentTypeHandle<ToInside>         _toInsideHandle;
			[ReadOnly] private ComponentTypeHandle<InPatrol>         _inPatrolHandle;
			[ReadOnly] private ComponentTypeHandle<InDefend>         _inDefendHandle;
			[ReadOnly] private ComponentTypeHandle<Selected>         _selectedHandle;
			[ReadOnly] private ComponentTypeHandle<RangeUnit>        _rangeUnitHandle;
			[ReadOnly] private ComponentTypeHandle<InForceCast>      _inForceCastHandle;
			[ReadOnly] private ComponentTypeHandle<UndeadCitizen>    _undeadCitizenHandle;
			[ReadOnly] private ComponentTypeHandle<FightTarget>          _fightTargetHandle;
			[ReadOnly] private ComponentTypeHandle<Translation>          _translationHandle;
			[ReadOnly] private ComponentTypeHandle<PickupTarget>         _pickupTargetHandle;
			[ReadOnly] private ComponentTypeHandle<UnitSizeBase>         _unitSizeBaseHandle;
			[ReadOnly] private ComponentTypeHandle<InForceAttack>        _inForceAttackHandles;
			[ReadOnly] private ComponentTypeHandle<InAttackInMove>       _inAttackInMoveHandles;
			[ReadOnly] private ComponentTypeHandle<UndeadLoitering>      _undeadLoiteringHandles;
			[ReadOnly] private ComponentTypeHandle<EnemyLoiteringData>   _enemyLoiteringDataHandle;
			[ReadOnly] private ComponentTypeHandle<CastOnlyUnit>         _castOnlyUnitHandle;
			[ReadOnly] private BufferTypeHandle<UnitQueueCommand>        _unitCommandQueue;
			
			/// <summary>
			/// These handles are written per entity through the iterator in parallel batches; each
			/// write touches only the current entity's own component.
			/// </summary>
			[NativeDisableParallelForRestriction]
			private ComponentTypeHandle<UnitToTower> _unitToTowerHandle;
			[NativeDisableParallelForRestriction]
			private ComponentTypeHandle<AgentStatus> _navStatusHandle;
			[NativeDisableParallelForRestriction]
			private ComponentTypeHandle<AgentTarget> _navTargetHandle;
			[NativeDisableParallelForRestriction]
			private ComponentTypeHandle<MoveHeading>     _moveHeadingHandle;
			[NativeDisableParallelForRestriction]
			private ComponentTypeHandle<EnemyPatrolData> _enemyPatrolDataHandle;
			[NativeDisableParallelForRestriction]
			private ComponentTypeHandle<UnitSearchFilterState> _unitSearchFilterStateHandle;
			
			[ReadOnly] private ComponentDataFromEntity<IsInside>            _isInside;
			[ReadOnly] private ComponentDataFromEntity<Dead>                _dead;
			[ReadOnly] private ComponentDataFromEntity<TowerPlace>         _towerPlace;
			[ReadOnly] private ComponentDataFromEntity<Translation>         _translation;
			[ReadOnly] private ComponentDataFromEntity<UnitSizeBase>        _unitSizeBase;
			[ReadOnly] private ComponentDataFromEntity<BuildingBase>         _buildingBase;
			[ReadOnly] private ComponentDataFromEntity<DelayedDestroy>      _delayedDestroy;
			[ReadOnly] private ComponentDataFromEntity<PickableResource>    _pickableResource;
			[ReadOnly] private ComponentDataFromEntity<BuildingDestroyRequest> _buildingDestroyRequest;

			[ReadOnly] private ResearchAffectUtility<ResearchUnitAffectData, UnitBase, UnitBaseData> _unitResearchUtility;
			
			[WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;
			
			[ReadOnly]
			private GameStateArchetypesStorage _gameStateArchetypesStorage;
			
			[NativeDisableParallelForRestriction]
			private UnitFightState.Accessor _unitFightStateAccessor;
			
			private TowerPlacesUtility.PlacesRWMetadataRW _towerPlacesUtility;
			
			private Navigation     _navigationUtility;
			private ThreadRandom             _random;
			public static JobHandle ScheduleParallel(Context context, EnqueueCommand enqueueCommand, JobHandle jobHandle)
			{
				var system = context.System;

				// The selected-unit query is used only when a new order exists, so on other frames
				// selected units without queues are not visited.
				var unitsQueue = enqueueCommand.HasCommand ? system._processUnitWithSelectedQueue : system._processUnitQueue;
				if (unitsQueue.IsEmptyIgnoreFilter) return jobHandle;

				var globalMapFriendly = system.GetSingleton<GlobalMapFriendlySingleton>().Container;
				var globalMapEnemy    = system.GetSingleton<GlobalMapEnemySingleton>().Container;
				var formationContainer = system.GetSingleton<FormationEnvironmentSingleton>().Container;
				
				var job = new QueueCommandJob
				{
					_isInPause              = UnityEngine.Time.timeScale <= 0,
					_deltaTime              = system.Time.DeltaTime,
					_elapsedTime            = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,

					_enqueueCommand         = enqueueCommand,
					
					_globalMapFriendly      = globalMapFriendly,
					_globalMapEnemy         = globalMapEnemy,

					_groupId                = formationContainer.GroupId,
					_formationUtility       = system._formationUtility.AsReader(),
					
					_waypoints              = system.GetSingleton<GenericWaypointsSingleton>().waypoints,

					_unitAffectUtility      = ResearchAffectUtility<ResearchUnitAffectData, UnitBase, UnitBaseData>.Get(system),
					
					_entityTypeHandle                = system.GetEntityTypeHandle(),
					
					_enemyHandle                     = system.GetComponentTypeHandle<Enemy>(true),
					_inFightHandle                   = system.GetComponentTypeHandle<InFight>(true),
					_inCastHandle                    = system.GetComponentTypeHandle<InCast>(true),
					_inHoldHandle                    = system.GetComponentTypeHandle<InHold>(true),
					_toInsideHandle                  = system.GetComponentTypeHandle<ToInside>(true),
					_inPatrolHandle                  = system.GetComponentTypeHandle<InPatrol>(true),
					_inDefendHandle                  = system.GetComponentTypeHandle<InDefend>(true),
					_selectedHandle                  = system.GetComponentTypeHandle<Selected>(true),
					_rangeUnitHandle                 = system.GetComponentTypeHandle<RangeUnit>(true),
					_inForceCastHandle                   = system.GetComponentTypeHandle<InForceCast>(true),
					_undeadCitizenHandle             = system.GetComponentTypeHandle<UndeadCitizen>(true),
					_fightTargetHandle               = system.GetComponentTypeHandle<FightTarget>(true),
					_translationHandle               = system.GetComponentTypeHandle<Translation>(true),
					_pickupTargetHandle              = system.GetComponentTypeHandle<PickupTarget>(true),
					_unitSizeBaseHandle              = system.GetComponentTypeHandle<UnitSizeBase>(true),
					_inForceAttackHandles                = system.GetComponentTypeHandle<InForceAttack>(true),
					_inAttackInMoveHandles               = system.GetComponentTypeHandle<InAttackInMove>(true),
					_undeadLoiteringHandles              = system.GetComponentTypeHandle<UndeadLoitering>(true),
					_enemyLoiteringDataHandle            = system.GetComponentTypeHandle<EnemyLoiteringData>(true),
					_castOnlyUnitHandle                  = system.GetComponentTypeHandle<CastOnlyUnit>(true),
					_unitCommandQueue                    = system.GetBufferTypeHandle<UnitQueueCommand>(true),
					
					_isInside                = system.GetComponentDataFromEntity<IsInside>(true),
					_dead                    = system.GetComponentDataFromEntity<Dead>(true),
					_towerPlace              = system.GetComponentDataFromEntity<TowerPlace>(true),
					_translation             = system.GetComponentDataFromEntity<Translation>(true),
					_unitSizeBase            = system.GetComponentDataFromEntity<UnitSizeBase>(true),
					_buildingBase            = system.GetComponentDataFromEntity<BuildingBase>(true),
					_delayedDestroy          = system.GetComponentDataFromEntity<DelayedDestroy>(true),
					_pickableResource        = system.GetComponentDataFromEntity<PickableResource>(true),
					_buildingDestroyRequest  = system.GetComponentDataFromEntity<BuildingDestroyRequest>(true),
					
					_unitResearchUtility     = ResearchAffectUtility<ResearchUnitAffectData, UnitBase, UnitBaseData>.Get(system),
					
					_unitToTowerHandle            = system.GetComponentTypeHandle<UnitToTower>(),
					_navStatusHandle = system.GetComponentTypeHandle<AgentStatus>(),
					_navTargetHandle   = system.GetComponentTypeHandle<AgentTarget>(),
					_moveHeadingHandle             = system.GetComponentTypeHandle<MoveHeading>(),
					_enemyPatrolDataHandle            = system.GetComponentTypeHandle<EnemyPatrolData>(),
					_unitSearchFilterStateHandle      = system.GetComponentTypeHandle<UnitSearchFilterState>(),
					
					_ecb                     = context.ChangeEcbParallel,
					
					_gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
					
					_unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(system, false),
					_towerPlacesUtility = context.towerPlacesUtility,
					_navigationUtility = context.navigationUtility,
					
					_random                 = system.GetSingleton<ThreadRandomSingleton>().Random,
					_rayState = GameState.RayState
				};

				jobHandle  = system.GetReadDependency<GlobalMapFriendlySingleton>(jobHandle);
				jobHandle  = system.GetReadDependency<GlobalMapEnemySingleton>(jobHandle);
				// The job reads the friendly and enemy maps and the formation container. Read
				// dependencies are taken before scheduling and registered after it, so writers of
				// those containers wait for this job.
				jobHandle  = system.GetReadDependency<FormationEnvironmentSingleton>(jobHandle);
				
				jobHandle = job.ScheduleParallel(unitsQueue, jobHandle);
				
				system.AddReadDependency<GlobalMapFriendlySingleton>(jobHandle);
				system.AddReadDependency<GlobalMapEnemySingleton>(jobHandle);
				system.AddReadDependency<FormationEnvironmentSingleton>(jobHandle);
				
				return jobHandle;
			}
						
			public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
			{
				// Enemy chunks with attack-move or patrol data use the enemy path. Every other
				// chunk, including enemies that only have a queue, goes through UnitMoveProcess.
				if (batchInChunk.Has(_enemyHandle))
				{
					bool hasEnemyNavigation = batchInChunk.Has(_inAttackInMoveHandles) || batchInChunk.Has(_enemyPatrolDataHandle);
					if (hasEnemyNavigation)
					{
						ProcessEnemyUnits(batchInChunk, batchIndex);
						return;
					}
				}

				UnitMoveProcess(batchInChunk, batchIndex);
			}

			/// <summary>
			/// Acts on enemies only when IsCommandContinue reports them idle. An attack-move enemy
			/// finishes once within 0.5 of its target point, then defends or starts loitering. A
			/// patrolling enemy waits out a cooldown and is then sent to a random point around its
			/// next waypoint.
			/// </summary>
			private void ProcessEnemyUnits(ArchetypeChunk batchInChunk, int batchIndex)
			{
				CheckCommonComponents(batchInChunk);
				bool isLoiterMove = batchInChunk.Has(_enemyLoiteringDataHandle);
				
				ref var random = ref _random.GetRandomRef();
				var iterator = new BatchIterator(this, batchInChunk, batchIndex);
				while (iterator.Next())
				{
					if (!IsCommandContinue(ref iterator, false, out _, out float2 unitPosition))
					{
						bool isInAttackMove = iterator.InAttackInMove.Has;
						// A squared distance above 0.25 means the enemy is more than 0.5 units
						// from its attack-move point, so it keeps waiting.
						if (isInAttackMove && math.lengthsq(iterator.InAttackInMove.Value.targetPoint - unitPosition) > 0.25f)
						{
							continue;
						}
						
						if (_unitFightStateAccessor.StateSwitchInProgress(iterator.Entity))
						{
							continue;
						}
						if (!isInAttackMove && iterator.EnemyPatrolData.Has)
						{
							Enemy enemy = iterator.Enemy.Value;
							EnemyBaseData enemyData = enemy.value.Value;
							EnemyPatrolData eData = iterator.EnemyPatrolData.Value;
							// A route id missing from the map is logged, and EnemyPatrolData is
							// removed, so the enemy stops patrolling.
							if (!_waypoints.ContainsKey(eData.wayPointsId))
							{
								Debug.LogError($"Missing way points '{eData.wayPointsId}'.");
								_ecb.RemoveComponent<EnemyPatrolData>(batchIndex, iterator.Entity);
								continue;
							}
							
							var waypoint = _waypoints[eData.wayPointsId];
							// The first pass replaces the cooldown with the enemy's begin-patrol
							// delay.
							if (eData.isInitialize)
							{
								eData.cooldown = enemyData.beginPatrolDelay;
								eData.isInitialize = false;
							}
								
							// The countdown is stored back each frame; nothing else changes until
							// it reaches zero.
							eData.cooldown -= _deltaTime;
							if (eData.cooldown > 0)
							{
								iterator.EnemyPatrolData.Value = eData;
								continue;
							}
								
							eData.currentIndex++;
							// At the end of the route, circular routes wrap to 0. Others jump to
							// -(length-2) and read abs(index), which walks back. With 4 waypoints
							// the visits are 0,1,2,3, then index -2 gives 2, -1 gives 1, 0, then
							// 1,2,3 again.
							if (eData.currentIndex >= waypoint.Length)
							{
								if (eData.isCirclePass)
								{
									eData.currentIndex = 0;
								}
								else
								{
									eData.currentIndex = -(waypoint.Length - 2);
								}	
							}

							WaypointData wayPoint = waypoint[math.abs(eData.currentIndex)];
							// The next cooldown is drawn uniformly between patrolMinDelay and
							// patrolMaxDelay; it is stored even if the move below fails, so a
							// failed move retries after that delay.
							eData.cooldown = random.NextFloat(enemyData.patrolMinDelay, enemyData.patrolMaxDelay);
							iterator.EnemyPatrolData.Value = eData;

							var area = _globalMapEnemy.GetAreaIdByPosition(iterator.Translation.Value.Value.xz);
							var destination = wayPoint.position + UtilityMethods.GetRandomInCircle(random, wayPoint.patrolRadius);
							// A random point outside the enemy's current map area is moved to the
							// nearest free cell inside that area; if none exists, the enemy skips
							// this waypoint.
							if (area != _globalMapEnemy.GetAreaIdByPosition(destination) && !_globalMapEnemy.GetFirstFreePosition(destination, out destination, area))
							{
								continue;
							}
							
							var fightState = _unitFightStateAccessor.BeginStateSwitch(iterator.Entity);
							_ecb.AddComponent(batchIndex, iterator.Entity, new InDefend(destination, float2.zero));
							fightState.AddState(UnitFightStates.InDefend);
							// Navigation is forced straight to the destination, and the resulting
							// target and status are written into the enemy's own components.
							_navigationUtility.ForceRequest(destination, out var navTarget, out var navStatus);
							iterator.NavTarget.Value = navTarget;
							iterator.NavStatus.Value = navStatus;
							_unitFightStateAccessor.EndStateSwitch(iterator.Entity, ref fightState);
						}
						else
						{
							var fightState = _unitFightStateAccessor.BeginStateSwitch(iterator.Entity);
							// Reaching the attack-move point ends the InAttackInMove state.
							if (isInAttackMove)
							{
								fightState.RemoveState(UnitFightStates.InAttackInMove);
							}
							
							if (!isLoiterMove)
							{
								_unitFightStateAccessor.EndStateSwitch(iterator.Entity, ref fightState);
							}
							else
							{
								var enemy = iterator.Enemy.Value;
								// Loitering enemies defend their current spot and restart
								// loitering from there, with a cooldown drawn between range.x and
								// range.y.
								var range = enemy.value.Value.loiteringDelayTimeRange;
								_ecb.AddComponent(batchIndex, iterator.Entity, new InDefend(unitPosition, float2.zero));
								fightState.AddState(UnitFightStates.InDefend);
								_unitFightStateAccessor.EndStateSwitch(iterator.Entity, ref fightState);

								_ecb.SetComponent(batchIndex, iterator.Entity, new EnemyLoiteringData
								{
									loiteringAnchor   = unitPosition,
									loiteringCooldown = random.NextFloat(range.x, range.y)
								});
							}
						}
					}
				}
			}

			/// <summary>
			/// Handles friendly and queue-driven units. It appends the new order, persists the
			/// queue while the current order runs, and otherwise starts the first feasible queued
			/// command or drops the unit back to defending its position.
			/// </summary>
			private void UnitMoveProcess(ArchetypeChunk batchInChunk, int batchIndex)
			{
				CheckCommonComponents(batchInChunk);
				// Chunk-level test: attack-moving units that are fighting or have a fight target
				// keep fighting, unless the new order replaced their queue.
				bool hasAttackInMove = batchInChunk.Has(_inAttackInMoveHandles) &&
				                       (batchInChunk.Has(_inFightHandle) || batchInChunk.Has(_fightTargetHandle));
				bool hasSelection    = batchInChunk.Has(_selectedHandle);

				var success       = false;

				var iterator = new BatchIterator(this, batchInChunk, batchIndex);
				while (iterator.Next())
				{
					if(_unitFightStateAccessor.StateSwitchInProgress(iterator.Entity)) continue;
					
					var commandQueued      = false;
					// Only units in selected chunks receive the frame's order.
					var addEnqueuedCommand = _enqueueCommand.HasCommand && hasSelection;
					
					// True only when the order replaced the queue. That forces the unit past the
					// busy checks below and starts the new command at once.
					if (addEnqueuedCommand) commandQueued = EnqueueUnitCommand(ref iterator);
					
					if (!commandQueued && hasAttackInMove)
					{
						// An appended order must still be written back, because changes to
						// CurrentQueueCommands are lost unless UpdateCommandQueue persists them.
						if(addEnqueuedCommand) ProcessUpdateCommandQueue(ref iterator);
						continue;
					}
					
					var commandContinue = IsCommandContinue(ref iterator, commandQueued, out var unitAreaId, out var unitPosition);
					if (commandContinue)
					{
						if(addEnqueuedCommand) ProcessUpdateCommandQueue(ref iterator);
						continue;
					}

					success = true;
					
					// A result of -1 means no queued command is feasible, and the unit falls back
					// to defending where it stands.
					var commandIndex   = GetNextCommand(ref iterator, commandQueued, unitAreaId, unitPosition, out var queueCommand);
					if (commandIndex >= 0)
					{
						InvokeCommand(commandIndex, commandQueued, ref iterator, queueCommand);
					}
					else
					{
						CleanCommandQueue(ref iterator);
					}
				}

				if (success) _gameStateArchetypesStorage.UpdateGameState(batchIndex, _ecb, GameStateUpdateTaskType.Units);
			}
			

			/// <summary>
			/// Adds the frame's order to CurrentQueueCommands and returns true only when the queue
			/// was replaced. Targeted orders take the target's position, and formation orders take
			/// the unit's slot. Appending a non-patrol order after a patrol replaces the queue
			/// instead.
			/// </summary>
			private bool EnqueueUnitCommand(ref BatchIterator iterator)
			{
				var commandType = _enqueueCommand.CommandType;

				var direction = float2.zero;
				float2 worldPosition;
				switch (commandType)
				{
					case UnitQueueCommandType.Attack:
					case UnitQueueCommandType.UnitToTower:
					case UnitQueueCommandType.ZombiesConvert:
					case UnitQueueCommandType.Cast:
						var target = _translation[_enqueueCommand.CommandTarget];
						worldPosition = target.Value.xz;
						break;
					default:
						// A unit without a usable formation slot gets no order this frame.
						if (!GetFormationCommandPosition(ref iterator, out worldPosition, out direction))
							return false;
						break;
				}
				
				var clearQueueCommand = !_enqueueCommand.IsEnqueue || !iterator.QueueCommands.Has || iterator.QueueCommands.Buffer.Length <= 0;
				
				if (!clearQueueCommand && commandType != UnitQueueCommandType.Patrol)
				{
					var bufferIndex = iterator.QueueCommands.Buffer.Length - 1;
					if(iterator.QueueCommands.Buffer[bufferIndex].commandType == UnitQueueCommandType.Patrol)
						clearQueueCommand = true;
				}
									
				if (clearQueueCommand)
				{
					// Replacing the queue also cancels any pending tower entry or building entry.
					// The live UnitToTower value is also marked removed, because the command
					// buffer removal takes effect only at playback.
					iterator.CurrentQueueCommands.Clear();
					if (iterator.UnitToTower.Has)
					{
						_ecb.RemoveComponent<UnitToTower>(iterator.BatchIndex, iterator.Entity);
						iterator.UnitToTower.Value = UnitToTower.SetRemoved(iterator.UnitToTower.Value);
					}
					
					if(iterator.ToInside.Has) _ecb.RemoveComponent<ToInside>(iterator.BatchIndex, iterator.Entity);
					
					// A fresh patrol starts with a patrol point at the unit's current position.
					// From position P, a patrol to B becomes [Patrol P, Patrol B], so the unit
					// loops between them.
					if (commandType == UnitQueueCommandType.Patrol)
					{
						var translation = iterator.Translation.Value;
						var point       = translation.Value.xz;

						iterator.CurrentQueueCommands.Add(_enqueueCommand.AsQueueCommand(_groupId.Value, point));
					}
				}
				else if (commandType == UnitQueueCommandType.Patrol)
				{
					// An appended patrol after other orders first adds a patrol point at the last
					// queued point: [Move A] with a patrol to B becomes [Move A, Patrol A, Patrol
					// B].
					if (iterator.CurrentQueueCommands[iterator.CurrentQueueCommands.Length - 1].commandType != UnitQueueCommandType.Patrol)
					{
						var point = iterator.CurrentQueueCommands[iterator.CurrentQueueCommands.Length - 1].point;
						iterator.CurrentQueueCommands.Add(_enqueueCommand.AsQueueCommand(_groupId.Value, point));
					}
				}

				// Attack and attack-move orders play the attack voice line; every other order
				// plays the action line.
				var type = commandType == UnitQueueCommandType.AttackInMove ||
				           commandType == UnitQueueCommandType.Attack
						? Unit2dVoiceEventType.Attack : Unit2dVoiceEventType.Action;

				iterator.CurrentQueueCommands.Add(_enqueueCommand.AsQueueCommand(_groupId.Value, worldPosition, direction));
				_ecb.AddComponent(iterator.BatchIndex, iterator.Entity, new Unit2dVoiceAudioTask {type = type});
				
				return clearQueueCommand;
			}
			
			/// <summary>
			/// Returns the unit's formation slot in the formation's area. A slot outside that area
			/// is moved to the nearest free cell of the area, and the method fails with a log when
			/// no cell exists. The direction is the formation's target direction.
			/// </summary>
			private bool GetFormationCommandPosition(ref BatchIterator iterator, out float2 worldPosition, out float2 direction)
			{
				direction = _formationUtility.GetTargetDirection();
				
				if (!_formationUtility.TryGetUnitPosition(iterator.Entity, out worldPosition)) return false;
				if (_globalMapFriendly.GetAreaIdByPosition(worldPosition) == _formationUtility.GetAreaId()) return true;
				if (_globalMapFriendly.GetFirstFreePosition(worldPosition, out worldPosition, _formationUtility.GetAreaId())) return true;

				Debug.LogError($"Fail find first free cell for position '{worldPosition}'.");
				return false;
			}
			
			/// <summary>
			/// Returns true while the unit's current order should keep running, meaning no new
			/// command is picked. The order keeps running while the unit moves, casts or fights,
			/// while it heads into a tower or building during pause, or while it force-attacks a
			/// living target. It also keeps running while the unit stands outside any map area.
			/// forceCommand skips every check and always yields false. unitPosition and areaId are
			/// set only when the force-attack branch is not taken.
			/// </summary>
			private bool IsCommandContinue(ref BatchIterator iterator, bool forceCommand, out int areaId, out float2 unitPosition)
			{
				areaId       = 0;
				unitPosition = default;

				if (!forceCommand)
				{
					if (!iterator.NavStatus.Value.Standing) return true;
				}
				
				if (!forceCommand)
				{
					if (iterator.InCast || iterator.InFight || iterator.InForceCast) return true;
				}
				
				if (!forceCommand && iterator.UnitToTower.Has && _isInPause) return true;
				
				if (!forceCommand && iterator.ToInside.Has && _isInPause) return true;
				
				if (!forceCommand && iterator.InForceAttack.Has && IsAliveTarget(iterator.InForceAttack.Value.target))
				{
					var target = iterator.InForceAttack.Value.target;
					// A melee friendly unit attacking a building stops this order when the
					// building's edge has no point in the unit's map area, since it could never
					// reach it.
					if (!iterator.Enemy.Has && !iterator.RangeUnit && _buildingBase.HasComponent(target))
					{
						var globalMap = _globalMapFriendly;
						var areaMask = globalMap.GetAreaIdByPosition(iterator.Translation.Value.Value.xz);
						if (areaMask > 0)
						{
							var bounds = _buildingBase[target].currentMapWorldBounds;
							var rasterData = globalMap.GetBuildingEdgePoints(bounds, out _, out _, out _, areaMask);
							if (!math.any(rasterData)) return false;
						}
					}

					// With a minimum attack range, a unit that is too close stops this order.
					// Range 3 against a unit of radius 0.5 (0.7 with padding) gives 3.7 squared,
					// 13.69, so any squared distance below 13.69 ends the attack.
					var minAttackRange = _unitAffectUtility.GetData(iterator.Entity).minAttackRange;
					if (minAttackRange > 0)
					{
						var minRangeSQ = math.pow(minAttackRange + GetTargetRadius(target), 2);
						var targetPosition = _translation[target].Value.xz;
						if (_buildingBase.HasComponent(target))
						{
							// For buildings, distance is measured to the nearest point of the
							// bounds grown by BOUNDS_OFFSET, not to the building's center.
							var bounds = (float4)_buildingBase[target].currentMapWorldBounds + BOUNDS_OFFSET;
							targetPosition = UtilityMethods.ClosestPointOnRect(bounds, iterator.Translation.Value.Value.xz);
						}

						if (math.distancesq(targetPosition, iterator.Translation.Value.Value.xz) < minRangeSQ) return false;
					}
					
					return true;
				}

				unitPosition = iterator.Translation.Value.Value.xz;
				areaId = _globalMapFriendly.GetAreaIdByPosition(unitPosition);
				// A negative area means the unit is off the friendly map, so it waits instead of
				// taking a command.
				return !forceCommand && areaId < 0;
			}
			
			/// <summary>
			/// Returns the index of the first feasible command and its copy, whose point IsFeasible
			/// may have moved. The stored queue keeps the original point. A patrolling unit
			/// searches from its current patrol index in its patrol direction; everyone else
			/// searches from index 0.
			/// </summary>
			private int GetNextCommand(ref BatchIterator iterator, bool forceCommand, int unitAreaId, float2 unitPosition, out UnitQueueCommand queueCommand)
			{
				var queueCommands     = iterator.CurrentQueueCommands;
				var wayPointIterator = iterator.InPatrol.Has && !forceCommand ? 
					new WayPointIterator(queueCommands.Length, math.max(0, iterator.InPatrol.Value.currentIndex), iterator.InPatrol.Value.moveBackward) :
					new WayPointIterator(queueCommands.Length, 0);
				
				while (wayPointIterator.Next(out var commandIndex))
				{
					queueCommand = queueCommands[commandIndex];
					if (IsFeasible(ref iterator, unitAreaId, unitPosition, ref queueCommand)) return commandIndex;
				}
				
				queueCommand = default;
				return -1;
			}

			private bool IsFeasible(ref BatchIterator iterator, int unitAreaId, float2 unitPosition, ref UnitQueueCommand command)
			{
				switch (command.commandType)
				{
					case UnitQueueCommandType.ForceMove:
						return ForceMoveIsFeasible(unitAreaId, unitPosition, ref command, ref iterator);
					case UnitQueueCommandType.Patrol:
						return PatrolIsFeasible(unitAreaId, unitPosition, ref command);
					case UnitQueueCommandType.AttackInMove:
						return AttackInMoveIsFeasible(unitAreaId, unitPosition, ref command, ref iterator);
					case UnitQueueCommandType.Attack:
						return AttackIsFeasible(ref iterator, unitAreaId, ref command);
					case UnitQueueCommandType.UnitToTower:
						return ToTowerIsFeasible(ref iterator, unitAreaId, unitPosition, ref command);
					case UnitQueueCommandType.HoldToggle:
						return HoldToggleIsFeasible();
					case UnitQueueCommandType.Cast:
						return CastIsFeasible(unitAreaId, ref command);
					case UnitQueueCommandType.ZombiesConvert:
						// Units that are not undead treat a convert order like a to-tower order
						// when checking feasibility.
						if (iterator.UndeadCitizen.Has) return ZombiesConvertIsFeasible(ref iterator, unitAreaId, unitPosition, ref command);
						return ToTowerIsFeasible(ref iterator, unitAreaId, unitPosition, ref command);
					default:
						// Every UnitQueueCommandType handled by the queue needs a case here and in
						// InvokeCommand.
						throw new System.InvalidOperationException($"Command type '{command.commandType}' is not supported.");
				}
			}
			
			private void InvokeCommand(int commandIndex, bool forceCommand, ref BatchIterator iterator, UnitQueueCommand command)
			{
				switch (command.commandType)
				{
					case UnitQueueCommandType.ForceMove:
						ForceMoveCommand(commandIndex, ref iterator, command);
						break;
					case UnitQueueCommandType.AttackInMove:
						AttackInMoveCommand(commandIndex, ref iterator, command);
						break;
					case UnitQueueCommandType.Patrol:
						PatrolCommand(commandIndex, forceCommand, ref iterator, command);
						break;
					case UnitQueueCommandType.Attack:
						AttackCommand(commandIndex, ref iterator, command);
						break;
					case UnitQueueCommandType.UnitToTower:
						ToTowerCommand(commandIndex, ref iterator, command);
						break;
					case UnitQueueCommandType.HoldToggle:
						HoldToggleCommand(commandIndex, ref iterator);
						break;
					case UnitQueueCommandType.Cast:
						CastCommand(commandIndex, ref iterator, command);
						break;
					case UnitQueueCommandType.ZombiesConvert:
						// ZombiesConvert is applied only to units carrying UndeadCitizen.
						if (iterator.UndeadCitizen.Has) ZombiesConvertCommand(commandIndex, ref iterator, command);
						break;
					default:
						throw new System.InvalidOperationException($"Command type '{command.commandType}' is not supported.");
				}
			}
			
			/// <summary>
			/// Used when no queued command is feasible. The unit stops heading into towers or
			/// pickups, defends its current position (an existing InDefend is kept), and loses the
			/// patrol, force move, attack-move and queue states. The queue buffer itself is left
			/// unchanged.
			/// </summary>
			private void CleanCommandQueue(ref BatchIterator iterator)
			{
				if (iterator.UnitToTower.Has)
				{
					_ecb.RemoveComponent<UnitToTower>(iterator.BatchIndex, iterator.Entity);
					iterator.UnitToTower.Value = UnitToTower.SetRemoved(iterator.UnitToTower.Value);
				}
				if (iterator.ToInside.Has && iterator.UndeadCitizen.Has) _ecb.RemoveComponent<ToInside>(iterator.BatchIndex, iterator.Entity);
				if (!iterator.InDefend.Has) _ecb.AddComponent(iterator.BatchIndex, iterator.Entity, new InDefend(iterator.Translation.Value, float2.zero));
				if (iterator.PickupTarget.Has) _ecb.RemoveComponent<PickupTarget>(iterator.BatchIndex, iterator.Entity);
				
				var fightState = _unitFightStateAccessor.BeginStateSwitch(iterator.Entity);
				fightState.AddState(UnitFightStates.InDefend);
				fightState.RemoveState(UnitFightStates.InPatrol | UnitFightStates.InForceMove | UnitFightStates.InAttackInMove | UnitFightStates.WithCommandQueue);
				_unitFightStateAccessor.EndStateSwitch(iterator.Entity, ref fightState);
			}
			
			private void ProcessUpdateCommandQueue(ref BatchIterator iterator)
			{
				// Rewrites the whole queue from index 0, so an appended order is kept while the
				// current order keeps running.
				UpdateCommandQueue(ref iterator, 0);
				var fightState = _unitFightStateAccessor.BeginStateSwitch(iterator.Entity);
				fightState.AddState(UnitFightStates.WithCommandQueue);
				_unitFightStateAccessor.EndStateSwitch(iterator.Entity, ref fightState);
			}
			
			/// <summary>
			/// Replaces the unit's buffer with the queued commands from commandIndex on, applied at
			/// playback. Move, attack and tower commands pass their own index, so [A,B,C] with
			/// index 1 becomes [B,C] and the running command stays at the head until its
			/// feasibility check fails. Hold and cast pass index + 1, which drops them.
			/// </summary>
			private void UpdateCommandQueue(ref BatchIterator iterator, int commandIndex)
			{
				if (iterator.QueueCommands.Has) _ecb.RemoveComponent<UnitQueueCommand>(iterator.BatchIndex, iterator.Entity);
				_ecb.AddBuffer<UnitQueueCommand>(iterator.BatchIndex, iterator.Entity);
				var queueCommands     = iterator.CurrentQueueCommands;

				for (var i = commandIndex; i < queueCommands.Length; i++)
					_ecb.AppendToBuffer(iterator.BatchIndex, iterator.Entity, queueCommands[i]);
			}
			
			/// <summary>
			/// Keeps only the commands of one type. PatrolCommand uses it so a starting patrol
			/// discards non-patrol orders.
			/// </summary>
			private void UpdateCommandQueue(ref BatchIterator iterator, UnitQueueCommandType commandType)
			{
				if (iterator.QueueCommands.Has) _ecb.RemoveComponent<UnitQueueCommand>(iterator.BatchIndex, iterator.Entity);
				_ecb.AddBuffer<UnitQueueCommand>(iterator.BatchIndex, iterator.Entity);
				var queueCommands     = iterator.CurrentQueueCommands;
				for (var i = 0; i < queueCommands.Length; i++)
				{
					if (queueCommands[i].commandType == commandType)
						_ecb.AppendToBuffer(iterator.BatchIndex, iterator.Entity, queueCommands[i]);
				}
			}

			/// <summary>
			/// Tags the unit's heading with the command's group id, so units of one formation share
			/// a move group. It then forces a navigation request to the point and writes the target
			/// and status straight into the unit's components.
			/// </summary>
			private void RequestPointNav(ref BatchIterator iterator, UnitQueueCommand queueCommand)
			{
				var head = iterator.MoveHeading.Value;
				head.moveGroupId = queueCommand.groupId;
				iterator.MoveHeading.Value = head;
				
				_navigationUtility.ForceRequest(queueCommand.point, out var navTarget, out var navStatus);
				iterator.NavTarget.Value = navTarget;
				iterator.NavStatus.Value = navStatus;
			}
			
			private float GetTargetRadius(in Entity e)
			{
				// Buildings count as radius 0, because callers measure distance to their bounds
				// rect; units add 0.2 to their size radius, so radius 0.5 gives 0.7.
				if (_buildingBase.HasComponent(e)) return 0f;

				var unitSize = _unitSizeBase[e];
				return unitSize.value.Value.radius + 0.2f;
			}

			/// <summary>
			/// A point off the map, or in another area than the unit's, is moved to the nearest
			/// free cell in the unit's area; the command fails if no cell exists. Within 0.5 of the
			/// point the unit has arrived, and the command stays feasible only to turn to a new
			/// nonzero facing. For example, (10.3,10.3) against (10,10) gives 0.18, which is at
			/// most 0.25.
			/// </summary>
			private bool ForceMoveIsFeasible(int unitAreaId, float2 unitPosition, ref UnitQueueCommand command, ref BatchIterator iterator)
			{
				var positionAreaId = _globalMapFriendly.GetAreaIdByPosition(command.point);
				var unitAreaMask   = _globalMapFriendly.GetAreaIdByPosition(unitPosition);
				
				if (positionAreaId < 0 || (unitAreaMask > 0 && unitAreaMask != positionAreaId))
				{
					if(!_globalMapFriendly.GetFirstFreePosition(command.point, out command.point, unitAreaId)) return false;
				}
				
				if (math.lengthsq(command.point - unitPosition) <= 0.25f)
				{
					if (!math.any(command.direction)) return false;
					if (!iterator.InDefend.Has || math.any(iterator.InDefend.Value.rotateAnchor != command.direction)) return true;
					return false;
				}
				
				return true;
			}
			
			/// <summary>
			/// Starts a forced move. The unit defends the destination with the command's facing,
			/// loses tower entry and loitering, and the queue keeps this command at its head.
			/// </summary>
			private void ForceMoveCommand(int commandIndex, ref BatchIterator iterator, UnitQueueCommand queueCommand)
			{
				_ecb.AddComponent<InForceMove>(iterator.BatchIndex, iterator.Entity);
				_ecb.AddComponent(iterator.BatchIndex, iterator.Entity, new InDefend(queueCommand.point, queueCommand.direction));
				
				RequestPointNav(ref iterator, queueCommand);
				
				UpdateCommandQueue(ref iterator, commandIndex);
				
				if(iterator.UndeadLoitering.Has) _ecb.RemoveComponent<UndeadLoitering>(iterator.BatchIndex, iterator.Entity);
				
				if (iterator.UnitToTower.Has)
				{
					_ecb.RemoveComponent<UnitToTower>(iterator.BatchIndex, iterator.Entity);
					iterator.UnitToTower.Value = UnitToTower.SetRemoved(iterator.UnitToTower.Value);
				}

				// When the cursor ray is on a pickable resource that allows only forced pickup,
				// the moving unit is set to pick it up; in every other case any pickup target is
				// dropped.
				if (_rayState.Value.state.Has(RayGameState.IsRayPickable) && _pickableResource.HasComponent(_rayState.Value.rayObject))
				{
					var resourcePickup = _pickableResource[_rayState.Value.rayObject];
					if (resourcePickup.Blob.Value.allowOnlyForcePickup)
					{
						_ecb.AddComponent(iterator.BatchIndex, iterator.Entity, new PickupTarget{target = _rayState.Value.rayObject});
					}
					else if (iterator.PickupTarget.Has)
					{
						_ecb.RemoveComponent<PickupTarget>(iterator.BatchIndex, iterator.Entity);
					}
				}
				else if (iterator.PickupTarget.Has)
				{
					_ecb.RemoveComponent<PickupTarget>(iterator.BatchIndex, iterator.Entity);
				}
				
				var fightState = _unitFightStateAccessor.BeginStateSwitch(iterator.Entity);
				fightState.AddState(UnitFightStates.InDefend | UnitFightStates.InForceMove | UnitFightStates.WithCommandQueue);
				fightState.RemoveState(UnitFightStates.InCast | UnitFightStates.InFight | UnitFightStates.InPatrol | 
				                       UnitFightStates.InForceCast | UnitFightStates.InForceAttack | UnitFightStates.InAttackPoint | 
				                       UnitFightStates.InAttackInMove | UnitFightStates.WithCastTarget | UnitFightStates.WithFightTarget);
				_unitFightStateAccessor.EndStateSwitch(iterator.Entity, ref fightState);
			}
			
			/// <summary>
			/// Uses the same area correction and arrival rules as ForceMoveIsFeasible.
			/// </summary>
			private bool AttackInMoveIsFeasible(int unitAreaId, float2 unitPosition, ref UnitQueueCommand command, ref BatchIterator iterator)
			{
				var positionAreaId = _globalMapFriendly.GetAreaIdByPosition(command.point);
				var unitAreaMask   = _globalMapFriendly.GetAreaIdByPosition(unitPosition);
				
				if (positionAreaId < 0 || (unitAreaMask > 0 && unitAreaMask != positionAreaId))
				{
					if(!_globalMapFriendly.GetFirstFreePosition(command.point, out command.point, unitAreaId)) return false;
				}
				
				if (math.lengthsq(command.point - unitPosition) <= 0.25f)
				{
					if (!math.any(command.direction)) return false;
					if (!iterator.InDefend.Has || math.any(iterator.InDefend.Value.rotateAnchor != command.direction)) return true;
					return false;
				}
				
				return true;
			}
			
			/// <summary>
			/// Starts an attack-move. The unit defends the destination, gets InAttackInMove,
			/// restarts its search timer and moves there, keeping this command at the queue head.
			/// </summary>
			private void AttackInMoveCommand(int commandIndex, ref BatchIterator iterator, UnitQueueCommand queueCommand)
			{
				_ecb.AddComponent(iterator.BatchIndex, iterator.Entity, new InDefend(queueCommand.point, queueCommand.direction));
				_ecb.AddComponent(iterator.BatchIndex, iterator.Entity, new InAttackInMove(queueCommand.point));
				
				if(iterator.UnitSearchFilterState.Has)
				{
					var filterData = iterator.UnitSearchFilterState.Value;
					filterData.searchTimer = 0;
					_ecb.SetComponent(iterator.BatchIndex, iterator.Entity, filterData);
				}
				
				if(iterator.UndeadLoitering.Has) _ecb.RemoveComponent<UndeadLoitering>(iterator.BatchIndex, iterator.Entity);
				
				RequestPointNav(ref iterator, queueCommand);

				UpdateCommandQueue(ref iterator, commandIndex);

				if (iterator.UnitToTower.Has)
				{
					_ecb.RemoveComponent<UnitToTower>(iterator.BatchIndex, iterator.Entity);
					iterator.UnitToTower.Value = UnitToTower.SetRemoved(iterator.UnitToTower.Value);
				}
				
				if (iterator.PickupTarget.Has)
				{
					_ecb.RemoveComponent<PickupTarget>(iterator.BatchIndex, iterator.Entity);
				}
				
				var fightState = _unitFightStateAccessor.BeginStateSwitch(iterator.Entity);
				fightState.AddState(UnitFightStates.InDefend | UnitFightStates.InAttackInMove | UnitFightStates.WithCommandQueue);
				fightState.RemoveState(UnitFightStates.InCast | UnitFightStates.InPatrol | UnitFightStates.InForceMove | 
				                       UnitFightStates.InForceCast | UnitFightStates.InForceAttack | UnitFightStates.InAttackPoint |
				                       UnitFightStates.WithCastTarget | UnitFightStates.WithFightTarget);
				_unitFightStateAccessor.EndStateSwitch(iterator.Entity, ref fightState);
			}
			
			/// <summary>
			/// Patrol points are always moved to the nearest free cell in the unit's area. A point
			/// within 0.5 of the unit is skipped, so the patrol advances to the next point.
			/// </summary>
			private bool PatrolIsFeasible(int unitAreaId, float2 unitPosition, ref UnitQueueCommand command)
			{
				if(!_globalMapFriendly.GetFirstFreePosition(command.point, out command.point, unitAreaId)) return false;
				if (math.lengthsq(command.point - unitPosition) <= 0.25f) return false;
				return true;
			}
			
			/// <summary>
			/// Moves the unit to the chosen patrol point. An ongoing patrol only records the new
			/// index and direction, and returns before the state switch. A first start adds
			/// InPatrol going forward and trims the queue to patrol points.
			/// </summary>
			private void PatrolCommand(int commandIndex, bool forceCommand, ref BatchIterator iterator, UnitQueueCommand queueCommand)
			{
				RequestPointNav(ref iterator, queueCommand);
				
				if (iterator.UnitToTower.Has)
				{
					_ecb.RemoveComponent<UnitToTower>(iterator.BatchIndex, iterator.Entity);
					iterator.UnitToTower.Value = UnitToTower.SetRemoved(iterator.UnitToTower.Value);
				}
				
				if(iterator.UndeadLoitering.Has) _ecb.RemoveComponent<UndeadLoitering>(iterator.BatchIndex, iterator.Entity);

				if (!forceCommand && iterator.InPatrol.Has)
				{
					// The direction is backward when the chosen index is below the current one:
					// moving from index 2 to 1 sets backward.
					var isBackward = commandIndex < iterator.InPatrol.Value.currentIndex;
					_ecb.SetComponent(iterator.BatchIndex, iterator.Entity, new InPatrol(isBackward, commandIndex));
					return;
				}
				else
				{
					_ecb.AddComponent(iterator.BatchIndex, iterator.Entity, new InPatrol(false, commandIndex));
					UpdateCommandQueue(ref iterator, UnitQueueCommandType.Patrol);
				}
				
				if (iterator.PickupTarget.Has)
				{
					_ecb.RemoveComponent<PickupTarget>(iterator.BatchIndex, iterator.Entity);
				}
				
				var fightState = _unitFightStateAccessor.BeginStateSwitch(iterator.Entity);
				fightState.AddState(UnitFightStates.InPatrol | UnitFightStates.WithCommandQueue);
				fightState.RemoveState(UnitFightStates.InCast | UnitFightStates.InFight | UnitFightStates.InDefend | 
				                       UnitFightStates.InForceMove | UnitFightStates.InForceCast | UnitFightStates.InForceAttack | 
				                       UnitFightStates.InAttackPoint | UnitFightStates.InAttackInMove | UnitFightStates.WithCastTarget | UnitFightStates.WithFightTarget);
				_unitFightStateAccessor.EndStateSwitch(iterator.Entity, ref fightState);
			}
			
			/// <summary>
			/// Cast-only units, dead targets and targets inside a building are rejected. For melee
			/// units the point is the nearest free cell in the unit's area. For ranged units the
			/// point is the target, or for buildings a point on its grown bounds, and
			/// UnitAttackUtility then checks that an attack position exists, rewriting the point to
			/// it.
			/// </summary>
			private bool AttackIsFeasible(ref BatchIterator iterator, int unitAreaId, ref UnitQueueCommand command)
			{
				if (iterator.CastOnlyUnit.Has) return false;
				
				if (!IsAliveTarget(command.entity)) return false;
				if (TargetInside(command.entity)) return false;
				if (!iterator.RangeUnit) return _globalMapFriendly.GetFirstFreePosition(command.point, out command.point, unitAreaId);

				var unitData = _unitResearchUtility.GetData(iterator.Entity);
				var unitPosition = iterator.Translation.Value.Value.xz;
				var buildingPosition = iterator.Translation.Value.Value.xz;
				command.point = _translation[command.entity].Value.xz;
				var isBuilding = _buildingBase.HasComponent(command.entity);
				if (isBuilding)
				{
					if (iterator.Enemy.Has)
					{
						var bounds = _buildingBase[command.entity].currentMapWorldBounds;
						var boundsQuad = (float4)bounds + BOUNDS_OFFSET;
						command.point = UtilityMethods.ClosestPointOnRect(boundsQuad, buildingPosition);
					}
					else if (_globalMapFriendly.GetFirstFreePosition(command.point, out var nearestBuildingEdge, unitAreaId))
					{
						var bounds = _buildingBase[command.entity].currentMapWorldBounds;
						var boundsQuad = (float4)bounds + BOUNDS_OFFSET;
						command.point  = UtilityMethods.ClosestPointOnRect(boundsQuad, nearestBuildingEdge);
						buildingPosition = nearestBuildingEdge;
					}
				}

				var targetRadius = GetTargetRadius(command.entity);
				var unitSize = _unitSizeBase[iterator.Entity];
				var unitRadius = unitSize.value.Value.radius;

				var attackUtility = new UnitAttackUtility(unitRadius, targetRadius, unitPosition, unitData);
				// If the building is out of range from where the unit stands, the check is redone
				// from the free cell found above.
				if (isBuilding && iterator.RangeUnit && !attackUtility.IsInAttackRange(command.point, out _))
				{
					attackUtility = new UnitAttackUtility(unitRadius, targetRadius, buildingPosition, unitData, true);
				}

				return attackUtility.IsAttackAvailable(command.point, _globalMapFriendly, out command.point, out _);
			}
			
			/// <summary>
			/// Starts a forced attack. The command stays at the queue head, and IsCommandContinue
			/// keeps it running while InForceAttack holds a living target. The search timer is
			/// reset and pickup targets are dropped.
			/// </summary>
			private void AttackCommand(int commandIndex, ref BatchIterator iterator, UnitQueueCommand command)
			{
				if (iterator.UnitToTower.Has)
				{
					_ecb.RemoveComponent<UnitToTower>(iterator.BatchIndex, iterator.Entity);
					iterator.UnitToTower.Value = UnitToTower.SetRemoved(iterator.UnitToTower.Value);
				}

				if(iterator.UndeadLoitering.Has) _ecb.RemoveComponent<UndeadLoitering>(iterator.BatchIndex, iterator.Entity);

				UpdateCommandQueue(ref iterator, commandIndex);

				_ecb.AddComponent(iterator.BatchIndex, iterator.Entity, InDefend.Null);
				_ecb.AddComponent(iterator.BatchIndex, iterator.Entity, new FightTarget(command.entity));
				_ecb.AddComponent(iterator.BatchIndex, iterator.Entity, new InForceAttack(command.entity));
				
				if(iterator.UnitSearchFilterState.Has)
				{
					var filterData = iterator.UnitSearchFilterState.Value;
					filterData.searchTimer = 0;
					_ecb.SetComponent(iterator.BatchIndex, iterator.Entity, filterData);
				}
				
				if (iterator.PickupTarget.Has)
				{
					_ecb.RemoveComponent<PickupTarget>(iterator.BatchIndex, iterator.Entity);
				}
				
				var fightState = _unitFightStateAccessor.BeginStateSwitch(iterator.Entity);
				fightState.AddState(UnitFightStates.InDefend | UnitFightStates.InForceAttack | UnitFightStates.WithFightTarget | UnitFightStates.WithCommandQueue);
				fightState.RemoveState(UnitFightStates.InCast | UnitFightStates.InFight | UnitFightStates.InPatrol | 
				                       UnitFightStates.InForceMove | UnitFightStates.InForceCast | UnitFightStates.InAttackPoint | UnitFightStates.WithCastTarget);
				_unitFightStateAccessor.EndStateSwitch(iterator.Entity, ref fightState);
			}
			
			/// <summary>
			/// For a living building, the point becomes its edge point closest to the unit. At that
			/// point the command is done when the unit cannot be placed in the building and is not
			/// already entering, or when it is already entering this same building. For a dead
			/// target, the stored point is used as a plain move, snapped to a free cell.
			/// </summary>
			private bool ToTowerIsFeasible(ref BatchIterator iterator, int unitAreaId, float2 unitPosition, ref UnitQueueCommand command)
			{
				if (IsAliveTarget(command.entity))
				{
					var edge = _buildingBase[command.entity];
					if(!iterator.EdgeUtility.GetClosestPoint(unitPosition, edge, out command.point)) return false;
					
					var canPlacing = false;
					if (_towerPlace.HasComponent(command.entity))
					{
						var place = _towerPlace[command.entity];
						var towerUtility = default(UnitTowerUtility);
						canPlacing = towerUtility.AllowedPlacing(place, _towerPlacesUtility.GetPlacesMetadata(command.entity), iterator.UnitSizeBase.Value.value.Value);
					}
					var inPosition = math.lengthsq(command.point - unitPosition) <= 0.25f;
					
					if (!iterator.UnitToTower.Has && !canPlacing && inPosition) return false;
					if (iterator.UnitToTower.Has && iterator.UnitToTower.Value.Building == command.entity && inPosition) return false;
				}
				else
				{
					if(!_globalMapFriendly.GetFirstFreePosition(command.point, out command.point, unitAreaId)) return false;
				}

				return true;
			}

			/// <summary>
			/// Moves the unit to the command point. UnitToTower is added only when the tower still
			/// accepts this unit's size; otherwise the unit just walks to the edge.
			/// </summary>
			private void ToTowerCommand(int commandIndex, ref BatchIterator iterator, UnitQueueCommand command)
			{
				var towerPlaceUtils = default(UnitTowerUtility);
				
				if (IsAliveTarget(command.entity) && 
				    _towerPlace.HasComponent(command.entity))
				{
					var place = _towerPlace[command.entity];
					if(towerPlaceUtils.AllowedPlacing(place, _towerPlacesUtility.GetPlacesMetadata(command.entity), iterator.UnitSizeBase.Value.value.Value)) 
						_ecb.AddComponent(iterator.BatchIndex, iterator.Entity, new UnitToTower(command.entity));
				}
				
				if(iterator.UndeadLoitering.Has) _ecb.RemoveComponent<UndeadLoitering>(iterator.BatchIndex, iterator.Entity);
				    
				_ecb.AddComponent<InForceMove>(iterator.BatchIndex, iterator.Entity);
				_ecb.AddComponent(iterator.BatchIndex, iterator.Entity, InDefend.Null);
				RequestPointNav(ref iterator, command);
				
				UpdateCommandQueue(ref iterator, commandIndex);
				
				if (iterator.PickupTarget.Has)
				{
					_ecb.RemoveComponent<PickupTarget>(iterator.BatchIndex, iterator.Entity);
				}
				
				var fightState = _unitFightStateAccessor.BeginStateSwitch(iterator.Entity);
				fightState.AddState(UnitFightStates.InDefend | UnitFightStates.InForceMove | UnitFightStates.WithCommandQueue);
				fightState.RemoveState(UnitFightStates.InCast | UnitFightStates.InFight | UnitFightStates.InPatrol | 
				                       UnitFightStates.InForceCast | UnitFightStates.InForceAttack | UnitFightStates.InAttackPoint | 
				                       UnitFightStates.InAttackInMove | UnitFightStates.WithCastTarget | UnitFightStates.WithFightTarget);
				_unitFightStateAccessor.EndStateSwitch(iterator.Entity, ref fightState);
			}

			/// <summary>
			/// Like ToTowerIsFeasible, but the command is done when the undead unit is already
			/// going inside this same converter and stands at its edge.
			/// </summary>
			private bool ZombiesConvertIsFeasible(ref BatchIterator iterator, int unitAreaId, float2 unitPosition, ref UnitQueueCommand command)
			{
				if (IsAliveTarget(command.entity))
				{
					var edge = _buildingBase[command.entity];
					if(!iterator.EdgeUtility.GetClosestPoint(unitPosition, edge, out command.point)) return false;
					var inPosition = math.lengthsq(command.point - unitPosition) <= 0.25f;
					if (iterator.ToInside.Has && iterator.UndeadCitizen.Has && iterator.UndeadCitizen.Value.converterReference == command.entity && inPosition) return false;
				}
				else
				{
					if(!_globalMapFriendly.GetFirstFreePosition(command.point, out command.point, unitAreaId)) return false;
				}

				return true;
			}
			
			/// <summary>
			/// Points an undead unit at the converter and marks it to go inside, then moves it to
			/// the edge point as a forced move.
			/// </summary>
			private void ZombiesConvertCommand(int commandIndex, ref BatchIterator iterator, UnitQueueCommand command)
			{
				if (IsAliveTarget(command.entity) && iterator.UndeadCitizen.Has)
				{
					_ecb.AddComponent(iterator.BatchIndex, iterator.Entity, new UndeadCitizen {converterReference = command.entity});
					_ecb.AddComponent<ToInside>(iterator.BatchIndex, iterator.Entity);
				}

				if (iterator.UndeadLoitering.Has) _ecb.RemoveComponent<UndeadLoitering>(iterator.BatchIndex, iterator.Entity);
				
				_ecb.AddComponent<InForceMove>(iterator.BatchIndex, iterator.Entity);
				_ecb.AddComponent(iterator.BatchIndex, iterator.Entity, InDefend.Null);
				RequestPointNav(ref iterator, command);
				
				UpdateCommandQueue(ref iterator, commandIndex);
				
				var fightState = _unitFightStateAccessor.BeginStateSwitch(iterator.Entity);
				fightState.AddState(UnitFightStates.InDefend | UnitFightStates.InForceMove | UnitFightStates.WithCommandQueue);
				fightState.RemoveState(UnitFightStates.InCast | UnitFightStates.InFight | UnitFightStates.InPatrol | 
				                       UnitFightStates.InForceCast | UnitFightStates.InForceAttack | UnitFightStates.InAttackPoint | 
				                       UnitFightStates.InAttackInMove | UnitFightStates.WithCastTarget | UnitFightStates.WithFightTarget);
				_unitFightStateAccessor.EndStateSwitch(iterator.Entity, ref fightState);
			}
			
			private bool HoldToggleIsFeasible()
			{
				// Hold toggles are always feasible, so GetNextCommand never skips one.
				return true;
			}
			
			/// <summary>
			/// Drops itself from the queue and flips hold. Turning hold off only clears the InHold
			/// fight state. Turning it on sets hold, defend and queue states, adds InHold, and
			/// makes the unit defend its current translation.
			/// </summary>
			private void HoldToggleCommand(int commandIndex, ref BatchIterator iterator)
			{
				if (iterator.UnitToTower.Has)
				{
					_ecb.RemoveComponent<UnitToTower>(iterator.BatchIndex, iterator.Entity);
					iterator.UnitToTower.Value = UnitToTower.SetRemoved(iterator.UnitToTower.Value);
				}
				
				if(iterator.UndeadLoitering.Has) _ecb.RemoveComponent<UndeadLoitering>(iterator.BatchIndex, iterator.Entity);

				UpdateCommandQueue(ref iterator, commandIndex + 1);
				
				var fightState       = _unitFightStateAccessor.BeginStateSwitch(iterator.Entity);
				if (iterator.InHold)
				{
					fightState.RemoveState(UnitFightStates.InHold);
				}
				else
				{
					fightState.AddState(UnitFightStates.InHold | UnitFightStates.InDefend | UnitFightStates.WithCommandQueue);
				}
				_unitFightStateAccessor.EndStateSwitch(iterator.Entity, ref fightState);
				
				if(iterator.InHold) return;
				_ecb.AddComponent<InHold>(iterator.BatchIndex, iterator.Entity);
				_ecb.AddComponent(iterator.BatchIndex, iterator.Entity,
					new InDefend(_translation[iterator.Entity], float2.zero));
			}
			
			/// <summary>
			/// Needs a living target. The point is the target's position moved to a free cell in
			/// the unit's area.
			/// </summary>
			private bool CastIsFeasible(int unitAreaId, ref UnitQueueCommand command)
			{
				if(!IsAliveTarget(command.entity)) return false;
				
				command.point = _translation[command.entity].Value.xz;
				
				return _globalMapFriendly.GetFirstFreePosition(command.point, out command.point, unitAreaId);
			}
			
			/// <summary>
			/// Starts a forced cast and removes itself from the queue, so when the cast ends the
			/// next queued command follows. Until then, IsCommandContinue waits on InCast or
			/// InForceCast.
			/// </summary>
			private void CastCommand(int commandIndex, ref BatchIterator iterator, UnitQueueCommand command)
			{
				if (iterator.UnitToTower.Has)
				{
					_ecb.RemoveComponent<UnitToTower>(iterator.BatchIndex, iterator.Entity);
					iterator.UnitToTower.Value = UnitToTower.SetRemoved(iterator.UnitToTower.Value);
				}

				if(iterator.UndeadLoitering.Has) _ecb.RemoveComponent<UndeadLoitering>(iterator.BatchIndex, iterator.Entity);

				UpdateCommandQueue(ref iterator, commandIndex + 1);

				_ecb.AddComponent(iterator.BatchIndex, iterator.Entity, InDefend.Null);
				_ecb.AddComponent(iterator.BatchIndex, iterator.Entity, new CastTarget(command.entity, command.sourceSkill));
				_ecb.AddComponent(iterator.BatchIndex, iterator.Entity, new InForceCast(command.entity, command.sourceSkill));
				
				if(iterator.UnitSearchFilterState.Has)
				{
					var filterData = iterator.UnitSearchFilterState.Value;
					filterData.searchTimer = 0;
					_ecb.SetComponent(iterator.BatchIndex, iterator.Entity, filterData);
				}
				
				if (iterator.PickupTarget.Has)
				{
					_ecb.RemoveComponent<PickupTarget>(iterator.BatchIndex, iterator.Entity);
				}
				
				var fightState = _unitFightStateAccessor.BeginStateSwitch(iterator.Entity);
				fightState.AddState(UnitFightStates.InDefend | UnitFightStates.InForceCast | UnitFightStates.WithCastTarget | UnitFightStates.WithCommandQueue);
				fightState.RemoveState(UnitFightStates.InCast | UnitFightStates.InFight | UnitFightStates.InPatrol | 
				                       UnitFightStates.InForceMove | UnitFightStates.InForceAttack | UnitFightStates.InAttackPoint | 
				                       UnitFightStates.InAttackInMove | UnitFightStates.WithFightTarget);
				_unitFightStateAccessor.EndStateSwitch(iterator.Entity, ref fightState);
			}

			/// <summary>
			/// A target counts as alive when it exists with a Translation, is not being demolished,
			/// and is neither dead nor being destroyed.
			/// </summary>
			private bool IsAliveTarget(Entity e)
			{
				if (e == Entity.Null || !_translation.HasComponent(e)) return false;
				
				if (_buildingDestroyRequest.HasComponent(e)) return false;
				
				return !_dead.HasComponent(e) && !_delayedDestroy.HasComponent(e);
			}
			
			private bool TargetInside(Entity e)
			{
				return _isInside.HasComponent(e);
			}
			
			/// <summary>
			/// Throws for chunks missing Translation or navigation components, because the iterator
			/// and nav requests read and write them unconditionally.
			/// </summary>
			private void CheckCommonComponents(ArchetypeChunk batchInChunk)
			{
				if (!batchInChunk.Has(_translationHandle))
				{
					Debug.LogError("Missing translation data.");
					throw new System.InvalidOperationException("Missing translation data.");
				}
				
				if (!batchInChunk.Has(_navStatusHandle))
				{
					Debug.LogError("Missing nav agent status data.");
					throw new System.InvalidOperationException("Missing nav agent status data.");
				}
				
				if (!batchInChunk.Has(_navTargetHandle))
				{
					Debug.LogError("Missing nav agent target data.");
					throw new System.InvalidOperationException("Missing nav agent target data.");
				}
			}
			
			/// <summary>
			/// Per-chunk accessors for QueueCommandJob, advanced together by _batch.
			/// CurrentQueueCommands is a temporary copy of the current entity's queue that the job
			/// edits freely; those edits reach the entity only through UpdateCommandQueue.
			/// </summary>
			private struct BatchIterator
			{
				private ChunkBatch _batch;

				public ChunkEntity                                            Entity;

				public readonly ChunkTag<InCast>           InCast;
				public readonly ChunkTag<InFight>          InFight;
				public readonly ChunkTag<InHold>           InHold;
				public readonly ChunkTag<ToInside>         ToInside;
				public readonly ChunkTag<RangeUnit>        RangeUnit;
				public readonly ChunkTag<InForceCast>      InForceCast;
				public ChunkComponent<UndeadCitizen>    UndeadCitizen;
				public ChunkComponent<Enemy>            Enemy;
				public ChunkComponent<InPatrol>         InPatrol;
				public ChunkComponent<InDefend>         InDefend;
				public ChunkComponent<PickupTarget>     PickupTarget;
				public ChunkComponent<Translation>          Translation;
				public ChunkComponent<MoveHeading>          MoveHeading;
				public ChunkComponent<UnitToTower>      UnitToTower;
				public ChunkTag<CastOnlyUnit>           CastOnlyUnit;
				public ChunkComponent<UnitSizeBase>         UnitSizeBase;
				public ChunkComponent<InForceAttack>        InForceAttack;
				public ChunkComponent<InAttackInMove>       InAttackInMove;
				public ChunkComponent<EnemyPatrolData>      EnemyPatrolData;
				public ChunkComponent<UndeadLoitering>      UndeadLoitering;
				public ChunkComponent<AgentTarget>     NavTarget;
				public ChunkComponent<AgentStatus>     NavStatus;
				public ChunkComponent<UnitSearchFilterState> UnitSearchFilterState;

				public ChunkBuffer<UnitQueueCommand>     QueueCommands;
				public NativeList<UnitQueueCommand>      CurrentQueueCommands;

				public BuildingEdgeUtility EdgeUtility;
				public int Index      => _batch.ItemIndex;
				public int BatchIndex => _batch.BatchIndex;
				
				public BatchIterator(QueueCommandJob job, ArchetypeChunk batchInChunk, int batchIndex)
				{
					_batch                   = new ChunkBatch(batchInChunk, batchIndex);
					Entity                   = new ChunkEntity(_batch, job._entityTypeHandle);
					InCast                   = new ChunkTag<InCast>(_batch, job._inCastHandle);
					InFight                  = new ChunkTag<InFight>(_batch, job._inFightHandle);
					InHold                  = new ChunkTag<InHold>(_batch, job._inHoldHandle);
					ToInside                  = new ChunkTag<ToInside>(_batch, job._toInsideHandle);
					RangeUnit                  = new ChunkTag<RangeUnit>(_batch, job._rangeUnitHandle);
					InForceCast              = new ChunkTag<InForceCast>(_batch, job._inForceCastHandle);
					Enemy                    = new ChunkComponent<Enemy>(_batch, job._enemyHandle);
					UndeadCitizen               = new ChunkComponent<UndeadCitizen>(_batch, job._undeadCitizenHandle);
					InPatrol                 = new ChunkComponent<InPatrol>(_batch, job._inPatrolHandle);
					InDefend                 = new ChunkComponent<InDefend>(_batch, job._inDefendHandle);
					PickupTarget = new ChunkComponent<PickupTarget>(_batch, job._pickupTargetHandle);
					Translation              = new ChunkComponent<Translation>(_batch, job._translationHandle);
					MoveHeading               = new ChunkComponent<MoveHeading>(_batch, job._moveHeadingHandle);
					UnitToTower               = new ChunkComponent<UnitToTower>(_batch, job._unitToTowerHandle);
					CastOnlyUnit               = new ChunkTag<CastOnlyUnit>(_batch, job._castOnlyUnitHandle);
					UnitSizeBase              = new ChunkComponent<UnitSizeBase>(_batch, job._unitSizeBaseHandle);
					InForceAttack              = new ChunkComponent<InForceAttack>(_batch, job._inForceAttackHandles);
					InAttackInMove             = new ChunkComponent<InAttackInMove>(_batch, job._inAttackInMoveHandles);
					EnemyPatrolData            = new ChunkComponent<EnemyPatrolData>(_batch, job._enemyPatrolDataHandle);
					UndeadLoitering            = new ChunkComponent<UndeadLoitering>(_batch, job._undeadLoiteringHandles);
					NavTarget     = new ChunkComponent<AgentTarget>(_batch, job._navTargetHandle);
					NavStatus     = new ChunkComponent<AgentStatus>(_batch, job._navStatusHandle);
					QueueCommands            = new ChunkBuffer<UnitQueueCommand>(_batch, job._unitCommandQueue);
					UnitSearchFilterState         = new ChunkComponent<UnitSearchFilterState>(_batch, job._unitSearchFilterStateHandle);

					// The seed is truncated elapsed time plus batch index, so batches in the same
					// frame draw different edge points.
					var random               = Random.CreateFromIndex((uint)(job._elapsedTime + batchIndex));
					EdgeUtility = new BuildingEdgeUtility(random, job._globalMapFriendly, Allocator.Temp);
					// Allocated once per batch with room for 30 commands and reused for every
					// entity, since Next clears it.
					CurrentQueueCommands = new NativeList<UnitQueueCommand>(30, Allocator.Temp);
				}
				
				/// <summary>
				/// Advances to the next entity and refills CurrentQueueCommands with that entity's
				/// buffer, or leaves the list empty when the chunk has no buffer.
				/// </summary>
				public bool Next()
				{
					if(!_batch.Next()) return false;

					CurrentQueueCommands.Clear();

					if (!QueueCommands.Has) return true;
					
					var index = 0;
					while (index < QueueCommands.Buffer.Length)
					{
						CurrentQueueCommands.Add(QueueCommands.Buffer[index]);
						index++;
					}
					
					return true;
				}
			}
		}
		
		/// <summary>
		/// Yields queue indexes in search order. The line mode counts up from the start index until
		/// the end. The patrol mode first walks from the current index in its direction to the end
		/// of the queue, then walks the other way from the current index, visiting each index once.
		/// </summary>
		private struct WayPointIterator
		{
			private readonly int  _length;

			private readonly bool _isPatrol;
			private readonly int  _patrolModify;
			private readonly int  _currentIndex;
			private readonly int  _swapLimit;

			private int _index;
			
			/// <summary>
			/// Line mode: `this = default` zeroes _index and _isPatrol, so Next counts
			/// currentIndex, currentIndex+1, … up to length-1.
			/// </summary>
			public WayPointIterator(int length, int currentIndex)
			{
				this = default;
				
				_length       = length;
				_currentIndex = currentIndex;
			}
			
			public WayPointIterator(int length, int currentIndex, bool moveBackward)
			{
				_length       = length;
				_index        = 0;
				_isPatrol     = true;
				// Steps available before the turn. With length 5 and current 2, forward gives 2
				// and the order is 2,3,4,1,0; backward also gives 2, and the order is 2,1,0,3,4.
				_swapLimit    = moveBackward ? currentIndex : length - currentIndex - 1 ;
				_patrolModify = moveBackward ? -1 : 1;
				_currentIndex = currentIndex;
			}
			
			public bool Next(out int index)
			{
				var result = _isPatrol ? PatrolNext(out index) : LineNext(out index);
				
				_index++;
				
				return result;
			}
			
			private bool PatrolNext(out int index)
			{
				// mad(a,b,c) is a*b+c. Before the turn the index is current + i*direction; after
				// it, the index mirrors to current - (i - limit)*direction.
				index = _index > _swapLimit 
					? math.mad(_index - _swapLimit, -_patrolModify, _currentIndex) 
					: math.mad(_index, _patrolModify, _currentIndex);
					
				// Checks _index before Next increments it, so patrol mode yields exactly length
				// indexes.
				return _index < _length;
			}
			
			private bool LineNext(out int index)
			{
				index = _currentIndex + _index;
				return index < _length;
			}
		}
		
		/// <summary>
		/// Built once per frame and handed to every job's ScheduleParallel. It supplies the system,
		/// its change and destroy command buffers, the tower place accessors, and the navigation
		/// utility.
		/// </summary>
		internal class Context : SystemJobContext<UnitCommandSystem>
		{
			public TowerPlacesUtility.PlacesRWMetadataRW towerPlacesUtility;
			public Navigation                    navigationUtility;
			
			public Context(UnitCommandSystem system) : base(system, system.ChangeCommandBuffer, system.DestroyCommandBuffer)
			{
				// The navigation utility is updated before the context keeps it, so
				// QueueCommandJob receives this frame's state.
				system._navigationUtility.Update(system);
				towerPlacesUtility = TowerPlacesUtility.PlacesRWMetadataRW.Initialize(system);
				navigationUtility = system._navigationUtility;
			}
		}
	}
}
