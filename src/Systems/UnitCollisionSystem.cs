/*
 * Resolves overlaps between units and pushes units out of navigation obstacles on each simulation
 * step, using two chained jobs. CalculateCollisionJob walks the occupied cells of the unit uniform
 * grid and classifies each overlapping pair from their sign bytes. It then writes hard or soft
 * push amounts and speed-slowdown requests into the collision buffer owned by the unit cache.
 * CollisionJob reads that buffer for every unit entity, folds it into MoveHeading.collisionForce,
 * adds pushes from nearby navigation obstacles, keeps the result on valid global-map positions and
 * writes Translation back. The buffer is prepared before the first job and completely written
 * before the second reads it, an order the dependency chain in OnUpdateSimulation enforces.
 */
using Components;
using static Components.Navigation;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.SystemStateComponents;
using DG.Tweening;
using Systems.ComponentSystemGroups;
using Systems.IndicatorsSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.Jobs;
using Utility.NativeContainers;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;
using EnumsStorage = Utility.EnumsStorage;
using Math = System.Math;
using Random = Unity.Mathematics.Random;

namespace Systems {
	/// <summary>
	/// Runs inside the physics group and moves units only through Translation, MoveHeading and a
	/// few side components; the changes it schedules through ChangeCommandBuffer are played back
	/// later.
	/// </summary>
	[UpdateInGroup(typeof(PhysicsSystemsGroup))]
	public sealed class UnitCollisionSystem : SystemBaseSimulation {
		/// <summary>
		/// Selects the unit entities CollisionJob iterates: they must have a cache state and a
		/// navigation agent, and units marked ExplodedInFly are excluded so they never get
		/// collision corrections.
		/// </summary>
		private EntityQuery _unitCollisionQuery;

		protected override void OnCreateSimulation() {
			base.OnCreateSimulation();

			// The system skips its update until every one of these singletons exists, so the jobs
			// below can read their containers without null checks.
			RequireSingletonForUpdate<GameRunningSingleton>();
			RequireSingletonForUpdate<CurrentSettingsSingleton>();
			RequireSingletonForUpdate<GlobalMapFriendlySingleton>();
			RequireSingletonForUpdate<UnitCacheSingleton>();
			// This container may be null when system was created
			RequireSingletonForUpdate<NavObstacleCacheSingleton>();
			_unitCollisionQuery = GetEntityQuery(new EntityQueryDesc {
				All = new[] {
					ComponentType.ReadWrite<Translation>(),
					ComponentType.ReadWrite<MoveHeading>(),
					ComponentType.ReadOnly<UnitCacheState>(),
					ComponentType.ReadOnly<AgentBase>()
				},
				None = new[] {
					ComponentType.ReadOnly<ExplodedInFly>()
				}
			});
		}

		/// <summary>
		/// Schedules the calculation job and the apply job back to back on the system Dependency
		/// and registers the final handle with every shared container either job touches.
		/// </summary>
		protected override void OnUpdateSimulation() {
			// A paused or zero time scale schedules nothing, so positions and the collision buffer
			// stay exactly as they were.
			if (UnityEngine.Time.timeScale <= 0) {
				return;
			}

			var unitCache = this.GetSingleton<UnitCacheSingleton>().Container;
			var ecb = ChangeCommandBuffer.AsParallelWriter();

			// Each shared container is waited on before the first job that reads it, so writers
			// scheduled by other systems finish first.
			Dependency = this.GetReadDependency<SkillsContainerSingleton>(Dependency);
			Dependency = this.GetReadDependency<UnitCacheSingleton>(Dependency);
			// PrepareCollision is chained ahead of the calculation job so the buffer is ready
			// before any pair writes into it.
			Dependency = unitCache.CollisionBuffer.PrepareCollision(Dependency);

			// The calculation job must finish before CollisionJob starts, because CollisionJob
			// reads the totals the calculation job accumulates per unit.
			Dependency = CalculateCollisionJob.Schedule(this, Dependency);
			Dependency = this.GetReadDependency<GlobalMapFriendlySingleton>(Dependency);
			Dependency = this.GetReadDependency<NavObstacleCacheSingleton>(Dependency);
			Dependency = CollisionJob.ScheduleParallel(this, ecb, Dependency);

			// Registering the final handle as a reader makes later writers of these containers
			// wait until both jobs have finished reading.
			this.AddReadDependency<SkillsContainerSingleton>(Dependency);
			this.AddReadDependency<NavObstacleCacheSingleton>(Dependency);
			this.AddReadDependency<GlobalMapFriendlySingleton>(Dependency);
			this.AddReadDependency<UnitCacheSingleton>(Dependency);

			// The unit cache is also registered as written, because the collision buffer inside it
			// was filled by this system.
			Dependency = this.GetWriteDependency<UnitCacheSingleton>(Dependency);
			this.AddWriteDependency<UnitCacheSingleton>(Dependency);
		}

		/// <summary>
		/// Runs once per grid cell listed in CollisionUpdateIndexes, in batches of 8 cells, and
		/// turns every overlapping unit pair in a cell into buffered amendments for both units.
		/// </summary>
		[BurstCompile]
		private struct CalculateCollisionJob : IJobParallelForStack<int> {
			[ReadOnly] private UniformSpace _space;
			/// <summary>
			/// Dot-product threshold between a unit's forward and the contact direction above which
			/// the unit is asked to slow down.
			/// </summary>
			[ReadOnly] private float _speedSlowdownDot;
			/// <summary>
			/// Multiplier applied to the push of the higher-id unit when two units of the same
			/// group, or of an enemy group, meet head-on.
			/// </summary>
			[ReadOnly] private float _groupForcePriorityFactor;
			[ReadOnly] private NativeUniformMultiBoundLayout _unitMultiBoundLayout;
			[ReadOnly] private NativeArray<CollisionHelperData> _unitCollisionData;
			/// <summary>
			/// Written from many cells at once; the parallel restriction is lifted because each
			/// pair is processed in exactly one cell, as the check in Execute ensures.
			/// </summary>
			[NativeDisableParallelForRestriction] private NativeCollisionBuffer.ParallelWriter _collisionBuffer;
			private ThreadRandom _random;

			/// <summary>
			/// Copies the world collision settings and the unit-cache containers into a job
			/// instance and schedules it over the cell index list.
			/// </summary>
			public static JobHandle Schedule(UnitCollisionSystem system, JobHandle jobHandle) {
				var unitCacheContainer = system.GetSingleton<UnitCacheSingleton>().Container;
				var worldSettings = system.GetSingleton<CurrentSettingsSingleton>().globalSettings.data;

				jobHandle = new CalculateCollisionJob {
					_space = unitCacheContainer.UnitSpace,
					_speedSlowdownDot = worldSettings.collisionSettings.speedSlowdownDot,
					_groupForcePriorityFactor = worldSettings.collisionSettings.groupForcePriorityFactor,
					_unitMultiBoundLayout = unitCacheContainer.MultiBoundLayout,
					_unitCollisionData = unitCacheContainer.CollisionHelperData,
					_collisionBuffer = unitCacheContainer.CollisionBuffer.AsParallelWriter(),
					_random = system.GetSingleton<ThreadRandomSingleton>().Random
				}.ScheduleParallel(unitCacheContainer.CollisionUpdateIndexes.AsReader(), 8, jobHandle);

				return jobHandle;
			}

			/// <summary>
			/// A cell is skipped when it holds fewer than two units, since no pair can be formed.
			/// Otherwise each unit is compared only with the units after it in the cell list, so a
			/// pair is seen once per cell.
			/// </summary>
			public void Execute(int jobIndex, int itemIndex, int uniformIndex) {
				var bound = _unitMultiBoundLayout.AsNativeArray(uniformIndex);
				if (bound == default || bound.Length <= 1) { // uniform cell is empty
					return;
				}

				// The cell's grid coordinates are needed both for the single-owner pair check and
				// for computing per-cell buffer slots.
				var gridPosition = _space.IndexToLocal(uniformIndex);
				ref var random = ref _random.GetRandomRef();
				for (var firstIndexInList = 0; firstIndexInList < bound.Length; firstIndexInList++) {
					var unitId = bound[firstIndexInList];
					var currentCollisionData = _unitCollisionData[unitId];
					var currentUnitBufferIndex = GetBufferIndex(gridPosition, currentCollisionData.bound);
					// Caps each unit at 8 counted contacts per cell; only pairs that really
					// collide decrement it, so skipped or non-touching pairs do not use up the
					// budget.
					var checkCount = 8;
					for (var otherInListIndex = firstIndexInList + 1; otherInListIndex < bound.Length; otherInListIndex++) {
						if (checkCount <= 0) {
							break;
						}

						var otherUnitId = bound[otherInListIndex];
						var otherCollisionData = _unitCollisionData[otherUnitId];
						// The max of both bounds' min corners is the first cell the two bounds
						// share. The pair is processed only when that cell is this one, so
						// overlapping bounds are handled exactly once across all cells and
						// threads.
						if (math.any(math.max(currentCollisionData.bound.xy, otherCollisionData.bound.xy) != gridPosition)) {
							continue; // another unit bound is accessed from another thread
						}

						// Two units whose sign bytes carry both flag 16 and flag 64 collide softly
						// when their heavy layers differ; see GetCollisionType.
						var isSameHeavyLayer = currentCollisionData.heavyLayer == otherCollisionData.heavyLayer;
						var collisionType = GetCollisionType(currentCollisionData.currentSign, otherCollisionData.currentSign, isSameHeavyLayer);
						if (collisionType == EnumsStorage.CollisionType.Non ||
						    !CircleCircleCollision(currentCollisionData, otherCollisionData, out var currentUnitAmendmentDistance,
						                           out var forward)) {
							continue;
						}

						checkCount--;
						var otherUnitBufferIndex = GetBufferIndex(gridPosition, otherCollisionData.bound);
						// When the contact offset is zero on both axes there is no usable
						// direction. Both units then get an equal and opposite random push of 0.1
						// to 0.2 per axis.
						if (!math.any(currentUnitAmendmentDistance)) {
							var currentUnitPulsedHardAmendment = float2.zero;
							currentUnitPulsedHardAmendment.x = random.NextFloat(0.1f, 0.2f);
							currentUnitPulsedHardAmendment.y = random.NextFloat(0.1f, 0.2f);
							_collisionBuffer.HardCollision(unitId, currentUnitBufferIndex, currentUnitPulsedHardAmendment);
							_collisionBuffer.HardCollision(otherUnitId, otherUnitBufferIndex, -currentUnitPulsedHardAmendment);
							continue;
						}

						// Mass ratios are clamped to at most 1, so the lighter unit takes the full
						// offset and the heavier one a share of it. Example: current mass 2 and
						// other mass 1 give the current unit 0.5 × offset and the other unit −1 ×
						// offset.
						var currentUnitHardAmendmentDistance =
								currentUnitAmendmentDistance * math.clamp(otherCollisionData.mass / currentCollisionData.mass, 0f, 1f);
						var otherUnitHardAmendmentDistance =
								-currentUnitAmendmentDistance * math.clamp(currentCollisionData.mass / otherCollisionData.mass, 0f, 1f);
						// For Group contacts in the same group, and for every EnemyGroup contact,
						// a head-on meeting (forward dot of −0.85 or less) is broken by id. The
						// higher-id unit's push is scaled by the priority factor and the other
						// unit is slowed, so the two do not block each other symmetrically. A
						// Group contact between different groups falls back to Soft.
						var isSameGroup = currentCollisionData.groupId == otherCollisionData.groupId;
						if (collisionType is EnumsStorage.CollisionType.Group or EnumsStorage.CollisionType.EnemyGroup &&
						    (isSameGroup || collisionType == EnumsStorage.CollisionType.EnemyGroup)) {
							if (math.dot(currentCollisionData.forward, otherCollisionData.forward) <= -0.85f) {
								if (unitId > otherUnitId) {
									currentUnitHardAmendmentDistance *= _groupForcePriorityFactor;
									_collisionBuffer.SpeedSlowdown(otherUnitId);
								} else {
									otherUnitHardAmendmentDistance *= _groupForcePriorityFactor;
									_collisionBuffer.SpeedSlowdown(unitId);
								}
							}
						}
						else if (collisionType is EnumsStorage.CollisionType.Group or EnumsStorage.CollisionType.EnemyGroup) {
							// different group collision
							collisionType = EnumsStorage.CollisionType.Soft;
						}

						// Hard-style contacts scale both pushes by modify, which starts as the
						// smaller currentModify of the two units.
						if (collisionType is EnumsStorage.CollisionType.Hard or EnumsStorage.CollisionType.Group or EnumsStorage.CollisionType.EnemyGroup) {
							var modify = math.min(currentCollisionData.currentModify, otherCollisionData.currentModify);
							// When a unit's currentModify is below 1, the pair is reclassified
							// using that unit's delaySign. If the result is Hard, or Group within
							// the same group, modify is raised to that unit's delayModify. Each
							// reclassification overwrites collisionType, so the Hard test further
							// down sees the last value computed.
							if (otherCollisionData.currentModify < 1f) {
								collisionType = GetCollisionType(currentCollisionData.currentSign, otherCollisionData.delaySign, isSameHeavyLayer);
								if (collisionType == EnumsStorage.CollisionType.Hard ||
								    (collisionType == EnumsStorage.CollisionType.Group && isSameGroup)) {
									modify = math.max(modify, otherCollisionData.delayModify);
								}
							}

							if (currentCollisionData.currentModify < 1f) {
								collisionType = GetCollisionType(currentCollisionData.delaySign, otherCollisionData.currentSign, isSameHeavyLayer);
								if (collisionType == EnumsStorage.CollisionType.Hard ||
								    (collisionType == EnumsStorage.CollisionType.Group && isSameGroup)) {
									modify = math.max(modify, currentCollisionData.delayModify);
								}
							}

							_collisionBuffer.HardCollision(unitId, currentUnitBufferIndex, currentUnitHardAmendmentDistance * modify);
							_collisionBuffer.HardCollision(otherUnitId, otherUnitBufferIndex, otherUnitHardAmendmentDistance * modify);
							// Plain hard contacts only push; the slowdown checks below run only
							// for Group and EnemyGroup results.
							if (collisionType == EnumsStorage.CollisionType.Hard) {
								continue;
							}

							// Each unit is slowed only when its forward points along the contact
							// direction beyond the configured threshold; the current unit is
							// tested against −forward and the other unit against +forward.
							if (math.dot(currentCollisionData.forward, -forward) > _speedSlowdownDot) {
								_collisionBuffer.SpeedSlowdown(unitId);
							}

							if (math.dot(otherCollisionData.forward, forward) > _speedSlowdownDot) {
								_collisionBuffer.SpeedSlowdown(otherUnitId);
							}
							continue;
						}

						// Soft contacts take the mass-scaled offsets without the modify factor and
						// go to the separate soft channel that CollisionJob weights with
						// nonGroupCollisionFactor.
						_collisionBuffer.SoftCollision(unitId, currentUnitBufferIndex, currentUnitHardAmendmentDistance);
						_collisionBuffer.SoftCollision(otherUnitId, otherUnitBufferIndex, otherUnitHardAmendmentDistance);
					}
				}
			}

			/// <summary>
			/// Thin wrapper that feeds both units' positions and radii to the shared circle test;
			/// it returns the offset and normal used for the pushes.
			/// </summary>
			private bool CircleCircleCollision(CollisionHelperData currentData, CollisionHelperData otherData,
			                                   out float2 intersectPointDistance, out float2 normal) {
				return UtilityMethods.CircleCircleCollision(currentData.position, otherData.position, currentData.radius, otherData.radius,
				                                            out intersectPointDistance, out normal);
			}

			/// <summary>
			/// Converts a cell position into a row-major slot inside a unit's bound rectangle,
			/// whose width is z − x + 1. Example: bound (2,3,4,5) and cell (3,4) give offset (1,1)
			/// and slot 3 × 1 + 1 = 4.
			/// </summary>
			private int GetBufferIndex(int2 localPosition, int4 bound) {
				var sizeVector = localPosition - bound.xy;
				return math.mad(bound.z - bound.x + 1, sizeVector.y, sizeVector.x);
			}

			/// <summary>
			/// The checks run in a fixed order and the first match wins, so moving one changes the
			/// result for every byte pair that matches several rules. Most rules are tested for
			/// both arguments, so swapping the two units usually gives the same answer.
			/// </summary>
			private EnumsStorage.CollisionType GetCollisionType(byte currentAtLook, byte otherAtLook, bool isSameHeavyLayer) {
				if (UtilityMethods.HasFlagBoth(currentAtLook, otherAtLook, 16) &&
				    !UtilityMethods.HasFlagBoth(currentAtLook, otherAtLook, 64) &&
				    (UtilityMethods.HasFlag(currentAtLook, 64) ||
				     UtilityMethods.HasFlag(otherAtLook, 64))) {
					return EnumsStorage.CollisionType.Soft;
				}

				if (UtilityMethods.HasFlagBoth(currentAtLook, otherAtLook, 16) &&
				    UtilityMethods.HasFlagBoth(currentAtLook, otherAtLook, 64) &&
				    isSameHeavyLayer == false) {
					return EnumsStorage.CollisionType.Soft;
				}

				// Flag 128 on either unit forces Hard before any of the flag 1, flag 2 or flag 16
				// rules below can apply.
				if (UtilityMethods.HasFlag(currentAtLook, 128) ||
				    UtilityMethods.HasFlag(otherAtLook, 128)) {
					return EnumsStorage.CollisionType.Hard;
				}

				// Flag 1 is tested on both sides before flag 2, so a unit carrying flag 1 decides
				// the pair through GetUnitCollisionType even when the other unit carries flag 2.
				if (UtilityMethods.HasAnyFlag(currentAtLook, 1)) {
					return GetUnitCollisionType(otherAtLook);
				}
				if (UtilityMethods.HasAnyFlag(otherAtLook, 1)) {
					return GetUnitCollisionType(currentAtLook);
				}

				if (UtilityMethods.HasAnyFlag(currentAtLook, 2)) {
					return GetCitizenCollisionType(otherAtLook);
				}
				if (UtilityMethods.HasAnyFlag(otherAtLook, 2)) {
					return GetCitizenCollisionType(currentAtLook);
				}

				// A flag-16 unit gives EnemyGroup, unless the other unit carries flag 32 without
				// flag 16, which gives Soft.
				if (UtilityMethods.HasAnyFlag(currentAtLook, 16)) {
					if (!UtilityMethods.HasFlag(otherAtLook, 16) && UtilityMethods.HasAnyFlag(otherAtLook, 32)) {
						return EnumsStorage.CollisionType.Soft;
					}
					return EnumsStorage.CollisionType.EnemyGroup;
				}
				if (UtilityMethods.HasAnyFlag(otherAtLook, 16)) {
					if (!UtilityMethods.HasFlag(currentAtLook, 16) &&
					    UtilityMethods.HasAnyFlag(currentAtLook, 32)) {
						return EnumsStorage.CollisionType.Soft;
					}
					return EnumsStorage.CollisionType.EnemyGroup;
				}

				// Hard is the fallback when none of the rules above match and neither unit carries
				// flag 40.
				if (UtilityMethods.HasFlag(currentAtLook, 40)) {
					return EnumsStorage.CollisionType.Soft;
				}
				if (UtilityMethods.HasFlag(otherAtLook, 40)) {
					return EnumsStorage.CollisionType.Soft;
				}
				return EnumsStorage.CollisionType.Hard;
			}

			/// <summary>
			/// Result for a pair where the other unit carries flag 1: flag 1 on this side gives
			/// Group, flag 2 gives Non (the pair is ignored), anything else gives Hard.
			/// </summary>
			private EnumsStorage.CollisionType GetUnitCollisionType(byte unitType) {
				if (UtilityMethods.HasAnyFlag(unitType, 1)) {
					return EnumsStorage.CollisionType.Group;
				}
				if (UtilityMethods.HasAnyFlag(unitType, 2)) {
					return EnumsStorage.CollisionType.Non;
				}
				return EnumsStorage.CollisionType.Hard;
			}

			/// <summary>
			/// Result for a pair where the other unit carries flag 2: flag 2 or flag 4 on this side
			/// gives Soft, anything else gives Hard.
			/// </summary>
			private EnumsStorage.CollisionType GetCitizenCollisionType(byte unitType) {
				if (UtilityMethods.HasAnyFlag(unitType, 2)) {
					return EnumsStorage.CollisionType.Soft;
				}
				if (UtilityMethods.HasAnyFlag(unitType, 4)) {
					return EnumsStorage.CollisionType.Soft;
				}
				return EnumsStorage.CollisionType.Hard;
			}
		}

		/// <summary>
		/// Runs per chunk of the unit query and applies, to each unit, the amendments buffered by
		/// CalculateCollisionJob, obstacle pushes and map-validity corrections, then writes
		/// Translation, MoveHeading, CellPosition and enemy gate metadata.
		/// </summary>
		[BurstCompile]
		internal struct CollisionJob : IJobChunk {
			[ReadOnly] private UniformSpace _space;
			[ReadOnly] private UniformSpace _navSpace;
			[ReadOnly] private float _deltaTime;
			[ReadOnly] private float _elapsedTime;
			[ReadOnly] private GlobalMap _globalMap;
			[ReadOnly] private ScriptableObjectDefinitions.Structs.CollisionSettings _armyCollisionSettings;
			[ReadOnly] private ScriptableObjectDefinitions.Structs.CollisionSettings _citizenCollisionSettings;
			[ReadOnly] private ScriptableObjectDefinitions.Structs.CollisionSettings _enemyCollisionSettings;
			/// <summary>
			/// Reads the per-unit totals that CalculateCollisionJob accumulated; this is only valid
			/// after that job completes, which the schedule order guarantees.
			/// </summary>
			[ReadOnly] private NativeCollisionBuffer.ParallelReader _collisionBuffer;
			[ReadOnly] private NativeArray<CollisionHelperData> _unitCollisionData;
			[ReadOnly] private NativeIndexedList<Entity> _navCache;
			[ReadOnly] private NativeUniformMultiBoundLayout _navMultiBoundCache;
			[ReadOnly] private NativeUniformMultiBoundLayout _unitMultiBoundLayout;
			[ReadOnly] private ComponentDataFromEntity<Enemy> _enemy;
			[ReadOnly] private ComponentDataFromEntity<Parent> _parent;
			[ReadOnly] private ComponentDataFromEntity<GateState> _gateState;
			[ReadOnly] private ComponentDataFromEntity<LocalToWorld> _localToWorld;
			[ReadOnly] private ComponentDataFromEntity<NavigationObstacleBase> _navigationObstacleBase;
			[ReadOnly] private ComponentDataFromEntity<ResearchNavigationAgentAffectData> _researchNavigationAgentAffectData;
			[ReadOnly] private EntityTypeHandle _entityTypeHandle;
			[ReadOnly] private ComponentTypeHandle<Enemy> _enemyHandle;
			[ReadOnly] private ComponentTypeHandle<InFight> _inFightHandle;
			[ReadOnly] private ComponentTypeHandle<Builder> _builderHandle;
			[ReadOnly] private ComponentTypeHandle<UnitBase> _unitBaseHandle;
			[ReadOnly] private ComponentTypeHandle<SiegeUnit> _siegeUnitHandle;
			[ReadOnly] private ComponentTypeHandle<UnitCacheState> _unitCacheStateHandle;
			[ReadOnly] private ComponentTypeHandle<AgentBase> _navigationAgentBaseHandle;
			[ReadOnly] private ComponentTypeHandle<ResearchAffectedData> _researchAffectedDataHandle;
			/// <summary>
			/// Write access without the parallel restriction relies on each unit belonging to
			/// exactly one chunk, so each entity's data is written by only one thread.
			/// </summary>
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<CellPosition> _cellPositionData;
			[NativeDisableParallelForRestriction] private ComponentTypeHandle<Translation> _translationHandle;
			[NativeDisableParallelForRestriction] private ComponentTypeHandle<MoveHeading> _moveHeadingHandle;
			[NativeDisableParallelForRestriction] private ComponentTypeHandle<EnemyUnitMetadata> _enemyUnitMetadataHandle;
			[WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;

			/// <summary>
			/// Gathers grid spaces, caches, settings and component accessors, marking only the
			/// written components as non-read-only, and schedules the job over the unit query.
			/// </summary>
			public static JobHandle ScheduleParallel(UnitCollisionSystem system, EntityCommandBuffer.ParallelWriter ecb, JobHandle jobHandle) {
				var globalMap = system.GetContainer<GlobalMap, GlobalMapFriendlySingleton>();
				var worldSettings = system.GetSingleton<CurrentSettingsSingleton>().globalSettings.data;
				var skillsContainerSingleton = system.GetSingleton<UnitCacheSingleton>();
				var commonObstacleCacheSingleton = system.GetSingleton<NavObstacleCacheSingleton>().Container;
				var singletonData = skillsContainerSingleton.Container;
				return new CollisionJob {
					_space = singletonData.UnitSpace,
					_navSpace = commonObstacleCacheSingleton.NavCollisionSpace,
					_deltaTime = system.Time.DeltaTime,
					_elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
					_globalMap = globalMap,
					_armyCollisionSettings = worldSettings.collisionSettings,
					_citizenCollisionSettings = worldSettings.citizenCollisionSettings,
					_enemyCollisionSettings = worldSettings.enemyCollisionSettings,
					_collisionBuffer = singletonData.CollisionBuffer.AsParallelReader(),
					_unitCollisionData = singletonData.CollisionHelperData,
					_navCache = commonObstacleCacheSingleton.Cache,
					_navMultiBoundCache = commonObstacleCacheSingleton.MultiBoundLayout,
					_unitMultiBoundLayout = singletonData.MultiBoundLayout,
					_enemy = system.GetComponentDataFromEntity<Enemy>(true),
					_parent = system.GetComponentDataFromEntity<Parent>(true),
					_gateState = system.GetComponentDataFromEntity<GateState>(true),
					_localToWorld = system.GetComponentDataFromEntity<LocalToWorld>(true),
					_navigationObstacleBase = system.GetComponentDataFromEntity<NavigationObstacleBase>(true),
					_researchNavigationAgentAffectData = system.GetComponentDataFromEntity<ResearchNavigationAgentAffectData>(true),
					_entityTypeHandle = system.GetEntityTypeHandle(),
					_enemyHandle = system.GetComponentTypeHandle<Enemy>(true),
					_inFightHandle = system.GetComponentTypeHandle<InFight>(true),
					_builderHandle = system.GetComponentTypeHandle<Builder>(true),
					_unitBaseHandle = system.GetComponentTypeHandle<UnitBase>(true),
					_siegeUnitHandle = system.GetComponentTypeHandle<SiegeUnit>(true),
					_unitCacheStateHandle = system.GetComponentTypeHandle<UnitCacheState>(true),
					_navigationAgentBaseHandle = system.GetComponentTypeHandle<AgentBase>(true),
					_researchAffectedDataHandle = system.GetComponentTypeHandle<ResearchAffectedData>(true),
					_cellPositionData = system.GetComponentDataFromEntity<CellPosition>(false),
					_translationHandle = system.GetComponentTypeHandle<Translation>(false),
					_moveHeadingHandle = system.GetComponentTypeHandle<MoveHeading>(false),
					_enemyUnitMetadataHandle = system.GetComponentTypeHandle<EnemyUnitMetadata>(false),
					_ecb = ecb
				}.ScheduleParallel(system._unitCollisionQuery, jobHandle);
			}

			/// <summary>
			/// Per unit, the steps run in a fixed order: unit-collision force, soft slowdown,
			/// obstacle push, off-map recovery, wall crossing check, then write-back. Each step
			/// works on the position produced by the previous one.
			/// </summary>
			public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex) {
				var entities = chunk.GetNativeArray(_entityTypeHandle);
				var unitBases = chunk.GetNativeArray(_unitBaseHandle);
				var translations = chunk.GetNativeArray(_translationHandle);
				var moveHeadings = chunk.GetNativeArray(_moveHeadingHandle);
				var cacheStates = chunk.GetNativeArray(_unitCacheStateHandle);
				var enemyUnitMetadataArray = chunk.GetNativeArray(_enemyUnitMetadataHandle);
				var researchAffectedDataArray = chunk.GetNativeArray(_researchAffectedDataHandle);
				var agentBases = chunk.GetNativeArray(_navigationAgentBaseHandle);
				var hasUnitBase = chunk.Has(_unitBaseHandle);
				var isEnemy = chunk.Has(_enemyHandle);
				var hasInFight = chunk.Has(_inFightHandle);
				var hasBuilder = chunk.Has(_builderHandle);
				var hasSiegeUnit = chunk.Has(_siegeUnitHandle);
				// Settings are chosen per chunk: enemies with a unit base use enemy settings,
				// other units with a unit base use army settings, and entities without a unit base
				// use citizen settings.
				var collisionSettings = hasUnitBase ? isEnemy ? _enemyCollisionSettings : _armyCollisionSettings : _citizenCollisionSettings;
				for (var j = 0; j < entities.Length; j++) {
					// Units without a bound in the layout this frame were not part of the
					// calculation pass, so they are left untouched.
					var cacheIndex = cacheStates[j].cacheIndex;
					if (!_unitMultiBoundLayout.HasBound(cacheIndex)) {
						continue;
					}

					var unitCollisionData = _unitCollisionData[cacheIndex];
					var position = unitCollisionData.position;
					// Siege units in a fight standing at a non-negative region id skip the whole
					// update, including obstacle pushes and the Translation write.
					if (hasInFight && hasSiegeUnit) {
						var siegeRegionId = _globalMap.GetRegionIdByPosition(position);
						if (siegeRegionId >= 0) {
							continue;
						}
					}

					_collisionBuffer.GetCollision(cacheIndex, out var hardAmendment, out var softAmendment, out var softLookCount);
					var moveHeading = moveHeadings[j];
					// In a fight, units with a unit base scale their pushes by
					// fightCollisionResistance; all others use 1.
					var fightFactor = !hasInFight || !hasUnitBase ? 1f : unitBases[j].value.Value.fightCollisionResistance;
					// The force is also updated when no new amendment arrived but an existing
					// collisionForce remains, so leftover force keeps decaying through the
					// damping.
					if (math.any(hardAmendment) || math.any(softAmendment) || math.any(moveHeading.collisionForce)) {
						ProcessUnitCollision(collisionSettings, unitCollisionData, hardAmendment, softAmendment, fightFactor, ref moveHeading,
						                     ref position);
					}

					// Each soft contact counted for the unit lowers its speed in proportion to its
					// acceleration. Example: factor 1, acceleration 4, delta 0.02 and 3 contacts
					// reduce speed by 0.24. A research affect with navigation data replaces the
					// base acceleration.
					if (softLookCount > 0) {
						var navigationAcceleration = agentBases[j].value.Value.acceleration;
						if (researchAffectedDataArray.IsCreated) {
							var affect = researchAffectedDataArray[j].affect;
							if (_researchNavigationAgentAffectData.HasComponent(affect)) {
								navigationAcceleration = _researchNavigationAgentAffectData[affect].value.acceleration;
							}
						}

						moveHeading.speed -= collisionSettings.speedSlowdownFactor * navigationAcceleration * _deltaTime * softLookCount;
					}

					// Obstacle pushes are measured from the position already moved by unit
					// collisions, and they are applied after it.
					ProcessObstacleCollision(j, position, enemyUnitMetadataArray, out var obstacleCollisionVector,
					                         out var obstacleHardCollision);
					if (math.any(obstacleCollisionVector) || math.any(obstacleHardCollision)) {
						position += obstacleCollisionVector + obstacleHardCollision;
						// The result is kept at least 0.5 inside the unit space's world extent on
						// each axis.
						position = math.clamp(position, -_space.WorldPivot + 0.5f, _space.WorldPivot - 0.5f);
						moveHeading.collisionForce += collisionSettings.obstacleCollisionInfluence * obstacleCollisionVector;
					}

					// A negative region id makes the unit jump to the first free position the map
					// finds. If none is found, the unit is moved 5 units toward the world origin.
					// Builders that jump also create a trigger entity.
					if (_globalMap.GetRegionIdByPosition(position) < 0) {
						var freePos = position;
						// trying to search free pos
						if (_globalMap.GetFirstFreePosition(freePos, out var closerFreePosition, -1, 0)) {
							position = closerFreePosition;
							if (hasBuilder) {
								PushTriggersOnTeleport(chunkIndex);
							}
						}
						else {
							position += math.normalizesafe(-position) * 5f;
						}
					}

					var translation = translations[j];

					// wall collision correction and bresenham line algorithm
					var previousRegionId = _globalMap.GetRegionIdByPosition(translation.Value.xz);
					// When the unit leaves a positive region for a different one and the straight
					// line between its old and new positions is not free, the unit moves to a free
					// spot near the reflected position. If there is no such spot, the unit returns
					// to its previous position.
					var regionId = _globalMap.GetRegionIdByPosition(position);
					if (previousRegionId > 0 && previousRegionId != regionId) {
						if (!_globalMap.BresenhamLineFree(translation.Value.xz, position, out var reflectedPosition)) {
							if (_globalMap.GetFirstFreePosition(reflectedPosition, out var freeReflectedPosition, -1, 3)) {
								position = freeReflectedPosition;
							}
							else {
								position = translation.Value.xz;
							}
						}
					}


					// Only the horizontal xz components are replaced; the height in Translation is
					// kept.
					translation.Value.xz = position;
					translations[j] = translation;

					// CellPosition is rewritten only when the full-map cell index actually
					// changed.
					if (_cellPositionData.HasComponent(entities[j])) {
						var fullMapCellIndex = _globalMap.GetFullMapCellIndexByPos(translation.Value.xz);
						if (fullMapCellIndex != _cellPositionData[entities[j]].currentCellIndex) {
							var cellPosition = _cellPositionData[entities[j]];
							cellPosition.currentCellIndex = fullMapCellIndex;
							_cellPositionData[entities[j]] = cellPosition;
						}
					}

					// Gate contact tracking resets when no contact with an opened gate has
					// happened for more than 2 seconds. A contact made earlier in this same pass
					// sets the last time to now, so the difference is 0 and nothing is reset.
					if (enemyUnitMetadataArray.IsCreated) {
						var metadata = enemyUnitMetadataArray[j];
						if (metadata.lastOpenedGateCollisionTime > 0) {
							var diff = _elapsedTime - metadata.lastOpenedGateCollisionTime;
							if (diff > 2f) { // 2 secs
								metadata.lastOpenedGateCollisionTime = 0;
								metadata.openedGateCollisionStartTime = 0;
								enemyUnitMetadataArray[j] = metadata;
							}
						}
					}

					// MoveHeading is written back once, after both collisionForce and speed may
					// have changed.
					moveHeadings[j] = moveHeading;
				}
			}

			/// <summary>
			/// Turns buffered amendments into a damped collision force and moves the position by
			/// it.
			/// </summary>
			private void ProcessUnitCollision(ScriptableObjectDefinitions.Structs.CollisionSettings collisionSettings,
			                                  CollisionHelperData collisionData, float4 hard, float4 soft, float fightFactor, ref MoveHeading moveHeading,
			                                  ref float2 position) {
				// The xy halves of the amendments hold negative contributions and the zw halves
				// positive ones. Each half is clamped to at most 500 in size before they are
				// summed, so a pile-up cannot produce an unbounded push.
				var armyCollisionMaxDistArmor = 500;
				hard.xy = math.clamp(hard.xy, -armyCollisionMaxDistArmor, 0);
				hard.zw = math.clamp(hard.zw, 0, armyCollisionMaxDistArmor);
				soft.xy = math.clamp(soft.xy, -armyCollisionMaxDistArmor, 0);
				soft.zw = math.clamp(soft.zw, 0, armyCollisionMaxDistArmor);

				// Group (hard) and non-group (soft) totals are weighted by their own settings
				// factors and added.
				var groupCollisionVector = (hard.zw + hard.xy) * fightFactor;
				var nonGroupCollisionVector = (soft.zw + soft.xy) * fightFactor;
				var finalCollision = math.mad(collisionSettings.groupCollisionFactor, groupCollisionVector,
				                              collisionSettings.nonGroupCollisionFactor * nonGroupCollisionVector);
				// New force = damping × previous force + this frame's collision. Example: damping
				// 0.5, previous (1,0) and new (0.2,0) give (0.7,0). When both axes fall below 0.01
				// the force is zeroed so it stops drifting.
				moveHeading.collisionForce = math.mad(collisionSettings.collisionForceDamping, moveHeading.collisionForce, finalCollision);
				if (math.all(math.abs(moveHeading.collisionForce) < 0.01f)) {
					moveHeading.collisionForce = float2.zero;
				}

				position += moveHeading.collisionForce;
				var forcedHeading = math.normalizesafe(moveHeading.collisionForce);
				var headingDot = math.dot(collisionData.forward, forcedHeading);
				// When the push is almost along the unit's forward or backward direction, the unit
				// also gets a sideways shift of 5 % of the force, rotated a quarter turn. Example:
				// force (1,0) adds (0,−0.05), which lets head-on units slide past each other.
				if (headingDot is >= 0.95f or <= -0.95f) {
					position += new float2(moveHeading.collisionForce.y, -moveHeading.collisionForce.x) * 0.05f;
				}

				position = math.clamp(position, -_space.WorldPivot + 0.5f, _space.WorldPivot - 0.5f);
			}


			/// <summary>
			/// Scans the navigation grid cells under a 0.5 half-size box around the unit and sums
			/// pushes from each obstacle rectangle it touches. Units inside a rectangle get a hard
			/// push, and units near one get a soft push.
			/// </summary>
			private void ProcessObstacleCollision(int index, float2 position, NativeArray<EnemyUnitMetadata> enemyUnitMetadataArray,
			                                      out float2 obstacleCollisionVector, out float2 obstacleHardCollision) {
				obstacleCollisionVector = float2.zero;
				obstacleHardCollision = float2.zero;
				var worldBound = position.WorldToWorldBound(0.5f);
				var localBound = _navSpace.WorldToLocalBound(worldBound);
				var boundIterator = new UniformSpaceIterator(localBound);

				while (boundIterator.Next(out var localNavPosition)) {
					var uniformIndex = _navSpace.LocalToIndex(localNavPosition);
					var multiBound = _navMultiBoundCache.AsNativeArray(uniformIndex);
					for (var i = 0; i < multiBound.Length; i++) {
						var obstacleIndex = multiBound[i];
						var navObstacleEntity = _navCache[obstacleIndex];
						var navigationObstacleBaseData = _navigationObstacleBase[navObstacleEntity];
						var obstacleData = navigationObstacleBaseData.value.Value;
						var localToWorld = _localToWorld[navObstacleEntity];
						var halfBound = new float2(obstacleData.width / 2f, obstacleData.length / 2f);
						var obstacleLocalBound = _navSpace.WorldToLocalBound(localToWorld.Value, halfBound);
						// An obstacle spanning several cells is handled only in the first cell its
						// bound shares with the unit's bound, so it is not counted twice.
						if (math.any(localBound.GetFirstIntersect(obstacleLocalBound) != localNavPosition)) {
							continue;
						}

						// The unit position is moved into the obstacle's local frame, where the
						// obstacle is an axis-aligned rectangle of halfBound size centred at the
						// origin.
						var localUnitPosition = UtilityMethods.FastMulXZ(math.inverse(localToWorld.Value), position);
						var localUnitProjection = math.clamp(localUnitPosition, -halfBound, halfBound);
						// Inside the rectangle, the unit is projected onto the rectangle enlarged
						// by 0.1, taking whichever axis needs the smaller shift. The hard push
						// length is 0.5 plus the distance to that point.
						if (localUnitPosition.IsAllBetween(-halfBound, halfBound)) {
							var localHardProjection = (halfBound + 0.1f).Directed(localUnitPosition);
							var localHardDifference = localHardProjection - localUnitPosition;
							localUnitProjection = math.select(new float2(localUnitPosition.x, localHardProjection.y),
							                                  new float2(localHardProjection.x, localUnitPosition.y),
							                                  math.abs(localHardDifference.x) < math.abs(localHardDifference.y));
							var hardDiff = UtilityMethods.FastMulXZ(localToWorld.Value, localUnitProjection) - position;
							obstacleHardCollision += math.normalizesafe(hardDiff) * (0.5f + math.length(hardDiff));
							IsCollidesWithOpenedGates(index, enemyUnitMetadataArray, navObstacleEntity);
							continue;
						}

						// Outside, only units closer than 0.5 to the rectangle are pushed, by 0.5
						// minus that distance. Example: a distance of 0.3 (squared 0.09) gives a
						// push of 0.2 away from the nearest rectangle point.
						var delta = math.lengthsq(localUnitPosition - localUnitProjection);
						if (delta >= 0.25f) {
							continue;
						}

						var unitProjection = UtilityMethods.FastMulXZ(localToWorld.Value, localUnitProjection);
						var safeLocalDiff = math.normalizesafe(position - unitProjection);
						obstacleCollisionVector += math.normalizesafe(safeLocalDiff) * math.clamp(0.5f - math.sqrt(delta), 0f, 0.5f);
						IsCollidesWithOpenedGates(index, enemyUnitMetadataArray, navObstacleEntity);
					}
				}
			}

			/// <summary>
			/// Records contact times only for units with enemy metadata touching an obstacle whose
			/// parent is an opened gate. The start time is set on the first contact, while the last
			/// time is refreshed on every contact.
			/// </summary>
			private void IsCollidesWithOpenedGates(int index, NativeArray<EnemyUnitMetadata> enemyUnitMetadataArray, Entity obstacleEntity) {
				if (!enemyUnitMetadataArray.IsCreated || !IsTemporaryIgnoredTarget(obstacleEntity)) {
					return;
				}

				var metadata = enemyUnitMetadataArray[index];
				if (metadata.lastOpenedGateCollisionTime == 0) {
					metadata.openedGateCollisionStartTime = _elapsedTime;
				}

				metadata.lastOpenedGateCollisionTime = _elapsedTime;
				enemyUnitMetadataArray[index] = metadata;
			}

			/// <summary>
			/// An obstacle qualifies only if it has a Parent that is not an enemy, carries a
			/// GateState, and that gate is opened.
			/// </summary>
			private bool IsTemporaryIgnoredTarget(Entity obstacleEntity) {
				if (!_parent.HasComponent(obstacleEntity)) {
					return false;
				}

				var parent = _parent[obstacleEntity].Value;
				return !_enemy.HasComponent(parent) && _gateState.HasComponent(parent) && _gateState[parent].opened;
			}

			/// <summary>
			/// Creates an entity holding TriggerRadiusIndicatorBuilders through the command buffer,
			/// keyed by chunk index, for each builder that jumped to a free position.
			/// </summary>
			private void PushTriggersOnTeleport(int chunkIndex) {
				_ecb.AddComponent<TriggerRadiusIndicatorBuilders>(chunkIndex, _ecb.CreateEntity(chunkIndex));
			}
		}
	}
}
